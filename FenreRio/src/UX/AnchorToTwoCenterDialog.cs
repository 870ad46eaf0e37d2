/*
 * Edits two anchor points on a node curve, each tied to a grading center, with a scale percentage
 * and an X/Y anchor mode per anchor. The constructor stores the incoming centers and anchors,
 * builds the controls, fills them from the anchors, hooks DrawPreview into the viewport and only
 * then wires the events. The pick buttons run Rhino point prompts: a center pick snaps to existing
 * grading centers, and an anchor pick is constrained to the curve and replaces the anchor with a
 * new object. The stepper and slider mirror each other in percent and store a 0–1 fraction on the
 * current anchor. The caller reads the results from the four properties after OK.
 */
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using IxdeTo.Grade;
using Rhino;
using Rhino.ApplicationSettings;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Rhino.UI;
using Utility = IxdeTo.Utility;

namespace FenreRio.UX
{
    public class AnchorToTwoCenterDialog : PatternNodeEtoDialog
    {
        #region Fields

        private BaseCurveNode m_baseCurveNode;
        /// <summary>
        /// Curve the anchors lie on; each anchor's NormalParam is mapped through this curve's
        /// domain in both OnChangePoint and DrawPreview.
        /// </summary>
        private Rhino.Geometry.Curve m_nodeCurve = null;

        /// <summary>
        /// The two anchors being edited: an anchor pick replaces the object, while the scale and
        /// mode handlers change the current object in place.
        /// </summary>
        private GradeAnchorPoint m_newFstPoint;
        private GradeAnchorPoint m_newSndPoint;
        private GradeCenter m_newFirstCenter = null;
        private GradeCenter m_newSecondCenter = null;
        /// <summary>
        /// Set while code itself writes control values, so the ValueChanged and CheckedChanged
        /// handlers return early instead of feeding changes back and forth.
        /// </summary>
        private bool m_inhibitEvent = false;
        private RhinoDoc m_doc = null;

        private Eto.Forms.GroupBox m_centerBox1;
        private Eto.Forms.Button m_pickCenterBtn1;
        private Eto.Forms.Button m_selectAnchorBtn1;
        private CustomEtoNumericStepper m_scaleStepper1;
        private Eto.Forms.Slider m_scaleSlider1;
        private Eto.Forms.CheckBox m_scaleXChk1;
        private Eto.Forms.CheckBox m_scaleYChk1;

        private Eto.Forms.GroupBox m_centerBox2;
        private Eto.Forms.Button m_pickCenterBtn2;
        private Eto.Forms.Button m_selectAnchorBtn2;
        private CustomEtoNumericStepper m_scaleStepper2;
        private Eto.Forms.Slider m_scaleSlider2;
        private Eto.Forms.CheckBox m_scaleXChk2;
        private Eto.Forms.CheckBox m_scaleYChk2;

        private Eto.Forms.Button m_okBtn;

        #endregion

        #region Public Properties

        /// <summary>
        /// These return whatever the fields hold now, so after a pick they are new objects rather
        /// than the ones passed in.
        /// </summary>
        public GradeCenter FirstCenter { get { return m_newFirstCenter; } }
        public GradeCenter SecondCenter { get { return m_newSecondCenter; } }
        public GradeAnchorPoint FirstPoint { get { return m_newFstPoint; } }
        public GradeAnchorPoint SecondPoint { get { return m_newSndPoint; } }

        #endregion

        #region Methods 

        /// <summary>
        /// Index 0 reads the first pair of checkboxes and any other index reads the second. X alone
        /// gives AnchorX and Y alone gives AnchorY. Both checked or neither checked gives AnchorXY.
        /// </summary>
        private AnchorMode GetAnchorMode(int index)
        {
            var scaleXChk = index == 0 ? m_scaleXChk1 : m_scaleXChk2;
            var scaleYChk = index == 0 ? m_scaleYChk1 : m_scaleYChk2;
            
            if (scaleXChk.Checked == true)
            {
                if (scaleYChk.Checked == true)
                    return AnchorMode.AnchorXY;
                else
                    return AnchorMode.AnchorX;
            }

            if (scaleYChk.Checked == true)
                return AnchorMode.AnchorY;

            return AnchorMode.AnchorXY;
        }
        
        #endregion

        #region Constructor

        /// <summary>
        /// Only the first two entries of anchor are used, so the list needs at least two elements.
        /// </summary>
        public AnchorToTwoCenterDialog(BaseCurveNode nodeCrv, GradeCenter fstCenter, GradeCenter sndCenter, List<GradeAnchorPoint> anchor)
        {
            m_baseCurveNode = nodeCrv;
            m_newFirstCenter = fstCenter;
            m_newSecondCenter = sndCenter;
            m_newFstPoint = anchor[0];
            m_newSndPoint = anchor[1];

            m_nodeCurve = m_baseCurveNode.GetCachedCurve("");
            m_doc = nodeCrv?.GetDoc();

            // Controls must exist before FillForm, LocalizeForm and SetupIcons touch them.
            // MapEvents runs last, so the values FillForm writes cannot reach the handlers.
            InitializeComponent();

            FillForm();
            LocalizeForm();
            SetupIcons();

            // Registers the preview so the viewport shows the anchors while the dialog is open;
            // the redraw shows the first frame.
            DynamicDraw.DrawFunc = DrawPreview;
            m_doc.Views.Redraw();

            MapEvents();
        }

        #endregion

        private void SetupIcons()
        {
            m_pickCenterBtn1.Image = Icons.ic_pick_point_24.ToEto();
            m_pickCenterBtn2.Image = Icons.ic_pick_point_24.ToEto();
            m_selectAnchorBtn1.Image = Icons.ic_margin_point_select.ToEto();
            m_selectAnchorBtn2.Image = Icons.ic_margin_point_select.ToEto();
        }

        /// <summary>
        /// The stepper and slider lambdas read m_newFstPoint or m_newSndPoint when the event fires,
        /// so they follow an anchor that was replaced by a pick. Each change redraws so the preview
        /// point and its percent label stay current.
        /// </summary>
        protected override void MapEvents()
        {
            m_pickCenterBtn1.Click += (object sender, EventArgs evt) =>
            {
                OnChangeCenter(m_newFirstCenter);
            };

            m_pickCenterBtn2.Click += (object sender, EventArgs evt) =>
            {
                OnChangeCenter(m_newSecondCenter);
            };

            m_selectAnchorBtn1.Click += (object sender, EventArgs evt) =>
            {
                OnChangePoint(m_newFstPoint);
            };

            m_selectAnchorBtn2.Click += (object sender, EventArgs evt) =>
            {
                OnChangePoint(m_newSndPoint);
            };

            m_scaleStepper1.ValueChanged += (object sender, EventArgs evt) =>
            {
                OnUpDownAmountChanged(m_newFstPoint);
                m_doc.Views.Redraw();
            };

            m_scaleStepper2.ValueChanged += (object sender, EventArgs evt) =>
            {
                OnUpDownAmountChanged(m_newSndPoint);
                m_doc.Views.Redraw();
            };

            m_scaleSlider1.ValueChanged += (object sender, EventArgs evt) =>
            {
                OnBarAmountChanged(m_newFstPoint);
                m_doc.Views.Redraw();
            };
            m_scaleSlider2.ValueChanged += (object sender, EventArgs evt) =>
            {
                OnBarAmountChanged(m_newSndPoint);
                m_doc.Views.Redraw();
            };
            m_okBtn.Click += OnOkClicked;
            m_scaleXChk1.CheckedChanged += OnCheckModeChanged;
            m_scaleYChk1.CheckedChanged += OnCheckModeChanged;
            m_scaleXChk2.CheckedChanged += OnCheckModeChanged;
            m_scaleYChk2.CheckedChanged += OnCheckModeChanged;

            // shortcuts
            MapKey(Keys.Enter, () => { m_okBtn.PerformClick(); });
            // A right mouse click acts like Enter and confirms the dialog.
            MapMouseButton(MouseButtons.Alternate, () => { m_okBtn.PerformClick(); });
        }

        /// <summary>
        /// Mode bit 1 checks X and bit 2 checks Y. ScaleAmount is a fraction shown as a percent, so
        /// 0.25 sets stepper and slider to 25. The inhibit flag keeps these writes from rewriting
        /// the anchors.
        /// </summary>
        protected override void FillForm()
        {
            m_inhibitEvent = true;

            m_scaleXChk1.Checked = ((int)m_newFstPoint.Mode & 1) != 0;
            m_scaleYChk1.Checked = ((int)m_newFstPoint.Mode & 2) != 0;

            m_scaleXChk2.Checked = ((int)m_newSndPoint.Mode & 1) != 0;
            m_scaleYChk2.Checked = ((int)m_newSndPoint.Mode & 2) != 0;

            m_scaleStepper1.Value = Convert.ToDouble(m_newFstPoint.ScaleAmount* 100);
            m_scaleSlider1.Value = Convert.ToInt32(m_newFstPoint.ScaleAmount* 100);

            m_scaleStepper2.Value = Convert.ToDouble(m_newSndPoint.ScaleAmount * 100);
            m_scaleSlider2.Value = Convert.ToInt32(m_newSndPoint.ScaleAmount * 100);

            m_inhibitEvent = false;
        }

        /// <summary>
        /// Lets the Enter key trigger OK through the dialog's default button.
        /// </summary>
        public override void SetDefaultButton()
        {
            this.DefaultButton = m_okBtn;
        }

        /// <summary>
        /// Replaces the fixed group titles set in InitializeComponent, which gives the second box
        /// its "Center 2" title.
        /// </summary>
        protected void LocalizeForm()
        {
            Title = I18n.Tr("Anchor points properties");

            m_centerBox1.Text = I18n.Tr("Center 1");
            m_centerBox2.Text = I18n.Tr("Center 2");

            m_okBtn.Text = I18n.Tr("OK");

            m_pickCenterBtn1.ToolTip = I18n.Tr("Pick new Grading Center");
            m_pickCenterBtn2.ToolTip = I18n.Tr("Pick new Grading Center");

            m_selectAnchorBtn1.ToolTip = I18n.Tr("Pick new anchor point for first center");
            m_selectAnchorBtn2.ToolTip = I18n.Tr("Pick new anchor point for second center");

            m_scaleStepper1.ToolTip = I18n.Tr("Scale amount");
            m_scaleStepper2.ToolTip = I18n.Tr("Scale amount");

            m_scaleSlider1.ToolTip = I18n.Tr("Scale amount trackbar");
            m_scaleSlider2.ToolTip = I18n.Tr("Scale amount trackbar");
        }

        /// <summary>
        /// Point osnap is forced for the prompt, and every existing center position is offered as a
        /// snap point. Whether the first or second center is replaced is decided by comparing
        /// centerSel with the current first center. The user's osnap modes are restored both on
        /// cancel and on success.
        /// </summary>
        private void OnChangeCenter(GradeCenter centerSel)
        {
            PatternNodePushButton((object s, EventArgs e) =>
            {
                GradeProcessor ruleProc = GradeProcessor.FromDoc(m_doc);

                var centerSpots = ruleProc.Centers.Select(x => x.Position).ToArray();

                var osnapMode = ModelAidSettings.OsnapModes;
                ModelAidSettings.OsnapModes = OsnapModes.Point;


                using (GetPoint getPt = new GetPoint())
                {
                    getPt.SetCommandPrompt(I18n.Tr("Please select the new grade center"));

                    getPt.AddSnapPoints(centerSpots);

                    bool needGetNonSnap = true;
                    // A click that GetCenter does not resolve to a center prompts again. Only a
                    // center hit or a cancelled prompt ends the loop.
                    while (needGetNonSnap)
                    {
                        if (getPt.Get() != GetResult.Point)
                        {
                            ModelAidSettings.OsnapModes = osnapMode;
                            return;
                        }
                        var pickedPos = getPt.Point();

                        var pickedCenter = ruleProc.GetCenter(pickedPos, true);
                        if (pickedCenter != null)
                        {
                            if (centerSel == m_newFirstCenter) 
                                m_newFirstCenter = pickedCenter;
                            else
                                m_newSecondCenter = pickedCenter;

                            needGetNonSnap = false;
                        }
                    }
                }

                m_doc.Views.Redraw();

                ModelAidSettings.OsnapModes = osnapMode;
            });
        }
        /// <summary>
        /// The pick is constrained to the curve, then the closest-point parameter t is normalized
        /// to the curve domain. For example, domain [2,6] and t=3 give NormalParam 0.25. The new
        /// anchor takes its scale from the current slider and its mode from the checkboxes. If
        /// ClosestPoint fails, the anchor stays as it was.
        /// </summary>
        private void OnChangePoint(GradeAnchorPoint pointSel)
        {
            PatternNodePushButton((object s, EventArgs e) =>
            {
                using (GetPoint getPt = new GetPoint())
                {
                    getPt.SetCommandPrompt(I18n.Tr("Please choose point to anchor"));

                    getPt.Constrain(m_nodeCurve, false);

                    if (getPt.Get() != GetResult.Point)
                        return;

                    Point3d pickedPos = getPt.Point();

                    double t;
                    if (m_nodeCurve.ClosestPoint(pickedPos, out t))
                    {
                        if (pointSel == m_newFstPoint)
                            m_newFstPoint = new GradeAnchorPoint()
                            {
                                NormalParam = m_nodeCurve.Domain.NormalizedParameterAt(t),
                                ScaleAmount = (double)m_scaleSlider1.Value / 100.0,
                                Mode = GetAnchorMode(0)
                            };

                        else
                            m_newSndPoint = new GradeAnchorPoint()
                            {
                                NormalParam = m_nodeCurve.Domain.NormalizedParameterAt(t),
                                ScaleAmount = (double)m_scaleSlider2.Value / 100.0,
                                Mode = GetAnchorMode(1)
                            };
                    }
                }

                m_doc.Views.Redraw();
            });
        }

        /// <summary>
        /// Copies the stepper percent to the slider, rounded to an int, and stores it as a
        /// fraction: 40 becomes slider 40 and ScaleAmount 0.4. The flag stops the slider's own
        /// ValueChanged from re-entering.
        /// </summary>
        private void OnUpDownAmountChanged(GradeAnchorPoint pointSel)
        {
            if (m_inhibitEvent) return;
            m_inhibitEvent = true;
            double val;
            if (pointSel == m_newFstPoint)
            {
                val = m_scaleStepper1.Value;
                m_scaleSlider1.Value = Convert.ToInt32(val);
            }
            else
            {
                val = m_scaleStepper2.Value;
                m_scaleSlider2.Value = Convert.ToInt32(val);
            }

            pointSel.ScaleAmount = val / 100.0;
            m_inhibitEvent = false;
        }
        /// <summary>
        /// Mirror of OnUpDownAmountChanged driven by the slider; the int percent goes to the
        /// stepper and val/100 to the anchor.
        /// </summary>
        private void OnBarAmountChanged(GradeAnchorPoint pointSel)
        {
            if (m_inhibitEvent) return;
            m_inhibitEvent = true;
            int val;
            if (pointSel == m_newFstPoint)
            {
                val = m_scaleSlider1.Value;
                m_scaleStepper1.Value = val;
            }
            else
            {
                val = m_scaleSlider2.Value;
                m_scaleStepper2.Value = val;
            }

            pointSel.ScaleAmount = (double)val / 100.0;
            m_inhibitEvent = false;
        }
        /// <summary>
        /// Sets Ok so the caller knows to read FirstCenter, SecondCenter, FirstPoint and
        /// SecondPoint.
        /// </summary>
        private void OnOkClicked(object sender, EventArgs evt)
        {
            DialogResult = DialogResult.Ok;
            this.Close();
        }

        /// <summary>
        /// The sender tells which checkbox pair changed, and only that anchor's mode is recomputed.
        /// The handler is skipped while FillForm runs.
        /// </summary>
        private void OnCheckModeChanged(object sender, EventArgs e)
        {
            if (m_inhibitEvent) return;

            if (sender == m_scaleXChk1 || sender == m_scaleYChk1)
                m_newFstPoint.Mode = GetAnchorMode(0);
            else
                m_newSndPoint.Mode = GetAnchorMode(1);

            m_doc.Views.Redraw();
        }

        /// <summary>
        /// Center numbers are drawn offset by (-2,-3) from each center. Each anchor is drawn at its
        /// NormalParam mapped back through the curve domain and colored by its mode. Its label has
        /// the form "index | percent% | center name", offset by (2,-3).
        /// </summary>
        private void DrawPreview(Rhino.Display.DrawEventArgs e)
        {
            var curveColor = NodeSettings.PreviewColor;

            const double PREVIEW_OFFSET = 1.0;
            Vector3d offset = new Vector3d(2 * PREVIEW_OFFSET, 3 * PREVIEW_OFFSET, 0);
            Vector3d labelOffset = new Vector3d(2 * PREVIEW_OFFSET, -3 * PREVIEW_OFFSET, 0);

            // draw centers
            if (m_newFirstCenter != null)
                e.Display.Draw2dText("1", System.Drawing.Color.White, m_newFirstCenter.Position + (-offset), false, Utility.ScalePixels(16), "Arial Black");

            if (m_newSecondCenter != null)
                e.Display.Draw2dText("2", System.Drawing.Color.White, m_newSecondCenter.Position + (-offset), false, Utility.ScalePixels(16), "Arial Black");

            // draw anchors

            curveColor = GradeRuleVisualizer.SetColorFromAnchorMode(m_newFstPoint.Mode);
                        
            // Domain.ParameterAt reverses the NormalizedParameterAt used in OnChangePoint, so
            // NormalParam 0.25 on domain [2,6] gives t=3.
            Point3d fstAnchor = m_nodeCurve.PointAt(m_nodeCurve.Domain.ParameterAt(m_newFstPoint.NormalParam));
            e.Display.DrawPoint(fstAnchor, Rhino.Display.PointStyle.Simple, 5, curveColor);

            // The percent comes from the slider, not from ScaleAmount. A missing center makes the
            // name part empty because of the ?. operator.
            string txt = "1" + " | " + m_scaleSlider1.Value.ToString() + "% | " + m_newFirstCenter?.LocalizedName;
            e.Display.Draw2dText(txt, curveColor, fstAnchor + labelOffset, true, Utility.ScalePixels(16), "Arial Black");

            curveColor = GradeRuleVisualizer.SetColorFromAnchorMode(m_newSndPoint.Mode);
            
            Point3d sndAnchor = m_nodeCurve.PointAt(m_nodeCurve.Domain.ParameterAt(m_newSndPoint.NormalParam));
            e.Display.DrawPoint(sndAnchor, Rhino.Display.PointStyle.Simple, 5, curveColor);

            txt =  "2" + " | " + m_scaleSlider2.Value.ToString() + "% | " + m_newSecondCenter?.LocalizedName;
            e.Display.Draw2dText(txt, curveColor, sndAnchor + labelOffset, true, Utility.ScalePixels(16), "Arial Black");
        }

        /// <summary>
        /// Steppers and sliders run from 0 to 100 percent, so the UI keeps ScaleAmount within 0–1.
        /// Each X/Y checkbox sits on a panel tinted with the grid axis color at alpha 100. The two
        /// group boxes share the top row, and a null cell pushes OK to the right.
        /// </summary>
        private void InitializeComponent()
        {
            m_centerBox1 = new Eto.Forms.GroupBox { Text = "Center 1" };
            m_pickCenterBtn1 = new Eto.Forms.Button { Width = 34, Height = 28 };
            m_selectAnchorBtn1 = new Eto.Forms.Button { Width = 34, Height = 28 };
            m_scaleStepper1 = new CustomEtoNumericStepper { MinValue = 0, MaxValue = 100, Increment = 1, DecimalPlaces = 0 };
            m_scaleSlider1 = new Eto.Forms.Slider { MinValue = 0, MaxValue = 100, TickFrequency = 10 };
            m_scaleXChk1 = new Eto.Forms.CheckBox { Text = "X" };
            m_scaleYChk1 = new Eto.Forms.CheckBox { Text = "Y" };

            m_centerBox2 = new Eto.Forms.GroupBox { Text = "Center 1" };
            m_pickCenterBtn2 = new Eto.Forms.Button { Width = 34, Height = 28 };
            m_selectAnchorBtn2 = new Eto.Forms.Button { Width = 34, Height = 28 };
            m_scaleStepper2 = new CustomEtoNumericStepper { MinValue = 0, MaxValue = 100, Increment = 1, DecimalPlaces = 0 };
            m_scaleSlider2 = new Eto.Forms.Slider { MinValue = 0, MaxValue = 100, TickFrequency = 10 };
            m_scaleXChk2 = new Eto.Forms.CheckBox { Text = "X" };
            m_scaleYChk2 = new Eto.Forms.CheckBox { Text = "Y" };

            m_okBtn = new Eto.Forms.Button { Text = "OK" };

            var lay = new Eto.Forms.TableLayout
            {
                Padding = EtoUtils.LayoutPadding,
                Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows =
                {
                    TableLayout.Horizontal(EtoUtils.ControlSpacing,
                        m_pickCenterBtn1,
                        m_selectAnchorBtn1,
                        new TableCell(EtoUtils.NonStretchableInRow(m_scaleStepper1), true) // stepper so as to not text box, strectch
                    ),
                    m_scaleSlider1,
                    TableLayout.HorizontalScaled(EtoUtils.ControlSpacing,
                                new TableCell(new Panel{ BackgroundColor = EtoUtils.ToEto(System.Drawing.Color.FromArgb(100, Rhino.ApplicationSettings.AppearanceSettings.GridXAxisLineColor)),
                                                         Content = new TableLayout { Padding = EtoUtils.LayoutPadding / 2, Rows = { EtoUtils.NonStretchableInRow(m_scaleXChk1)} } }),
                                new TableCell(new Panel{ BackgroundColor = EtoUtils.ToEto(System.Drawing.Color.FromArgb(100, Rhino.ApplicationSettings.AppearanceSettings.GridYAxisLineColor)),
                                                         Content = new TableLayout { Padding = EtoUtils.LayoutPadding / 2, Rows = { EtoUtils.NonStretchableInRow(m_scaleYChk1)} } })
                    ),
                }
            };
            m_centerBox1.Content = lay;

            lay = new Eto.Forms.TableLayout
            {
                Padding = EtoUtils.LayoutPadding,
                Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows =
                {
                    TableLayout.Horizontal(EtoUtils.ControlSpacing,
                        m_pickCenterBtn2,
                        m_selectAnchorBtn2,
                        new TableCell(EtoUtils.NonStretchableInRow(m_scaleStepper2), true) // stepper so as to not text box, strectch
                    ),
                    m_scaleSlider2,
                    TableLayout.HorizontalScaled(EtoUtils.ControlSpacing,
                                new TableCell(new Panel{ BackgroundColor = EtoUtils.ToEto(System.Drawing.Color.FromArgb(100, Rhino.ApplicationSettings.AppearanceSettings.GridXAxisLineColor)),
                                                         Content = new TableLayout { Padding = EtoUtils.LayoutPadding / 2, Rows = { EtoUtils.NonStretchableInRow(m_scaleXChk2)} } }),
                                new TableCell(new Panel{ BackgroundColor = EtoUtils.ToEto(System.Drawing.Color.FromArgb(100, Rhino.ApplicationSettings.AppearanceSettings.GridYAxisLineColor)),
                                                         Content = new TableLayout { Padding = EtoUtils.LayoutPadding / 2, Rows = { EtoUtils.NonStretchableInRow(m_scaleYChk2)} } })
                    ),
                }
            };
            m_centerBox2.Content = lay;


            lay = new Eto.Forms.TableLayout
            {
                Padding = EtoUtils.LayoutPadding,
                Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows =
                {
                    TableLayout.HorizontalScaled(EtoUtils.ControlSpacing,
                                new TableCell[] { m_centerBox1, m_centerBox2 }),
                    TableLayout.Horizontal(EtoUtils.ControlSpacing, null, m_okBtn ) ,
                }
            };

            this.Content = lay;
        }



    }
}
