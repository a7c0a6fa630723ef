/*
 * Receives progress from long operations as percentages, formatted group and step descriptions,
 * and transfer speed.
 */
namespace Lib33U.Util
{
    public interface IReportProgress
    {
        void ReportPercentage(int pct);
        void ReportGroup(string formatGroupDescription, params object[] args);
        void ReportStep(string formatStepDescription, params object[] args);
        void ReportSpeed(float speed, string unit);
    }
}
