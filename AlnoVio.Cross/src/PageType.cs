/*
 * Enumerates the app's pages, numbered from zero in declaration order, and declares page push and
 * pop delegates that carry StackArgs.
 */
namespace AlnoVio.Cross
{
    using Core.Models;

    public enum PageType
    {
        Account,
        Dashboard,
        Assessment,
        Checklist,
        TimedLogs,
        Tasks,
        Messages,
        Utility,
        Probes,
        Settings,
        Help,
        Alerts,
        DebugMode
    }

    public delegate void PagePop(object sender, StackArgs args);

    public delegate void PagePush(object sender, StackArgs args);
}
