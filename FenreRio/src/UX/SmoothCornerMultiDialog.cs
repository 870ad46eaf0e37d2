/*
 * A dialog for a batch of pending smooth corners on one ChainCurveNode: the user picks arc
 * (radius) or straight (chamfer) and two distances, and the curves are previewed live in the Rhino
 * viewport. The constructor builds the controls, loads them from the first pending node and wires
 * the handlers. Distance edits call DrawPreview, which rebuilds curves for both the committed and
 * the pending nodes. Picking more corners moves the pending batch into m_referenceNodes and
 * requests a new batch at the clicked curve position. OK writes the stepper values into the
 * pending batch, adds it to m_referenceNodes (exposed by SmoothNodes) and closes.
 */
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace FenreRio.UX
{
    /// <summary>
    /// Smooth Corner插入圆角的对话框UI代码
    /// </summary>
    public class SmoothCornerMultiDialog : PatternNodeEtoDialog
    {
        /// <summary>
        /// 参考节点，在该节点之前插入smooth corner节点
        /// </summary>
        List<SmoothCornerNode> m_referenceNodes;
        /// <summary>
        /// 预览节点，
        /// </summary>
        List<SmoothCornerNode> m_newSmoothNodes;

        /// <summary>
        /// 作用于的微单元，如果newSmoothNodes最后面接着一个ShiftPathNode，那么chainNode属于最后的ShiftPathNode。
        /// </summary>
        ChainCurveNode m_chainNode;

        private RhinoDoc m_doc;
        /// <summary>
        /// Set while a handler is writing stepper values, so the ValueChanged handlers those writes
        /// trigger return at once instead of mirroring values back and forth.
        /// </summary>
        private bool m_inhibitEvents;
        private Cursor m_oldCursor;

        private GroupBox m_distanceBox;
        private RadioButton m_radiusRadio;
        private RadioButton m_chamferRadio;
        private ImageView m_radiusImage;
        private ImageView m_chamferImage;
        private ImageView m_distAImage;
        private ImageView m_distBImage;
        private CustomEtoNumericStepper m_distAStepper;
        private CustomEtoNumericStepper m_distBStepper;
        private Button m_pickmoreBtn;
        private Button m_maxRadBtn;
        private Button m_okBtn;

        /// <summary>
        /// Gets the smooth nodes.
        /// </summary>
        /// <value>The smooth nodes.</value>
        public List<SmoothCornerNode> SmoothNodes { get => m_referenceNodes; }

        public SmoothCornerMultiDialog(List<SmoothCornerNode> nodeList, ChainCurveNode chain)
        {
            m_referenceNodes = new List<SmoothCornerNode>();
            m_newSmoothNodes = nodeList;
            m_chainNode = chain;
            // The node list must hold at least one node: an empty list fails here, and FillForm
            // also reads element 0.
            m_doc = nodeList[0].GetDoc();
            ID = "SmoothCornerMultiDialog";

            // Controls must exist before LocalizeForm, FillForm and SetupIcons touch them.
            // FillForm runs before the value handlers below are attached, so loading values
            // neither syncs the steppers nor draws.
            InitializeComponent();
            LocalizeForm();
            FillForm();
            SetupIcons();
            MapEvents();

            m_chamferRadio.CheckedChanged += DrawPreview;
            m_radiusRadio.CheckedChanged += (s, e) =>
            {
                if (m_inhibitEvents) return;
                m_inhibitEvents = true;
                // An arc has a single radius, so switching modes makes both distances equal. If A
                // is at or above B's cap, both are clamped to that cap: A=5 with B's maximum 3
                // gives 3 and 3.
                if (m_distAStepper.Value >= m_distBStepper.MaxValue)
                {
                    m_distBStepper.Value = m_distBStepper.MaxValue;
                    m_distAStepper.Value = m_distBStepper.MaxValue;
                }
                else
                {
                    m_distBStepper.Value = m_distAStepper.Value;
                }
                m_inhibitEvents = false;
            };

            m_distAStepper.ValueChanged += (s, e) =>
            {
                if (m_inhibitEvents) return;
                m_inhibitEvents = true;
                // In radius mode, a change to A is copied into B and capped at B's maximum. In
                // chamfer mode the two distances stay independent and only the preview is redrawn.
                if (m_radiusRadio.Checked)
                {
                    var myValue = m_distAStepper.Value;
                    if (myValue >= m_distBStepper.MaxValue)
                    {
                        myValue = m_distBStepper.MaxValue;
                    }
                    m_distAStepper.Value = myValue;
                    m_distBStepper.Value = myValue;
                }
                m_inhibitEvents = false;
                DrawPreview();
            };
            m_distBStepper.ValueChanged += (s, e) =>
            {
                if (m_inhibitEvents) return;
                m_inhibitEvents = true;
                // The same mirroring as the A handler, with B as the source and A's maximum as the
                // cap.
                if (m_radiusRadio.Checked)
                {
                    var myValue = m_distBStepper.Value;
                    if (myValue >= m_distAStepper.MaxValue)
                    {
                        myValue = m_distAStepper.MaxValue;
                    }
                    m_distAStepper.Value = myValue;
                    m_distBStepper.Value = myValue;
                }
                m_inhibitEvents = false;
                DrawPreview();
            };
            m_okBtn.Click += (snd, e) =>
            {
                // Values are written before the nodes move to m_referenceNodes, so SmoothNodes
                // returns nodes that carry the final type and distances.
                WriteBackNodes(m_newSmoothNodes);
                m_referenceNodes.AddRange(m_newSmoothNodes);
                DialogResult = DialogResult.Ok;
                Close();
            };
            m_maxRadBtn.Click += (snd, e) =>
            {
                // 计算smooth corner的最大值
                CalculateMaximumSmooth();
            };
            m_distAStepper.TabIndex = 0;
            DrawPreview();
        }

        /// <summary>
        /// 设置默认按钮，如果设置为ok，则不会去改变现有的节点。
        /// </summary>
        public override void SetDefaultButton()
        {
            DefaultButton = m_okBtn;
        }

        private void SetupIcons()
        {
            m_radiusImage.Image = UXUtils.GetEtoBitmap("ic_radius_24", false);
            m_chamferImage.Image = UXUtils.GetEtoBitmap("ic_chamfer_24", false);
            m_distAImage.Image = UXUtils.GetEtoBitmap("ic_chamfer-distance-A_24", false);
            m_distBImage.Image = UXUtils.GetEtoBitmap("ic_chamfer-distance-B_24", false);
            m_pickmoreBtn.Image = UXUtils.GetEtoBitmap("ic_pickon_curve_position_24", false);
            m_maxRadBtn.Image = UXUtils.GetEtoBitmap("ic_maxsmooth", true);
        }

        /// <summary>
        /// 计算Smooth corner的最大值
        /// </summary>
        private void CalculateMaximumSmooth()
        {
            // 先判断smooth corner的类型
            var smoothType = m_radiusRadio.Checked ? SmoothCornerNode.Sort.Radius : SmoothCornerNode.Sort.Chamfer;

            // Called on the chain before the maximum is computed from it.
            m_chainNode.GetSequentialSplits();

            if (smoothType == SmoothCornerNode.Sort.Radius)
            {
                // 取最小值
                m_distAStepper.Value = SmoothCornerCreateCmd.CalculateMaximumRadius(m_doc, m_newSmoothNodes, m_chainNode);
            }

            if (smoothType == SmoothCornerNode.Sort.Chamfer)
            {
                // The chamfer maximum takes the current A and B and returns a new A, with the new
                // B in maxB.
                m_distAStepper.Value = SmoothCornerCreateCmd.CalculateMaximumChamfer(m_doc, m_newSmoothNodes, m_chainNode, m_distAStepper.Value, m_distBStepper.Value, out var maxB);
                m_distBStepper.Value = maxB;
            }
        }

        /// <summary>
        /// 绘制当前新增smooth corner节点的预览曲线。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DrawPreview(object sender = null, EventArgs e = null)
        {
            var smoothType = m_radiusRadio.Checked ? SmoothCornerNode.Sort.Radius : SmoothCornerNode.Sort.Chamfer;
            // fix the bug 0000280: [Jpattern2][Command]The maximum fillet value is limited to 100mm.
            // convert the dialog from radius or chamfer, so i need to reset the max values
            if (smoothType == SmoothCornerNode.Sort.Chamfer && m_distAStepper.MaxValue != 100)
            {
                // In radius mode, DrawPreview can lower A's maximum to the last value that
                // produced a curve. Back in chamfer mode, the cap is restored to 100.
                m_distAStepper.MaxValue = 100;
            }
            var curveList = new List<Curve>();

            // first draw reference nodes.
            foreach (var node in m_referenceNodes)
            {
                // Committed nodes are drawn with their own stored type, and the stepper values are
                // not passed to them, so editing the steppers leaves them unchanged.
                var tmpCrv = node.CreateGeometry(node.SmoothType, RhinoMath.UnsetValue, RhinoMath.UnsetValue, "");
                if (tmpCrv != null)
                {
                    curveList.Add(tmpCrv);
                }
            }

            foreach (var node in m_newSmoothNodes)
            {
                var tmpCrv = node.CreateGeometry(smoothType, m_distAStepper.Value, m_distBStepper.Value, "");

                if (tmpCrv != null)
                {
                    curveList.Add(tmpCrv);
                    continue;
                }
                // may be intersecting, only dealing with radius type. 
                // For chamfer type, I will consider it if needed by users, although very rare.
                if (smoothType == SmoothCornerNode.Sort.Radius && m_distAStepper.Value != m_distAStepper.MinValue)
                {
                    m_distAStepper.MaxValue = m_distAStepper.Value;
                }
            }

            // Replaces the shared DynamicDraw callback with one that captures this call's curve
            // list, so each redraw shows only the latest preview.
            DynamicDraw.DrawFunc = (Rhino.Display.DrawEventArgs arg) =>
            {
                foreach (var crv in curveList)
                {
                    arg.Display.DrawCurve(crv, NodeSettings.PreviewColor);
                }
            };

            m_doc.Views.Redraw();
        }

        /// <summary>
        /// 覆盖众多smooth corner节点中的类型、距离
        /// </summary>
        /// <param name="newSmoothNodes"></param>
        private void WriteBackNodes(List<SmoothCornerNode> newSmoothNodes)
        {
            var smoothType = m_radiusRadio.Checked ? SmoothCornerNode.Sort.Radius : SmoothCornerNode.Sort.Chamfer;

            foreach (var node in newSmoothNodes)
            {
                node.SmoothType = smoothType;
                node.CurveADistance = m_distAStepper.Value;
                node.CurveBDistance = m_distBStepper.Value;
            }
        }

        protected override void FillForm()
        {
            // The type radio comes from the first pending node only, as do both distances below.
            // Every node in the batch then receives the same values on write-back.
            if (m_newSmoothNodes[0].SmoothType == SmoothCornerNode.Sort.Radius)
            {
                m_radiusRadio.Checked = true;
                m_distBStepper.Value = m_distAStepper.Value;
            }
            else
            {
                m_chamferRadio.Checked = true;
            }
            m_distAStepper.Value = m_newSmoothNodes[0].CurveADistance;
            m_distBStepper.Value = m_newSmoothNodes[0].CurveBDistance;
            // 绑定事件
            m_pickmoreBtn.Click += OnPickMoreClicked;
        }

        protected void LocalizeForm()
        {
            Title = I18n.Tr("Smooth properties");
            m_distanceBox.Text = I18n.Tr("Distance");
            m_radiusRadio.ToolTip = I18n.Tr("Smooth with an arc");
            m_chamferRadio.ToolTip = I18n.Tr("Smooth with a straight line");
            m_distAImage.ToolTip = I18n.Tr("Distance on first curve");
            m_distBImage.ToolTip = I18n.Tr("Distance on second curve");
            m_pickmoreBtn.ToolTip = I18n.Tr("Pick other new smooth corners")+" (E)";
            m_maxRadBtn.ToolTip = I18n.Tr("Automatically set smooth corners to maximum");
            m_okBtn.Text = I18n.Tr("OK");
        }

        protected override void MapEvents()
        {
            //Rhino special mapevents
            MapMouseButton(MouseButtons.Alternate, () => m_okBtn.PerformClick());
            // Enter and the alternate mouse button both confirm like OK, and E starts picking more
            // corners.
            MapKey(Keys.Enter, () => m_okBtn.PerformClick());
            MapKey(Keys.E, () => m_pickmoreBtn.PerformClick());
        }

        private void OnPickMoreClicked(object sender, EventArgs e)
        {
            PatternNodePushButton((snd, args) =>
            {
                // Step 1 Get the mouse click position in 2D.
                var crv = m_chainNode.GetCachedCurve();
                var t = 0.0;
                using (var pPos = new Rhino.Input.Custom.GetPoint())
                {
                    // The pick is constrained to the chain's cached curve. Cancel, Escape or
                    // Return ends the pick without touching the pending batch.
                    pPos.Constrain(crv, false);
                    var gr = pPos.Get();
                    if (gr != Rhino.Input.GetResult.Point)// click on cancell or escape or return.
                    {
                        return;
                    }
                    // t is the curve parameter nearest the picked point, and it tells the creation
                    // command which corner to smooth.
                    crv.ClosestPoint(pPos.Point(), out t);
                }

                // add current new smooth nodes and write back parameter to the smooth nodes
                WriteBackNodes(m_newSmoothNodes);
                m_referenceNodes.AddRange(m_newSmoothNodes);

                // Step 4 new new smooth nodes
                var currentSmoothType = m_radiusRadio.Checked ? SmoothCornerNode.Sort.Radius : SmoothCornerNode.Sort.Chamfer;

                // The new pending batch starts with the current distances and type, so the
                // steppers already match it.
                m_newSmoothNodes = SmoothCornerCreateCmd.GetChainCornerSmooths(m_chainNode.GetDoc(), RunMode.Interactive, m_chainNode, t,
                    m_distAStepper.Value, m_distBStepper.Value, currentSmoothType);
            });

            DrawPreview();
        }

        private void InitializeComponent()
        {
            Title = "Smooth properties";
            MinimumSize = new Size(200, 100);
            Padding = 4;

            m_distanceBox = new GroupBox { Text = "Distance", ID = "m_distanceBox", Padding = 4 };
            m_radiusRadio = new RadioButton { ID = "m_radiusRadio" };
            m_chamferRadio = new RadioButton(m_radiusRadio) { ID = "m_chamferRadio" };
            m_radiusImage = new ImageView { Style = "dflt-dlg-icon", ID = "m_radiusImage" };
            m_chamferImage = new ImageView { Style = "dflt-dlg-icon", ID = "m_chamferImage" };
            m_distAImage = new ImageView { Style = "dflt-dlg-icon", ID = "m_distAImage" };
            m_distBImage = new ImageView { Style = "dflt-dlg-icon", ID = "m_distBImage" };
            m_distAStepper = new CustomEtoNumericStepper { MinValue = 0.1, Increment = 0.1, DecimalPlaces = 2, ID = "m_distAStepper" };
            m_distBStepper = new CustomEtoNumericStepper { MinValue = 0.1, Increment = 0.1, DecimalPlaces = 2, ID = "m_distBStepper" };
            m_pickmoreBtn = new Button { Style = "dflt-dlg-sq-btn", ID = "m_pickmoreBtn" };
            m_maxRadBtn = new Button { Style = "dflt-dlg-sq-btn", ID = "m_maxRadBtn" };
            m_okBtn = new Button { Text = "OK", ID = "m_okBtn" };

            m_distanceBox.Content = new TableLayout
            {
                Padding = 4,
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows =
                {
                    TableLayout.Horizontal(EtoUtils.ControlSpacing, m_radiusRadio, m_radiusImage, null, m_distAImage, EtoUtils.NonStretchableInRow(m_distAStepper), m_pickmoreBtn),
                    TableLayout.Horizontal(EtoUtils.ControlSpacing, m_chamferRadio, m_chamferImage, null, m_distBImage, EtoUtils.NonStretchableInRow(m_distBStepper), m_maxRadBtn)
                }
            };

            Content = new TableLayout
            {
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows =
                {
                    m_distanceBox,
                    TableLayout.Horizontal(EtoUtils.ControlSpacing, null, m_okBtn)
                }
            };
        }
    }
}
