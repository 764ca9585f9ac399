/*
 * Declares view-model completion and cancellation delegates that all share the standard object
 * sender plus EventArgs shape, so no extra data accompanies them.
 */
namespace AlnoVio.Cross.ViewModels
{
    using System;

    public delegate void ChecklistCompleted(object sender, EventArgs args);

    public delegate void CloseCompleted(object sender, EventArgs args);

    public delegate void CorrectiveActionCanceled(object sender, EventArgs args);

    public delegate void CorrectiveActionCompleted(object sender, EventArgs args);
    
    public delegate void TaskCompleted(object sender, EventArgs args);
}
