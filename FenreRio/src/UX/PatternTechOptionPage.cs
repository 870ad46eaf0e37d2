/*
 * Registers a Rhino options page that creates its Eto control only on first access. On Apply it
 * writes the control's edits back, then stores the plugin settings.
 */
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using Rhino;
using Rhino.UI;

namespace FenreRio.UX
{
    public class PatternTechOptionPage : OptionsDialogPage
    {
        PatternTechOptionEtoControl m_control;

        public PatternTechOptionPage() : base("Pattern Options")
        {
        }

        public override string LocalPageTitle => I18n.Tr("Pattern Options");
        public override System.Drawing.Image PageImage => Icons.zalmedex_official;
        public override object PageControl
        {
            get
            {
                m_control ??= new PatternTechOptionEtoControl();
                return m_control;
            }
        }

        public override bool OnApply()
        {
            // Null-conditional because Apply can happen before the control was ever requested; the
            // settings are stored either way.
            m_control?.WriteBack();
            NodeSettings.Store(FenreRio.Instance.Settings);
            return base.OnApply();
        }
    }
}
