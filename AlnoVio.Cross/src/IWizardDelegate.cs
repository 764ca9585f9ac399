/*
 * Exposes the current Checklist and saves a checklist value asynchronously.
 */
namespace AlnoVio.Cross
{
    using AlnoVio.Core.Models;
    using System.Threading.Tasks;

    public interface IWizardDelegate
    {
        Checklist Checklist { get; }

        Task Save(IChecklistValue data);
    }
}
