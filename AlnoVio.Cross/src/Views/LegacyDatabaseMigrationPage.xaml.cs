/*
 * Runs a data migration when the page appears, passes the result to the app's
 * authentication-changed dispatch, then closes the page if a modal is open; the results
 * constructor only logs the version change.
 */
using AlnoVio.Cross.ViewModels;
using AlnoVio.Core.Models;
using AlnoVio.Logging;
using Xamarin.Forms.Xaml;

namespace AlnoVio.Cross.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LegacyDatabaseMigrationPage : BasePage<LegacyDatabaseMigrationViewModel>
    {
        public LegacyDatabaseMigrationPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shown at start-up after the database was upgraded.
        /// </summary>
        public LegacyDatabaseMigrationPage(MigrationResults results) : this()
        {
            // The null-conditional access lets a null results object log blank versions instead of
            // throwing.
            Logger.Info($"Database upgraded from version {results?.InitialVersion} to {results?.CurrentVersion}; migrating data.");
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // The page stays shown until the migration completes.
            var result = await ViewModel.ExecuteMigration();

            ((App)App.Current).DispatchAuthenticationChanged(result, false);

            // The page is popped only when the modal stack has an entry; otherwise the page stays
            // and an error is logged.
            if (Navigation.ModalStack.Count > 0)
            {
                await Navigation.PopModalAsync();
            }
            else
            {
                Logger.Error("Unable to pop migration modal - ModalStack.Count <= 0.");
            }

        }
    }
}
