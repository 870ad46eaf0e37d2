/*
 * Shows an Eto dialog that edits a smooth-corner node: the corner style (arc or straight line),
 * the distance taken along each of two curves, and two options. The constructor builds the
 * controls, resolves the node's two curves from the document, fills the form from the node and a
 * saved setting, wires the handlers and draws a preview. Stepper, style and limit changes keep the
 * two distances consistent and redraw the preview through DynamicDraw. The pick buttons write
 * curve parameters straight to the node, while OK writes the style, distances and grading flag
 * back and saves the limit flag.
 */
using System;
using System.Linq;
using IxdeTo;
using Rhino;
using Eto.Forms;
using Eto.Drawing;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Commands;
using Rhino.Collections;
using Rhino.ApplicationSettings;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using System.Collections.Generic;
using System.Drawing;

namespace FenreRio.UX
{
    /// <summary>
    /// The dialog to modify <see cref="SmoothCornerNode"/>.
    /// </summary>
    public class SmoothCornerDialog : PatternNodeEtoDialog
    {
        SmoothCornerNode m_node = null;
        Curve m_curveA = null;
        Curve m_curveB = null;
        RhinoDoc m_doc = null;
        /// <summary>
        /// Set while one stepper handler writes both steppers, so the nested ValueChanged events
        /// return at once instead of re-entering.
        /// </summary>
        bool m_disableEvents = false;

        /// <summary>
        /// Key in the create command's settings; FillForm reads it (default false) and OkClicked
        /// stores it, so the limit choice carries over to the next dialog.
        /// </summary>
        const string LimitedKey = "smooth-corner-is-limited";

        //styles
        GroupBox m_styleBox = null;
        RadioButton m_radiusTypeRadioBtn = null;
        RadioButton m_chamferTypeRadioBtn = null;
        ImageView m_radiusTypeImage = null;
        ImageView m_chamferTypeImage = null;

        //size
        GroupBox m_sizeBox = null;
        ImageView m_distanceAImage = null;
        ImageView m_distanceBImage = null;
        CustomEtoNumericStepper m_distanceAStepper = null;
        CustomEtoNumericStepper m_distanceBStepper = null;
        Button m_pickCurveABtn = null;
        Button m_pickCurveBBtn = null;

        //options
        GroupBox m_optionsBox = null;
        CheckBox m_limitChk = null;
        CheckBox m_gradeProportionallyChk = null;

        //OK
        Button m_okBtn = null;

        /// <summary>
        /// Order matters: controls must exist before images are set, and both curves must be
        /// resolved before FillForm, whose SetMax reads their lengths. Handlers are mapped after
        /// filling, so the values written while filling do not trigger them.
        /// </summary>
        public SmoothCornerDialog(SmoothCornerNode node)
        {
            InitializeComponent();
            ID = "SmoothCornerDialog";

            m_radiusTypeImage.Image = SmoothRadioIcon;
            m_chamferTypeImage.Image = ChamferRadioIcon;

            // The A/B label backgrounds echo the preview marker colors: green for A, and a red
            // shade for B.
            m_distanceAImage.Image = PickALabelIcon;
            m_distanceAImage.BackgroundColor = Eto.Drawing.Colors.LightGreen;
            m_distanceBImage.Image = PickBLabelIcon;
            m_distanceBImage.BackgroundColor = Eto.Drawing.Colors.Coral;

            m_pickCurveABtn.Image = UXUtils.GetEtoBitmap("ic_pickon_curve_position_24");
            m_pickCurveBBtn.Image = UXUtils.GetEtoBitmap("ic_pickon_curve_position_24");

            m_node = node;
            m_doc = node.GetDoc();
            RhinoObject objA = Utility.FindObject(m_doc, node.CurveAId);
            m_curveA = objA.Geometry as Curve;
            RhinoObject objB = Utility.FindObject(m_doc, node.CurveBId);
            m_curveB = objB.Geometry as Curve;

            LocalizeForm();
            FillForm();
            MapEvents();

            LoadComplete += (s, e) => { m_radiusTypeRadioBtn.Focus(); };

            DrawPreview();
        }

        /// <summary>
        /// The chamfer radio takes the radius radio as its controller, so the two form one
        /// exclusive group. Style and size sit side by side, options below, and the leading null
        /// cell pushes OK to the right.
        /// </summary>
        void InitializeComponent()
        {
            Title = "Smooth properties";
            MinimumSize = new Eto.Drawing.Size(200, 100);
            Padding = 8;

            //styles
            m_styleBox = new GroupBox { Text = "Style", Padding = 4, ID = "m_styleBox" };
            m_radiusTypeRadioBtn = new RadioButton { Text = "", ID = "m_radiusTypeRadioBtn" };
            m_radiusTypeImage = new ImageView { Style = "dflt-dlg-icon", ID = "m_radiusTypeImage" };
            m_chamferTypeRadioBtn = new RadioButton(m_radiusTypeRadioBtn) { Text = "", ID = "m_chamferTypeRadioBtn" };
            m_chamferTypeImage = new ImageView { Style = "dflt-dlg-icon", ID = "m_chamferTypeImage" };
            m_styleBox.Content = new TableLayout {
                Rows = {
                    new TableRow { Cells = { m_radiusTypeRadioBtn, m_radiusTypeImage } },
                    new TableRow { Cells = { m_chamferTypeRadioBtn, m_chamferTypeImage } }
                }
            };

            //size
            m_sizeBox = new GroupBox { Text = "Size", Padding = 4, ID = "m_sizeBox" };
            m_distanceAImage = new ImageView {
                Style = "dflt-dlg-icon",
                BackgroundColor = Eto.Drawing.Colors.LightGreen,
                Width = 24,
                Height = 24,
                ID = "m_distanceAImage"
            };
            m_distanceBImage = new ImageView {
                Style = "dflt-dlg-icon",
                BackgroundColor = Eto.Drawing.Colors.Coral,
                Width = 24,
                Height = 24,
                ID = "m_distanceBImage"
            };
            m_distanceAStepper = new CustomEtoNumericStepper {
                MinValue = 0.1,
                DecimalPlaces = 2,
                Increment = 0.1,
                ID = "m_distanceAStepper"
            };
            m_distanceBStepper = new CustomEtoNumericStepper {
                MinValue = 0.1,
                DecimalPlaces = 2,
                Increment = 0.1,
                ID = "m_distanceBStepper"
            };
            m_pickCurveABtn = new Button { Text = "", Style = "dflt-dlg-sq-btn", ID = "m_pickCurveABtn" };
            m_pickCurveBBtn = new Button { Text = "", Style = "dflt-dlg-sq-btn", ID = "m_pickCurveBBtn" };
            m_sizeBox.Content = new TableLayout {
                Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows = {
                    new TableRow { Cells = { m_distanceAImage, new TableCell(m_distanceAStepper, true), m_pickCurveABtn } },
                    new TableRow { Cells = { m_distanceBImage, new TableCell(m_distanceBStepper, true), m_pickCurveBBtn } }
                }
            };

            //options
            m_optionsBox = new GroupBox { Text = "Options", Padding = 4, ID = "m_optionsBox" };
            m_limitChk = new CheckBox { Text = "Limit (T)", ID = "m_limitChk" };
            m_gradeProportionallyChk = new CheckBox { Text = "Grade proportionally", ID = "m_gradeProportionallyChk" };
            m_optionsBox.Content = new TableLayout {
                Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows = {
                    new TableRow { Cells = { m_limitChk, m_gradeProportionallyChk } }
                }
            };

            //OK
            m_okBtn = new Button { Text = "OK", ID = "m_okBtn" };

            Content = new TableLayout {
                Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows = {
                    new TableLayout {
                        Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                        Rows = {
                            new TableRow { Cells = { m_styleBox, m_sizeBox } }
                        }
                    },
                    m_optionsBox,
                    new TableLayout {
                        Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                        Rows = {
                            new TableRow { Cells = { null, m_okBtn } }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Makes OK the button that Enter activates.
        /// </summary>
        public override void SetDefaultButton()
        {
            DefaultButton = m_okBtn;
        }

        /// <summary>
        /// Each get loads the bitmap again through UXUtils; nothing is cached here.
        /// </summary>
        public Eto.Drawing.Image SmoothRadioIcon
        {
            get { return UXUtils.GetEtoBitmap("ic_radius_24"); }
        }

        public Eto.Drawing.Image ChamferRadioIcon
        {
            get { return UXUtils.GetEtoBitmap("ic_chamfer_24"); }
        }

        public Eto.Drawing.Image PickALabelIcon
        {
            get { return UXUtils.GetEtoBitmap("ic_chamfer-distance-A_24"); }
        }

        public Eto.Drawing.Image PickBLabelIcon
        {
            get { return UXUtils.GetEtoBitmap("ic_chamfer-distance-B_24"); }
        }

        /// <summary>
        /// Loads node values into the controls, sets the stepper limits with SetMax, then applies
        /// the style so the distances respect those limits.
        /// </summary>
        protected override void FillForm()
        {
            //set the value of limited 
            m_limitChk.Checked = SmoothCornerCreateCmd.Instance.Settings
                .GetBool(LimitedKey, false);

            //grade proportionally
            m_gradeProportionallyChk.Checked = m_node.GradeProportionally;

            // The steppers are seeded before SetMax because GetMaxDistance builds its trial
            // geometry from the current stepper values.
            if (m_node.CurveAId != m_node.CurveBId)
            {
                double distA = m_node.CurveADistance;
                if (m_distanceAStepper.MaxValue < distA)
                {
                    m_distanceAStepper.MinValue = distA + 1;
                }
                m_distanceAStepper.Value = distA;
                double distB = m_node.CurveBDistance;
                if (m_distanceBStepper.MaxValue < distB)
                {
                    m_distanceBStepper.MinValue = distB + 1;
                }
                m_distanceBStepper.Value = distB;
            }
            // Sets MaxValue for both steppers, either from neighbouring smooth corners or from the
            // full curve lengths.
            SetMax();

            // An arc uses one size, so both steppers show CurveADistance, capped first by A's max
            // and then by B's. For example, with max A 5, max B 3 and distance 4, the first test
            // fails, the second holds, and both become 3.
            if (m_node.SmoothType == SmoothCornerNode.Sort.Radius) {
                m_radiusTypeRadioBtn.Checked = true;
                if (m_node.CurveADistance >= m_distanceAStepper.MaxValue) {
                    m_distanceAStepper.Value = m_distanceAStepper.MaxValue;
                    m_distanceBStepper.Value = m_distanceAStepper.MaxValue;
                }
                else if (m_node.CurveADistance >= m_distanceBStepper.MaxValue) {
                    m_distanceAStepper.Value = m_distanceBStepper.MaxValue;
                    m_distanceBStepper.Value = m_distanceBStepper.MaxValue;
                }
                else {
                    m_distanceAStepper.Value = m_node.CurveADistance;
                    m_distanceBStepper.Value = m_node.CurveADistance;
                }
            }
            else {
                // A straight line keeps two independent distances, each capped by its own
                // stepper's max.
                m_chamferTypeRadioBtn.Checked = true;
                if (m_node.CurveADistance >= m_distanceAStepper.MaxValue) {
                    m_distanceAStepper.Value = m_distanceAStepper.MaxValue;
                }
                else {
                    m_distanceAStepper.Value = m_node.CurveADistance;
                }
                if (m_node.CurveBDistance >= m_distanceBStepper.MaxValue) {
                    m_distanceBStepper.Value = m_distanceBStepper.MaxValue;
                }
                else {
                    m_distanceBStepper.Value = m_node.CurveBDistance;
                }
            }
        }

        /// <summary>
        /// Returns how far the stepper on curve A or B may go before running into another smooth
        /// corner on the same curve. It starts from that curve's full length and returns it
        /// unchanged when the trial geometry from the current values is null.
        /// </summary>
        double GetMaxDistance(bool isA)
        {
            var docId = m_node.DocId;
            var curveId = isA ? m_node.CurveAId : m_node.CurveBId;
            PatternNode currentCurve = NodeRegistry.Get(docId, curveId);
            var curve = currentCurve.GetCachedCurve();
            var numStepper = isA ? m_distanceAStepper : m_distanceBStepper;
            Curve geometry = m_node.CreateGeometry(
                m_node.SmoothType,
                (double)m_distanceAStepper.Value,
                (double)m_distanceBStepper.Value);
            double maxDistance = curve.GetLength();
            if (geometry == null) {
                return maxDistance;
            }

            CurveIntersections events;
            // Looks only at other smooth-corner nodes that depend on this curve; other node kinds
            // are skipped.
            foreach (var id in currentCurve.Dependant) {
                if (id == m_node.RhinoId) continue;
                PatternNode tmpNode = NodeRegistry.Get(docId, id);
                if (!(tmpNode is SmoothCornerNode smoothNode)) continue;

                // Since the smoothing operation is toggled, only consider the preceding operation
                if (NodeRegistry.Get(docId, isA ? m_node.CurveBId : m_node.CurveAId).Dependant.Contains(id)) return maxDistance;

                var snd = tmpNode.GetCachedCurve();
                FastIntersection.CurveCurve(curve, snd, out events, Utility.GetAbsoluteTolerance(m_doc, 10));
                FastIntersection.CurveCurve(curve, geometry, out CurveIntersections eventsSubCurve, Utility.GetAbsoluteTolerance(m_doc, 10));

                // Needs exactly one crossing of the curve with the neighbour and one with the
                // trial geometry; any other count falls back to the full length.
                if (events.Count != 1 || eventsSubCurve.Count != 1) return maxDistance;
                double tParam1 = eventsSubCurve[0].ParameterA;
                double tParam2 = events[0].ParameterA;
                // Ordered so that the Interval passed to GetLength runs from the lower parameter
                // to the higher.
                if (tParam1 > tParam2)
                {
                    Utility.Swap(ref tParam1, ref tParam2);
                }

                // If the curve are not intersecting, don't slice the curve

                var sndDistance = curve.GetLength(new Interval(tParam1, tParam2));
                // The curve length between the two crossings plus the current distance gives a
                // candidate limit. For example, a gap of 3 and a value of 2 give 5.
                var tmpMaxDistance = sndDistance + (double)numStepper.Value;

                // When the trial geometry does not touch the neighbour, the smallest candidate
                // becomes the limit. When it does overlap and the value exceeds the gap, the
                // stepper itself is lowered by the gap: a value of 4 with a gap of 3 becomes 1,
                // and 1 is the limit.
                if (Intersection.CurveCurve(geometry, snd, Utility.GetAbsoluteTolerance(m_doc, 10), Utility.GetAbsoluteTolerance(m_doc, 10)).Count == 0)
                {
                    if (tmpMaxDistance < maxDistance)
                    {
                        maxDistance = tmpMaxDistance;
                    }
                }
                else if (numStepper.Value > sndDistance)
                {
                    numStepper.Value -= sndDistance;
                    maxDistance = (double)numStepper.Value;
                }
            }
            return maxDistance;
        }

        /// <summary>
        /// Limits apply only when the option is on and the curves differ. Each value is clamped
        /// before its MaxValue is lowered. A is handled first, so B's limit is computed from the
        /// already clamped A value.
        /// </summary>
        void SetMax()
        {
            if (m_limitChk.Checked.Value && m_node.CurveAId != m_node.CurveBId) {
                //distance A
                double max = Math.Abs(GetMaxDistance(true));
                if (m_distanceAStepper.Value > max) {
                    m_distanceAStepper.Value = max;
                }
                //distance B
                double max2 = Math.Abs(GetMaxDistance(false));
                if (m_distanceBStepper.Value > max2)
                    m_distanceBStepper.Value = max2;
                //set values to stepper
                m_distanceAStepper.MaxValue = max;
                m_distanceBStepper.MaxValue = max2;
            }
            else
            {
                // Without limits, each distance may range up to the whole length of its curve.
                m_distanceAStepper.MaxValue = m_curveA.GetLength();
                m_distanceBStepper.MaxValue = m_curveB.GetLength();
            }
        }

        /// <summary>
        /// Replaces the English texts set in InitializeComponent with translations. The key hints
        /// in brackets stay outside translation and match the MapKey bindings W, E and T.
        /// </summary>
        protected void LocalizeForm()
        {
            Title = I18n.Tr("Smooth properties");
            m_styleBox.Text = I18n.Tr("Style");
            m_sizeBox.Text = I18n.Tr("Size");
            m_optionsBox.Text = I18n.Tr("Options");
            m_limitChk.Text = I18n.Tr("Limit") + " (T)";
            m_gradeProportionallyChk.Text = I18n.Tr("Grade proportionally");
            m_chamferTypeRadioBtn.ToolTip = I18n.Tr("Smooth with a straight line");
            m_radiusTypeRadioBtn.ToolTip = I18n.Tr("Smooth with an arc");
            m_distanceAImage.ToolTip = I18n.Tr("Distance on curve A");
            m_pickCurveABtn.ToolTip = I18n.Tr("Edit reference point on first curve") + " (W)";
            m_distanceBImage.ToolTip = I18n.Tr("Distance on curve B");
            m_pickCurveBBtn.ToolTip = I18n.Tr("Edit reference point on second curve") + " (E)";
            m_limitChk.ToolTip = I18n.Tr("Limit max distance based on other smooth in the same line");
            m_okBtn.Text = I18n.Tr("OK");
        }

        protected override void MapEvents()
        {
            m_pickCurveABtn.Click += PickOnCurve;
            m_pickCurveBBtn.Click += PickOnCurve;

            DrawPreview();
            // With the arc style the two distances stay equal. A new B value is capped at A's max
            // and then written to both steppers under the guard. For example, setting B to 7 when
            // A's max is 5 leaves both at 5.
            m_distanceBStepper.ValueChanged += (s, e) => {
                if (m_disableEvents)
                    return;
                if (m_radiusTypeRadioBtn.Checked)
                {
                    //It is a curve fillet
                    var val = m_distanceBStepper.Value;
                    if (val >= m_distanceAStepper.MaxValue)
                        val = m_distanceAStepper.MaxValue;
                    m_disableEvents = true;
                    m_distanceAStepper.Value = val;
                    m_distanceBStepper.Value = val;
                    m_disableEvents = false;
                }
                DrawPreview();
            };
            // Mirror of the B handler: a new A value is capped at B's max and copied to both
            // steppers.
            m_distanceAStepper.ValueChanged += (s, e) => {
                if (m_disableEvents)
                    return;
                if (m_radiusTypeRadioBtn.Checked)
                {
                    //It is a curve fillet
                    var val = m_distanceAStepper.Value;
                    if (val >= m_distanceBStepper.MaxValue)
                        val = m_distanceBStepper.MaxValue;
                    m_disableEvents = true;
                    m_distanceAStepper.Value = val;
                    m_distanceBStepper.Value = val;
                    m_disableEvents = false;
                }
                DrawPreview();
            };
            m_chamferTypeRadioBtn.CheckedChanged += DrawPreview;
            // Makes B equal to A, or sets both to B's max when A has reached it. For example, A at
            // 4 with B's max at 3 gives both 3.
            m_radiusTypeRadioBtn.CheckedChanged += (snd, e) => {
                if (m_distanceAStepper.Value >= m_distanceBStepper.MaxValue) {
                    m_distanceBStepper.Value = m_distanceBStepper.MaxValue;
                    m_distanceAStepper.Value = m_distanceBStepper.MaxValue;
                }
                else {
                    m_distanceBStepper.Value = m_distanceAStepper.Value;
                }
            };
            // Toggling the limit recomputes both maxima, which may also lower the current values,
            // and then redraws.
            m_limitChk.CheckedChanged += (snd, e) => {
                SetMax();
                DrawPreview();
            };
            m_okBtn.Click += OkClicked;

            // The key bindings pass the matching button as sender, because PickOnCurve uses the
            // sender to choose the curve. Space and the alternate mouse button accept the dialog
            // like OK.
            MapKey(Eto.Forms.Keys.W, () => PickOnCurve(m_pickCurveABtn));
            MapKey(Eto.Forms.Keys.E, () => PickOnCurve(m_pickCurveBBtn));
            MapKey(Eto.Forms.Keys.T, () => m_limitChk.Checked = !m_limitChk.Checked);
            MapKey(Eto.Forms.Keys.Space, () => OkClicked());
            MapMouseButton(Eto.Forms.MouseButtons.Alternate, () => OkClicked());
        }

        /// <summary>
        /// Calls from any other sender return without doing anything. The point pick runs inside
        /// the PatternNodePushButton callback. The picked point is projected onto the constraining
        /// curve with ClosestPoint, and the parameter found is stored directly on the node, not
        /// only when OK is pressed.
        /// </summary>
        void PickOnCurve(object sender = null, EventArgs e = null)
        {
            Curve constrCurve = null;
            if (sender == m_pickCurveABtn) {
                constrCurve = m_curveA;
            }
            else if (sender == m_pickCurveBBtn) {
                constrCurve = m_curveB;
            }
            else {
                return;
            }
            PatternNodePushButton((s, evt) => {
                using (GetPoint gp = new GetPoint()) {
                    gp.Constrain(constrCurve, false);
                    gp.SetCommandPrompt(I18n.Tr("Pick a point on the curve"));
                    if (gp.Get() == GetResult.Point) {
                        double t;
                        constrCurve.ClosestPoint(gp.Point(), out t);
                        if (sender == m_pickCurveABtn) {
                            m_node.CurveAParam = t;
                        }
                        else {
                            m_node.CurveBParam = t;
                        }
                    }
                }
            });
            DrawPreview();
        }

        /// <summary>
        /// Builds the preview from the selected style and the current stepper values, without
        /// writing to the node. The draw callback marks the node's reference parameters, A in green
        /// and B in red, each labelled with text moved off the curve by MathHelper's offset vector.
        /// </summary>
        void DrawPreview(object sender = null, EventArgs e = null)
        {
            SmoothCornerNode.Sort type;
            if (m_radiusTypeRadioBtn.Checked) {
                type = SmoothCornerNode.Sort.Radius;
            }
            else {
                type = SmoothCornerNode.Sort.Chamfer;
            }
            DynamicDraw.CurveToDraw = m_node.CreateGeometry(type, (double)m_distanceAStepper.Value, (double)m_distanceBStepper.Value);
            DynamicDraw.DrawFunc = (drawEvt) => {
                var ptA = m_curveA.PointAt(m_node.CurveAParam);
                var offsetA = MathHelper.GetOffsetVector(m_curveA, m_node.CurveAParam, true);
                drawEvt.Display.DrawPoint(ptA, System.Drawing.Color.LightGreen);
                drawEvt.Display.Draw2dText(
                    "A",
                    System.Drawing.Color.White,
                    ptA + offsetA,
                    true,
                    Utility.ScalePixels(16)
                    );
                var ptB = m_curveB.PointAt(m_node.CurveBParam);
                var offsetB = MathHelper.GetOffsetVector(m_curveB, m_node.CurveBParam, true);
                drawEvt.Display.DrawPoint(ptB, System.Drawing.Color.Red);
                drawEvt.Display.Draw2dText(
                    "B",
                    System.Drawing.Color.White,
                    ptB + offsetB,
                    true,
                    Utility.ScalePixels(16)
                    );
            };
            // The viewports must be redrawn for the new curve and draw callback to appear.
            m_doc.Views.Redraw();
        }

        /// <summary>
        /// Copies the dialog state into the node and saves the limit flag. An unset checkbox state
        /// counts as false.
        /// </summary>
        void OkClicked(object sender = null, EventArgs e = null)
        {
            if (m_radiusTypeRadioBtn.Checked) {
                m_node.SmoothType = SmoothCornerNode.Sort.Radius;
            }
            else {
                m_node.SmoothType = SmoothCornerNode.Sort.Chamfer;
            }
            m_node.CurveADistance = (double)m_distanceAStepper.Value;
            m_node.CurveBDistance = (double)m_distanceBStepper.Value;
            m_node.GradeProportionally = m_gradeProportionallyChk.Checked.GetValueOrDefault();
            SmoothCornerCreateCmd.Instance.Settings.SetBool(LimitedKey, m_limitChk.Checked.GetValueOrDefault());
            DialogResult = Eto.Forms.DialogResult.Ok;
            Close();
        }
    }
}
