/*
 * Exposes Rhino's status-bar progress meter through IProgressReporter. The meter is shown with its
 * range and label at construction, then updated, and stays up until HideReportProgress is called.
 */
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace IxdeTo
{
    public class RhinoCustomProgressReporter : IProgressReporter
    {
        public RhinoCustomProgressReporter(int lowerlimit, int upperlimit, string label,
                                           bool embedLabel = false, bool showPercentComplete = false)
        {
            m_lower = lowerlimit;
            m_upper = upperlimit;
            m_label = label;
            m_embed = embedLabel;
            m_showPercent = showPercentComplete;
            StatusBar.ShowProgressMeter(m_lower, m_upper, m_label,
                                        m_embed, m_showPercent);
        }

        /// <summary>
        /// When absolute is false, progress is added to the current position; when true, it sets
        /// the position directly.
        /// </summary>
        public void ReportProgress(int progress, bool absolute = false)
        {
            StatusBar.UpdateProgressMeter(progress, absolute);
        }

        public void HideReportProgress()
        {
            StatusBar.HideProgressMeter();
        }


        /// <summary>
        /// Copies of the constructor arguments passed to the progress meter.
        /// </summary>
        private int m_lower;
        private int m_upper;
        private string m_label;
        private bool m_embed;
        private bool m_showPercent;
    }
}
