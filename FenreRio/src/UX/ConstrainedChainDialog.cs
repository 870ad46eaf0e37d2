/*
 * A dialog that edits a constrained chain node: the user picks a start and an end constraint
 * curve, adds or removes interior items from the chain, swaps the two ends and confirms. The
 * constructor builds the controls, copies the node's constraint ids and parameters into the
 * dialog's fields, wires buttons, keys and mouse, and registers a viewport preview. Each curve
 * pick writes straight to the node through UpdateNode, which also moves dependent registrations
 * from the old constraint nodes to the new ones. OK runs UpdateNode once more before closing,
 * while DrawPreview redraws the chain and its constraint curves on every viewport redraw.
 */
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using Rhino.DocObjects;
using Rhino.UI;
using Point3d = Rhino.Geometry.Point3d;
using RhinoDoc = Rhino.RhinoDoc;
using Guid = System.Guid;
using Color = System.Drawing.Color;

namespace FenreRio.UX
{
    public class ConstrainedChainDialog : PatternNodeEtoDialog
    {
        // VARIABLES

        private const int BUTTON_W = 52;
        private const int BUTTON_H = 32;

        /// <summary>
        /// Guid.Empty means no constraint on that side; picking the same curve twice sets the id
        /// back to Empty.
        /// </summary>
        private Guid m_startLineId;
        private Guid m_endLineId = Guid.Empty;
        /// <summary>
        /// Parameter on the picked curve at the click point; clearing a constraint leaves the last
        /// value in place.
        /// </summary>
        public double StartParam;
        public double EndParam;

        private RhinoDoc m_doc;
        private ConstrainedChainNode m_node;

        // USER CONTROLS

        private Button m_startIsectBtn, m_endIsectBtn;
        private Button m_hintBtn;
        private Button m_switchBtn;
        private Button m_okBtn;

        // PUBLIC FUNCTIONS

        public ConstrainedChainDialog(ConstrainedChainNode node)
        {
            // Must run first, because FillForm assigns images and handlers to the buttons created
            // here.
            InitializeComponent();
            ID = "ConstrainedChainDialog";

            m_node = node;
            m_doc = node.GetDoc();

            FillForm();
            LocalizeForm();
            MapEvents();

            // Triggers the preview callback registered in FillForm so the current chain shows as
            // soon as the dialog opens.
            m_doc.Views.Redraw();
        }
        public override void SetDefaultButton() => DefaultButton = m_okBtn;


        // MAIN FUNCTIONS

        protected override void FillForm()
        {
            m_startIsectBtn.Image = Icons.ic_generic_distance_from_start_24.ToEto();
            m_hintBtn.Image = Icons.ic_pickon_curve_position_24.ToEto();
            m_endIsectBtn.Image = Icons.ic_generic_distance_from_end_24.ToEto();
            m_switchBtn.Image = Icons.ic_refresh_color_table_24.ToEto();

            // The dialog starts from the node's stored constraints and later writes its fields
            // back through UpdateNode.
            m_startLineId = m_node.StartIsectObj;
            m_endLineId = m_node.EndIsectObj;
            StartParam = m_node.StartIsectParam;
            EndParam = m_node.EndIsectParam;

            m_endIsectBtn.Click += OnLineSelection;
            m_startIsectBtn.Click += OnLineSelection;
            m_hintBtn.Click += OnHintSelection;
            m_okBtn.Click += OnOkClicked;
            m_switchBtn.Click += OnSwitchEnd;

            // From here on, every viewport redraw calls DrawPreview.
            DynamicDraw.DrawFunc = DrawPreview;
        }
        protected void LocalizeForm()
        {
            Title = I18n.Tr("Constrained chain properties");
            // The appended shortcut letters stay untranslated so they match the keys mapped in
            // MapEvents.
            m_startIsectBtn.ToolTip = I18n.Tr("Pick start constraint") + " (W)";
            m_endIsectBtn.ToolTip = I18n.Tr("Pick end constraint") + " (E)";
            m_hintBtn.ToolTip = I18n.Tr("Add/remove item to the chain") + " (T)";
            m_switchBtn.ToolTip = I18n.Tr("Switch start/end contraints");
        }
        protected override void MapEvents()
        {
            MapKey(Keys.T, () => m_hintBtn.PerformClick());
            MapKey(Keys.W, () => m_startIsectBtn.PerformClick());
            MapKey(Keys.E, () => m_endIsectBtn.PerformClick());
            MapKey(Keys.Enter, () => m_okBtn.PerformClick());
            // The alternate (usually right) mouse button confirms the dialog just like Enter.
            MapMouseButton(MouseButtons.Alternate, () => m_okBtn.PerformClick());
        }

        // CONTROL EVENTS

        /// <summary> Called when the user has clicked some of the buttons to select new geometry </summary>
        private void OnLineSelection(object sender, EventArgs e)
        {
            // Get geometry
            double param;
            // Stays null when the pick is cancelled, but the early return below leaves the lambda
            // before it is dereferenced.
            RhinoObject? pickedLine = null;
            PatternNodePushButton((snd, evt) =>
            {
                // Select geometry
                using (NodeLocker.List(m_doc, new List<System.Guid>() { m_node.RhinoId }))
                using (CustomGetObject getObject = new CustomGetObject(m_doc, Rhino.Commands.RunMode.Interactive))
                {
                    getObject.SetCommandPrompt(I18n.Tr("Please select the curve that will constrain the chain"));
                    getObject.DisablePreSelect();
                    // Any result other than an object, such as a cancel, exits with the
                    // constraints unchanged.
                    if (getObject.Get() != Rhino.Input.GetResult.Object)
                        return;
                    param = getObject.SelectionParam;
                    pickedLine = getObject.Obj;
                }

                // Only the start button updates the start side; any other sender updates the end.
                // Picking the current curve again toggles it off without touching the parameter,
                // so with start on curve A, picking A clears it and picking B sets B with the new
                // parameter.
                if (sender == m_startIsectBtn)
                {
                    if (m_startLineId == pickedLine!.Id)
                        m_startLineId = Guid.Empty;
                    else
                    {
                        m_startLineId = pickedLine!.Id;
                        StartParam = param;
                    }
                }
                else
                {
                    if (m_endLineId == pickedLine!.Id)
                        m_endLineId = Guid.Empty;
                    else
                    {
                        m_endLineId = pickedLine!.Id;
                        EndParam = param;
                    }
                }
                // Pushes the change to the node right away so the preview and dependencies match
                // the selection.
                UpdateNode();

                m_doc.Objects.UnselectAll();
                m_doc.Views.Redraw();
            });
        }
        /// <summary> Called when the user has clicked some of the buttons to pick the chain path, In other words, which interior curves to include </summary>
        private void OnHintSelection(object sender, EventArgs e)
        {
            PatternNodePushButton((snd, evt) =>
            {
                // Keep the node state to restore it on cancel
                Snapshot initialState = Snapshot.Create(m_node);

                // Use a GetObject command to allow user to click onto curves
                using (NodeLocker.LockChains(m_doc))
                using (CustomGetObject getObject = new CustomGetObject(m_doc, Rhino.Commands.RunMode.Interactive))
                {
                    getObject.SetCommandPrompt(I18n.Tr("Please select the item to add/remove to the boundary"));

                    // Include the outline of the chain while selecting hints
                    PreviewConduit conduit = new PreviewConduit(m_doc) { CurveThickness = 3 };

                    // Get all hints for the active pattern
                    var res = getObject.GetChainHints(m_node, conduit);
                    // The conduit is disposed before the result is checked, so the outline
                    // disappears however the pick ends.
                    conduit.Dispose();
                    if (res == Rhino.Input.GetResult.Cancel)
                        initialState.Restore();
                }
            });
        }
        private void DrawPreview(Rhino.Display.DrawEventArgs evt)
        {
            Color previewColor = NodeSettings.PreviewColor;
            List<Point3d> defPts = new();
            // CreateGeometry also fills defPts, which are drawn as control points only when a
            // curve comes back.
            var crv = m_node.CreateGeometry(defPts, "", false, ChainCurveNode.Include.All);
            if (crv != null)
            {
                evt.Display.DrawCurve(crv, previewColor, Utility.ScalePixels(3));
                evt.Display.DrawPoints(defPts, Rhino.Display.PointStyle.ControlPoint, 3, previewColor);
            }

            // Distinct ids draw each constraint on its own, green for start and red for end. When
            // both are Empty they compare equal, and the else branch draws nothing because of its
            // Empty check.
            if (m_endLineId != m_startLineId)
            {
                // Draw start
                if (m_startLineId != Guid.Empty)
                {
                    var refObj = Utility.FindObject(m_doc, m_startLineId);
                    if (refObj != null && refObj!.Geometry is Rhino.Geometry.Curve startRef)
                    {
                        evt.Display.DrawCurve(startRef, Color.LightGreen, Utility.ScalePixels(3));
                    }
                    else
                        Logger.Warning("The original start constraint could not be found");
                }

                // Draw end
                if (m_endLineId != Guid.Empty)
                {
                    var refObj = Utility.FindObject(m_doc, m_endLineId);

                    if (refObj != null && refObj!.Geometry is Rhino.Geometry.Curve endRef)
                    {
                        evt.Display.DrawCurve(endRef, Color.PaleVioletRed, Utility.ScalePixels(3));
                    }
                    else
                        Logger.Warning("The original end constraint could not be found");
                }
            }
            else
            {
                // Both constraints are the same curve, highlight its segments instead
                if (m_startLineId != Guid.Empty)
                {
                    // With start 0.2 and end 0.8 the midpoint is 0.5, so [T0, 0.5] is drawn green
                    // and [0.5, T1] red. When start exceeds end the halves swap, which keeps green
                    // on the side that holds the start parameter.
                    var mid = (m_node.StartIsectParam + m_node.EndIsectParam) * 0.5;
                    var refObj = Utility.FindObject(m_doc, m_startLineId);
                    if (refObj != null && refObj!.Geometry is Rhino.Geometry.Curve refGeo)
                    {
                        Rhino.Geometry.Interval i1, i2;
                        if (m_node.StartIsectParam < m_node.EndIsectParam)
                        {
                            i1 = new Rhino.Geometry.Interval(refGeo.Domain.T0, mid);
                            i2 = new Rhino.Geometry.Interval(mid, refGeo.Domain.T1);
                        }
                        else
                        {
                            i1 = new Rhino.Geometry.Interval(mid, refGeo.Domain.T1);
                            i2 = new Rhino.Geometry.Interval(refGeo.Domain.T0, mid);
                        }

                        int th = Utility.ScalePixels(3);
                        evt.Display.DrawCurve(refGeo.Trim(i1), Color.LightGreen, th);
                        evt.Display.DrawCurve(refGeo.Trim(i2), Color.PaleVioletRed, th);
                    }
                }
            }
        }
        /// <summary>
        /// The node's constraints are set before the hint checks and dependency updates, because
        /// those steps compare the new ids with the old ones read just above.
        /// </summary>
        private void UpdateNode()
        {
            Guid oldStart = m_node.StartIsectObj;
            Guid oldEnd = m_node.EndIsectObj;

            m_node.SetStartConstraint(m_startLineId, StartParam);
            m_node.SetEndConstraint(m_endLineId, EndParam);

            // Besides testing, CheckIfIsHint re-adds this node as a child of a matching hint node,
            // which keeps that node linked after it stops being a constraint.
            bool startWasHint = CheckIfIsHint(oldStart);
            bool endWasHint = CheckIfIsHint(oldEnd);

            // Take hold of new refs
            if (m_startLineId != Guid.Empty)
            {
                // The Contains guard keeps the node from registering twice with the same
                // constraint node.
                PatternNode? refStartNode = NodeRegistry.Get(m_node.DocId, m_startLineId);
                if (refStartNode != null)
                {
                    if (!refStartNode.Dependant.Contains(m_node.RhinoId))
                    {
                        refStartNode.AddDependent(m_node);
                    }
                }
                // The old start node is released only when it is reused neither as start nor as
                // end and is not a hint of this chain.
                if (oldStart != Guid.Empty && oldStart != m_startLineId && oldStart != m_endLineId)
                {
                    PatternNode? oldStartNode = NodeRegistry.Get(m_node.DocId, oldStart);
                    if (oldStartNode != null && !startWasHint)
                        oldStartNode.RemoveDependent(m_node);
                }
            }
            else
            {
                // The start constraint was cleared, so the old start node gives up this dependent
                // unless it is still a hint.
                PatternNode? refStartNode = NodeRegistry.Get(m_node.DocId, oldStart);
                if (refStartNode != null && !startWasHint)
                    refStartNode.RemoveDependent(m_node);
            }
            if (m_endLineId != Guid.Empty)
            {
                PatternNode? refEndNode = NodeRegistry.Get(m_node.DocId, m_endLineId);
                if (refEndNode != null)
                {
                    if (!refEndNode.Dependant.Contains(m_node.RhinoId))
                    {
                        refEndNode.AddDependent(m_node);
                    }
                }
                // Mirrors the start rules, so a curve that moved from start to end keeps its
                // dependent.
                if (oldEnd != Guid.Empty && oldEnd != m_endLineId && oldEnd != m_startLineId)
                {
                    PatternNode? oldEndNode = NodeRegistry.Get(m_node.DocId, oldEnd);
                    if (oldEndNode != null && !endWasHint)
                        oldEndNode.RemoveDependent(m_node);
                }
            }
            else
            {
                PatternNode? refEndNode = NodeRegistry.Get(m_node.DocId, oldEnd);
                if (refEndNode != null && !endWasHint)
                    refEndNode.RemoveDependent(m_node);
            }
        }
        /// <summary>
        /// Scans the node's hints for the given id and stops at the first match. The ! assumes
        /// every hint id is in NodeRegistry.
        /// </summary>
        bool CheckIfIsHint(Guid oldIsect)
        {
            bool stillHint = false;
            foreach (var hint in m_node.Hints)
            {
                if (hint.RhinoId == oldIsect)
                {
                    var refNode = NodeRegistry.Get(m_node.DocId, oldIsect);
                    refNode!.AddChild(m_node);
                    stillHint = true;
                    break;
                }
            }
            return stillHint;
        }
        private void OnSwitchEnd(object sender, EventArgs e)
        {
            // The node does the swap and stays the source of truth, so the dialog fields are
            // reloaded from it and not swapped locally.
            m_node.SwapConstraints();

            // Update dialog ids to reflect new node
            m_startLineId = m_node.StartIsectObj;
            m_endLineId = m_node.EndIsectObj;
            StartParam = m_node.StartIsectParam;
            EndParam = m_node.EndIsectParam;

            m_doc.Views.Redraw();
        }
        private void OnOkClicked(object sender, EventArgs e)
        {
            // Writes the fields once more so the node matches the dialog even after OnSwitchEnd,
            // which changes the node without UpdateNode.
            UpdateNode();

            // Close
            DialogResult = DialogResult.Ok;
            Close();
        }

        /// <summary>
        /// Lays out one row of four image buttons above a row whose empty first cell pushes OK to
        /// the right.
        /// </summary>
        private void InitializeComponent()
        {
            Title = "Constrained chain properties";
            MinimumSize = new Size(250, 100);
            Padding = 4;

            m_startIsectBtn = new Button()
            {
                Style = "dflt-dlg-center-img-btn",
                ID = "m_startIsectBtn",
                Width = BUTTON_W,
                Height = BUTTON_H
            };
            m_endIsectBtn = new Button()
            {
                Style = "dflt-dlg-center-img-btn",
                ID = "m_endIsectBtn",
                Width = BUTTON_W,
                Height = BUTTON_H
            };
            m_hintBtn = new Button()
            {
                Style = "dflt-dlg-center-img-btn",
                ID = "m_hintBtn",
                Width = BUTTON_W,
                Height = BUTTON_H
            };
            m_switchBtn = new Button()
            {
                Style = "dflt-dlg-center-img-btn",
                ID = "m_switchBtn",
                Width = BUTTON_W,
                Height = BUTTON_H
            };

            m_okBtn = new Button() { Text = "OK", ID = "m_okBtn" };

            Content = new TableLayout()
            {
                Padding = 4,
                Spacing = new(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows =
                {
                    new TableLayout()
                    {
                        Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                        Rows = {
                            new TableRow {
                                Cells =
                                {
                                    m_startIsectBtn,
                                    m_hintBtn,
                                    m_endIsectBtn,
                                    m_switchBtn
                                }
                            },
                        }
                    },
                    new TableLayout()
                    {
                        Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                        Rows = {
                            new TableRow {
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
