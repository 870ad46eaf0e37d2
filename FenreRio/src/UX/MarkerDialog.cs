/*
 * Provides a dialog for editing one marker node on a parent curve. Its controls are steppers for
 * height, cap size and offset, four shape radio buttons, two flip buttons and an on-curve check
 * box. Each control change goes through DrawPreview, which copies the controls into the node with
 * UpdateNode and puts the rebuilt curve into DynamicDraw. The Repick button lets the user pick
 * points on the base curve to set the node's DistanceFromStart and DistanceFromEnd, either by
 * moving the start and end points or by sliding the whole marker by its midpoint. The
 * m_inhibitEvents flag keeps the coupled height and offset handlers from triggering each other.
 */
using Eto.Forms;
using Rhino;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Commands;
using IxdeTo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using Rhino.Display;
using Rhino.UI;
namespace FenreRio.UX
{
    public class MarkerDialog : PatternNodeEtoDialog
    {
        /// <summary>
        /// The node is edited in place: UpdateNode writes the control values into it before every
        /// preview and again on OK.
        /// </summary>
        private MarkerNode m_node;
        /// <summary>
        /// Set while one coupled handler changes another control, so that control's handler returns
        /// at once instead of writing back and looping.
        /// </summary>
        private bool m_inhibitEvents;
        private GroupBox m_sizeBox;
        private ImageView m_heightImage;
        private CustomEtoNumericStepper m_heightStepper;
        private Button m_flipBtn;
        private ImageView m_widthImage;
        private CustomEtoNumericStepper m_widthStepper;
        private Button m_capFlipBtn;
        private ImageView m_offsetImage;
        private CustomEtoNumericStepper m_offsetStepper;
        private CheckBox m_onCurveChk;
        private ImageView m_onCurveImage;
        private GroupBox m_shapeBox;
        private RadioButton m_shapeRadio1;
        private RadioButton m_shapeRadio2;
        private RadioButton m_shapeRadio3;
        private RadioButton m_shapeRadio4;
        private ImageView m_shapeImage1;
        private ImageView m_shapeImage2;
        private ImageView m_shapeImage3;
        private ImageView m_shapeImage4;
        private Button m_pickPositionBtn;
        private Button m_okBtn;

        /// <summary>
        /// Constructor
        /// </summary>
        public MarkerDialog(MarkerNode node)
        {
            // Keep the pattern node
            m_node = node;
            ID = $"{nameof(MarkerDialog)}";

            // InitializeComponent must run first because the next three calls use the controls it
            // creates. The handlers are attached only after FillForm, so the values FillForm sets
            // do not trigger the height and offset coupling.
            InitializeComponent();
            LocalizeForm();
            FillForm();
            SetupIcons();

            // Map keys and mouse buttons to actions
            MapEvents();

            // When form is shown, set the radio button for the right shape
            Shown += (s, e) => {
                // Checking a radio raises its CheckedChanged, which calls DrawPreview, so the
                // preview picks up the stored shape. A shape that matches no case leaves the
                // radios unchanged.
                switch (m_node.Shape)
                {
                    case MarkerNode.ShapeType.Square: m_shapeRadio1.Checked = true; break;
                    case MarkerNode.ShapeType.Rounded: m_shapeRadio2.Checked = true; break;
                    case MarkerNode.ShapeType.RoundedNoCap: m_shapeRadio3.Checked = true; break;
                    case MarkerNode.ShapeType.Line: m_shapeRadio4.Checked = true; break;
                }
            };
            // With on-curve checked, the offset is kept at half the height so the marker stays
            // centred on the curve, e.g. height 4 gives offset 2. The flag stops the offset
            // handler from then recomputing the height.
            m_heightStepper.ValueChanged += (s, e) => {
                if (m_inhibitEvents) return;
                m_inhibitEvents = true;
                if (m_onCurveChk.Checked.GetValueOrDefault())
                    m_offsetStepper.Value = m_heightStepper.Value * 0.5;
                DrawPreview();
                m_inhibitEvents = false;
            };
            // This is the inverse of the height rule, e.g. offset 1.5 gives height 3.
            m_offsetStepper.ValueChanged += (s, e) =>
            {
                if (m_inhibitEvents) return;
                m_inhibitEvents = true;
                if (m_onCurveChk.Checked.GetValueOrDefault())
                    m_heightStepper.Value = m_offsetStepper.Value * 2.0;
                DrawPreview();
                m_inhibitEvents = false;
            };
            m_widthStepper.ValueChanged += (s, e) => DrawPreview();
            m_shapeRadio1.CheckedChanged += DrawPreview;
            m_shapeRadio2.CheckedChanged += DrawPreview;
            m_shapeRadio3.CheckedChanged += DrawPreview;
            m_shapeRadio4.CheckedChanged += DrawPreview;
            // The flip states live only on the node, with no control behind them, so UpdateNode
            // never overwrites them.
            m_flipBtn.Click += (snd, e) => { m_node.OffsetFlip = !m_node.OffsetFlip; DrawPreview(); };
            m_capFlipBtn.Click += (snd, e) => { m_node.CapFlip = !m_node.CapFlip; DrawPreview(); };
            // This runs on every toggle, whether the box becomes checked or unchecked, as long as
            // the box is enabled. It sets the offset to half the node's MarkerHeight, which is the
            // height UpdateNode last stored. The flag stops the offset handler from changing the
            // height in response.
            m_onCurveChk.CheckedChanged += (s, e) =>
            {
                if (m_inhibitEvents) return;
                m_inhibitEvents = true;
                if (m_onCurveChk.Enabled)
                {
                    m_offsetStepper.Value = m_node.MarkerHeight * 0.5;
                    DrawPreview();
                }
                m_inhibitEvents = false;
            };
            m_pickPositionBtn.Click += OnEditMarker;
            m_okBtn.Click += OnOkClicked;
        }

        public override void SetDefaultButton()
        {
            DefaultButton = m_okBtn;
        }

        private void SetupIcons()
        {
            m_heightImage.Image = Icons.ic_marker_height_24.ToEto();
            m_offsetImage.Image = Icons.ic_marker_offset_24.ToEto();
            m_widthImage.Image = Icons.ic_marker_cap_size_24.ToEto();
            m_onCurveImage.Image = Icons.ic_marker_position_on_curve_24.ToEto();
            m_shapeImage1.Image = Icons.ic_marker_type1_24.ToEto();
            m_shapeImage2.Image = Icons.ic_marker_type2_24.ToEto();
            m_shapeImage3.Image = Icons.ic_marker_type3_24.ToEto();
            m_shapeImage4.Image = Icons.ic_marker_type4_24.ToEto();
            m_flipBtn.Image = Icons.ic_marker_flip_24.ToEto();
            m_capFlipBtn.Image = Icons.ic_marker_cap_flip_24.ToEto();
            m_pickPositionBtn.Image = Icons.ic_pickon_curve_position_24.ToEto();
        }

        protected override void FillForm()
        {
            m_heightStepper.Value = m_node.MarkerHeight;
            m_widthStepper.Value = m_node.CapSize;
            m_offsetStepper.Value = m_node.BaselineOffset;
            // The box starts checked only when the stored values match exactly, e.g. height 3 with
            // offset 1.5.
            m_onCurveChk.Checked = m_node.BaselineOffset == (m_node.MarkerHeight * 0.5);
            DrawPreview();
        }

        /// <summary>
        /// Set text value.
        /// </summary>
        protected void LocalizeForm()
        {
            // Form
            Title = I18n.Tr("Marker properties");

            m_sizeBox.Text = I18n.Tr("Size and position");
            m_shapeBox.Text = I18n.Tr("Shape");
            m_pickPositionBtn.Text = I18n.Tr("Repick");
            m_okBtn.Text = I18n.Tr("OK");
            m_heightImage.ToolTip = I18n.Tr("Marker height");
            m_offsetImage.ToolTip = I18n.Tr("Offset distance");
            m_flipBtn.ToolTip = I18n.Tr("Flip offset (T)");
            m_onCurveChk.ToolTip = I18n.Tr("Force marker on curve (R)");
            m_widthImage.ToolTip = I18n.Tr("Cap size");
            m_capFlipBtn.ToolTip = I18n.Tr("Flip cap (E)");
            // The key hint is added after translation, so it stays the same in every language.
            m_pickPositionBtn.ToolTip = $"{I18n.Tr("Select endpoints on the curve")} (W)";
        }

        protected override void MapEvents()
        {
            // Each shortcut reuses the control's own click or toggle, so it takes the same handler
            // path as the mouse. R flips the check box and so raises its CheckedChanged. The Grave
            // key and the alternate mouse button both confirm like OK.
            MapKey(Keys.T, () => m_flipBtn.PerformClick());
            MapKey(Keys.E, () => m_capFlipBtn.PerformClick());
            MapKey(Keys.W, () => m_pickPositionBtn.PerformClick());
            MapKey(Keys.R, () => m_onCurveChk.Checked = !m_onCurveChk.Checked);
            MapKey(Keys.Grave, () => m_okBtn.PerformClick());
            MapMouseButton(MouseButtons.Alternate, () => m_okBtn.PerformClick());
        }

        /// <summary>
        /// The checks run in order, so if no radio is checked the node keeps its current Shape.
        /// </summary>
        private void UpdateNode()
        {
            m_node.MarkerHeight = m_heightStepper.Value;
            m_node.BaselineOffset = m_offsetStepper.Value;
            m_node.CapSize = m_widthStepper.Value;
            if (m_shapeRadio1.Checked) m_node.Shape = MarkerNode.ShapeType.Square;
            if (m_shapeRadio2.Checked) m_node.Shape = MarkerNode.ShapeType.Rounded;
            if (m_shapeRadio3.Checked) m_node.Shape = MarkerNode.ShapeType.RoundedNoCap;
            if (m_shapeRadio4.Checked) m_node.Shape = MarkerNode.ShapeType.Line;
        }

        /// <summary>
        /// The optional parameters let this method serve directly as a CheckedChanged handler. It
        /// syncs the node, draws with a 3-pixel scaled line when the node is highlighted and 1
        /// pixel otherwise, and builds the curve with RhinoMath.UnsetValue for both distance
        /// arguments.
        /// </summary>
        private void DrawPreview(object sender = null, EventArgs e = null)
        {
            UpdateNode();
            if (m_node.ShouldBeHighlighted(null))
                DynamicDraw.CurveThickness = Utility.ScalePixels(3);
            else
                DynamicDraw.CurveThickness = Utility.ScalePixels(1);
            DynamicDraw.CurveToDraw = m_node.CreateGeometry(m_node.GetParentGeometry("", true), RhinoMath.UnsetValue, RhinoMath.UnsetValue);
            m_node.GetDoc().Views.Redraw();
        }

        private void OnOkClicked(object sender, EventArgs e)
        {
            UpdateNode();
            DialogResult = DialogResult.Ok;
            Close();
        }

        void OnEditMarker(object sender, EventArgs e)
        {
            // Picking runs inside the callback given to PatternNodePushButton. The DrawPreview
            // call after it refreshes the preview with any new distances.
            PatternNodePushButton((snd, args) => {

                bool pickingMiddleKnot = false;
                RhinoDoc doc = m_node.GetDoc();
                Curve baseCurve = m_node.GetParentGeometry("", true);
                double prevStartDist = m_node.DistanceFromStart, prevEndDist = m_node.DistanceFromEnd;
                double baseWholeLength = baseCurve.GetLength();
                double markerLength;
                Point3d midPt;
                // The marker's current midpoint is found from its stored distances. In this case
                // the marker lies between its ends, e.g. length 10, start 2, end 3 gives a marker
                // length of 5 and a midpoint at 4.5.
                if (m_node.StartParam < m_node.EndParam)
                {
                    markerLength = baseWholeLength - prevStartDist - prevEndDist;
                    midPt = baseCurve.PointAtLength(prevStartDist + markerLength * 0.5);
                }
                else if (baseCurve.IsClosed)
                {
                    // On a closed curve the marker wraps past the seam. E.g. length 10, start 8,
                    // end 7 means it ends at 3, so its length is 20-8-7=5 and its midpoint is
                    // 8-10+2.5=0.5. A negative midpoint, e.g. -0.25, is shifted to 9.75.
                    markerLength = (2 * baseWholeLength) - prevStartDist - prevEndDist;
                    var midParam = prevStartDist - baseWholeLength + (markerLength * 0.5);
                    if (midParam < 0)
                        midParam += baseWholeLength;
                    midPt = baseCurve.PointAtLength(midParam);
                }
                else
                {
                    // On an open curve, e.g. length 10, start 7, end 6, the span is from 4 to 7:
                    // the marker length is 3 and the midpoint is 10-6+1.5=5.5.
                    markerLength = (prevStartDist + prevEndDist) - baseWholeLength;
                    var midParam = baseWholeLength - prevEndDist + (markerLength * 0.5);
                    midPt = baseCurve.PointAtLength(midParam);
                }

                CustomDrawDelegate drawer = (Rhino.Display.DrawEventArgs ev) =>
                {
                    ev.Display.DrawPoint(midPt, Rhino.Display.PointStyle.Simple, 3, System.Drawing.Color.Purple);
                };

                // The purple midpoint dot stays visible during the first pick, and every exit path
                // clears it.
                DynamicDraw.DrawFunc = drawer;
                doc.Views.Redraw();

                Point3d startPt;
                using (GetPoint gp = new GetPoint())
                {
                    gp.SetCommandPrompt(I18n.Tr("Select a new start point of the marker, or the middle one to move it"));
                    gp.Constrain(baseCurve, false);
                    // The snap point lets the user land exactly on the midpoint. The 0.01
                    // tolerance check below then switches to middle mode, where the second pick
                    // moves the whole marker and keeps markerLength.
                    gp.AddSnapPoint(midPt);
                    // Cancel returns before the node is changed, so there is nothing to restore
                    // here.
                    if (gp.Get() == GetResult.Cancel)
                    {
                        DynamicDraw.DrawFunc = null;
                        return;
                    }
                    startPt = gp.Point();

                    if (startPt.EpsilonEquals(midPt, 0.01))
                        pickingMiddleKnot = true;
                }

                double t0;
                double endDist = RhinoMath.UnsetValue;
                baseCurve.ClosestPoint(startPt, out t0);
                // startDist is the arc length from the start of the curve domain to the picked
                // point.
                double startDist = baseCurve.GetLength(new Rhino.Geometry.Interval(baseCurve.Domain.T0, t0));

                int lineThickness = m_node.ShouldBeHighlighted(null) ? Utility.ScalePixels(3) : 1;
                Point3d endPt;
                using (GetPoint gpEnd = new GetPoint())
                {
                    gpEnd.SetCommandPrompt(I18n.Tr("Select end point of the marker"));
                    gpEnd.Constrain(baseCurve, false);

                    if (pickingMiddleKnot)
                    {
                        // In middle mode, each mouse move re-centres a marker of fixed length on
                        // the cursor. The lambda overwrites the captured startDist and endDist.
                        gpEnd.DynamicDraw += (object s, GetPointDrawEventArgs evt) => {
                            DistancesFromPoint(evt.CurrentPoint, baseCurve, markerLength, out startDist, out endDist);
                            Curve newCurve = m_node.CreateGeometry(baseCurve, startDist, endDist);
                            if (newCurve != null)
                                evt.Display.DrawCurve(newCurve, m_node.GetNodeColor(), lineThickness);
                        };
                    }
                    else
                    {
                        // When moving the end point, starting point is fixed
                        gpEnd.DynamicDraw += (object s, GetPointDrawEventArgs evt) => {
                            // endDist is measured back from the curve end, e.g. length 10 with the
                            // cursor at arc length 7 gives 3.
                            baseCurve.ClosestPoint(evt.CurrentPoint, out double endParam);
                            endDist = baseWholeLength - baseCurve.GetLength(new Rhino.Geometry.Interval(baseCurve.Domain.T0, endParam));
                            evt.Display.DrawPoint(baseCurve.PointAtEnd, System.Drawing.Color.White);
                            Curve newCurve = m_node.CreateGeometry(baseCurve, startDist, endDist);
                            if (newCurve != null)
                                evt.Display.DrawCurve(newCurve, m_node.GetNodeColor(), lineThickness);
                        };
                    }
                    // Any result other than a point puts back the distances saved before picking.
                    if (gpEnd.Get() != GetResult.Point)
                    {
                        DynamicDraw.DrawFunc = null;
                        m_node.DistanceFromStart = prevStartDist;
                        m_node.DistanceFromEnd = prevEndDist;
                        return;
                    }
                    endPt = gpEnd.Point();
                }
                if (pickingMiddleKnot)
                {
                    // Both distances are recomputed from the final point instead of relying on the
                    // last dynamic draw.
                    DistancesFromPoint(endPt, baseCurve, markerLength, out startDist, out endDist);
                    m_node.DistanceFromStart = startDist;
                    m_node.DistanceFromEnd = endDist;
                }
                else  // When moving the end point, starting point is fixed
                {
                    m_node.DistanceFromStart = startDist;
                    // endDist is still unset if the dynamic draw never ran, so it is computed from
                    // the picked point.
                    if (endDist == RhinoMath.UnsetValue)
                    {
                        baseCurve.ClosestPoint(endPt, out double endParam);
                        endDist = baseWholeLength - baseCurve.GetLength(new Rhino.Geometry.Interval(baseCurve.Domain.T0, endParam));
                    }
                    m_node.DistanceFromEnd = endDist;
                }
                DynamicDraw.DrawFunc = null;
            });
            DrawPreview();
        }

        /// <summary>
        /// Centres a marker of the given length at the point on the curve closest to pt. E.g. curve
        /// length 10, marker length 4, point at 1: a closed curve gives start 9 (wrapped from -1)
        /// and end 7, while an open curve clamps start to 0, which shortens the marker to 3.
        /// </summary>
        private static void DistancesFromPoint(Point3d pt, Curve baseCurve, double markerLength, out double startDist, out double endDist)
        {
            double baseWholeLength = baseCurve.GetLength();
            baseCurve.ClosestPoint(pt, out double displayParam);
            var displayLengthStart = baseCurve.GetLength(new Rhino.Geometry.Interval(baseCurve.Domain.Min, displayParam));
            startDist = displayLengthStart - (markerLength * 0.5);
            if (startDist < 0)
            {
                // Special case if near curve start: mean wrap around the curve
                if (baseCurve.IsClosed)
                    startDist = startDist + baseWholeLength;
                else
                    startDist = 0;
            }
            endDist = baseWholeLength - (displayLengthStart + (markerLength * 0.5));
            if (endDist < 0)
            {
                // Special case if near curve end: mean wrap around the curve
                if (baseCurve.IsClosed)
                    endDist = endDist + baseWholeLength;
                else
                    endDist = 0;
            }
        }

        /// <summary>
        /// Builds the controls and layout with English default texts, which LocalizeForm then
        /// replaces. Each radio is constructed with the previous one so all four form one group.
        /// The steppers do not go below 0 and step by 0.1 with two decimal places.
        /// </summary>
        private void InitializeComponent()
        {
            Title = "Marker properties";
            MinimumSize = new Eto.Drawing.Size(300, 100);
            Padding = (Eto.Drawing.Padding)4;
            m_sizeBox = new GroupBox { Text = "Size and position", ID = nameof(m_sizeBox) };
            m_heightImage = new ImageView { Style = "dflt-dlg-icon", ID = nameof(m_heightImage) };
            m_heightStepper = new CustomEtoNumericStepper { MinValue = 0, Increment = 0.1, DecimalPlaces = 2, ID = nameof(m_heightStepper) };
            m_flipBtn = new Button { Style = "dflt-dlg-sq-btn", ID = nameof(m_flipBtn) };
            m_widthImage = new ImageView { Style = "dflt-dlg-icon", ID = nameof(m_widthImage) };
            m_widthStepper = new CustomEtoNumericStepper { MinValue = 0, Increment = 0.1, DecimalPlaces = 2, ID = nameof(m_widthStepper) };
            m_capFlipBtn = new Button { Style = "dflt-dlg-sq-btn", ID = nameof(m_capFlipBtn) };
            m_offsetImage = new ImageView { Style = "dflt-dlg-icon", ID = nameof(m_offsetImage) };
            m_offsetStepper = new CustomEtoNumericStepper { MinValue = 0, Increment = 0.1, DecimalPlaces = 2, ID = nameof(m_offsetStepper) };
            m_onCurveChk = new CheckBox { ID = nameof(m_onCurveChk) };
            m_onCurveImage = new ImageView { Style = "dflt-dlg-icon", ID = nameof(m_onCurveImage) };

            m_sizeBox.Content = new TableLayout
            {
                Padding = (Eto.Drawing.Padding)4,
                Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows =
                {
                    new TableRow { Cells = { m_heightImage, m_heightStepper,
                        new TableLayout
                        {
                            Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                            Rows = { new TableRow(null, m_flipBtn, null) }
                        } }
                    },
                    new TableRow { Cells = { m_widthImage, m_widthStepper,
                        new TableLayout
                        {
                            Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                            Rows = { new TableRow(null, m_capFlipBtn, null) }
                        } }
                    },
                    new TableRow { Cells = { m_offsetImage, m_offsetStepper,
                        new TableLayout
                        {
                            Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                            Rows = { new TableRow(null, m_onCurveChk, m_onCurveImage, null) }
                        } }
                    }
                }
            };
            m_shapeBox = new GroupBox { Text = "Shape", ID = nameof(m_shapeBox) };
            m_shapeRadio1 = new RadioButton { ID = nameof(m_shapeRadio1) };
            m_shapeRadio2 = new RadioButton(m_shapeRadio1) { ID = nameof(m_shapeRadio2) };
            m_shapeRadio3 = new RadioButton(m_shapeRadio2) { ID = nameof(m_shapeRadio3) };
            m_shapeRadio4 = new RadioButton(m_shapeRadio3) { ID = nameof(m_shapeRadio4) };
            m_shapeImage1 = new ImageView { Style = "dflt-dlg-icon", ID = nameof(m_shapeImage1) };
            m_shapeImage2 = new ImageView { Style = "dflt-dlg-icon", ID = nameof(m_shapeImage2) };
            m_shapeImage3 = new ImageView { Style = "dflt-dlg-icon", ID = nameof(m_shapeImage3) };
            m_shapeImage4 = new ImageView { Style = "dflt-dlg-icon", ID = nameof(m_shapeImage4) };
            m_shapeBox.Content = new TableLayout
            {
                Padding = (Eto.Drawing.Padding)4,
                Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows =
                {
                    new TableRow { Cells = { m_shapeRadio1, m_shapeImage1, m_shapeRadio2, m_shapeImage2 } },
                    new TableRow { Cells = { m_shapeRadio3, m_shapeImage3, m_shapeRadio4, m_shapeImage4 } }
                }
            };
            m_pickPositionBtn = new Button { Text = "Repick", Style = "dflt-dlg-left-img-btn", ID = nameof(m_pickPositionBtn) };
            m_okBtn = new Button { Text = "OK", ID = nameof(m_okBtn) };

            Content = new TableLayout
            {
                Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, 8),
                Rows =
                {
                    new TableLayout
                    {
                        Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                        Rows =
                        {
                            new TableRow { Cells = { m_sizeBox, new TableLayout
                                {
                                    Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                                    Rows = { m_shapeBox, m_pickPositionBtn }
                                }
                            } }
                        }
                    },
                    new TableLayout
                    {
                        Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                        Rows = { new TableRow(null, m_okBtn) }
                    }
                }
            };
        }
    }
}
