/*
 * Event delegate signature that carries ActionArgs for corrective-action prompts.
 */
namespace AlnoVio.Cross
{
    using AlnoVio.Core.Models;
    using AlnoVio.Core.Services;
    using AlnoVio.Cross.ViewModels;

    public delegate void PromptForCorrectiveAction(object sender, ActionArgs args);
}
