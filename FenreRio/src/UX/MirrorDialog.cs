/*
 * Edits a MirrorNode's mirror line and its partial start and end fractions in a small Eto dialog,
 * previewing the result in the Rhino viewport. The constructor builds the buttons, then FillForm
 * copies the node's values into the public fields and wires the click handlers, and Preview draws
 * the first preview. Each pick handler runs an interactive Rhino pick through
 * PatternNodePushButton, updates one field and calls Preview again. Preview writes the fields into
 * the node before drawing, so the node already holds the dialog's values before OK. OK writes them
 * back once more and closes with DialogResult.Ok.
 */
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using System;
using System.Linq;
using Rhino.UI;

namespace FenreRio.UX
{
    public class MirrorDialog : PatternNodeEtoDialog
    {
        /// <summary>
        /// Id of the document object picked as mirror line; FillForm replaces the Guid.Empty start
        /// value with the node's own.
        /// </summary>
        public Guid MirrorLine = Guid.Empty;
        private CurveObject m_baseCurve, m_mirrorCurve;
        private MirrorNode m_node;
        private RhinoDoc m_doc;
        /// <summary>
        /// Fractions of arc length measured from the start of the node's full mirrored curve; a
        /// pick produces a value from 0 to 1.
        /// </summary>
        public double DistanceStart, DistanceEnd;

        private Button m_lineBtn;
        private Button m_paramBeginBtn;
        private Button m_paramEndBtn;
        private Button m_okBtn;
        public MirrorDialog(MirrorNode node)
        {
            // Must run first, because LocalizeForm, MapEvents and FillForm all dereference the
            // buttons it creates.
            InitializeComponent();
            ID = "MirrorDialog";
            m_node = node;
            m_doc = node.GetDoc();
            // Null when the parent object is not a curve; Preview then draws nothing.
            m_baseCurve = node.GetParentObject(m_doc) as CurveObject;

            LocalizeForm();
            MapEvents();
            FillForm();
            Preview();

            m_lineBtn.Image = Icons.ic_mirror_line_select.ToEto();
            m_paramBeginBtn.Image = Icons.ic_mirror_partial_begin.ToEto();
            m_paramEndBtn.Image = Icons.ic_mirror_partial_end.ToEto();
        }
 
        public override void SetDefaultButton()
        {
            DefaultButton = m_okBtn;
        }

        void OnOk(object sender, EventArgs evnt)
        {
            WriteBackNode();
            DialogResult = DialogResult.Ok;
            Close();
        }

        /// <summary>
        /// Asks the user for a point held on the node's full mirrored curve and returns that
        /// curve's parameter at the closest point. It returns RhinoMath.UnsetValue when no point
        /// was picked. The out curve is the one fetched inside the pick callback, so callers
        /// measure lengths on the same curve the point was picked on.
        /// </summary>
        double GetParam(string cmdPrompt, out Curve mirroredCurve)
        {
            Point3d pt = Point3d.Unset;
            Curve mirrorCrv = null;
            this.PatternNodePushButton((s,e) =>
            {
                Curve parentCrv = m_baseCurve?.CurveGeometry;
                mirrorCrv = m_node.GetFullCurve();

                using (GetPoint gp = new GetPoint())
                {
                    gp.SetCommandPrompt(cmdPrompt);
                    // False keeps the picked point on the curve itself rather than allowing points
                    // off it.
                    gp.Constrain(mirrorCrv, false);
                    if (gp.Get() != Rhino.Input.GetResult.Point)
                        return;

                    pt = gp.Point();
                }
            });
            mirroredCurve = mirrorCrv;

            // With a cancelled pick the point stays Point3d.Unset, and the result is treated as no
            // selection.
            double t;
            if (pt.IsValid && mirroredCurve.ClosestPoint(pt, out t))
                return t;
            return Rhino.RhinoMath.UnsetValue;
        }

        void OnParamBeginSelection(object sender, EventArgs e)
        {
            Curve mirroredCurve;
            var t = GetParam(I18n.Tr("Please select begin point of the partial mirror"), out mirroredCurve);
            if (t != Rhino.RhinoMath.UnsetValue)
            {
                // Arc length from the domain start up to t, divided by the total length, so the
                // fraction follows length rather than parameter spacing; a pick halfway along the
                // curve by length gives 0.5.
                DistanceStart = mirroredCurve.GetLength(new Interval(mirroredCurve.Domain.Min, t)) / mirroredCurve.GetLength();
                Preview();
            }
        }

        void OnParamEndSelection(object sender, EventArgs e)
        {
            Curve mirroredCurve;
            var t = GetParam(I18n.Tr("Please select end point of the partial mirror"), out mirroredCurve);
            if (t != Rhino.RhinoMath.UnsetValue)
            {
                // Same length ratio as the begin pick; the begin and end fractions are stored
                // independently of each other.
                DistanceEnd = mirroredCurve.GetLength(new Interval(mirroredCurve.Domain.Min, t)) / mirroredCurve.GetLength();
                Preview();
            }
        }
        void OnLineSelection(object sender, EventArgs e)
        {
            PatternNodePushButton((s, args) =>
            {
                using (CustomGetObject go = new CustomGetObject(m_doc, Rhino.Commands.RunMode.Interactive))
                {
                    go.SetCommandPrompt(I18n.Tr("Please select mirror line"));
                    go.DisablePreSelect();
                    if (go.Get() != Rhino.Input.GetResult.Object)
                    {
                        // After a cancelled or failed pick, this returns keyboard focus to the
                        // dialog.
                        Focus();
                        return;
                    }

                    var obj = go.Obj;
                    if (obj != null)
                    {
                        // Any picked object is accepted here; Preview only draws when the object
                        // is a curve.
                        MirrorLine = obj.Id;
                        Preview();
                    }
                }
            });

        }
        protected void LocalizeForm()
        {
            Title = I18n.Tr("Mirrored line properties");
            m_lineBtn.ToolTip = I18n.Tr("Set mirror line") + " (T)";
            m_paramBeginBtn.ToolTip = I18n.Tr("Select partial begin") + " (R)";
            m_paramEndBtn.ToolTip = I18n.Tr("Select partial end") + " (Y)";
        }

        protected override void MapEvents()
        {
            // These keys match the letters shown in the tooltips set by LocalizeForm; Insert and
            // the alternate mouse button both confirm with OK.
            MapKey(Keys.T, () => m_lineBtn.PerformClick());
            MapKey(Keys.R, () => m_paramBeginBtn.PerformClick());
            MapKey(Keys.Y, () => m_paramEndBtn.PerformClick());
            MapKey(Keys.Insert, () => m_okBtn.PerformClick());
            MapMouseButton(MouseButtons.Alternate, () => m_okBtn.PerformClick());
        }

        /// <summary>
        /// Called once from the constructor; besides loading the node's values, it attaches every
        /// click handler.
        /// </summary>
        protected override void FillForm()
        {
            DistanceStart = m_node.PercentPartialStart;
            DistanceEnd = m_node.PercentPartialEnd;
            MirrorLine = m_node.MirrorLine;
            m_lineBtn.Click += OnLineSelection;
            m_paramBeginBtn.Click += OnParamBeginSelection;
            m_paramEndBtn.Click += OnParamEndSelection;
            m_okBtn.Click += OnOk;
        }

        void WriteBackNode()
        {
            m_node.PercentPartialStart = DistanceStart;
            m_node.PercentPartialEnd = DistanceEnd;
            m_node.MirrorLine = MirrorLine;
        }

        /// <summary>
        /// Refreshes the viewport preview. The fields are written into the node first, so that
        /// GetFullCurve and CreateGeometry are called with the dialog's current values.
        /// </summary>
        private void Preview()
        {
            WriteBackNode();
            var obj = Utility.FindObject(m_doc, MirrorLine);
            if(obj is CurveObject mirrorObj && m_baseCurve!=null)
            {
                m_mirrorCurve = mirrorObj;
                Curve baseCurve = m_baseCurve.CurveGeometry;
                Curve mirrorCurveNoTrim = m_node.GetFullCurve();

                // Built from the base curve and the picked mirror curve's geometry.
                DynamicDraw.CurveToDraw = m_node.CreateGeometry(m_baseCurve.CurveGeometry, mirrorObj.CurveGeometry);
                DynamicDraw.DrawFunc = e =>
                {
                    if (mirrorCurveNoTrim == null)
                        return;
                    e.Display.DrawPoint(mirrorCurveNoTrim.PointAtStart, NodeSettings.PreviewColor);
                    e.Display.DrawPoint(mirrorCurveNoTrim.PointAtEnd, NodeSettings.PreviewColor);

                    // Draws the untrimmed curve as 40 dotted pieces of equal parameter width. For
                    // a domain of 0 to 10, each piece spans 0.25, from [0, 0.25] to [9.75, 10].
                    // The steps are equal in parameter, so the pieces can differ in drawn length.
                    double width = (mirrorCurveNoTrim.Domain.Max - mirrorCurveNoTrim.Domain.Min) / (double)40;
                    double u = mirrorCurveNoTrim.Domain.Min;
                    for (int i = 0; i < 40; i++)
                    {
                        e.Display.DrawDottedLine(mirrorCurveNoTrim.PointAt(u), mirrorCurveNoTrim.PointAt(u + width), NodeSettings.PreviewColor);
                        u += width;
                    }
                };
                m_doc.Views.Redraw();
            }
        }

        /// <summary>
        /// Places the three pick buttons in one row, with OK in a row below; the null cell takes up
        /// the spare width and pushes OK to the right. LocalizeForm later replaces this title.
        /// </summary>
        void InitializeComponent()
        {
            Title = "Mirrored line properties";
            MinimumSize = new Size(180, 100);
            Padding = 4;
            int btnWidth = 70;
            int btnHeight = 26;
            m_lineBtn = new Button()
            {
                ID = nameof(m_lineBtn),
                Width = btnWidth,
                Height = btnHeight
            };
            m_paramBeginBtn = new Button()
            {
                ID = nameof(m_paramBeginBtn),
                Width = btnWidth,
                Height = btnHeight
            };
            m_paramEndBtn = new Button()
            {
                ID = nameof(m_paramEndBtn),
                Width = btnWidth,
                Height = btnHeight
            };
            m_okBtn = new Button() { Text = "OK", ID = nameof(m_okBtn) };
            Content = new TableLayout()
            {
                Padding = 4,
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows =
                {
                    new TableRow(
                        new TableLayout()
                        {
                            Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                            Rows =
                            {
                                new TableRow(m_lineBtn, m_paramBeginBtn, m_paramEndBtn)
                            }
                        }
                    ),
                    new TableRow(
                        new TableLayout()
                        {
                            Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                            Rows =
                            {
                                new TableRow(null,m_okBtn)
                            }
                        }
                    ),
                }
            };
        }
    }
}
