/*
 * Receives the two outcomes of a corrective action, canceled or completed.
 */
namespace AlnoVio.Cross.Views
{
    public interface ICorrectiveActionDelegate
    {
        void OnCorrectiveAction_Canceled();
        void OnCorrectiveAction_Completed();
    }
}
