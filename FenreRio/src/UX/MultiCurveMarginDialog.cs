/*
 * Sets one shared offset for a list of MarginNodes, toggles their side and previews all the
 * resulting curves. The constructor loads the given offset, sorts the nodes breadth first when the
 * first one already exists in the document, and then wires the handlers and draws. Preview writes
 * the stepper value into every offset point and builds the curves in list order, so a node whose
 * parent was built earlier in the same pass is built on that preview curve. OK writes the offset
 * once more and closes.
 */
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using Rhino.UI;

namespace FenreRio.UX
{
    public class MultiCurveMarginDialog : PatternNodeEtoDialog
    {
        private List<MarginNode> m_nodes;
        RhinoDoc m_doc;
        GroupBox m_box;
         ImageView m_offsetImage;
        CustomEtoNumericStepper m_offsetStepper;
        Button m_flipBtn;
         Button m_okBtn;

        public MultiCurveMarginDialog(RhinoDoc doc, List<MarginNode> nodes, double offset)
        {
            InitializeComponent();
            ID = "MultiCurveMarginDialog";
            m_doc= doc;
            m_nodes = nodes;
            m_offsetStepper.Value = offset;
            // Reads the first element, so the list must not be empty.
            if(m_nodes[0].RhinoId != Guid.Empty)
            {
                // SortBreadthFirst when node already exists in doc.
                PatternUtility.SortBreadthFirst(m_nodes);
            }
            FillForm();
            MapEvents();
            LocalizeForm();
            SetupIcons();
            Preview();
        }
        public override void SetDefaultButton()
        {
            DefaultButton = m_okBtn;
        }

        private void SetupIcons()
        {
            m_flipBtn.Image = Icons.ic_margin_switch_side.ToEto();
            m_offsetImage.Image = Icons.ic_margin_distance.ToEto();
        }
        protected void LocalizeForm()
        {
            Title = I18n.Tr("Margins properties");
            m_flipBtn.ToolTip = I18n.Tr("Flip") + "(T)";
        }

        protected override void MapEvents()
        {
            MapMouseButton(MouseButtons.Alternate, () => m_okBtn.PerformClick());
            MapKey(Keys.Insert, () => m_okBtn.PerformClick());
            MapKey(Keys.T, () => m_flipBtn.PerformClick());
        }

        protected override void FillForm()
        {
            m_okBtn.Click += OnOkClicked;
            m_flipBtn.Click += OnFlip;
            m_offsetStepper.ValueChanged += (s, e) => Preview();
        }

        private void OnFlip(object sender, EventArgs e)
        {
            foreach(var node in m_nodes)
            {
                // Toggles each node separately, so nodes that started on different sides stay on
                // different sides.
                node.Flip = !node.Flip;
            }
            Preview();
        }

        private void Preview()
        {
            var curvesToDraw = new List<Curve>();
            double offset = m_offsetStepper.Value.ToDouble(double.NaN);

            var dictIdToCurve = new Dictionary<Guid, Curve>();
            Curve crv = null;
            foreach (var node in m_nodes)
            {
                foreach (var o in node.OffsetPoints)
                    o.Offset = offset;
                
                Curve parentCurve;
                // A parent built earlier in this loop supplies its preview curve. For example, if
                // node A precedes its child B, then B is offset from A's new curve instead of A's
                // document geometry. A parent that yielded null, or that comes later in the list,
                // makes the child fall back to GetParentGeometry.
                if (dictIdToCurve.TryGetValue(node.ParentObjectId, out parentCurve))
                    crv = node.CreateGeometry(parentCurve);
                else
                    crv = node.CreateGeometry(node.GetParentGeometry());

                if (crv != null)
                {
                    dictIdToCurve[node.RhinoId] = crv;
                    curvesToDraw.Add(crv);
                }
            }

            var color = NodeSettings.PreviewColor;
            // Draws only the curves collected in this pass; a node that produced null is left out.
            DynamicDraw.DrawFunc = e =>
            {
                foreach (var c in curvesToDraw)
                    e.Display.DrawCurve(c, color);
            };
            m_doc.Views.Redraw();
        }

        /// <summary>
        /// Offsets are written again on OK; flips were already applied to the nodes when toggled.
        /// </summary>
        private void OnOkClicked(object sender, EventArgs e)
        {
            double offset = m_offsetStepper.Value.ToDouble(double.NaN);
            foreach (var node in m_nodes)
            {
                foreach (var o in node.OffsetPoints)
                    o.Offset = offset;
            }
            DialogResult = DialogResult.Ok;
            Close();
        }

        /// <summary>
        /// Puts the icon, a stretching offset stepper and the flip button in one row inside the
        /// group box, with OK right-aligned below.
        /// </summary>
        void InitializeComponent()
        {
            Title = "Multi-curve margins";
            MinimumSize = new Size(150, 80);
            Padding = 4;

            m_box = new GroupBox() { ID = nameof(m_box) };
            m_offsetImage = new ImageView()
            {
                Style = "dflt-dlg-icon",
                ID = nameof(m_offsetImage)
            };

            m_offsetStepper = EtoUtils.CreateNumericUpDown(2, 0.5);
            m_offsetStepper.ID = nameof(m_offsetStepper);

            m_flipBtn = new Button()
            {
                Style = "dflt-dlg-sq-btn",
            };

            m_okBtn = new Button() { Text = "OK" };

            m_box.Content = new TableLayout()
            {
                Padding = 4,
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows =
                {
                    new TableRow
                    {
                        Cells = { m_offsetImage, new TableCell(m_offsetStepper,true), m_flipBtn },
                    },
                }
            };

            Content = new TableLayout()
            {
                Padding = 4,
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows =
                {
                    m_box,
                    new TableLayout()
                    {
                        Rows =
                        {
                            new TableRow()
                            {
                                Cells =
                                {
                                    null,
                                    m_okBtn
                                }
                            }
                        }
                    }
                }
            };
        }
    }
}
