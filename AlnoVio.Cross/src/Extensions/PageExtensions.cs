/*
 * Page helpers for authentication checks, busy-state wrapping and localized dialogs. Shield sets
 * page.IsBusy before the work and clears it on the main thread afterward, so a bound busy
 * indicator lasts as long as the work does. Alert and ConfirmYesNo replace the default English
 * button captions with resource strings.
 */
using AlnoVio.Core.Resources;
using AlnoVio.Cross.Services;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace AlnoVio.Cross.Extensions
{
    public static class PageExtensions
    {
        public static bool IsAuthenticated(this Page page)
        {
            // Valid tokens are enough; otherwise the stored account settings for the current
            // platform are checked.
            if (ServiceLocator.Current.Settings.IsTokensValid())
            {
                return true;
            }

            // If the device info service resolves to null, a null platform is passed on to the
            // settings lookup.
            var platform = ServiceLocator.Current.Resolve<Core.Services.IDeviceInfoService>()?.Platform;
            var settings = ServiceLocator.Current.Settings.GetAccountSettings(platform);
            return settings != null && settings.IsValid;
        }

        public static void ClearBackButton(this Page page)
        {
            NavigationPage.SetBackButtonTitle(page, " ");
        }

        /// <summary>
        /// IsBusy is set on the caller's thread; finally resets it even when action throws.
        /// </summary>
        public static Task Shield(this Page page, Func<Task> action)
        {
            page.IsBusy = true;
            // The action runs on the thread pool; the returned task ends once the action finishes
            // and the IsBusy reset has been queued.
            return Task.Run(async () =>
            {
                try
                {
                    await action();
                }
                finally
                {
                    App.RunOnMainThread(() =>
                    {
                        page.IsBusy = false;
                    });
                }
            });
        }

        public static void Shield(this Page page, Action action)
        {
            page.IsBusy = true;
            // Unlike the async overload, the action runs synchronously on the caller's thread.
            try
            {
                action();
            }
            finally
            {
                App.RunOnMainThread(() =>
                {
                    page.IsBusy = false;
                });
            }
        }

        public static void Alert(this Page page, string title, string message, string accept = "OK")
        {
            App.RunOnMainThread(() =>
            {
                // The default "OK" or null is replaced by the localized OK label; any other
                // caption is kept. The dialog's task is not awaited.
                if ("OK" == accept || accept == null)
                {
                    accept = AppResources.OkButtonLabel;
                }

                page.DisplayAlert(title, message, accept);
            });
        }

        public static Task<bool> ConfirmYesNo(this Page page, string title, string message, string accept = "Yes", string cancel = "No")
        {
            // Only the untouched defaults or null are swapped for resource labels; custom captions
            // pass through as given.
            if ("Yes" == accept || accept == null)
            {
                accept = AppResources.YesButtonLabel;
            }
            if ("No" == cancel || cancel == null)
            {
                cancel = AppResources.CancelButton;
            }
            var task = page.DisplayAlert(title, message, accept, cancel);
            return task;
        }
    }
}
