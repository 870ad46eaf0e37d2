/*
 * A modal Eto dialog for editing a curve node's anchor points, each holding a normalized curve
 * parameter, a scale amount from 0 to 1 and an X/Y anchor mode, together with the grade center
 * they refer to. The single-node constructor works on a copy of the node's points, and the caller
 * reads the result back through AnchorPoints and Center. The multi-node constructor only seeds the
 * shared scale and mode controls and disables the point tools. Picking buttons run Rhino GetPoint
 * prompts inside PatternNodePushButton and update m_anchorPoints and m_ptIndex, the selected point
 * that the slider, stepper and checkboxes then edit. m_inhibitEvent stops programmatic control
 * changes from feeding back into the handlers, and DrawPreview redraws the state on every view
 * refresh.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Eto;
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using IxdeTo.Grade;
using Rhino;
using Rhino.Geometry;
using Rhino.UI;
using Color = System.Drawing.Color;

 
namespace FenreRio.UX
{

    public class AnchorPointDialog : PatternNodeEtoDialog
    {
        #region members
       
        /// <summary>
        /// Set only by the single-node constructor and null in multi-node mode, where m_multiNodes
        /// is used instead.
        /// </summary>
        BaseCurveNode m_node;
        List<BaseCurveNode> m_multiNodes;
        /// <summary>
        /// Curve fetched once at construction; anchor positions are computed on it from
        /// NormalParam. It is null in multi-node mode, where the point buttons stay disabled.
        /// </summary>
        Curve m_nodeCurve;
        List<GradeAnchorPoint> m_anchorPoints = new List<GradeAnchorPoint>(); // Only because allows better management later
        /// <summary>
        /// Index into m_anchorPoints of the point being edited, or -1 when none is selected; the
        /// scale and axis handlers write to this point only.
        /// </summary>
        int m_ptIndex = -1;
        /// <summary>
        /// While true, the slider, stepper and checkbox handlers return at once, so values set by
        /// code are not written back into points or rules.
        /// </summary>
        bool m_inhibitEvent;
        GradeCenter m_gradeCenter;
        Eto.Forms.Label m_scaleLbl; 
        CustomEtoNumericStepper m_scaleStepper;
        CheckBox m_scaleXChk;
        CheckBox m_scaleYChk;
        Button m_addPtBtn;
        Button m_selectPtBtn;
        Button m_removePtBtn;
        Button m_movePtBtn;
        Button m_gradeCenterBtn;
        Slider m_scaleAmountSlider;
        Button m_okBtn;
        RhinoDoc m_doc;
 
        #endregion

        #region constructors

        public AnchorPointDialog(List<BaseCurveNode> nodes, GradeCenter center)
        {
            m_multiNodes = nodes;
            m_gradeCenter = center;
            // The document is taken from the first node, so the list must not be empty.
            m_doc = nodes[0].GetDoc();
            InitializeComponent();
            LocalizeForm();
            MapEvents();
            SetUpIcons();
            // The events are already mapped at this point, so the flag keeps the checkbox and
            // slider settings below from reaching the handlers.
            m_inhibitEvent = true;
            m_scaleXChk.Checked = false;
            m_scaleXChk.BackgroundColor = EtoUtils.ToEto(Color.FromArgb(100, Rhino.ApplicationSettings.AppearanceSettings.GridXAxisLineColor));
            m_scaleYChk.Checked = false;
            m_scaleYChk.BackgroundColor = EtoUtils.ToEto(Color.FromArgb(100, Rhino.ApplicationSettings.AppearanceSettings.GridYAxisLineColor));
            m_scaleAmountSlider.Value = Convert.ToInt32(100);
            m_scaleStepper.Value = m_scaleAmountSlider.Value;
            double amount = -1;
            // A checkbox ends up checked if the first point of any visited node has that axis bit,
            // and a node without points counts as AnchorXY. A common scale is shown only when
            // every node has at most one point and all single-point nodes share the same
            // ScaleAmount. For example, amounts 0.5 and 0.5 give 50, while 0.5 and 0.7 reset to -1
            // and the slider stays at 100. A break also ends the checkbox scan for the remaining
            // nodes.
            foreach (var n in m_multiNodes)
            {
                int mode = n.AnchorPoints.Count > 0 ? (int)(n.AnchorPoints[0].Mode) : (int)AnchorMode.AnchorXY;
                if ((mode & (int)AnchorMode.AnchorX) != 0)
                {
                    m_scaleXChk.Checked = true;
                }
                if ((mode & (int)AnchorMode.AnchorY) != 0)
                {
                    m_scaleYChk.Checked = true;
                }
                if (amount != -1)
                {
                    if (n.AnchorPoints.Count > 1)
                    {
                        amount = -1;
                        break;
                    }
                    else if (n.AnchorPoints.Count == 1 && amount != n.AnchorPoints[0].ScaleAmount)
                    {
                        amount = -1;
                        break;
                    }
                }
                if (n.AnchorPoints.Count > 1)
                {
                    amount = -1;
                    break;
                }
                else if (amount == -1 && n.AnchorPoints.Count == 1)
                {
                    amount = n.AnchorPoints[0].ScaleAmount;
                }
                       
            }
            // -1 means no common value, so the default of 100 is kept.
            if (amount >= 0)
            {
                m_scaleAmountSlider.Value = Convert.ToInt32(amount * 100);
                m_scaleStepper.Value = m_scaleAmountSlider.Value;
            }
            
            m_inhibitEvent = false;
            // The point tools need m_nodeCurve, which only the single-node constructor sets.
            m_addPtBtn.Enabled = false;
            m_removePtBtn.Enabled = false;
            m_selectPtBtn.Enabled = false;
            m_movePtBtn.Enabled = false;
        }

        public override void SetDefaultButton()
        {
            DefaultButton = m_okBtn;
        }

        public AnchorPointDialog(BaseCurveNode node, GradeCenter center)
        {
            m_node = node;
            m_nodeCurve = node.GetCachedCurve();
            m_gradeCenter = center;
            m_doc = node.GetDoc();
            if (m_node.AnchorPoints != null)
            {
                // A copy, so add and remove operate on the dialog's list and the node's own list
                // is left as it was.
                m_anchorPoints = new List<GradeAnchorPoint>(node.AnchorPoints);
            }

            InitializeComponent();
            LocalizeForm();
            MapEvents();
            SetUpIcons();

            // With no points, the controls start at 100% on both axes, which is also what
            // OnOkClicked uses to build a default point.
            if (m_anchorPoints.Count == 0)
            {
                m_inhibitEvent = true;
                m_scaleAmountSlider.Value = Convert.ToInt32(100);
                m_scaleXChk.Checked = true;
                m_scaleYChk.Checked = true;
                m_inhibitEvent = false;
            }
            // A lone point is selected automatically so the controls edit it without a pick.
            if (m_anchorPoints.Count == 1)
            {
                m_ptIndex = 0;
            }

            FillForm();
            EnableDisableControls();
        }

        private void SetUpIcons()
        {
            m_addPtBtn.Image = EtoUtils.ToEto(Icons.ic_margin_point_add);
            m_selectPtBtn.Image = EtoUtils.ToEto(Icons.ic_margin_point_select);
            m_removePtBtn.Image = EtoUtils.ToEto(Icons.ic_margin_point_remove);
            m_movePtBtn.Image = EtoUtils.ToEto(Icons.ic_move_anchor_point_24);
            m_gradeCenterBtn.Image = EtoUtils.ToEto(Icons.ic_pick_point_24);
        }

        /// <summary>
        /// The add button is left alone here because adding needs no existing point.
        /// </summary>
        private void EnableDisableControls()
        {
            bool ena = m_anchorPoints.Count >= 1;
            m_selectPtBtn.Enabled = ena;
            m_movePtBtn.Enabled = ena;
            m_removePtBtn.Enabled = ena;
        }

        /// <summary>
        /// Asks for a point snapped to the grade centers until the pick resolves to a center
        /// through GetCenter, and then replaces m_gradeCenter. Osnap is temporarily limited to
        /// Point and restored on both exits. A cancel returns without changing the center or
        /// redrawing.
        /// </summary>
        private void OnChangeGradeCenter(object sender, EventArgs e)
        {
            PatternNodePushButton((s, evt) =>
            {
                var gp = GradeProcessor.FromDoc(m_doc);
                Point3d[] pts = gp.Centers.Select(x => x.Position).ToArray();
                var oldSnaps = Rhino.ApplicationSettings.ModelAidSettings.OsnapModes;
                Rhino.ApplicationSettings.ModelAidSettings.OsnapModes = Rhino.ApplicationSettings.OsnapModes.Point;
                using (Rhino.Input.Custom.GetPoint gp2 = new Rhino.Input.Custom.GetPoint())
                {
                    gp2.SetCommandPrompt(I18n.Tr("Please select the new grade center"));
                    gp2.AddSnapPoints(pts);
                    var needGet = true;
                    while (needGet)
                    {
                        var res = gp2.Get();
                        if (res != Rhino.Input.GetResult.Point)
                        {
                            // Back to original snap modes
                            Rhino.ApplicationSettings.ModelAidSettings.OsnapModes = oldSnaps;
                            return;
                        }
                        var center2 = gp.GetCenter(gp2.Point());
                        if (center2 != null)
                        {
                            m_gradeCenter = center2;
                            needGet = false;
                        }
                    }
                
                    // Back to original snap modes
                    Rhino.ApplicationSettings.ModelAidSettings.OsnapModes = oldSnaps;
                }
                
                m_doc.Views.Redraw();
            });
        }

        /// <summary>
        /// The shortcut letters appended to the tooltips match the keys bound in MapEvents.
        /// </summary>
        protected void LocalizeForm()
        {
            Title = I18n.Tr("Anchor points properties");
            m_scaleLbl.Text = I18n.Tr("Scale amount");
            m_addPtBtn.ToolTip = I18n.Tr("Add a new anchoring point") + " (E)";
            m_selectPtBtn.ToolTip = I18n.Tr("Select an anchoring point") + " (R)";
            m_removePtBtn.ToolTip = I18n.Tr("Remove an anchoring point") + " (T)";
            m_gradeCenterBtn.ToolTip = I18n.Tr("Select the grading center to use") + " (W)";
            m_movePtBtn.ToolTip = I18n.Tr("Move anchor point along the curve") + " (D)";
        }
    
        protected override void MapEvents()
        {
            m_addPtBtn.Click += OnAddPoint;
            m_selectPtBtn.Click += OnSelectPoint;
            m_removePtBtn.Click += OnRemovePoint;
            m_movePtBtn.Click += OnMoveAnchorPoint;
            m_gradeCenterBtn.Click += OnChangeGradeCenter;
            m_scaleAmountSlider.ValueChanged += OnBarAmountChanged;
            m_scaleStepper.ValueChanged += OnUpDownAmountChanged;
            m_okBtn.Click += OnOkClicked;
            m_scaleXChk.CheckedChanged += OnCheckLockChanged;
            m_scaleYChk.CheckedChanged += OnCheckLockChanged;
            // DrawPreview is hooked into the dynamic display, so every Redraw call in the handlers
            // refreshes the preview of points and labels.
            DynamicDraw.DrawFunc = DrawPreview;
            m_doc.Views.Redraw();
            MapKey(Keys.E, () => m_addPtBtn.PerformClick());
            MapKey(Keys.R, () => m_selectPtBtn.PerformClick());
            MapKey(Keys.T, () => m_removePtBtn.PerformClick());
            MapKey(Keys.D, () => m_movePtBtn.PerformClick());
            MapKey(Keys.W, () => m_gradeCenterBtn.PerformClick());
            // Insert and the alternate (right) mouse button both confirm the dialog just like the
            // OK button.
            MapKey(Keys.Insert, () => m_okBtn.PerformClick());
            MapMouseButton(MouseButtons.Alternate, () => m_okBtn.PerformClick());
        }

        /// <summary>
        /// The controls are reset to 100 first and then loaded from the selected point if there is
        /// one. With no selection only the scale is reset, and the checkboxes keep their state. For
        /// example, ScaleAmount 0.35 shows as 35 on both slider and stepper.
        /// </summary>
        protected override void FillForm()
        {
            m_inhibitEvent = true;
            m_scaleAmountSlider.Value = Convert.ToInt32(100);
            m_scaleStepper.Value = m_scaleAmountSlider.Value;
            if (m_ptIndex > -1)
            {
                var pt = m_anchorPoints[m_ptIndex];
                m_scaleAmountSlider.Value = Convert.ToInt32(pt.ScaleAmount * 100);
                m_scaleStepper.Value = m_scaleAmountSlider.Value;
                m_scaleXChk.Checked = ((int)pt.Mode & (int)AnchorMode.AnchorX) != 0;
                m_scaleYChk.Checked = ((int)pt.Mode & (int)AnchorMode.AnchorY) != 0;
            }
            m_inhibitEvent = false;
        }

        #endregion

        #region window members
        public List<GradeAnchorPoint> AnchorPoints => m_anchorPoints;
        public GradeCenter Center => m_gradeCenter;
        /// <summary>
        /// Exactly one checked box gives that single axis; both or neither give AnchorXY. Checked
        /// is nullable, so it is compared against true, and null counts as unchecked.
        /// </summary>
        public AnchorMode AnchorMode
        {
            get
            {
                // Xor
                if (m_scaleXChk.Checked == true && m_scaleYChk.Checked != true)
                {
                    return AnchorMode.AnchorX;
                }
                else if (m_scaleXChk.Checked != true && m_scaleYChk.Checked == true)
                {
                    return AnchorMode.AnchorY;
                }
                return AnchorMode.AnchorXY;
            }
        }

        #endregion

        #region window events
        void OnOkClicked(object sender, EventArgs evt)
        {
            // With no point at all, one is created at domain parameter 0.5 using the current scale
            // and mode; a stepper value of 80 gives ScaleAmount 0.8. In multi-node mode the list
            // is always empty, so the caller always receives exactly this one point.
            if (m_anchorPoints.Count == 0)
            {
                m_anchorPoints.Add(new GradeAnchorPoint() { NormalParam = 0.5, ScaleAmount = m_scaleStepper.Value.ToDouble() / 100.0, Mode = AnchorMode});
            }
            DialogResult = DialogResult.Ok;
            Close();
        }
        /// <summary>
        /// Copies the stepper value to the slider and stores value/100 on the selected point, so 40
        /// becomes 0.4. The flag stops the slider's ValueChanged from echoing back.
        /// </summary>
        void OnUpDownAmountChanged(object sender, EventArgs e)
        {
            if (m_inhibitEvent)
            {
                return;
            }
            m_inhibitEvent = true;
            double amount = m_scaleStepper.Value;
            m_scaleAmountSlider.Value = Convert.ToInt32(amount);
            // Valid for everything
            if (m_ptIndex > -1)
            {
                m_anchorPoints[m_ptIndex].ScaleAmount = amount.ToDouble() / 100.0;
            }
          
            m_inhibitEvent = false;
            m_doc.Views.Redraw();
        }

        /// <summary>
        /// This mirrors OnUpDownAmountChanged for the slider. Both controls use the same 0 to 100
        /// range, so the values transfer unchanged.
        /// </summary>
        void OnBarAmountChanged(object sender, EventArgs e)
        {
            if (m_inhibitEvent)
            {
                return;
            }
            m_inhibitEvent = true;
            int amount = m_scaleAmountSlider.Value;
            m_scaleStepper.Value = amount;
            // Valid for everything
            if (m_ptIndex > -1)
            {
                m_anchorPoints[m_ptIndex].ScaleAmount = amount / 100.0;
            }
          
            m_inhibitEvent = false;
            m_doc.Views.Redraw();
        }

       
        void OnRemovePoint(object sender, EventArgs e)
        {
            PatternNodePushButton((s, evt) =>
            {
                var dom = m_nodeCurve.Domain;
                // pts is built in the same order as m_anchorPoints, so index i in the loop below
                // refers to the same anchor in both.
                Point3d[] pts = m_anchorPoints.Select(x => m_nodeCurve.PointAt(dom.ParameterAt(x.NormalParam))).ToArray() ;
                using (Rhino.Input.Custom.GetPoint gp = new Rhino.Input.Custom.GetPoint())
                {
                    gp.SetCommandPrompt(I18n.Tr("Please select the point to remove"));
                    gp.AddSnapPoints(pts);
                    if (gp.Get() != Rhino.Input.GetResult.Point)
                    {
                        return; // Exit because user cancelled
                    }
                    var pt = gp.Point();  // We only need 1 point
                    for (int i = 0; i < m_anchorPoints.Count; ++i)
                    {
                        // EpsilonEquals compares each coordinate within 0.01, and only the first
                        // matching point is removed. A pick that matches none changes nothing.
                        if (pts[i].EpsilonEquals(pt, 0.01))
                        {
                            m_anchorPoints.RemoveAt(i);
                            if (m_ptIndex == i)
                            {
                                m_ptIndex = -1;  // we removed the anchor point
                            }
                            else if (m_ptIndex > i) {
                                m_ptIndex--;
                            }
                            break;
                        }
                    }
                }
                EnableDisableControls();
                m_doc.Views.Redraw();
            });
        }

        void OnSelectPoint(object sender, EventArgs e)
        {
            PatternNodePushButton((s, evt) =>
            {
                var dom = m_nodeCurve.Domain;
                Point3d[] pts = m_anchorPoints.Select(x => m_nodeCurve.PointAt(dom.ParameterAt(x.NormalParam))).ToArray() ;
                using (Rhino.Input.Custom.GetPoint gp = new Rhino.Input.Custom.GetPoint())
                {
                    gp.SetCommandPrompt(I18n.Tr("Please select the point to edit"));
                    gp.AddSnapPoints(pts);

                    if (gp.Get() != Rhino.Input.GetResult.Point)
                    {
                        return; // Exit because user cancelled
                    }
                    var pt = gp.Point();  // We only need 1 point
                    for (int i = 0; i < m_anchorPoints.Count; ++i)
                    {
                        // When nothing matches, the previous selection stays and FillForm reloads
                        // that point.
                        if (pts[i].EpsilonEquals(pt, 0.01))
                        {
                            m_ptIndex = i;
                            break;
                        }
                    }
                }
                FillForm();
                EnableDisableControls();
                m_doc.Views.Redraw();
            });
        }

        void OnAddPoint(object sender, EventArgs e)
        {
            PatternNodePushButton((s, evt) =>
            {
                using (Rhino.Input.Custom.GetPoint gp = new Rhino.Input.Custom.GetPoint())
                {
                    gp.SetCommandPrompt(I18n.Tr("Please choose point to add"));
                    // The pick is constrained to the curve, and ClosestPoint then turns it into a
                    // parameter that is normalized over the domain, so NormalParam lies between 0
                    // and 1.
                    gp.Constrain(m_nodeCurve, false);
                    if (gp.Get() != Rhino.Input.GetResult.Point)
                    {
                        return; // Exit because user cancelled
                    }
                    var pt = gp.Point();  // We only need 1 point
                    double t;
                    if (m_nodeCurve.ClosestPoint(pt, out t))
                    {
                        GradeAnchorPoint grpt = new GradeAnchorPoint()
                        {
                            NormalParam = m_nodeCurve.Domain.NormalizedParameterAt(t),
                            ScaleAmount = m_scaleStepper.Value.ToDouble() * 0.01,
                            Mode = AnchorMode
                        };
                        // The new point becomes the selection before it is appended, so its index
                        // is the old count.
                        m_ptIndex = m_anchorPoints.Count;
                        m_anchorPoints.Add(grpt);
                        // m_inhibitEvent is not set here, so any resulting CheckedChanged events
                        // run OnCheckLockChanged on the new selected point and write the mode the
                        // checkboxes now show.
                        m_scaleXChk.Checked = true;
                        m_scaleYChk.Checked = true;
                    }
                }
                EnableDisableControls();
                m_doc.Views.Redraw();
            });
        }

        /// <summary>
        /// With a selected point only that point's Mode changes. Without a selection the mode is
        /// written directly onto each node's SimpleAnchorRule and not into the dialog's point list.
        /// Nodes with other rule types are skipped.
        /// </summary>
        void OnCheckLockChanged(object sender, EventArgs e)
        {
            if (m_inhibitEvent)
            {
                return;
            }
            if (m_ptIndex > -1)
            {
                m_anchorPoints[m_ptIndex].Mode = this.AnchorMode;
            }
            else
            {
                List<BaseCurveNode> nodes = m_node != null ? new List<BaseCurveNode>() { m_node } : m_multiNodes;
                if (nodes != null)
                {
                    foreach (var n in nodes)
                    {
                        // Only apply theses points to simple anchor rules
                        if (n.AnchorRule is SimpleAnchorRule simpleAr)
                        {
                            simpleAr.Mode = this.AnchorMode;
                        }
                    }
                }
            }
            m_doc.Views.Redraw();
        }
      
        void OnMoveAnchorPoint(object sender, EventArgs e)
        {
            // With a single point there is nothing to choose, so it is selected; with several
            // points the user must select one first, and the message goes to the command line.
            if (m_anchorPoints.Count == 1)
            {
                m_ptIndex = 0;
                EnableDisableControls();
            }
            if (m_ptIndex < 0)
            {
                RhinoApp.WriteLine(I18n.Tr("Please first select anchor point"));
                return;
            }
            PatternNodePushButton((s, evt) =>
            {
                using (Rhino.Input.Custom.GetPoint gp = new Rhino.Input.Custom.GetPoint())
                {
                    gp.SetCommandPrompt(I18n.Tr("Pick the new position for selected anchor point"));
                    // Better to getcachedcurve as the client node could come PointsChanged before the client (if clients happen to be Offsets)
                    var crv = m_node.GetCachedCurve();
                    gp.Constrain(crv, false);
                    if (gp.Get() != Rhino.Input.GetResult.Point)
                    {
                        return; // Exit because user cancelled
                    }
                    var pt = gp.Point();
                    double t;
                    if (crv.ClosestPoint(pt, out t))
                    {
                        // Only the position changes; scale and mode stay as they were.
                        m_anchorPoints[m_ptIndex].NormalParam = crv.Domain.NormalizedParameterAt(t);
                    }
                }
                m_doc.Views.Redraw();
            });
            
        }

        #endregion


        #region  methods
        /// <summary>
        /// For each anchor it draws a marker and a "percent | center name" label, offset 3 units
        /// along Y from the point on the curve. The selected point gets an X marker and a bold
        /// font. Without anchors it previews the default point for each node that has a
        /// SimpleAnchorRule, at half the curve's length and using the stepper value.
        /// </summary>
        void DrawPreview(Rhino.Display.DrawEventArgs e)
        {
            Point3d offsetTxt = new Point3d(0, 3, 0);
            Color color = NodeSettings.PreviewColor;
            var grCenter = m_gradeCenter.LocalizedName;
            if (m_anchorPoints.Count > 0)
            {
                for (int i = 0; i < m_anchorPoints.Count; i++)
                {
                    var pt = m_nodeCurve.PointAt(m_nodeCurve.Domain.ParameterAt(m_anchorPoints[i].NormalParam));
                    color = GradeRuleVisualizer.SetColorFromAnchorMode(m_anchorPoints[i].Mode);
                    double colorAmount = m_anchorPoints[i].ScaleAmount * 100.0;
                    string text = colorAmount.ToString() + "% | " + grCenter;
                    if (i == m_ptIndex)
                    {
                        e.Display.Draw2dText(text, color, pt + offsetTxt, false, Utility.ScalePixels(16), "Arial Black");
                        e.Display.DrawPoint(pt, Rhino.Display.PointStyle.X, 5, color);
                    }
                    else
                    {
                        e.Display.Draw2dText(text, color, pt + offsetTxt, false, Utility.ScalePixels(16));
                        e.Display.DrawPoint(pt, color);
                    }
                }
            }
            else
            {
                List<BaseCurveNode> nodes = m_node != null ? new List<BaseCurveNode>() { m_node } : m_multiNodes;
                if (nodes != null)
                {
                    foreach(var n in nodes)
                    {
                        // Only apply theses points to simple anchor rules
                        if (n.AnchorRule is SimpleAnchorRule simpleAr)
                        {
                            color = GradeRuleVisualizer.SetColorFromAnchorMode(simpleAr.Mode);
                            string text = m_scaleStepper.Value.ToInvariantString() + "% | " + grCenter;
                            // Half of the length, whereas OnOkClicked stores half of the parameter
                            // domain. The two coincide only when the curve's parameter is
                            // proportional to length.
                            var pt = n.GetCachedCurve().PointAtNormalizedLength(0.5);
                            e.Display.Draw2dText(text, color, pt + offsetTxt, false, Utility.ScalePixels(16), "Arial Black");
                            e.Display.DrawPoint(pt, Rhino.Display.PointStyle.X, 5, color);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the controls that the constructors, LocalizeForm and MapEvents use, so it has to
        /// run first. The stepper and slider share a 0 to 100 integer range, so their values are
        /// percentages. The layout puts the tool buttons in a column on the left and the
        /// current-point group and OK button on the right. The checkboxes sit on panels tinted with
        /// the grid's X and Y axis colors at alpha 100.
        /// </summary>
        void InitializeComponent()
        {
            m_scaleLbl = new Eto.Forms.Label { ID = "m_scaleLbl", Text = "Scale" };
            m_scaleStepper = new CustomEtoNumericStepper
            {
                ID = "m_scaleStepper",
                Increment = 1,
                DecimalPlaces = 0,
                MinValue = 0,
                MaxValue = 100
            };
            m_scaleXChk = new CheckBox { ID = "m_scaleXChk", Text = "X" };
            m_scaleYChk = new CheckBox { ID = "m_scaleYChk", Text = "Y" };
            m_addPtBtn = new Button { ID = "m_addPtBtn", Width = 34, Height = 28 };
            m_selectPtBtn = new Button { ID = "m_selectPtBtn", Width = 30, Height = 28 };
            m_removePtBtn = new Button { ID = "m_removePtBtn", Width = 30, Height = 28 };
            m_movePtBtn = new Button { ID = "m_movePtBtn", Width = 30, Height = 28 };
            m_gradeCenterBtn = new Button { ID = "m_gradeCenterBtn", Width = 30, Height = 28 };
            m_scaleAmountSlider = new Slider { ID = "m_scaleAmountSlider", MinValue = 0, MaxValue = 100, TickFrequency = 5 };
            m_okBtn = new Button { ID = "okBtn", Text = "OK" };

            var toolsBox = new GroupBox
            {
                Content = new TableLayout
                {
                    Padding = EtoUtils.LayoutPadding,
                    Spacing = new Eto.Drawing.Size(4, 4),
                    Rows = { m_addPtBtn, m_selectPtBtn, m_removePtBtn, m_movePtBtn, m_gradeCenterBtn }
                }
            };

            var pointBox = new GroupBox
            {
                Text = "Current point",
                Content = new TableLayout
                {
                    Padding = EtoUtils.LayoutPadding,
                    Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                    Rows =
                    {
                        TableLayout.Horizontal(EtoUtils.ControlSpacing, m_scaleLbl, new TableCell(m_scaleStepper, true)),
                        m_scaleAmountSlider,
                        TableLayout.HorizontalScaled(EtoUtils.ControlSpacing,
                            new Panel
                            {
                                BackgroundColor = EtoUtils.ToEto(Color.FromArgb(100, Rhino.ApplicationSettings.AppearanceSettings.GridXAxisLineColor)),
                                Content = new TableLayout { Padding = EtoUtils.LayoutPadding / 2, Rows = { m_scaleXChk } }
                            },
                            new Panel
                            {
                                BackgroundColor = EtoUtils.ToEto(Color.FromArgb(100, Rhino.ApplicationSettings.AppearanceSettings.GridYAxisLineColor)),
                                Content = new TableLayout { Padding = EtoUtils.LayoutPadding / 2, Rows = { m_scaleYChk } }
                            })
                    }
                }
            };

            var rightLayout = new TableLayout
            {
                Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows =
                {
                    pointBox,
                    null,
                    TableLayout.Horizontal(EtoUtils.ControlSpacing, null, m_okBtn)
                }
            };

            Content = new TableLayout
            {
                Padding = EtoUtils.LayoutPadding,
                Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows = { new TableRow(toolsBox, rightLayout) }
            };
        }

        #endregion
    }
}
