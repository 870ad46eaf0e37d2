/*
 * Edits the markers placed along one base curve through a small Eto dialog: count, length and
 * start-distance percentages, height, offset, cap size, shape and a connect option. The
 * constructor takes its starting values from the first marker group and its reference node, builds
 * and fills the controls, and only then attaches handlers. Almost every change goes through
 * DrawPreview, which pushes the control values into every group with UpdateNode and installs a new
 * viewport draw callback. The add and remove buttons run Rhino point picks on the first group, and
 * OK saves count and percentages through MarkerMultiCmd before closing with DialogResult.Ok.
 */
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using static System.Math;

namespace FenreRio.UX
{
    public class MarkerMultiDialog : PatternNodeEtoDialog
    {
        /// <summary>
        /// Re-entry guard: set while a handler writes to another control, so that control's handler
        /// returns at once instead of writing back and looping.
        /// </summary>
        bool m_inhibitEvents;
        RhinoDoc m_doc;
        MarkerGroupsManager m_markersManager;
        /// <summary>
        /// Taken from the first group; its flip flags are read by UpdateNode and copied to every
        /// group.
        /// </summary>
        MarkerNode m_referenceNode;
        readonly Curve m_baseCurve;
        /// <summary>
        /// Count and the two percentages; the percentages are whole numbers because each stepper
        /// value is cast to int before it is stored here.
        /// </summary>
        int m_count, m_lengthPercentage, m_distancePercentage;
        /// <summary>
        /// Maximum distance from a picked point to a marker handle for GetMarkerHandleByPickedPoint
        /// to select it when editing.
        /// </summary>
        public double PickTolerance;
        /// <summary>
        /// Copied from the connect checkbox in OnOkClicked; a null check state becomes false.
        /// </summary>
        public bool Connect;
        /// <summary>
        /// Set only by the grips button, which then closes through the same path as OK.
        /// </summary>
        public bool ActivateGripsOnClose;

        const double k_UpDownIncrement = 1.0;
        const int k_buttonWidth = 55;
        const int k_buttonHeight = 24;
        const int k_dialogPadding = 7;

        // Controls
        GroupBox m_countBox;
        ImageView m_countIcon;
        CustomEtoNumericStepper m_countUpDown;
        ImageView m_lengthPercentageIcon;
        CustomEtoNumericStepper m_lengthPercentageUpDown;
        ImageView m_distancePercentageIcon;
        CustomEtoNumericStepper m_distancePercentageUpDown;

        GroupBox m_offsetBox;
        ImageView m_heightIcon;
        CustomEtoNumericStepper m_heightUpDown;
        ImageView m_onCurveIcon;
        CheckBox m_onCurveChk;
        ImageView m_offsetIcon;
        CustomEtoNumericStepper m_offsetUpDown;
        Button m_flipBtn;
        ImageView m_capIcon;
        CustomEtoNumericStepper m_capUpDown;
        Button m_flipCapBtn;

        GroupBox m_shapeBox;
        ImageView m_markerIcon1;
        ImageView m_markerIcon2;
        ImageView m_markerIcon3;
        ImageView m_markerIcon4;
        RadioButton m_markerRadio1;
        RadioButton m_markerRadio2;
        RadioButton m_markerRadio3;
        RadioButton m_markerRadio4;

        Button m_addBtn;
        Button m_removeBtn;
        CheckBox m_connectChk;
        ImageView m_connectIcon;

        Button m_okBtn;
        Button m_activateGripsBtn;

        Padding m_lastColPadding = new Padding(0, 20, 0, 10);

        /// <summary>
        /// Every read here uses AllGroups[0], so the manager must hold at least one group.
        /// </summary>
        public MarkerMultiDialog(RhinoDoc doc, MarkerGroupsManager markersManager, double picktolerance)
        {
            m_doc = doc;
            m_markersManager = markersManager;
            m_referenceNode = markersManager.AllGroups[0].ReferenceNode;
            m_baseCurve = markersManager.AllGroups[0].ParentNode.GetCachedCurve();
            PickTolerance = picktolerance;

            MarkerGroupHelper group = m_markersManager.AllGroups[0];
            m_count = group.Count;
            // Unevenly spaced groups start at 50/50; evenly spaced groups with markers get their
            // percentages worked back from the current spacing; an empty group instead reloads the
            // count and percentages saved by the last OK.
            if (!group.IsEquallySpaced)
            {
                m_lengthPercentage = m_distancePercentage = 50;
            }
            else
            {
                if (group.Count != 0)
                {
                    // "Reverse engineer" the % from the current distances
                    MarkerMultiCmd.Instance.ComputeMultiMarkerSetting(m_referenceNode, group.Count, out m_lengthPercentage, out m_distancePercentage);
                }
                else
                {
                    // Recall last custom settings
                    MarkerMultiCmd.Instance.LoadMultiMarkerSetting(out m_count, out m_lengthPercentage, out m_distancePercentage);
                }
            }

            // Controls must exist before LocalizeForm and FillForm use them, and FillForm runs
            // before the handlers below are attached, so filling the form does not fire them.
            InitializeComponent();

            // LocalizeForm sets Title again on the next line, so the translated text is what
            // shows.
            Title = "MarkerMultiWindow";
            LocalizeForm();
            FillForm();
            MapEvents();

            // Handlers
            m_heightUpDown.ValueChanged += (s, e) =>
            {
                if (m_inhibitEvents)
                    return;

                if (m_onCurveChk.Checked == true)
                {
                    m_inhibitEvents = true;
                    m_offsetUpDown.Value = m_heightUpDown.Value * 0.5;
                    m_inhibitEvents = false;
                }

                DrawPreview();
            };
            // Mirror of the height handler: offset 1.5 sets height 3.0 when on-curve is checked.
            m_offsetUpDown.ValueChanged += (s, e) =>
            {
                if (m_inhibitEvents)
                    return;

                if (m_onCurveChk.Checked == true)
                {
                    m_inhibitEvents = true;
                    m_heightUpDown.Value = m_offsetUpDown.Value * 2;
                    m_inhibitEvents = false;
                }

                DrawPreview();
            };
            m_capUpDown.ValueChanged += (s, e) => { DrawPreview(); };

            // Shrinking first drops markers from the end, e.g. 5 markers and a new value of 3
            // removes the last two. When growing, toClear is zero or negative, nothing is removed,
            // and the new count goes straight to UpdateToEqualDistances.
            m_countUpDown.ValueChanged += (s, e) =>
            {
                int toClear = m_markersManager.AllGroups[0].Count - (int)m_countUpDown.Value;
                if (toClear > 0)
                    for (int i = 0; i < toClear; i++)
                        m_markersManager.AllGroups[0].RemoveAt(m_markersManager.AllGroups[0].Count - 1);

                // Argument order is count, distance percentage, then length percentage.
                m_markersManager.AllGroups[0].UpdateToEqualDistances((int)m_countUpDown.Value, m_distancePercentage, m_lengthPercentage);

                m_count = (int)m_countUpDown.Value;
                DrawPreview();
            };
            // The cast drops any decimals from the two-decimal stepper, e.g. 33.75 is stored as
            // 33.
            m_lengthPercentageUpDown.ValueChanged += (s, e) =>
            {
                m_lengthPercentage = (int)m_lengthPercentageUpDown.Value;
                m_markersManager.AllGroups[0].UpdateToEqualDistances((int)m_countUpDown.Value, m_distancePercentage, m_lengthPercentage);
                DrawPreview();
            };
            m_distancePercentageUpDown.ValueChanged += (s, e) =>
            {
                m_distancePercentage = (int)m_distancePercentageUpDown.Value;
                m_markersManager.AllGroups[0].UpdateToEqualDistances((int)m_countUpDown.Value, m_distancePercentage, m_lengthPercentage);
                DrawPreview();
            };

            // The flip lives on the reference node; UpdateNode, run by DrawPreview, copies it into
            // every group.
            m_flipBtn.Click += (snd, e) =>
            {
                if (m_inhibitEvents)
                    return;

                m_inhibitEvents = true;
                m_referenceNode.OffsetFlip = !m_referenceNode.OffsetFlip;
                m_inhibitEvents = false;
                DrawPreview();
            };
            m_flipCapBtn.Click += (snd, e) =>
            {
                if (m_inhibitEvents)
                    return;

                m_inhibitEvents = true;
                m_referenceNode.CapFlip = !m_referenceNode.CapFlip;
                m_inhibitEvents = false;
                DrawPreview();
            };
            // Runs on both checking and unchecking, and sets the offset from the reference node's
            // MarkerHeight rather than from the height stepper. The guard stays set through
            // DrawPreview so the offset handler does not redraw a second time.
            EventHandler<EventArgs> onModeClick = (s, e) =>
            {
                if (m_inhibitEvents)
                    return;

                if (m_onCurveChk.Enabled)
                {
                    m_inhibitEvents = true;
                    m_offsetUpDown.Value = m_referenceNode.MarkerHeight * 0.5;
                    DrawPreview();
                    m_inhibitEvents = false;
                }
            };
            m_onCurveChk.CheckedChanged += onModeClick;

            // All four radios share one handler, which keeps only one of them checked.
            m_markerRadio1.CheckedChanged += OnRadioCheckChanged;
            m_markerRadio2.CheckedChanged += OnRadioCheckChanged;
            m_markerRadio3.CheckedChanged += OnRadioCheckChanged;
            m_markerRadio4.CheckedChanged += OnRadioCheckChanged;

            // Buttons
            m_addBtn.Click += PickPoint;
            m_removeBtn.Click += RemoveMarker;
            m_okBtn.Click += OnOkClicked;
            m_activateGripsBtn.Click += OnActivateGripsClicked;

            DrawPreview();
        }

        /// <summary>
        /// Makes OK the button that Enter activates.
        /// </summary>
        public override void SetDefaultButton()
        {
            DefaultButton = m_okBtn;
        }

        #region WINDOW

        /// <summary>
        /// Lays out four group boxes side by side in one row, with a second row that holds the
        /// grips button on the left and OK on the right, separated by a null stretch cell.
        /// </summary>
        void InitializeComponent()
        {
            MinimumSize = new Size(200, 20);
            Padding = k_dialogPadding;

            // Count
            m_countIcon = new ImageView { Style = "dflt-dlg-icon", Image = EtoUtils.ToEto(Hires_Icons.ic_marker_count_24) };
            m_countUpDown = EtoUtils.CreateNumericUpDown(0, k_UpDownIncrement);
            m_lengthPercentageIcon = new ImageView { Style = "dflt-dlg-icon", Image = EtoUtils.ToEto(Hires_Icons.ic_marker_length_24) };
            m_lengthPercentageUpDown = EtoUtils.CreateNumericUpDown(2, k_UpDownIncrement);
            m_distancePercentageIcon = new ImageView { Style = "dflt-dlg-icon", Image = EtoUtils.ToEto(Hires_Icons.ic_generic_distance_from_start_24) };
            m_distancePercentageUpDown = EtoUtils.CreateNumericUpDown(2, k_UpDownIncrement);

            var percentFont = new Font(Rhino.ApplicationSettings.AppearanceSettings.DefaultFontFaceName, 12f, FontStyle.None, FontDecoration.None);
            var lengthPercentLabel = new Label { Text = " % ", Font = percentFont };
            var distancePercentLabel = new Label { Text = " % ", Font = percentFont };

            var countLayout = new TableLayout
            {
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing)
            };
            countLayout.Rows.Add(null);
            countLayout.Rows.Add(TableLayout.Horizontal(EtoUtils.ControlSpacing, m_countIcon, m_countUpDown));
            countLayout.Rows.Add(TableLayout.Horizontal(EtoUtils.ControlSpacing, m_lengthPercentageIcon, m_lengthPercentageUpDown, lengthPercentLabel));
            countLayout.Rows.Add(TableLayout.Horizontal(EtoUtils.ControlSpacing, m_distancePercentageIcon, m_distancePercentageUpDown, distancePercentLabel));
            countLayout.Rows.Add(null);
            m_countBox = EtoUtils.CreateGroupBox(countLayout, null);

            // Properties
            m_heightIcon = new ImageView { Style = "dflt-dlg-icon", Image = EtoUtils.ToEto(Hires_Icons.ic_marker_height_24) };
            m_heightUpDown = EtoUtils.CreateNumericUpDown(2, 0.1);
            m_flipBtn = new Button { Style = "dflt-dlg-sq-btn", Image = EtoUtils.ToEto(Icons.ic_marker_flip_24) };
            m_offsetIcon = new ImageView { Style = "dflt-dlg-icon", Image = EtoUtils.ToEto(Icons.ic_marker_offset_24) };
            m_offsetUpDown = EtoUtils.CreateNumericUpDown(2, 0.1);
            m_flipCapBtn = new Button { Style = "dflt-dlg-sq-btn", Image = EtoUtils.ToEto(Icons.ic_marker_cap_flip_24) };
            m_capIcon = new ImageView { Style = "dflt-dlg-icon", Image = EtoUtils.ToEto(Icons.ic_marker_cap_size_24) };
            m_capUpDown = EtoUtils.CreateNumericUpDown(2, 0.1);
            m_onCurveChk = new CheckBox();
            m_onCurveIcon = new ImageView { Style = "dflt-dlg-icon", Image = EtoUtils.ToEto(Icons.ic_marker_position_on_curve_24) };

            var offsetLayout = new TableLayout
            {
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing)
            };
            offsetLayout.Rows.Add(null);
            offsetLayout.Rows.Add(new TableRow(m_heightIcon, m_heightUpDown, TableLayout.Horizontal(null, m_flipBtn, null)));
            offsetLayout.Rows.Add(new TableRow(m_offsetIcon, m_offsetUpDown, TableLayout.Horizontal(null, m_flipCapBtn, null)));
            offsetLayout.Rows.Add(new TableRow(m_capIcon, m_capUpDown, TableLayout.Horizontal(EtoUtils.ControlSpacing, m_onCurveChk, m_onCurveIcon)) { ScaleHeight = false });
            offsetLayout.Rows.Add(null);
            m_offsetBox = EtoUtils.CreateGroupBox(offsetLayout, null);

            // Shape
            m_markerIcon1 = new ImageView { Style = "dflt-dlg-icon", Image = EtoUtils.ToEto(Hires_Icons.ic_marker_type1_24) };
            m_markerRadio1 = new RadioButton();
            m_markerIcon2 = new ImageView { Style = "dflt-dlg-icon", Image = EtoUtils.ToEto(Hires_Icons.ic_marker_type2_24) };
            m_markerRadio2 = new RadioButton();
            m_markerIcon3 = new ImageView { Style = "dflt-dlg-icon", Image = EtoUtils.ToEto(Hires_Icons.ic_marker_type3_24) };
            m_markerRadio3 = new RadioButton();
            m_markerIcon4 = new ImageView { Style = "dflt-dlg-icon", Image = EtoUtils.ToEto(Hires_Icons.ic_marker_type4_24) };
            m_markerRadio4 = new RadioButton();

            var shapeLayout = new TableLayout
            {
                Spacing = new Size(EtoUtils.ControlSpacing, 0),
                Padding = new Padding(5, 0, 5, 0)
            };
            shapeLayout.Rows.Add(new TableRow(m_markerRadio1, m_markerIcon1));
            shapeLayout.Rows.Add(new TableRow(m_markerRadio2, m_markerIcon2));
            shapeLayout.Rows.Add(new TableRow(m_markerRadio3, m_markerIcon3));
            shapeLayout.Rows.Add(new TableRow(m_markerRadio4, m_markerIcon4));
            m_shapeBox = EtoUtils.CreateGroupBox(shapeLayout, null);

            // Tools
            m_addBtn = new Button { Style = "dflt-dlg-center-img-btn", Image = EtoUtils.ToEto(Hires_Icons.ic_marker_edit_add_16), Width = k_buttonWidth, Height = k_buttonHeight };
            m_removeBtn = new Button { Style = "dflt-dlg-center-img-btn", Image = EtoUtils.ToEto(Hires_Icons.ic_marker_remove_24), Width = k_buttonWidth, Height = k_buttonHeight };
            m_connectChk = new CheckBox();
            m_connectIcon = new ImageView { Style = "dflt-dlg-icon", Image = EtoUtils.ToEto(Hires_Icons.ic_marker_connect_multi_24) };

            var toolsLayout = new TableLayout
            {
                Padding = m_lastColPadding,
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing)
            };
            toolsLayout.Rows.Add(m_addBtn);
            toolsLayout.Rows.Add(null);
            toolsLayout.Rows.Add(m_removeBtn);
            toolsLayout.Rows.Add(null);
            toolsLayout.Rows.Add(TableLayout.Horizontal(EtoUtils.ControlSpacing, null, m_connectChk, m_connectIcon, null));

            // Main
            m_okBtn = new Button { Text = "OK" };
            m_activateGripsBtn = new Button { Style = "dflt-dlg-center-img-btn", Image = EtoUtils.ToEto(Hires_Icons.ic_marker_gripon_24), Width = k_buttonWidth, Height = k_buttonHeight };

            var mainLayout = new TableLayout
            {
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing)
            };
            mainLayout.Rows.Add(new TableRow(TableLayout.Horizontal(EtoUtils.ControlSpacing, m_countBox, m_offsetBox, m_shapeBox, toolsLayout)) { ScaleHeight = false });
            mainLayout.Rows.Add(TableLayout.Horizontal(m_activateGripsBtn, null, m_okBtn));
            Content = mainLayout;
        }

        /// <summary>
        /// The letters in parentheses name the shortcut keys wired in MapEvents.
        /// </summary>
        protected void LocalizeForm()
        {
            Title = I18n.Tr("Multi markers properties");

            m_countBox.Text = I18n.Tr("Multi Markers");
            m_countIcon.ToolTip = I18n.Tr("Number of markers");
            m_countUpDown.ToolTip = I18n.Tr("Number of markers");
            m_lengthPercentageIcon.ToolTip = I18n.Tr("Percentage of length");
            m_lengthPercentageUpDown.ToolTip = I18n.Tr("Percentage of length");
            m_distancePercentageUpDown.ToolTip = I18n.Tr("Distance from start (%)");
            m_distancePercentageIcon.ToolTip = I18n.Tr("Distance from start (%)");

            m_offsetBox.Text = I18n.Tr("Markers properties");
            m_heightIcon.ToolTip = I18n.Tr("Markers height");
            m_heightUpDown.ToolTip = I18n.Tr("Markers height");
            m_onCurveChk.ToolTip = I18n.Tr("Bind markers on curve (R)");
            m_offsetIcon.ToolTip = I18n.Tr("Offset distance");
            m_offsetUpDown.ToolTip = I18n.Tr("Offset distance");
            m_flipBtn.ToolTip = I18n.Tr("Flip offset (T)");

            m_capIcon.ToolTip = I18n.Tr("Cap size");
            m_capUpDown.ToolTip = I18n.Tr("Cap size");
            m_flipCapBtn.ToolTip = I18n.Tr("Flip cap (E)");

            m_shapeBox.Text = I18n.Tr("Shape");

            m_addBtn.ToolTip = I18n.Tr("Add/Edit (W)");
            m_removeBtn.ToolTip = I18n.Tr("Remove (Q)");

            m_connectChk.ToolTip = I18n.Tr("(Connect (Y))");

            m_okBtn.ToolTip = I18n.Tr("(Space)");
            m_activateGripsBtn.ToolTip = I18n.Tr("Close and activate grips");
        }

        /// <summary>
        /// Copies the reference node and the stored count and percentages into the controls; no
        /// handlers are attached yet when the constructor calls this.
        /// </summary>
        protected override void FillForm()
        {
            m_heightUpDown.Value = m_referenceNode.MarkerHeight;
            m_capUpDown.Value = m_referenceNode.CapSize;
            m_offsetUpDown.Value = m_referenceNode.BaselineOffset;
            // Checked only when the offset is exactly half the height, compared as doubles with
            // ==, so 2.0 against 4.0 matches but a slightly rounded value does not.
            m_onCurveChk.Checked = m_referenceNode.BaselineOffset == m_referenceNode.MarkerHeight * 0.5;
            m_countUpDown.Value = m_count;
            m_lengthPercentageUpDown.Value = m_lengthPercentage;
            m_distancePercentageUpDown.Value = m_distancePercentage;
            // Connect always starts checked, whatever was chosen last time.
            m_connectChk.Checked = true;

            // A shape outside these four cases leaves every radio unchecked, and UpdateNode then
            // treats it as Square.
            switch (m_referenceNode.Shape)
            {
                case MarkerNode.ShapeType.Square:
                    m_markerRadio1.Checked = true;
                    break;
                case MarkerNode.ShapeType.Rounded:
                    m_markerRadio2.Checked = true;
                    break;
                case MarkerNode.ShapeType.RoundedNoCap:
                    m_markerRadio3.Checked = true;
                    break;
                case MarkerNode.ShapeType.Line:
                    m_markerRadio4.Checked = true;
                    break;
            }

            DrawPreview();
        }

        /// <summary>
        /// Keyboard and mouse shortcuts. Toggling a checkbox here raises its CheckedChanged, so R
        /// goes through onModeClick.
        /// </summary>
        protected override void MapEvents()
        {
            MapKey(Keys.T, () => { m_flipBtn.PerformClick(); });
            MapKey(Keys.E, () => { m_flipCapBtn.PerformClick(); });
            MapKey(Keys.R, () => { m_onCurveChk.Checked = !m_onCurveChk.Checked; });

            // Tools
            MapKey(Keys.W, () => { m_addBtn.PerformClick(); });
            MapKey(Keys.Q, () => { m_removeBtn.PerformClick(); });
            MapKey(Keys.Y, () => { m_connectChk.Checked = !m_connectChk.Checked; });

            // Count
            MapKey(Keys.C, () => { m_countUpDown.Focus(); });

            // Main
            MapKey(Keys.Space, () => { m_okBtn.PerformClick(); });
            // The alternate mouse button (usually right) confirms the dialog like OK.
            MapMouseButton(MouseButtons.Alternate, () => { m_okBtn.PerformClick(); });
        }
        #endregion

        #region ON CHANGES
        /// <summary>
        /// Selects one radio by hand: the three radios other than the sender are cleared, and the
        /// guard keeps their own events from running this handler again.
        /// </summary>
        void OnRadioCheckChanged(object sender = null, EventArgs e = null)
        {
            if (m_inhibitEvents)
                return;

            m_inhibitEvents = true;
            bool value;
            if (sender == m_markerRadio1)
                m_markerRadio2.Checked = m_markerRadio3.Checked = m_markerRadio4.Checked = value = false;
            else if (sender == m_markerRadio2)
                m_markerRadio1.Checked = m_markerRadio3.Checked = m_markerRadio4.Checked = value = false;
            else if (sender == m_markerRadio3)
                m_markerRadio1.Checked = m_markerRadio2.Checked = m_markerRadio4.Checked = value = false;
            else if (sender == m_markerRadio4)
                m_markerRadio1.Checked = m_markerRadio2.Checked = m_markerRadio3.Checked = value = false;
            m_inhibitEvents = false;

            DrawPreview();
        }
        /// <summary>
        /// Rebuilds all marker curves once for each call and captures them in the draw callback, so
        /// later viewport redraws reuse them until the next change.
        /// </summary>
        void DrawPreview()
        {
            // Must come first so the geometry reflects the current control values.
            UpdateNode();

            var markersGeo = new List<Curve>();
            foreach (MarkerGroupHelper group in m_markersManager.AllGroups)
            {
                markersGeo.AddRange(CreateCustomGeometries(group));
            }

            DynamicDraw.DrawFunc = (evt) =>
            {
                System.Drawing.Color color = NodeSettings.PreviewColor;
                // Highlighted nodes are drawn 3 pixels thick, others 1, both scaled for the
                // display.
                int lineThickness = Utility.ScalePixels(m_referenceNode.ShouldBeHighlighted() ? 3 : 1);

                foreach (Curve geo in markersGeo)
                {
                    evt.Display.DrawCurve(geo, color, lineThickness);
                }

                // Draw Start Point if it's a closed curve
                if (m_baseCurve.IsClosed)
                {
                    evt.Display.DrawPoint(m_baseCurve.PointAtStart, PointStyle.ControlPoint, 3, System.Drawing.Color.White);
                }
            };

            m_doc.Views.Redraw();
        }
        /// <summary>
        /// When several radios are checked the last one in this order wins; none checked gives
        /// Square.
        /// </summary>
        void UpdateNode()
        {
            MarkerNode.ShapeType shape = MarkerNode.ShapeType.Square;
            if (m_markerRadio2.Checked)
                shape = MarkerNode.ShapeType.Rounded;
            if (m_markerRadio3.Checked)
                shape = MarkerNode.ShapeType.RoundedNoCap;
            if (m_markerRadio4.Checked)
                shape = MarkerNode.ShapeType.Line;

            foreach (MarkerGroupHelper group in m_markersManager.AllGroups)
            {
                // Every group gets the same values in a new GeometryData with a fresh Guid; only
                // the flips come from the reference node instead of the controls.
                group.ApplyProperties(new MarkerNode.GeometryData(System.Guid.NewGuid())
                {
                    MarkerHeight = m_heightUpDown.Value,
                    BaselineOffset = m_offsetUpDown.Value,
                    CapSize = m_capUpDown.Value,
                    Shape = shape,
                    CapFlip = m_referenceNode.CapFlip,
                    OffsetFlip = m_referenceNode.OffsetFlip
                });
            }
        }
        /// <summary>
        /// Builds against the group's own ParentCurve; markers whose geometry comes back null are
        /// skipped.
        /// </summary>
        List<Curve> CreateCustomGeometries(MarkerGroupHelper group)
        {
            var result = new List<Curve>();
            foreach (MarkerNode.GeometryData geoData in group.AllMarkersData)
            {
                Curve geo = MarkerNode.CreateGeometryFromData(group.ParentCurve, geoData);
                if (geo != null)
                {
                    result.Add(geo);
                }
            }
            return result;
        }
        #endregion

        #region UX
        /// <summary>
        /// A click loop on the first group with two modes. A click near a marker handle starts
        /// editing it and the next click moves that handle to the clicked curve parameter. A click
        /// elsewhere stores a start point and the next click adds a marker between the two points,
        /// copying the other settings from the group's first marker.
        /// </summary>
        void PickPoint(object sender, EventArgs e)
        {
            var firstGroup = m_markersManager.AllGroups[0];
            // Stays empty until the first click or undo fills it, so no committed markers are
            // drawn before then.
            var createdMarkerGeos = new List<Curve>();

            PatternNodePushButton((snd, args) =>
            {
                int lineThickness = Utility.ScalePixels(m_referenceNode.ShouldBeHighlighted() ? 3 : 1);
                {
                    MarkerHandle editingHandle = null;
                    Point3d newMarkerStartPnt = Point3d.Unset;
                    using (var gp = new GetPoint())
                    {
                        gp.SetCommandPrompt(I18n.Tr("Select a snap point to edit an existing marker or create a new one"));
                        gp.AcceptNothing(true);
                        gp.AcceptUndo(true);
                        // Picks are held to the base curve, so the ClosestPoint calls below look
                        // up the parameter of a point already on it.
                        gp.Constrain(m_baseCurve, false);
                        gp.DynamicDraw += (s, drawArgs) =>
                        {
                            drawArgs.Display.DrawPoints(firstGroup.StartPoints, PointStyle.RoundControlPoint, 2, NodeSettings.PreviewColor);
                            drawArgs.Display.DrawPoints(firstGroup.MidPoints, PointStyle.RoundControlPoint, 2, NodeSettings.PreviewColor);
                            drawArgs.Display.DrawPoints(firstGroup.EndPoints, PointStyle.RoundControlPoint, 2, NodeSettings.PreviewColor);

                            foreach (Curve geo in createdMarkerGeos)
                            {
                                drawArgs.Display.DrawCurve(geo, m_referenceNode.GetNodeColor(), lineThickness);
                            }

                            // follow mouse interaction
                            MarkerNode.GeometryData geoData = null;
                            if (editingHandle != null)
                            {
                                if (m_baseCurve.ClosestPoint(drawArgs.CurrentPoint, out double newParam))
                                {
                                    geoData = firstGroup.EditMarkerPosition(editingHandle.MarkerId, editingHandle.HandleType,
                                        newParam, false, true);
                                }
                            }
                            else if (newMarkerStartPnt != Point3d.Unset)
                            {
                                // Copies the first marker, so the group must already hold at least
                                // one marker.
                                geoData = new MarkerNode.GeometryData(firstGroup.AllMarkersData[0]);
                                if (m_baseCurve.ClosestPoint(newMarkerStartPnt, out double newParam0) &&
                                    m_baseCurve.ClosestPoint(drawArgs.CurrentPoint, out double newParam1))
                                {
                                    // Min and Max order the parameters whatever the click order,
                                    // e.g. clicks at 7.0 then 2.0 give start 2.0 and end 7.0.
                                    geoData.StartParam = Min(newParam0, newParam1);
                                    geoData.EndParam = Max(newParam0, newParam1);
                                }
                            }
                            if (geoData != null)
                            {
                                Curve geo = MarkerNode.CreateGeometryFromData(m_baseCurve, geoData);
                                drawArgs.Display.DrawCurve(geo, m_referenceNode.GetNodeColor(), lineThickness);
                            }
                        };

                        GetResult res = gp.Get();
                        // Loops until the user presses Enter, cancels, or the pick returns
                        // anything other than a point or an undo.
                        while (res == GetResult.Point || res == GetResult.Undo)
                        {
                            if (res == GetResult.Undo)
                            {
                                // After an undo, the snap points and drawn geometry are rebuilt
                                // from the restored group so the next click sees current
                                // positions.
                                firstGroup.OnUndo();

                                gp.ClearSnapPoints();
                                gp.AddSnapPoints(firstGroup.StartPoints.ToArray());
                                gp.AddSnapPoints(firstGroup.MidPoints.ToArray());
                                gp.AddSnapPoints(firstGroup.EndPoints.ToArray());

                                createdMarkerGeos.Clear();
                                foreach (MarkerGroupHelper group in m_markersManager.AllGroups)
                                {
                                    foreach (var gData in group.AllMarkersData)
                                        createdMarkerGeos.Add(MarkerNode.CreateGeometryFromData(m_baseCurve, gData));
                                }

                                res = gp.Get();
                                continue;
                            }

                            // Core code
                            MarkerHandle handle = null;
                            if (newMarkerStartPnt == Point3d.Unset)
                            {
                                // A pending edit takes the second click even if it is nowhere near
                                // a handle; only a first click must hit a handle within
                                // PickTolerance.
                                if (editingHandle != null || firstGroup.GetMarkerHandleByPickedPoint(gp.Point(), out handle, PickTolerance))
                                {
                                    if (editingHandle == null)
                                    {
                                        editingHandle = handle;
                                    }
                                    else
                                    {
                                        if (m_baseCurve.ClosestPoint(gp.Point(), out double newParam))
                                        {
                                            firstGroup.EditMarkerPosition(editingHandle.MarkerId, editingHandle.HandleType, newParam,
                                                true, false);
                                        }
                                        // Cleared whether or not the curve lookup worked, so a
                                        // failed move still ends the edit.
                                        editingHandle = null;
                                    }
                                }
                                else
                                {
                                    newMarkerStartPnt = gp.Point();
                                    editingHandle = null;
                                }
                            }
                            else
                            {
                                var data = new MarkerNode.GeometryData(firstGroup.AllMarkersData[0]);
                                // If either lookup fails, the new marker keeps the start and end
                                // parameters copied from the first marker.
                                if (m_baseCurve.ClosestPoint(newMarkerStartPnt, out double newParam0) &&
                                    m_baseCurve.ClosestPoint(gp.Point(), out double newParam1))
                                {
                                    data.StartParam = Min(newParam0, newParam1);
                                    data.EndParam = Max(newParam0, newParam1);
                                }
                                firstGroup.AddMarkerData(data, firstGroup.ReferenceNode, firstGroup.ParentNode);
                                newMarkerStartPnt = Point3d.Unset;
                            }

                            // Snap points now include the new or moved marker, so later clicks can
                            // snap to its start, mid and end points.
                            gp.ClearSnapPoints();
                            gp.AddSnapPoints(firstGroup.StartPoints.ToArray());
                            gp.AddSnapPoints(firstGroup.MidPoints.ToArray());
                            gp.AddSnapPoints(firstGroup.EndPoints.ToArray());

                            createdMarkerGeos.Clear();
                            foreach (MarkerGroupHelper group in m_markersManager.AllGroups)
                            {
                                foreach (var gData in group.AllMarkersData)
                                    createdMarkerGeos.Add(MarkerNode.CreateGeometryFromData(m_baseCurve, gData));
                            }


                            res = gp.Get();
                        }

                        if (res == GetResult.Cancel)
                        {
                            // This return leaves only the lambda, so DrawPreview below still runs
                            // after a cancel.
                            return;
                        }
                    }
                }
            });

            DrawPreview();
        }
        /// <summary>
        /// Removes the marker nearest to one picked point, highlighting at 3 pixels the marker that
        /// would go while the cursor moves.
        /// </summary>
        void RemoveMarker(object sender, EventArgs e)
        {
            // We disable the remove marker option as there should remain at least one marker.
            if (m_markersManager.AllGroups[0].Count <= 1)
                return;

            PatternNodePushButton((snd, args) =>
            {
                using (var gp = new GetPoint())
                {
                    gp.DynamicDraw += (sndr, evt) =>
                    {
                        GetClosestMarker(evt.CurrentPoint, out Guid markerId, out int groupIdx);
                        Curve geo = MarkerNode.CreateGeometryFromData(m_baseCurve, m_markersManager.AllGroups[groupIdx].GetMarkerById(markerId));
                        evt.Display.DrawCurve(geo, m_referenceNode.GetNodeColor(), Utility.ScalePixels(3));
                    };
                    if (gp.Get() == GetResult.Point)
                    {
                        GetClosestMarker(gp.Point(), out Guid markerId, out int groupIdx);
                        m_markersManager.AllGroups[groupIdx].RemoveById(markerId);
                    }
                }
            });
            DrawPreview();
        }

        /// <summary>
        /// Tries every marker in every group and compares squared distances, which keeps the same
        /// order as true distances without a square root. Because the test is strict &lt;, a tie
        /// keeps the marker found first. Geometry is rebuilt from data on each call.
        /// </summary>
        void GetClosestMarker(Point3d pnt, out Guid markerId, out int groupIdx)
        {
            double closestDist = double.MaxValue;
            markerId = Guid.Empty;
            groupIdx = -1;
            for (int i = 0; i < m_markersManager.AllGroups.Count; i++)
            {
                MarkerGroupHelper group = m_markersManager.AllGroups[i];
                for (int j = 0; j < group.AllMarkersData.Count; j++)
                {
                    MarkerNode.GeometryData markerData = group.AllMarkersData[j];
                    Curve geo = MarkerNode.CreateGeometryFromData(m_baseCurve, markerData);
                    if (geo != null && geo.ClosestPoint(pnt, out double param))
                    {
                        Point3d pntOnGeo = geo.PointAt(param);
                        double newDist = pnt.DistanceToSquared(pntOnGeo);
                        if (newDist < closestDist)
                        {
                            closestDist = newDist;
                            markerId = markerData.Id;
                            groupIdx = i;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets the flag before reusing the OK path, which then closes the dialog.
        /// </summary>
        void OnActivateGripsClicked(object sender, EventArgs evt)
        {
            ActivateGripsOnClose = true;
            OnOkClicked(sender, evt);
        }

        /// <summary>
        /// UpdateNode pushes the final control values into the groups before the dialog closes.
        /// </summary>
        void OnOkClicked(object sender, EventArgs e)
        {
            UpdateNode();

            // These are the values that LoadMultiMarkerSetting recalls in the constructor when the
            // first group has no markers.
            MarkerMultiCmd.Instance.StoreMultiMarkerSetting((int)m_countUpDown.Value, (int)m_lengthPercentageUpDown.Value, (int)m_distancePercentageUpDown.Value);

            Connect = m_connectChk.Checked.GetValueOrDefault();

            DialogResult = DialogResult.Ok;
            Close();
        }
        #endregion
    }
}
