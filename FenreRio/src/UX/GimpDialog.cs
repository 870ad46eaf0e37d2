/*
 * Shows a dialog for editing a GimpNode: two pattern scale factors, start and end distances along
 * the node's parent curve, a baseline offset, flip and reverse toggles and a blend flag. The
 * constructor reads the parent curve and the cached pattern curve, then builds, translates, fills
 * and wires the controls. Every control change runs DrawPreview, which copies all control values
 * into the node at once, so the node changes live and not only on OK. The pick buttons let the
 * user click a start or end point in the viewport, limited to the part of the curve that the other
 * limit leaves free.
 */
using System;
using System.Drawing;
using Rhino.Display;
using IxdeTo;
using Eto.Forms;
using Rhino;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI.Controls;
using Eto;
using Eto.Drawing;

namespace FenreRio.UX
{

    public class GimpDialog : PatternNodeEtoDialog
    {
        GimpNode m_node;
        Curve m_target;
        RhinoDoc m_doc;
        Curve m_patternCurve;
        GroupBox m_rescaleBox;
        ImageView m_scaleWidthImage, m_scaleHeightImage;

        CustomEtoNumericStepper m_scaleWidthStepper, m_scaleHeightStepper;
        GroupBox m_distanceBox;
        ImageView m_startDistImage, m_endDistImage;
        CustomEtoNumericStepper m_startDistStepper, m_endDistStepper;
        Button m_pickStartBtn, m_pickEndBtn;
    
        GroupBox m_offsetBox;
        ImageView m_offsetImage;
        CustomEtoNumericStepper m_offsetStepper;
        Button m_flipOffsetBtn, m_reverseCrvBtn;

        CheckBox m_blendChk;
        ImageView m_blendImage;
        Button m_okBtn;

        public GimpDialog(GimpNode node)
        {
            m_target = node.GetParentGeometry();
            m_node = node;
            m_doc = node.GetDoc();
            // The pattern curve is looked up in the registry by document id and the node's
            // PatternGeometryId, and only its cached curve is kept.
            m_patternCurve = NodeRegistry.Get(node.DocId, m_node.PatternGeometryId).GetCachedCurve();
            InitializeComponent();
            ID = nameof(GimpDialog);
            LocalizeForm();
            // FillForm has to run before MapEvents. Setting a stepper value with handlers attached
            // would run DrawPreview, and UpdateNode would then write still-unfilled controls back
            // into the node.
            FillForm();
            MapEvents();
            DrawPreview();
        }

        public override void SetDefaultButton() { DefaultButton = m_okBtn;}

        protected override void FillForm()
        {
            m_scaleWidthStepper.Value = m_node.ScaleX;
            m_scaleHeightStepper.Value = m_node.ScaleY;
            m_offsetStepper.Value = m_node.Offset;

            var targetLength = m_target.GetLength();

            // If the two limits cross, they are swapped so that start lies before end. With length
            // 10, start 7 and end 5, dummy is 5, end becomes 10-7=3 and start becomes 10-5=5. The
            // points at 7 and 5 trade places.
            if (m_node.DistanceFromStart > targetLength - m_node.DistanceFromEnd)
            {
                var dummy = m_node.DistanceFromEnd;
                m_node.DistanceFromEnd = Math.Max(0, targetLength - m_node.DistanceFromStart);
                m_node.DistanceFromStart = Math.Max(0, targetLength - dummy);
            }
            
            // Both steppers start capped at the full length, and the end value is clamped so it
            // can't pass the start. DrawPreview narrows these caps afterwards.
            m_startDistStepper.MaxValue = targetLength;
            m_startDistStepper.Value = Math.Min(m_node.DistanceFromStart, targetLength);
            var startDist = m_startDistStepper.Value;
            m_endDistStepper.MaxValue = targetLength;
            m_endDistStepper.Value = Math.Min(m_node.DistanceFromEnd, targetLength - startDist);

            m_blendChk.Checked = m_node.BlendPatterns;

            m_scaleWidthImage.Image = EtoUtils.ToEto(Icons.ic_gimp_line_H_scale_24);
            m_scaleHeightImage.Image = EtoUtils.ToEto(Icons.ic_gimp_line_V_scale_24);
            m_startDistImage.Image = EtoUtils.ToEto(Icons.ic_gimp_offset_start_24);
            m_endDistImage.Image = EtoUtils.ToEto(Icons.ic_gimp_offset_end_24);
            m_pickStartBtn.Image = EtoUtils.ToEto(Icons.ic_pickon_curve_position_24);
            m_pickEndBtn.Image = EtoUtils.ToEto(Icons.ic_pickon_curve_position_24);
            m_offsetImage.Image = EtoUtils.ToEto(Icons.ic_gimp_offset_24);
            m_flipOffsetBtn.Image = EtoUtils.ToEto(Icons.ic_gimp_line_flip_24);
            m_reverseCrvBtn.Image = EtoUtils.ToEto(Icons.ic_gimp_line_reverse_24);
            m_blendImage.Image = EtoUtils.ToEto(Icons.ic_gimp_blend_curve_24);
       
        }
        
        protected void LocalizeForm()
        {
            Title = I18n.Tr("Gimp line properties");
            m_rescaleBox.Text = I18n.Tr("Pattern rescale factors");
            m_distanceBox.Text = I18n.Tr("Begin/end offsets");
            
            m_scaleWidthImage.ToolTip = I18n.Tr("Scale along X axis");
            m_scaleHeightImage.ToolTip = I18n.Tr("Scale along Y axis");
            m_startDistImage.ToolTip = I18n.Tr("Distance from start");
            m_endDistImage.ToolTip = I18n.Tr("Distance from end");
            // The shortcut suffix is joined before the I18n.Tr call, so the text looked up
            // includes it. The letters match the keys mapped in MapEvents.
            m_pickStartBtn.ToolTip = I18n.Tr("Pick start point" + " (W)");
            m_pickEndBtn.ToolTip = I18n.Tr("Pick end point" + " (E)");
            m_offsetImage.ToolTip = I18n.Tr("Baseline offset");
            m_blendChk.ToolTip = I18n.Tr("Blend curve" + " (R)");
            m_flipOffsetBtn.ToolTip = I18n.Tr("Flip curve" + " (T)");
            m_reverseCrvBtn.ToolTip = I18n.Tr("Reverse direction");
            
        }

        /// <summary>
        /// Flip and reverse change node flags directly, because no control holds their state and
        /// UpdateNode leaves them alone.
        /// </summary>
        protected override void MapEvents()
        {
            m_scaleWidthStepper.ValueChanged += (s, e) => DrawPreview(s, e);
            m_scaleHeightStepper.ValueChanged += (s, e) => DrawPreview(s, e);
            m_startDistStepper.ValueChanged += (s, e) => DrawPreview(s, e);
            m_endDistStepper.ValueChanged += (s, e) => DrawPreview(s, e);
            m_offsetStepper.ValueChanged += (s, e) => DrawPreview(s, e);
            m_pickStartBtn.Click += PickPoint;
            m_pickEndBtn.Click += PickPoint;
            m_blendChk.CheckedChanged += DrawPreview;
            m_flipOffsetBtn.Click += (sender, e) =>
            {
                m_node.Flip = !m_node.Flip;
                DrawPreview();
            };
            m_reverseCrvBtn.Click += (sender, e) =>
            {
                m_node.Reverse = !m_node.Reverse;
                DrawPreview();
            };
            m_okBtn.Click += OnOkClicked;

            MapKey(Keys.T, () => m_flipOffsetBtn.PerformClick());
            // Toggling the checkbox raises CheckedChanged, so the R key also redraws the preview.
            MapKey(Keys.R,  () => m_blendChk.Checked = !m_blendChk.Checked);
            MapKey(Keys.W,  () => m_pickStartBtn.PerformClick());
            MapKey(Keys.E,  () => m_pickEndBtn.PerformClick());
            MapKey(Keys.Space,  () => m_okBtn.PerformClick());
            MapMouseButton(MouseButtons.Alternate, () => m_okBtn.PerformClick());
            }

        /// <summary>
        /// Copies every stepper and the checkbox into the node. A null checkbox state is stored as
        /// false.
        /// </summary>
        private void UpdateNode()
        {
            m_node.ScaleX = m_scaleWidthStepper.Value;
            m_node.ScaleY = m_scaleHeightStepper.Value;
            m_node.DistanceFromStart = m_startDistStepper.Value;
            m_node.DistanceFromEnd = m_endDistStepper.Value;
            m_node.Offset = m_offsetStepper.Value;
            m_node.BlendPatterns = m_blendChk.Checked.GetValueOrDefault();
        }


        /// <summary>
        /// One handler serves both pick buttons, told apart by sender. For a start pick, the
        /// selectable piece runs from the curve start to the point at length minus DistanceFromEnd:
        /// with length 10 and end 3, only the first 7 units can be picked. An end pick mirrors this
        /// from DistanceFromStart to the curve end.
        /// </summary>
        private void PickPoint(object sender, EventArgs e)
        {
            var interval = new Interval();

            var inFront = true;
            var baseCurve = m_target.DuplicateCurve();
            var baseCurveLength = baseCurve.GetLength();
            if (sender == m_pickStartBtn)
            {
                // If the other limit already covers the whole curve (within 0.01), nothing is left
                // to pick, so the method returns before any prompt.
                if (Math.Abs(m_node.DistanceFromEnd - baseCurveLength) < 0.01)
                {
                    inFront = false;
                }
                baseCurve.LengthParameter(baseCurveLength - m_node.DistanceFromEnd, out double end);
                interval = new Interval(baseCurve.Domain.Min, end);
            }
            else
            {
                if (Math.Abs(m_node.DistanceFromStart - baseCurveLength) < 0.01)
                {
                    inFront = false;
                }
                baseCurve.LengthParameter(m_node.DistanceFromStart, out double start);
                interval = new Interval(start, baseCurve.Domain.Max);
            }

            if (!inFront)
                return;
            
            var selectableCurve = baseCurve.Trim(interval);
            
            // The interactive pick runs inside the callback passed to PatternNodePushButton. The
            // side not being picked keeps UnsetValue, as DrawPreview passes for both.
            PatternNodePushButton((snd, args) =>
            {
                double startDist = RhinoMath.UnsetValue;
                double endDist = RhinoMath.UnsetValue;
                using (GetPoint gp = new GetPoint())
                {
                    // The point is held on the trimmed piece. Passing false disallows picking off
                    // the curve.
                    gp.Constrain(selectableCurve, false);
                    if (sender == m_pickStartBtn)
                        gp.SetCommandPrompt(I18n.Tr("Pick the point to start from"));
                    else
                        gp.SetCommandPrompt(I18n.Tr("Pick the point where to end"));
                    gp.DynamicDraw += (sndr, evt) =>
                    {
                        // The parameter is found on the full curve, so distances are measured from
                        // the start of the whole target and not of the trimmed piece.
                        baseCurve.ClosestPoint(evt.CurrentPoint, out double t);
                        if (sender == m_pickStartBtn)
                        {
                            startDist = baseCurve.GetLength(new Interval(baseCurve.Domain.Min, t));
                        }
                        else
                        {
                            // The end distance is the length from t to the curve end: on a 10-unit
                            // curve, a point 6 units in gives 4.
                            endDist = baseCurve.GetLength() - 
                                      baseCurve.GetLength(new Interval(baseCurve.Domain.Min, t));
                            if (t == baseCurve.Domain.Min)
                                endDist = 0;
                        }

                        // Each mouse move regenerates the geometry with the candidate distance and
                        // draws it in the node's color.
                        var temp = m_node.CreateGeometry(baseCurve, m_patternCurve, startDist, endDist);
                        if (temp != null)
                            evt.Display.DrawCurve(temp, m_node.GetNodeColor());
                    };
                    // A cancel or any non-point result leaves the node and the steppers unchanged.
                    if (gp.Get() != GetResult.Point)
                        return;
                }

                if (startDist != RhinoMath.UnsetValue)
                {
                    // The picked value is clamped to the stepper's current maximum. Setting Value
                    // then raises ValueChanged, which redraws the preview.
                    m_node.DistanceFromStart = Math.Min(m_startDistStepper.MaxValue, startDist);
                    m_startDistStepper.Value = m_node.DistanceFromStart;
                }
                if (endDist != RhinoMath.UnsetValue)
                {
                    m_node.DistanceFromEnd = Math.Min(m_endDistStepper.MaxValue,endDist); 
                    m_endDistStepper.Value = m_node.DistanceFromEnd;
                }
            });
            
            
        }

        /// <summary>
        /// The optional parameters let this method serve both as an event handler and as a direct
        /// call. UpdateNode runs first so that CreateGeometry sees the current values. A null
        /// result keeps the previously drawn curve.
        /// </summary>
        private void DrawPreview(object? sender = null, EventArgs? e = null)
        {
            UpdateNode();
            var generatedGeo = m_node.CreateGeometry(m_target, m_patternCurve, 
                RhinoMath.UnsetValue, RhinoMath.UnsetValue);
            if(generatedGeo != null)
                DynamicDraw.CurveToDraw = generatedGeo;
            
            var targetLength = m_target.GetLength();
            // Each limit is capped at length minus the other, so start plus end never exceeds the
            // length. With length 10 and end 3, start can reach at most 7.
            m_startDistStepper.MaxValue = Math.Max(0, targetLength - m_node.DistanceFromEnd);
            m_endDistStepper.MaxValue = Math.Max(0, targetLength - m_node.DistanceFromStart);

            // Markers are drawn at the start point in green and the end point in red. The end
            // point sits at length minus DistanceFromEnd.
            var startPt = m_target.PointAtLength(m_node.DistanceFromStart);
            var endPt = m_target.PointAtLength(targetLength - m_node.DistanceFromEnd);
            DynamicDraw.DrawFunc = (view) =>
            {
                view.Display.DrawPoint(startPt, System.Drawing.Color.LightGreen);
                view.Display.DrawPoint(endPt, System.Drawing.Color.Red);
            };
            m_doc.Views.Redraw();
            
        }

        private void OnOkClicked(object? sender, EventArgs? e)
        {
            // The controls are copied once more so the node holds the final values when the dialog
            // closes with Ok.
            UpdateNode();
            DialogResult = DialogResult.Ok;
            Close();
        }
        
        /// <summary>
        /// Lays out the scale, distance and offset boxes side by side, with OK below on the right.
        /// Scale steppers stop at 0.01, distance steppers at 0, and offset has no minimum. The
        /// English titles set here are replaced by LocalizeForm.
        /// </summary>
        private void InitializeComponent()
        {
            Title = "Gimp line properties";
            MinimumSize = new Eto.Drawing.Size(350, 100);
            Padding = 4;


            
            m_rescaleBox = new GroupBox() { Text = "Pattern rescale factors", ID = nameof(m_rescaleBox)};
            m_scaleWidthImage = new ImageView() {Style = "dflt-dlg-icon", ID = nameof(m_scaleWidthImage)};
            m_scaleHeightImage = new ImageView() {Style = "dflt-dlg-icon", ID = nameof(m_scaleHeightImage)};
            m_scaleWidthStepper = new CustomEtoNumericStepper() { MinValue = 0.01, Increment = 0.1, DecimalPlaces = 2, ID = nameof(m_scaleWidthStepper)};
            m_scaleHeightStepper = new CustomEtoNumericStepper() { MinValue = 0.01, Increment = 0.1, DecimalPlaces = 2, ID = nameof(m_scaleHeightStepper)};
            m_rescaleBox.Content = new TableLayout()
            {
                Padding = 4,
                Spacing = new (EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows =
                {
                    new TableRow() { Cells =
                        { m_scaleWidthImage, m_scaleWidthStepper } },
                    new TableRow() { Cells =
                        { m_scaleHeightImage, m_scaleHeightStepper } }
                }
            };
          
            
            
            
            m_distanceBox = new GroupBox() { Text = "Begin/end offsets", ID = "m_startEndBox" };
            m_startDistImage = new ImageView() {Style = "dflt-dlg-icon", BackgroundColor = Colors.LightGreen, ID = "m_beginImage"};
            m_endDistImage = new ImageView() {Style = "dflt-dlg-icon", BackgroundColor = Colors.Coral, ID = "m_endImage"};
            m_startDistStepper = new CustomEtoNumericStepper() { MinValue = 0, Increment = 0.1, DecimalPlaces = 2, ID = "m_beginStepper"};
            m_endDistStepper = new CustomEtoNumericStepper() { MinValue = 0, Increment = 0.1, DecimalPlaces = 2, ID = "m_endStepper"};
            m_pickStartBtn = new Button() {Style = "dflt-dlg-sq-btn", ID = "m_pickStartBtn"};
            m_pickEndBtn = new Button() { Style = "dflt-dlg-sq-btn", ID = "m_pickEndBtn"};
            m_distanceBox.Content = new TableLayout()
            {
                Padding = 4,
                Spacing = new (EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows =
                {
                    new TableRow() { Cells =
                        { m_startDistImage, m_startDistStepper, m_pickStartBtn } },
                    new TableRow() { Cells =
                        { m_endDistImage, m_endDistStepper, m_pickEndBtn } },
                }
            };
            
            
            m_offsetBox = new GroupBox() { Text = "Offset", ID = nameof(m_offsetBox)};
            m_offsetImage = new ImageView() {Style = "dflt-dlg-icon", ID = nameof(m_offsetImage)};
            m_offsetStepper = new CustomEtoNumericStepper() { Increment = 0.1, DecimalPlaces = 2, ID = nameof(m_offsetStepper)};
            m_flipOffsetBtn = new Button() { Style = "dflt-dlg-sq-btn", ID = nameof(m_flipOffsetBtn)};
            m_reverseCrvBtn = new Button() { Style = "dflt-dlg-sq-btn", ID = nameof(m_reverseCrvBtn)};
            m_blendChk = new CheckBox() {  ID = "m_connectPatternChk"};
            m_blendImage = new ImageView() {Style = "dflt-dlg-icon", ID = "m_connectPatternImage"};
            m_offsetBox.Content = new TableLayout()
            {
                Padding = 4,
                Spacing = new (EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows =
                {
                    new TableRow() { Cells = 
                        { m_offsetImage, m_offsetStepper } },
                    new TableRow() { Cells = 
                        { m_flipOffsetBtn, new TableLayout() 
                            {
                                Spacing = new (EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                                Rows =
                                {
                                    new TableRow() { Cells =
                                        {null, m_reverseCrvBtn, m_blendChk, m_blendImage, null } }
                                }
                            } } }
                }
            };
            m_okBtn = new Button { Text = "OK", ID = nameof(m_okBtn)  };

            Content = new TableLayout()
            {
                Rows = 
                {
                    new TableLayout()
                    {
                        Padding = 4,
                        Spacing = new (EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                        Rows =
                        {
                            new TableRow() { Cells =
                                {m_rescaleBox, m_distanceBox, m_offsetBox } }
                        }
                    },
                    new TableLayout()
                    {
                        Padding = 4,
                        Spacing = new (EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                        Rows =
                        {
                            new TableRow() { Cells =
                                {null,m_okBtn } }
                        }
                    }
                }
            };
        }
    }
}
