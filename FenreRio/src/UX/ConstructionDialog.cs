/*
 * Lets the user create or edit construction line nodes that sit along a target curve taken from a
 * parent pattern node, inside a Rhino document. Each constructor builds the controls, fills them
 * from the node list, localizes the text and wires the events, in that order, and then builds a
 * first preview. Changes to a control reach OnPreview, which copies the form into the nodes
 * through WriteBackNodes, sets the DynamicDraw function and redraws the views. The Position,
 * Intersection and Reference buttons run interactive Rhino picks that add or move nodes. The
 * m_inhibitEvents flag stops preview and write-back while the code itself is setting control
 * values. Positions are stored as arc length from the curve start, and the steppers show them
 * offset by m_referenceLength.
 */
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
namespace FenreRio.UX
{
    /// <summary>
    /// Dialog that allows the creation of a construction line
    /// </summary>
    public class ConstructionDialog : ConstructionLikeDialog
    {
        /// <summary>
        /// Parent node
        /// </summary>
        PatternNode m_parentNode;

        /// <summary>
        /// Curve constructions are created from
        /// </summary>
        Rhino.Geometry.Curve m_targetCurve;

        /// <summary>
        /// If curve construction lines are to be created based on another one's position, this variable holds the
        /// length at which these CLines are created
        /// </summary>
        double m_referenceLength;

        /// <summary>
        /// Is the dialog in edit mode
        /// </summary>
        bool m_editing;

        /// <summary>
        /// Starting point for CLine when editing an already existing one
        /// </summary>
        Point3d m_editingPoint;

        /// <summary>
        /// CLine in edit mode
        /// </summary>
        Rhino.Geometry.Curve m_editingCurve;
        //Padding of each groupbox
        Padding m_gBoxPadding = new Padding(0, 3, 0, 0);

        #region GUI

        GroupBox m_propertyBox;

        ImageView m_lengthIcon;

        CustomEtoNumericStepper m_lengthValueUpDown;

        ImageView m_angleIcon;

        CustomEtoNumericStepper m_angleValueUpDown;

        Button m_pickRotationBtn;

        CheckBox m_bothSidesCheck;

        GroupBox m_distanceBox;

        ImageView m_distanceImage;

        /// <summary>
        /// Shows the position as a length measured from the reference point, or from the curve
        /// start when no reference is set.
        /// </summary>
        CustomEtoNumericStepper m_distanceUpDown;

        /// <summary>
        /// This radio button and m_distancePercRadioBtn choose whether the length stepper or the
        /// percentage stepper drives the node position.
        /// </summary>
        RadioButton m_distanceRadioBtn;

        ImageView m_distancePercImage;

        RadioButton m_distancePercRadioBtn;

        /// <summary>
        /// Shows the position as a percentage of the whole target curve length.
        /// </summary>
        CustomEtoNumericStepper m_distancePercUpDown;

        Button m_intersectionBtn;

        Button m_referenceBtn;

        Button m_flipBtn;

        GroupBox m_pointBox;

        Button m_positionBtn;

        Button m_okBtn;
        #endregion
        /// <summary>
        /// ID of the intersecting object used for creating a consruction line
        /// </summary>
        protected Guid m_intersectingObj = Guid.Empty;

        /// <summary>
        /// Constructor. Dialog will create a single construction line
        /// </summary>
        /// <param name="doc">Current document</param>
        public ConstructionDialog(RhinoDoc doc)
        {
            // The other constructors chain to this one, so the document and the foreground draw
            // type are set before any control or preview exists.
            m_doc = doc;
            DynamicDraw.DrawType = CustomConduit.PipelineDrawType.Foreground;
        }

        /// <summary>
        /// Builds a dialog for new lines. When isectsList has entries, the first WriteBackNodes
        /// call, made by the closing OnPreview with an empty node list, creates one intersection
        /// node per entry.
        /// </summary>
        public ConstructionDialog(RhinoDoc doc, PatternNode baseNode, List<ConstructionLineNode.IsectBasedData> isectsList) : this(doc)
        {
            m_parentNode = baseNode;
            m_targetCurve = baseNode.GetCachedCurve();
            IntersectsList = isectsList;
            // The controls must exist before FillForm writes to them, and MapEvents comes after
            // FillForm, so filling the form fires no handlers here.
            InitializeComponent();
            FillForm();
            LocalizeForm();
            MapEvents();
            // A null sender skips the node creation in OnPreview(object, EventArgs), so only the
            // write-back and drawing run.
            OnPreview(null, null);
            ID = "ConstructionDialog";
        }

        /// <summary>
        /// Dialog always uses OK button as default so Enter key works
        /// </summary>
        public override void SetDefaultButton()
        {
            DefaultButton = m_okBtn;
        }
        /// <summary>
        /// Construct for editing an already existing construction line
        /// </summary>
        /// <param name="doc">Active document</param>
        /// <param name="node">Node being edited</param>
        public ConstructionDialog(RhinoDoc doc, ConstructionLineNode node) : this(doc)
        {
            // The edited node keeps only the ID of its parent, so the parent and its curve are
            // looked up in the registry.
            m_parentNode = NodeRegistry.Get(doc, node.ParentObjectId);
            m_targetCurve = m_parentNode.GetCachedCurve();
            Nodes = new List<IConstructionLike>() { node };
            m_editing = true;
            m_editingPoint = m_targetCurve.PointAtLength(node.DistanceFromStart);
            // Geometry of the line before editing. The preview draws it in red so that the old and
            // new positions can be compared.
            m_editingCurve = node.CreateGeometry(m_targetCurve);
            InitializeComponent();
            LocalizeForm();
            FillForm();
            MapEvents();
            OnPreview(null, null);
        }


        /// <summary>
        /// Fills form
        /// </summary>
        protected override void FillForm()
        {
            // Keeps OnPreview(EventArgs) and OnRadioButtonClick from reacting while this method
            // sets control values.
            m_inhibitEvents = true;
            double curveLength = m_targetCurve.GetLength();
            int count = Nodes.Count;
            // No nodes gives the defaults for a new line. One node loads its values. More nodes
            // leave only position picking enabled.
            switch (count)
            {
                case 0:
                    m_lengthValueUpDown.Value = 10.0;
                    m_angleValueUpDown.Value = 90.0;
                    m_distanceRadioBtn.Checked = true;
                    m_distancePercUpDown.Enabled = false;
                    // Gives 0 for any non-negative curve length, so a new line starts at the curve
                    // start.
                    m_distanceUpDown.Value = Math.Min(0.0, curveLength);
                    m_distancePercUpDown.Value = 0.0;
                    m_intersectingObj = Guid.Empty;
                    break;
                case 1:
                    m_lengthValueUpDown.Value = Nodes[0].Length;
                    m_angleValueUpDown.Value = Nodes[0].Angle;
                    m_bothSidesCheck.Checked = Nodes[0].BothSides;
                    EnableModeButtons();
                    EnableRadioButtons(true);
                    ConstructionLineNode nod = Nodes[0] as ConstructionLineNode;
                    switch (nod.Kind)
                    {
                        case ConstructionLineNode.Sort.Distance:
                            m_distanceUpDown.Enabled = true;
                            m_distanceRadioBtn.Checked = true;
                            m_distancePercUpDown.Enabled = false;
                            // The stepper shows the distance relative to the reference point.
                            // Example: DistanceFromStart 30, reference 10, curve length 50 gives
                            // 20, and the percentage stepper gets 20*100/50 = 40.
                            m_distanceUpDown.Value = Math.Min(nod.DistanceFromStart - m_referenceLength, curveLength);
                            m_distancePercUpDown.Value = m_distanceUpDown.Value * 100.0 / (m_targetCurve.GetLength());
                            break;
                        case ConstructionLineNode.Sort.Percentage:
                            m_distanceUpDown.Enabled = true;
                            m_distanceRadioBtn.Checked = true;
                            m_distancePercUpDown.Enabled = false;
                            // Removes the reference as a percentage and caps the result at 100.
                            // Example: PercentageFromStart 60, reference 10, length 50 gives 60 -
                            // 20 = 40, and the distance stepper gets 40*0.01*50 = 20.
                            m_distancePercUpDown.Value = Math.Min(nod.PercentageFromStart - m_referenceLength * 100.0 / curveLength, 100.0);
                            m_distanceUpDown.Value = m_distancePercUpDown.Value * 0.01 * (m_targetCurve.GetLength());
                            break;
                        case ConstructionLineNode.Sort.Intersection:
                            // An intersection node takes its position from the intersecting
                            // object, so both radio buttons and both steppers are disabled.
                            EnableRadioButtons(false);
                            m_distanceRadioBtn.Checked = true;
                            break;
                    }
                    // WriteBackNodes reads this field to decide whether the node stays
                    // intersection-based.
                    m_intersectingObj = nod.IntersectingObject;
                    break;
                default:
                    // With several nodes, each one keeps its own picked position, so only the
                    // shared properties and position picking stay available.
                    EnableRadioButtons(false);
                    m_referenceBtn.Enabled = false;
                    m_positionBtn.Enabled = true;
                    m_intersectionBtn.Enabled = false;
                    break;
            }
            m_inhibitEvents = false;
        }

        private void LocalizeForm()
        {

            m_propertyBox.Text = I18n.Tr("Properties");
            m_lengthIcon.ToolTip = I18n.Tr("Length");
            m_lengthValueUpDown.ToolTip = I18n.Tr("Length");
            m_angleIcon.ToolTip = I18n.Tr("Angle");
            m_angleValueUpDown.ToolTip = I18n.Tr("Angle");
            m_bothSidesCheck.Text = I18n.Tr("Both sides");
            m_distanceBox.Text = I18n.Tr("Distance from");
            string distStart = I18n.Tr("Distance from start");
            m_distanceImage.ToolTip = distStart;
            m_distanceUpDown.ToolTip = distStart;
            m_distanceRadioBtn.ToolTip = distStart;
            string percStart = I18n.Tr("Percentage from start");
            m_distancePercImage.ToolTip = percStart;
            m_distancePercRadioBtn.ToolTip = percStart;
            m_distancePercUpDown.ToolTip = percStart;
            m_pointBox.Text = I18n.Tr("Pick");
            m_intersectionBtn.Text = I18n.Tr("Intersection");
            m_referenceBtn.Text = I18n.Tr("Reference");
            m_positionBtn.Text = I18n.Tr("Position");
            // The letters in the tooltips match the keys mapped to these buttons in MapEvents.
            m_positionBtn.ToolTip = I18n.Tr("Pick on curve") + " (R)";
            m_referenceBtn.ToolTip = I18n.Tr("Pick reference point");
            m_intersectionBtn.ToolTip = I18n.Tr("Pick intersection") + " (E)";
            m_okBtn.Text = I18n.Tr("OK");
        }

        /// <summary>
        /// Maps events
        /// </summary>
        protected override void MapEvents()
        {
            // Every value control goes through OnPreview(object, EventArgs), so any edit writes
            // back into the nodes and redraws the preview.
            m_lengthValueUpDown.ValueChanged += OnPreview;
            m_angleValueUpDown.ValueChanged += OnPreview;
            m_bothSidesCheck.CheckedChanged += OnPreview;
            m_pickRotationBtn.Click += OnPickRotationBtnClick;
            m_distanceRadioBtn.CheckedChanged += OnRadioButtonClick;
            m_distanceUpDown.ValueChanged += OnPreview;
            m_positionBtn.Click += OnPositionButtonClick;
            m_distancePercRadioBtn.CheckedChanged += OnRadioButtonClick;
            m_distancePercUpDown.ValueChanged += OnPreview;
            m_referenceBtn.Click += OnReferencePicking;
            m_intersectionBtn.Click += OnIntersectionButtonClick;
            m_flipBtn.Click += OnFlipButtonClick;
            m_okBtn.Click += OnOkButtonClick;
            // The R, T and E keys press the pick buttons. Enter and the alternate mouse button
            // press OK.
            MapKey(Keys.R, () => m_positionBtn.PerformClick());
            MapKey(Keys.T, () => m_referenceBtn.PerformClick());
            MapKey(Keys.E, () => m_intersectionBtn.PerformClick());
            MapKey(Keys.Enter, () => m_okBtn.PerformClick());
            MapMouseButton(MouseButtons.Alternate, () => m_okBtn.PerformClick());
        }

        protected override void OnPreview(object sender, EventArgs e)
        {
            // Typing into a distance stepper while no node exists creates one. Its kind follows
            // the checked radio button, so a line can be placed without picking.
            if (sender == m_distancePercUpDown || sender == m_distanceUpDown)
            {
                if (Nodes.Count == 0)
                {
                    ConstructionLineNode.Sort sort = ConstructionLineNode.Sort.Distance;
                    if (m_distancePercRadioBtn.Checked)
                    {
                        sort = ConstructionLineNode.Sort.Percentage;
                    }
                    Nodes.Add(ConstructionLineNode.Create(m_parentNode, sort));
                }
            }
            // Drawing and write-back happen in the overload below, which also checks
            // m_inhibitEvents.
            OnPreview(e);
        }

        /// <summary>
        /// Redraws preview
        /// </summary>
        /// <param name="evt">Event arguments</param>
        protected override void OnPreview(EventArgs evt)
        {
            // Returns before write-back, so control values set under the flag never reach the
            // nodes.
            if (m_inhibitEvents)
                return;
            // Runs before the draw functions are built, so they draw the current form values. With
            // an empty list and an intersection list, it also adds the nodes.
            WriteBackNodes();
            if (DynamicDraw == null)
                return;
            if (Nodes.Count > 1)
            {
                // The delegate runs at each redraw and rebuilds every node's geometry then, so
                // later node changes show without a new delegate.
                DynamicDraw.DrawFunc = delegate (DrawEventArgs e)
                {
                    foreach (IConstructionLike node in Nodes)
                    {
                        if (node is ConstructionLineNode nod)
                        {
                            Rhino.Geometry.Curve crv = nod.CreateGeometry(m_targetCurve);
                            Point3d p = m_targetCurve.PointAtLength(node.DistanceFromStart);
                            if(nod.Kind == ConstructionLineNode.Sort.Intersection)
                            {
                                // Finds the crossing of the intersecting object's curve with the
                                // target curve nearest the stored hint. The B values belong to the
                                // target curve, the second curve passed in. A node whose curves no
                                // longer meet is skipped.
                                IntersectionEvent ev = FastIntersection.GetClosestIntersection(NodeRegistry.Get(m_doc, nod.IntersectingObject).GetCachedCurve(), m_targetCurve, nod.IntersectionHint);
                                if (ev == null)
                                    continue;
                                crv = nod.CreateIntersectionBasedGeometry(m_targetCurve, ev.ParameterB);
                                p = ev.PointB;
                            }
                            System.Drawing.Color col = NodeSettings.PreviewColor;
                            e.Display.DrawCurve(crv, col);
                            e.Display.DrawPoint(p, col);
                        }
                    }
                };
            }
            else if (Nodes.Count == 1)
            {
                ConstructionLineNode node0 = Nodes[0] as ConstructionLineNode;
                // In this branch the curve is built once, when the delegate is set, so any change
                // to the node needs another OnPreview call to appear.
                Rhino.Geometry.Curve crv = node0.CreateGeometry(m_targetCurve);
                System.Drawing.Color col = NodeSettings.PreviewColor;
                DynamicDraw.DrawFunc = delegate (DrawEventArgs e)
                {
                    if (m_editing)
                    {
                        e.Display.DrawCurve(m_editingCurve, System.Drawing.Color.Red);
                    }
                    e.Display.DrawCurve(crv, col);
                    // The delegate runs later, at draw time, and the list may have been emptied by
                    // then, so the count is checked again.
                    if (Nodes.Count > 0)
                    {
                        Point3d p;
                        if (node0.Kind == ConstructionLineNode.Sort.Intersection)
                        {
                            IntersectionEvent ev = FastIntersection.GetClosestIntersection(NodeRegistry.Get(m_doc, node0.IntersectingObject).GetCachedCurve(), m_targetCurve, node0.IntersectionHint);
                            if (ev == null)
                                return;
                            p = ev.PointB;
                        }
                        else
                        {
                            p = m_targetCurve.PointAtLength(Nodes[0].DistanceFromStart);
                            e.Display.DrawPoint(p, col);
                            // A non-zero reference length means a reference point was picked, and
                            // that point is drawn in blue.
                            if (m_referenceLength != 0)
                            {
                                Point3d rp = m_targetCurve.PointAtLength(m_referenceLength);
                                e.Display.DrawPoint(rp, System.Drawing.Color.Blue);
                            }
                        }
                    }
                };
            }
            else
            {
                // With no nodes, only a picked reference point is drawn.
                if (Nodes.Count == 0 && m_referenceLength != 0)
                {
                    DynamicDraw.DrawFunc = delegate (DrawEventArgs e)
                    {
                        Point3d rp = m_targetCurve.PointAtLength(m_referenceLength);
                        e.Display.DrawPoint(rp, System.Drawing.Color.Blue);
                    };
                }
            }
            m_doc.Views.Redraw();
        }

        protected void OnFlipButtonClick(object sender, EventArgs e)
        {
            // The angle stepper is passed to the base handler, which works on its value.
            OnFlipButtonClick(m_angleValueUpDown);
        }

        /// <summary>
        /// Writes back changes made to the form to the node/nodes
        /// </summary>
        protected override void WriteBackNodes()
        {
            // With one node, the form fully defines it, including its kind and its position.
            if (Nodes.Count == 1)
            {
                ConstructionLineNode node = Nodes[0] as ConstructionLineNode;
                node.BothSides = m_bothSidesCheck.Checked.GetValueOrDefault();
                node.Length = m_lengthValueUpDown.Value;
                node.Angle = m_angleValueUpDown.Value;
                double len = m_targetCurve.GetLength();
                // An empty intersecting ID means the node is placed by distance or percentage, as
                // the checked radio button chooses.
                if (m_intersectingObj == Guid.Empty)
                {
                    node.Kind = ConstructionLineNode.Sort.Distance;//change Sort of the construction line always from distance from start or vice verse even if the radio buttons are disabled
                    // Setting the other stepper below would otherwise fire OnPreview again and
                    // write back a second time.
                    m_inhibitEvents = true;

                    if (m_distanceRadioBtn.Checked)
                    {
                        node.Kind = ConstructionLineNode.Sort.Distance;
                        // Example: stepper 20, reference 10, curve length 50 gives
                        // DistanceFromStart 30, and the percentage stepper gets 20*100/50 = 40.
                        SetNodeValueFromUpDown(m_distanceUpDown, node);
                        m_distancePercUpDown.Value = m_distanceUpDown.Value * 100.0 / len;
                    }
                    else
                    {
                        node.Kind = ConstructionLineNode.Sort.Percentage;
                        // Example: stepper 40, reference 10, length 50 gives DistanceFromStart (20
                        // + 10) % 50 = 30, PercentageFromStart 60, and a distance stepper value of
                        // 20.
                        SetNodeValueFromUpDown(m_distancePercUpDown, node);
                        node.PercentageFromStart = (double)node.DistanceFromStart * 100.0 / len;
                        m_distanceUpDown.Value = m_distancePercUpDown.Value * 0.01 * len;
                    }
                    m_inhibitEvents = false;
                }
                else
                {
                    node.Kind = ConstructionLineNode.Sort.Intersection;
                }
                // Both branches set this, so distance and percentage nodes get Guid.Empty.
                node.IntersectingObject = m_intersectingObj;
            }
            // Several nodes keep their picked positions. Only the length, angle and both-sides
            // values are shared.
            if (Nodes.Count > 1)
            {
                foreach (IConstructionLike node in Nodes)
                {
                    node.BothSides = m_bothSidesCheck.Checked.GetValueOrDefault();
                    node.Length = m_lengthValueUpDown.Value;
                    node.Angle = m_angleValueUpDown.Value;
                }
            }
            else if (Nodes.Count == 0)
            {
                // This branch runs when there are no nodes. It adds one intersection node
                // per entry, so it does real work only when the dialog opened with an intersection
                // list.
                if (IntersectsList is null || IntersectsList.Count == 0)
                    return;
                foreach (var isectData in IntersectsList)
                {
                    // Each node is created from the registered node for its own BaseId, not from
                    // m_parentNode.
                    ConstructionLineNode node = ConstructionLineNode.Create(NodeRegistry.Get(m_doc, isectData.BaseId), ConstructionLineNode.Sort.Intersection);
                    node.IntersectionHint = isectData.IsectParam;
                    node.IntersectingObject = isectData.ObjId;
                    node.Kind = ConstructionLineNode.Sort.Intersection;
                    // The position comes from the intersection at draw time, so the stored
                    // distance is only a placeholder.
                    node.DistanceFromStart = 0.0;
                    node.Angle = m_angleValueUpDown.Value;
                    node.Length = m_lengthValueUpDown.Value;
                    node.BothSides = m_bothSidesCheck.Checked.GetValueOrDefault();
                    Nodes.Add(node);
                    m_distanceUpDown.Value = 0;
                    m_distancePercUpDown.Value = node.PercentageFromStart;
                }               
            }
        }

        private void OnPickRotationBtnClick(object sender, EventArgs e)
        {
            // Rotation picking is handed to the base class together with the angle stepper it
            // updates.
            OnPickRotationBtnClick(m_angleValueUpDown, sender, e);
        }

        /// <summary>
        /// Called when position button is clicked
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Event arguments</param>
        private void OnPositionButtonClick(object sender, EventArgs e)
        {
            // Captured before picking starts. The lambda reuses it when editing.
            ConstructionLineNode node0 = null;
            if (Nodes.Count > 0)
                node0 = Nodes[0] as ConstructionLineNode;
            PatternNodePushButton((object snd, EventArgs args) =>
            {
                // Before picking, an edited intersection node is turned back into a distance node,
                // so the picked point can place it.
                if (m_editing && Nodes.Count == 1 && node0.Kind == ConstructionLineNode.Sort.Intersection)
                {
                    m_inhibitEvents = true;
                    PatternNode intersectingBase = NodeRegistry.Get(m_doc, node0.IntersectingObject);
                    // The stepper is moved only when at least one distance is returned.
                    List<double> dists = node0.GetDistanceFromIntersection(intersectingBase, m_targetCurve, "", out CurveIntersections isects, 0);
                    // Clears the intersection data, so the node no longer follows the other curve.
                    node0.DistanceFromStart = 0;
                    node0.Kind = ConstructionLineNode.Sort.Distance;
                    node0.IntersectingObject = Guid.Empty;
                    node0.IntersectionHint = 0;
                    if (dists.Count > 0)
                        m_distanceUpDown.Value = dists[0] + m_distanceUpDown.Value;
                    m_intersectingObj = Guid.Empty;
                    // With m_intersectingObj now empty, this stores the Distance kind and a
                    // position taken from the stepper.
                    WriteBackNodes();
                    m_inhibitEvents = false;
                }
                // Picks are held on the target curve. Enter ends the loop, and Undo is accepted
                // for removing the last node.
                GetPoint gp = new GetPoint();
                try
                {
                    gp.AcceptNothing(true);
                    gp.AcceptUndo(true);
                    gp.SetCommandPrompt(I18n.Tr("Please select the point on the curve where to put the construction line"));
                    gp.Constrain(m_targetCurve, false);
                    // Adds a cursor-following preview of the line that would be created.
                    DrawDynamicPreview(gp);
                    GetResult gr = gp.Get();
                    // Enter (Nothing) ends picking. Cancel throws away every node, including nodes
                    // that existed before the click. Undo removes the most recent node, if there
                    // is one.
                    while (gr != GetResult.Nothing)
                    {
                        if (gr == GetResult.Cancel)
                        {
                            Nodes.Clear();
                            break;
                        }
                        else if (gr == GetResult.Undo)
                        {
                            if (Nodes.Count > 0)
                                Nodes.RemoveAt(Nodes.Count - 1);
                            gr = gp.Get();
                        }
                        else
                        {
                            Point3d rp = gp.Point();
                            // Turns the picked point into arc length from the curve start.
                            // Example: a point three fifths along a curve of length 50 gives 30,
                            // and a percentage of 60.
                            m_targetCurve.ClosestPoint(rp, out double par);
                            Interval dom = new Interval(m_targetCurve.Domain.Min, par);
                            double vartlen = m_targetCurve.GetLength(dom);
                            // When editing, the single node is moved and the loop ends after one
                            // pick. When creating, each pick adds a new node and picking goes on.
                            ConstructionLineNode node = m_editing ? node0 : ConstructionLineNode.Create(m_parentNode, ConstructionLineNode.Sort.Distance);
                            node.Length = m_lengthValueUpDown.Value;
                            node.Angle = m_angleValueUpDown.Value;
                            node.DistanceFromStart = vartlen;
                            node.PercentageFromStart = vartlen * 100 / m_targetCurve.GetLength();
                            node.BothSides = m_bothSidesCheck.Checked.GetValueOrDefault();
                            if(m_editing)
                            {
                                m_referenceLength = 0;
                                break;
                            }
                            Nodes.Add(node);
                            // The reference offset applies only to a single line, so it is dropped
                            // once a second node is added, and the preview is rebuilt without the
                            // blue point.
                            if (Nodes.Count != 1 && m_referenceLength != 0)
                            {
                                m_referenceLength = 0;
                                OnPreview(sender, e);
                            }
                            gr = gp.Get();
                        }
                    }
                }
                finally
                {
                    // Runs even if a pick throws, so the getter is always disposed.
                    gp.Dispose();
                }
                // One node: the distance stepper shows the position less the reference. Example:
                // DistanceFromStart 30, reference 10, length 50 gives 20, while the percentage
                // stepper shows 30*100/50 = 60, measured from the start.
                if (Nodes.Count == 1)
                {
                    m_inhibitEvents = true;
                    m_distanceUpDown.Value = Nodes[0].DistanceFromStart - m_referenceLength;
                    m_distancePercUpDown.Value = (Nodes[0].DistanceFromStart) * 100 / m_targetCurve.GetLength();
                    m_intersectingObj = Guid.Empty;
                    m_inhibitEvents = false;
                }
                else
                {
                    // With zero or several nodes, the reference offset no longer applies.
                    m_referenceLength = 0;
                }
                OnPreview(sender, e);
            });
            // Runs after the button action returns and matches the enabled state of the controls
            // to the new node count.
            FillForm();
        }
        
        private void OnIntersectionButtonClick(object sender, EventArgs e)
        {
            // An intersection line is tied to one node, so the pick is refused when several nodes
            // exist.
            if(Nodes.Count > 1)
            {
                RhinoApp.WriteLine(I18n.Tr("Cannot create intersection based construction line when creating multiple objects."));
                return;
            }
            PatternNodePushButton((object snd, EventArgs args) =>
            {
                using (CustomGetObject customGetObject = new CustomGetObject(m_doc, RunMode.Interactive))
                {
                    // Turns off preselection, so the intersecting object has to be picked now.
                    customGetObject.DisablePreSelect();
                    customGetObject.SetCommandPrompt(I18n.Tr("Please select intersecting object"));
                    if (customGetObject.Get() == Rhino.Input.GetResult.Object)
                    {
                        RhinoObject obj = customGetObject.Obj;
                        // The target curve cannot define its own intersection, so picking the
                        // parent is rejected.
                        if (obj.Id == m_parentNode.RhinoId)
                        {
                            Logger.Error("Cannot use self intersection for construction line");
                            return;
                        }
                        // When the picked object is the node itself, an error is logged and the
                        // selection is not used.
                        if (Nodes.Count == 1)
                        {
                            ConstructionLineNode toBeIntersected = Nodes[0] as ConstructionLineNode;
                            if (obj.Id == toBeIntersected.RhinoId)
                            {
                                Logger.Error("Cannot use itself for intersection");
                                return;
                            }
                        }
                        // The selection parameter is stored as IntersectionHint, and
                        // GetClosestIntersection later uses it to choose among several crossings.
                        double param = customGetObject.SelectionParam;
                        //get an existing toBeIntersected node
                        ConstructionLineNode node;
                        // One node is converted in place. Otherwise a new intersection node is
                        // created for this pick.
                        if(Nodes.Count == 1)
                        {
                            node = Nodes[0] as ConstructionLineNode;
                            node.Kind = ConstructionLineNode.Sort.Intersection;
                        }
                        //or create a new one, because it should be done for every selection
                        else
                        {
                            node = ConstructionLineNode.Create(m_parentNode, ConstructionLineNode.Sort.Intersection);
                            Nodes.Add(node);
                        }
                        node.IntersectionHint = param;
                        node.IntersectingObject = obj.Id;
                        // Keeps WriteBackNodes from resetting the node to a distance kind during
                        // the preview that follows.
                        m_intersectingObj = obj.Id;
                        OnPreview(sender, e);
                    }
                }
                // This runs whether or not an object was picked, so the distance controls are
                // disabled after any intersection attempt.
                EnableRadioButtons(false);
            });
            m_inhibitEvents = false;
        }

        /// <summary>
        /// Called when reference picking button is clicked
        /// </summary>
        /// <param name="sender">Object that sent event</param>
        /// <param name="e">Event arguments</param>
        private void OnReferencePicking(object sender, EventArgs e)
        {
            ConstructionLineNode node0 = null;
            if (Nodes.Count > 0)
            {
                node0 = Nodes[0] as ConstructionLineNode;
            }
            PatternNodePushButton((object snd, EventArgs args) =>
            {
                using (GetPoint gp = new GetPoint())
                {
                    gp.Constrain(m_targetCurve, false);
                    gp.SetCommandPrompt(I18n.Tr("Select construction line reference point"));
                    DrawDynamicPreview(gp);
                    if (gp.Get() != GetResult.Point)
                        return;
                    // The pick is held on the curve, so the 0.1 limit only rejects points that
                    // fail to project back onto it.
                    if (!m_targetCurve.ClosestPoint(gp.Point(), out double par, 0.1))
                        return;
                    // The domain is copied, and its end is moved to the picked parameter, so
                    // GetLength measures from the curve start up to the reference point.
                    Interval dom = m_targetCurve.Domain;
                    dom.T1 = par;
                    m_referenceLength = m_targetCurve.GetLength(dom);
                    double dist = m_referenceLength;
                    // Reuses node0 when editing or when there is exactly one node. Otherwise a new
                    // distance node is created at the reference point.
                    ConstructionLineNode node = m_editing || (Nodes.Count == 1) ? node0 : ConstructionLineNode.Create(m_parentNode, ConstructionLineNode.Sort.Distance);
                    // m_intersectingObj is cleared before WriteBackNodes, so the node is written
                    // back as a distance node.
                    if (node.Kind == ConstructionLineNode.Sort.Intersection)
                    {
                        node.Kind = ConstructionLineNode.Sort.Distance;
                        node.IntersectingObject = Guid.Empty;
                        node.IntersectionHint = 0;
                        m_intersectingObj = Guid.Empty;
                        WriteBackNodes();
                    }
                    node.Length = m_lengthValueUpDown.Value;
                    node.Angle = m_angleValueUpDown.Value;
                    // The node is placed on the reference point itself, so its offset from the
                    // reference is zero.
                    node.DistanceFromStart = dist;
                    node.PercentageFromStart = dist * 100 / m_targetCurve.GetLength();
                    node.BothSides = m_bothSidesCheck.Checked.GetValueOrDefault();
                    if (m_editing || Nodes.Count == 1)
                    {
                        m_inhibitEvents = true;
                        // node0 is the node just moved, so DistanceFromStart equals
                        // m_referenceLength, and both steppers show 0.
                        m_distanceUpDown.Value = node0.DistanceFromStart - m_referenceLength;
                        m_distancePercUpDown.Value = (node0.DistanceFromStart - m_referenceLength) * 100 / m_targetCurve.GetLength();
                        m_inhibitEvents = false;
                        // Reloads the form from the node. With one node, this repeats the
                        // reference-relative values set above.
                        FillForm();
                    }
                    else
                    {
                        Nodes.Add(node);
                    }
                }
                OnPreview(null, null);
            });
        }
        /// <summary>
        /// Called when either of distance radio buttons checked status is changed
        /// </summary>
        /// <param name="sender">Object that sent event</param>
        /// <param name="e">Event arguments</param>
        private void OnRadioButtonClick(object sender, EventArgs e)
        {
            //Without this there would be an infinite loop
            if (m_inhibitEvents)
                return;
            // The two radio buttons are created without a shared group, so each branch unchecks
            // the other one itself. The flag makes the other button's CheckedChanged return at
            // once.
            if (sender == m_distanceRadioBtn)
            {
                m_distanceUpDown.Enabled = true;
                m_distancePercUpDown.Enabled = false;
                m_inhibitEvents = true;
                m_distancePercRadioBtn.Checked = false;
                m_inhibitEvents = false;
            }
            else
            {
                m_distanceUpDown.Enabled = false;
                m_distancePercUpDown.Enabled = true;
                m_inhibitEvents = true;
                m_distanceRadioBtn.Checked = false;
                m_inhibitEvents = false;
                // Only a switch to percentage redraws here. A switch to distance leaves the
                // preview as it is until the next value change.
                OnPreview(null, null);
            }
        }

        /// <summary>
        /// Attaches a handler that runs while the cursor moves during a pick. It builds a candidate
        /// line at the cursor's arc-length position from the current length, angle and both-sides
        /// values.
        /// </summary>
        private void DrawDynamicPreview(GetPoint gp)
        {
            gp.DynamicDraw += delegate(object obj, GetPointDrawEventArgs evt)
            {
                if(m_targetCurve.ClosestPoint(evt.CurrentPoint, out double par))
                {
                    Interval interval = new Interval(m_targetCurve.Domain.Min, par);
                    double dist = m_targetCurve.GetLength(interval);
                    double perc = ConstructionUtils.GetDistancePercentage(m_targetCurve, dist);
                    ConstructionUtils.GeometryData data = new ConstructionUtils.GeometryData(
                        dist,
                        m_lengthValueUpDown.Value,
                        m_angleValueUpDown.Value,
                        m_bothSidesCheck.Checked.GetValueOrDefault(),
                        perc);
                    Rhino.Geometry.Curve crv = ConstructionUtils.CreatePercentageGeometryFromData(m_targetCurve, data);
                    evt.Display.DrawCurve(crv, NodeSettings.PreviewColor);
                }
                // When editing, only the candidate is drawn. When creating, the nodes picked so
                // far are drawn as well.
                if (m_editing)
                    return;
                foreach (IConstructionLike node in Nodes)
                {
                    Rhino.Geometry.Curve crv = node.CreateGeometry(m_targetCurve);
                    Point3d p = m_targetCurve.PointAtLength(node.DistanceFromStart);
                    System.Drawing.Color col = NodeSettings.PreviewColor;
                    evt.Display.DrawCurve(crv, col);
                    evt.Display.DrawPoint(p, col);
                }
            };
        }

        private void EnableModeButtons()
        {
            m_positionBtn.Enabled = true;
            m_intersectionBtn.Enabled = true;
            m_referenceBtn.Enabled = true;
        }

        /// <summary>
        /// Changing the enabled state can raise control events, so the flag is set while it
        /// changes.
        /// </summary>
        private void EnableRadioButtons(bool enable)
        {
            m_inhibitEvents = true;
            m_distanceRadioBtn.Enabled = enable;
            m_distanceUpDown.Enabled = enable;
            m_distancePercRadioBtn.Enabled = enable;
            m_distancePercUpDown.Enabled = enable;
            m_inhibitEvents = false;
        }

        /// <summary>
        /// Turns a stepper value plus the reference offset into an absolute distance from the curve
        /// start, wrapping around the curve length.
        /// </summary>
        private void SetNodeValueFromUpDown(Control control, ConstructionLineNode node)
        {
            double len = m_targetCurve.GetLength();
            double newValue = 0;
            if (control == m_distancePercUpDown)
            {
                // The percentage is made a length, the reference is added, and the result is
                // wrapped. Example: 80% of 50 plus reference 20 gives 60 % 50 = 10. With no
                // reference, 100% wraps to 0.
                newValue = (m_distancePercUpDown.Value * len / 100.0 + m_referenceLength) % len;
            }
            else if (control == m_distanceUpDown)
            {
                // Wrapping happens only above the length, so exactly the curve length stays as it
                // is. Example: 20 plus reference 40 on length 50 gives 10.
                newValue = m_distanceUpDown.Value + m_referenceLength;
                if (newValue > len)
                {
                    newValue = newValue % len;
                }
            }
            // A negative result counts back from the curve end. Example: -5 with length 50 gives
            // 45.
            node.DistanceFromStart = newValue >= 0 ? newValue : (len + newValue);
        }

        /// <summary>
        /// Builds three columns side by side: properties, pick buttons, and distance with OK below.
        /// Length and angle steppers have a minimum of 0. The distance steppers have none, and
        /// SetNodeValueFromUpDown wraps negative values.
        /// </summary>
        private void InitializeComponent()
        {
            MinimumSize = new Size(200, 50);
            Padding = EtoUtils.DialogPadding;
            Resizable = false;
            m_lengthIcon = new ImageView()
            {
                Style = "dflt-dlg-icon",
                Image = UXUtils.GetEtoBitmap("ic_construction_line_length_24", true)
            };
            m_lengthValueUpDown = new CustomEtoNumericStepper() { DecimalPlaces = 2, MinValue = 0 };
            m_angleIcon = new ImageView()
            {
                Style = "dflt-dlg-icon",
                Image = UXUtils.GetEtoBitmap("ic_construction-line-angle_24",false)
            };
            m_angleValueUpDown = new CustomEtoNumericStepper() { DecimalPlaces = 2, MinValue = 0, ID = "m_angleValueUpDown" };
            m_pickRotationBtn = new Button() { Style = "dflt-dlg-sq-btn", Image = UXUtils.GetEtoBitmap("ic_object_rotate_24", false), ID = "m_pickRotationBtn" };
            m_bothSidesCheck = new CheckBox() { Text = "Both sides" };
            m_flipBtn = new Button() { Style = "dflt-dlg-sq-btn", Image = UXUtils.GetEtoBitmap("ic_margin_switch_side", true) };
            m_propertyBox = new GroupBox
            {
                Padding = m_gBoxPadding,
                Content = new TableLayout()
                {
                    Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                    Rows =
                    {
                        TableLayout.Horizontal(EtoUtils.ControlSpacing, m_lengthIcon, EtoUtils.NonStretchableInRow(m_lengthValueUpDown)),
                        TableLayout.Horizontal(EtoUtils.ControlSpacing, m_angleIcon, EtoUtils.NonStretchableInRow(m_angleValueUpDown), EtoUtils.NonStretchableInRow(m_pickRotationBtn), EtoUtils.NonStretchableInRow(m_flipBtn)),
                        TableLayout.Horizontal(m_bothSidesCheck, null)
                    }
                },
            };

            m_distanceImage = new ImageView()
            {
                Style = "dflt-dlg-icon",
                Image = UXUtils.GetEtoBitmap("ic_generic-distance-from-start_24", false)
            };
            m_distancePercImage = new ImageView()
            {
                Style = "dflt-dlg-icon",
                Image = UXUtils.GetEtoBitmap("ic_percentage_distance_from_start_24", false)
            };
            m_distanceRadioBtn = new RadioButton();
            m_distancePercRadioBtn = new RadioButton();
            m_distanceUpDown = new CustomEtoNumericStepper() { DecimalPlaces = 2 };
            m_distancePercUpDown = new CustomEtoNumericStepper() { DecimalPlaces = 2 };
            m_intersectionBtn = new Button()
            {
                Height = 24,
                Image = UXUtils.GetEtoBitmap("ic_construction_on_intersection_24", false),
                ImagePosition = ButtonImagePosition.Left,
                Width = 120
            };
            m_referenceBtn = new Button()
            {
                Height = 24,
                Image = UXUtils.GetEtoBitmap("ic_generic-distance-from-end_24", false),
                ImagePosition = ButtonImagePosition.Left,
                ID = "m_referenceBtn",
                Width = 120
            };
            TableLayout dlayout = new TableLayout()
            {
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows =
                {
                    new TableRow(
                        m_distanceImage,
                        m_distanceRadioBtn, EtoUtils.NonStretchableInRow(m_distanceUpDown)
                    ),
                    new TableRow(
                        m_distancePercImage,
                        m_distancePercRadioBtn, EtoUtils.NonStretchableInRow(m_distancePercUpDown)
                    )
                }
            };
            m_distanceBox = new GroupBox
            {
                Padding = m_gBoxPadding,
                Text = "Distance from",
                Content = new TableLayout()
                {
                    Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                    Rows = { dlayout }
                }
            };

            m_okBtn = new Button() { Text = "OK",ID = "m_okBtn"};
            TableLayout groupL = new TableLayout()
            {
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows =
                {
                    new TableRow(m_distanceBox) { ScaleHeight = false},
                    null,
                    TableLayout.Horizontal(null, m_okBtn)
                }
            };
            m_positionBtn = new Button()
            {
                ImagePosition = ButtonImagePosition.Left,
                Height = 24,
                Image = UXUtils.GetEtoBitmap("ic_pickon_curve_position_24", false),
                ID = "m_distanceFromBtn"
            };
            TableLayout pjlayout = new TableLayout()
            {
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows = {
                    null,
                    m_positionBtn,
                    m_intersectionBtn,
                    m_referenceBtn,
                    null
                }
            };
            m_pointBox = new GroupBox { Padding = m_gBoxPadding, Text = "Pick", Content = pjlayout };
            Content = TableLayout.Horizontal(EtoUtils.ControlSpacing, m_propertyBox, m_pointBox, groupL);
        }
    }

}
