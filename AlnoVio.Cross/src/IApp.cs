/*
 * Declares the app-wide notification contract: delegate types for open requests, checklist
 * changes, authentication, page selection, synchronization, time zone and token refresh. IApp
 * exposes events built on these delegates, with Dispatch methods that callers use to raise them.
 * Each Dispatch method takes the same parameters as the delegate of its paired event.
 */
namespace AlnoVio.Cross
{
    using AlnoVio.Cross.Controls;
    using AlnoVio.Core.Models;
    using System;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    /// <summary>
    /// Each open-request delegate here carries a refresh flag that defaults to true, so callers may
    /// omit it.
    /// </summary>
    public delegate void MessageOpenRequested(int messageId, bool refresh = true);

    public delegate void AlertOpenRequested(int alertId, bool refresh = true);

    public delegate void AlertStringOpenRequested(string title, string body, bool refresh = true);

    public delegate void TimedLogOpenRequested(int timedLogId, bool refresh = true);

    public delegate void ChecklistOpenRequested(int checklistId, bool refresh = true);

    public delegate void ChecklistItemUpdated(int checklistItemId);

    public delegate void ChecklistUpdated(int checklistId);

    public delegate void ChecklistExpired(object sender, EventArgs args);

    public delegate void AuthenticationChanged(bool authenticated, bool userOrAccountChanged);

    public delegate void AuthenticationMigrationOrRefreshRequested();

    public delegate void PageSelectionChanged(PageType page);

    /// <summary>
    /// Sender defaults to null, so a dispatch may be made without naming a source.
    /// </summary>
    public delegate void SynchronizationStarted(object sender = null);

    public delegate void SynchronizationCompleted();

    public delegate void TimeZoneChanged();

    public delegate void TokenRefresh();

    public interface IApp
    {
        event AuthenticationChanged OnAuthenticationChanged;

        event PageSelectionChanged OnPageSelectionChanged;

        event SynchronizationStarted OnSynchronizationStarted;

        event SynchronizationCompleted OnSynchronizationCompleted;

        event TimeZoneChanged OnTimeZoneChanged;

        event TokenRefresh OnTokenRefresh;

        /// <summary>
        /// Lets callers read the sync state without subscribing to the start and completion events.
        /// </summary>
        bool IsSyncing { get; }

        void DispatchAuthenticationChanged(bool authenticated, bool userOrAccountChanged);

        /// <summary>
        /// Unlike its neighbours, this member has no Dispatch prefix and shares its name with the
        /// PageSelectionChanged delegate type.
        /// </summary>
        void PageSelectionChanged(PageType page);

        void DispatchSynchronizationStarted(object sender = null);

        void DispatchSynchronizationCompleted();

        void DispatchTimeZoneChanged();

        void DispatchTokenRefresh();

        /// <summary>
        /// No event in this interface pairs with this request, though the
        /// AuthenticationMigrationOrRefreshRequested delegate has the same empty signature.
        /// </summary>
        void RequestAuthenticationMigrationOrRefresh();
    }
}
