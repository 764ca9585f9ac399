/*
 * Async probe-selection callbacks: SetSelectedProbe receives a KnownProbe, while SelectProbe takes
 * no argument.
 */
#nullable enable

namespace AlnoVio.Cross.ViewModels
{
    using AlnoVio.Core.Models;
    using System.Threading.Tasks;

    public interface IProbeSelectionDelegate
    {
        Task SetSelectedProbe(KnownProbe probe);
        Task SelectProbe();
    }
}
