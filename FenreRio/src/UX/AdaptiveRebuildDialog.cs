/*
 * Collects rebuild-or-refit settings for a list of curves and previews the result live in the
 * Rhino viewport. The constructor builds the controls, then sets text, key and mouse shortcuts,
 * and handlers. Every stepper change or mode switch reruns OnPreview, which replaces the conduit's
 * curve list and redraws the views. In refit mode each non-null curve is fitted with the chosen
 * degree and angle. In rebuild mode all curves go to AdaptiveRebuildCurveCmd.Rebuild with angle,
 * point count and degree. OK sets the dialog result and closes, and closing disposes the conduit.
 */
using System;
using System.Collections.Generic;
using Eto.Forms;
using Eto.Drawing;
using IxdeTo;
using Rhino;
using Rhino.Geometry;
using Rhino.UI;

namespace FenreRio.UX
{
    /// <summary>
    /// Dialog GUI for adaptive rebuilding
    /// </summary>
    public class AdaptiveRebuildDialog : PatternNodeEtoDialog
    {
        /// <summary>
        /// Starts false, which matches Rebuild being checked initially; it is changed only through
        /// OnModeChanged.
        /// </summary>
        private bool m_is_refit;
        private RhinoDoc m_doc;
        PreviewConduit m_conduit;
        List<Curve> m_curves;
        private const int m_dialogWidth = 280;
        private const int m_numUpDownWidth = 80;
        RadioButton m_rebuildRadio;
        RadioButton m_refitRadio;
        Label m_modeLbl;

        CustomEtoNumericStepper m_angleUpDown;
        Label m_angleLbl;

        CustomEtoNumericStepper m_pointUpDown;
        Label m_pointCountLbl;

        CustomEtoNumericStepper m_degreeUpDown;
        Label m_degreeLbl;

        Button m_okBtn;

        internal bool IsRefit
        {
            get => m_is_refit;
            private set => m_is_refit = value;
        }

        internal double Angle
        {
            get => m_angleUpDown.Value.ToDouble(double.NaN);
            set => m_angleUpDown.Value = value;
        }

        internal int PointCount
        {
            get => System.Convert.ToInt32(m_pointUpDown.Value);
            set => m_pointUpDown.Value = value;
        }

        internal int Degree
        {
            get => System.Convert.ToInt32(m_degreeUpDown.Value);
            set => m_degreeUpDown.Value = value;
        }

        public AdaptiveRebuildDialog(RhinoDoc doc, List<Curve> curves)
        {
            m_angleLbl = (Label)(Control)I18n.Tr("Angle threshold");
            m_modeLbl = new Label() { Text = I18n.Tr("Mode") };
            m_pointCountLbl = (Label)(Control)I18n.Tr("Point count");
            m_degreeLbl = (Label)(Control)I18n.Tr("Curve degree");

            // Must run before LocalizeForm, MapEvents and FillForm, because it creates m_okBtn and
            // the steppers those methods use.
            InitializeComponent();
            // Window icon: the Eto Form picks this up automatically on Windows (title
            // bar) and macOS (dock) once it has been shown, so no manual
            // Opened/Activated icon juggling (which recreated the native window
            // each time) is required.
            this.Icon = Icons.zalmedex_official_eto;
            m_doc = doc;
            m_curves = curves;

            // Enabled at once and owned by this dialog until OnClosed disposes it.
            m_conduit = new PreviewConduit(doc)
            {
                Enabled = true
            };

            LocalizeForm();
            MapEvents();
            FillForm();
        }

        public override void SetDefaultButton()
        {
            DefaultButton = m_okBtn;
        }

        protected override void SafeOnShown()
        {
            BringToFront();
        }

        private void OnOkClicked(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Ok;
            // close here so the results are available if we get to OnClosed
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            m_conduit.Dispose();
        }

        private void OnPreview(object sender, EventArgs args)
        {
            // Cleared first so the preview shows only curves for the current settings instead of
            // accumulating results from earlier changes.
            m_conduit.CurveList.Clear();
            if (IsRefit)
            {
                for (int i = 0; i < m_curves.Count; i++)
                {
                    // Null entries are skipped, so the refit preview can hold fewer curves than
                    // the input list.
                    if (m_curves[i] == null)
                    {
                        continue;
                    }

                    // Uses a fixed 0.01 tolerance; the angle is entered in degrees and converted,
                    // e.g. 2 becomes about 0.0349 radians.
                    Curve crv = m_curves[i].Fit((int)m_degreeUpDown.Value, 0.01, RhinoMath.ToRadians(m_angleUpDown.Value));
                    m_conduit.CurveList.Add(crv);
                }
            }
            else
            {
                // The angle is passed as entered, without conversion, and the out value is
                // discarded.
                var results = AdaptiveRebuildCurveCmd.Rebuild(m_doc, m_curves, m_angleUpDown.Value, (int)m_pointUpDown.Value, (int)m_degreeUpDown.Value, out _);
                m_conduit.CurveList.AddRange(results);
            }

            // The redraw makes the viewport show the updated conduit list.
            m_doc.Views.Redraw();
        }

        private void OnModeChanged(object sender, EventArgs e)
        {
            // Both radios share this handler, so a switch fires it once for the unchecked radio
            // and once for the checked one. Both branches then agree: choosing Refit gives refit
            // Checked true, so IsRefit is true, and rebuild Checked false, so IsRefit is also
            // true.
            if (sender == m_refitRadio)
            {
                m_pointCountLbl.Enabled = !m_refitRadio.Checked;
                m_pointUpDown.Enabled = !m_refitRadio.Checked;
                IsRefit = m_refitRadio.Checked;
            }

            if (sender == m_rebuildRadio)
            {
                m_pointCountLbl.Enabled = m_rebuildRadio.Checked;
                m_pointUpDown.Enabled = m_rebuildRadio.Checked;
                IsRefit = !m_rebuildRadio.Checked;
            }

            // Runs on every event, so one mode switch previews twice.
            OnPreview(sender, e);
        }

        protected override void FillForm()
        {
            // Only the steppers and OK are wired here; the radio handlers are attached in
            // InitializeComponent.
            m_angleUpDown.ValueChanged += OnPreview;
            m_pointUpDown.ValueChanged += OnPreview;
            m_degreeUpDown.ValueChanged += OnPreview;

            m_okBtn.Click += OnOkClicked;
        }

        private void LocalizeForm()
        {
            Title = I18n.Tr("Adaptive rebuild settings");
            m_okBtn.Text = I18n.Tr("OK");
        }

        protected override void MapEvents()
        {
            // Insert and the alternate (usually right) mouse button both act as pressing OK.
            MapKey(Eto.Forms.Keys.Insert, () => m_okBtn.PerformClick());
            MapMouseButton(MouseButtons.Alternate, () => m_okBtn.PerformClick());
        }

        private void InitializeComponent()
        {
            Padding = EtoUtils.DialogPadding;
            Width = m_dialogWidth;

            // Controls
            m_rebuildRadio = new RadioButton { Text = I18n.Tr("Rebuild") };
            m_refitRadio = new RadioButton(m_rebuildRadio) { Text = I18n.Tr("Refit") };
            m_rebuildRadio.Checked = true;

            m_refitRadio.CheckedChanged += OnModeChanged;
            m_rebuildRadio.CheckedChanged += OnModeChanged;

            m_angleUpDown = EtoUtils.CreateNumericUpDown(2, 0.1);
            m_angleUpDown.Width = m_numUpDownWidth;

            m_pointUpDown = EtoUtils.CreateNumericUpDown(0, 1);
            m_pointUpDown.Width = m_numUpDownWidth;

            m_degreeUpDown = EtoUtils.CreateNumericUpDown(0, 1);
            m_degreeUpDown.Width = m_numUpDownWidth;

            // Create controls
            GroupBox groupbox = EtoUtils.CreateGroupBox(new TableLayout
            {
                Padding = EtoUtils.LayoutPadding,
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows =
                {
                    new TableRow
                    {
                        Cells = { m_modeLbl,
                            TableLayout.Horizontal(EtoUtils.ControlSpacing, m_rebuildRadio, m_refitRadio)
                        }
                    },
                    new TableRow
                    {
                        Cells = { m_angleLbl, m_angleUpDown }
                    },
                    new TableRow
                    {
                        Cells = { m_pointCountLbl, m_pointUpDown }
                    },
                    new TableRow
                    {
                        Cells = { m_degreeLbl, m_degreeUpDown }
                    },
                }
            });

            // Buttons
            m_okBtn = EtoUtils.CreateButton();

            var buttonLayout = new TableLayout
            {
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Padding = EtoUtils.LayoutPadding,
                Rows = { new TableRow { Cells = { null, m_okBtn } } }
            };

            // Main layout
            Content = new TableLayout
            {
                Rows =
                {
                    groupbox,
                    buttonLayout
                }
            };
        }
    }
}
