/*
 * Declares a single callback that receives a clock drift report as a message string.
 */
namespace AlnoVio.Core.Diagnostics {
  public interface ITimeLoggerDelegate {
		void OnClockDriftReport(string message);
  }
}
