/*
 * Shows the editable properties of the dependant nodes behind the current Rhino selection in a
 * property grid with Flip, Edit and Info buttons. Selection events feed a dictionary of nodes that
 * share one type, with stab and stab-intersection nodes allowed together. RefreshPropertyGrid
 * builds a property collection from one chosen node and attaches every selected node to it. Edits
 * and flips are applied by preparing ApplyPropertyChangeCmd with that collection and running it as
 * a Rhino command. While most commands run, selection events are ignored, and the selection is
 * rebuilt from the document when the command ends.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.UI;

namespace FenreRio.UX
{
    /// <summary>
    /// The fixed GUID identifies this panel class to Rhino's panel registration.
    /// </summary>
    [Guid("C0FCD2D1-CF13-4F84-AC90-F27963BB4431")]
    public class PatternPropertyPanelEto : Panel
    {
        private Type m_currentType;
        private DependantNode.NodePropertyCollection m_propCollection;
        /// <summary>
        /// True between BeginCommand and EndCommand for commands outside s_skipCommands. While
        /// true, live selection tracking is blocked.
        /// </summary>
        private bool m_inCmd;
        private RhinoDoc m_doc;
        /// <summary>
        /// Selected nodes keyed by Rhino object id. All share m_currentType, except that the two
        /// stab types may be mixed.
        /// </summary>
        private Dictionary<Guid, DependantNode> m_selectedNodes = new Dictionary<Guid, DependantNode>();
        /// <summary>
        /// During these commands, selection changes are still tracked as they happen.
        /// </summary>
        private static readonly HashSet<string> s_skipCommands = new HashSet<string> { "Delete", "Undo", "Select", "SelID", "J_Select" };

        private Button m_flipBtn;
        private Button m_editBtn;
        private Button m_infoBtn;
        private PropertyGrid m_nodeProperties;

        public PatternPropertyPanelEto(RhinoDoc doc)
        {
            m_doc = doc;
            InitializeComponent();
            // These are static events, so the panel hears selection changes from any document, and
            // SelectObjects is given the event's own document.
            RhinoDoc.SelectObjects += OnSelectionChanged;
            RhinoDoc.DeselectObjects += OnSelectionChanged;
            RhinoDoc.DeselectAllObjects += delegate { CleanUp(); };
            RhinoDoc.EndOpenDocument += delegate { CleanUp(); };
            Rhino.Commands.Command.BeginCommand += (s, e) =>
            {
                if (!s_skipCommands.Contains(e.CommandEnglishName))
                {
                    m_inCmd = true;
                }
            };
            // The selection changes skipped during the command are caught up when it ends.
            Rhino.Commands.Command.EndCommand += (s, e) => { m_inCmd = false; CleanUp(); UpdateCurrent(); };
            Utility.ForwardRhinoShortcuts(this);
            m_flipBtn.Click += OnFlipClicked;
            m_flipBtn.Enabled = false;
            m_flipBtn.Text = I18n.Tr("Flip");
            m_flipBtn.Image = Hires_Icons.ic_generic_flip.ToEto();
            m_editBtn.Click += OnEditClicked;
            m_editBtn.Text = I18n.Tr("Edit");
            m_editBtn.Image = Icons.ic_generic_edit_24.ToEto();
            m_infoBtn.Click += OnInfoClicked;
            m_infoBtn.Text = I18n.Tr("Info");
            m_infoBtn.Image = Icons.ic_show_info_24.ToEto();
            m_nodeProperties.PropertyValueChanged += OnPropertyValueChanged;

            // Picks up objects that are already selected when the panel is created.
            UpdateCurrent();
        }

        private void OnInfoClicked(object sender, EventArgs e)
        {
            // The leading underscore makes Rhino read the name as the English command name.
            RhinoApp.RunScript("_" + ShowDependantsCmd.Instance.EnglishName, false);
        }

        private void OnEditClicked(object sender, EventArgs e)
        {
            RhinoApp.RunScript("_" + GenericEditCmd.Instance.EnglishName, false);
        }

        private void OnFlipClicked(object sender, EventArgs e)
        {
            // Inverts the collection, then applies it through the same command path as a grid
            // edit.
            m_propCollection.Flip();
            OnPropertyValueChanged();
        }

        private void OnPropertyValueChanged(object s = null, PropertyValueChangedEventArgs e = null)
        {
            // The command is given the collection before it runs. Running it by script raises
            // BeginCommand and EndCommand, so unless its name is in s_skipCommands, the panel
            // clears and rebuilds from the selection when it ends.
            var cmd = ApplyPropertyChangeCmd.Instance;
            cmd.PrepareCommand(m_propCollection);
            RhinoApp.RunScript("_" + cmd.EnglishName, false);
            RefreshPropertyGrid();
        }

        private void UpdateCurrent()
        {
            if (m_doc != null)
            {
                // The two false arguments exclude lights and grips from the document's current
                // selection.
                SelectObjects(m_doc, m_doc.Objects.GetSelectedObjects(false, false));
                RefreshPropertyGrid();
            }
        }

        /// <summary>
        /// The first node fixes m_currentType. Later nodes join only when they share that type, or
        /// when both are stab types. Objects without a DependantNode are skipped, and ids already
        /// present are not added again.
        /// </summary>
        private void SelectObjects(RhinoDoc doc, IEnumerable<RhinoObject> rhObjects)
        {
            foreach (RhinoObject rhObj in rhObjects)
            {
                if (!(NodeRegistry.Get(doc, rhObj.Id) is DependantNode node))
                {
                    // This is not an node we care about
                    continue;
                }
                if (m_selectedNodes.Count == 0)
                {
                    m_selectedNodes.Add(node.RhinoId, node);
                    m_currentType = node.GetType();
                }
                else if (m_currentType == typeof(StabIntersectionNode) || m_currentType == typeof(StabNode))
                {
                    Type t = node.GetType();
                    if ((t == typeof(StabIntersectionNode) || t == typeof(StabNode)) && !m_selectedNodes.ContainsKey(node.RhinoId))
                    {
                        m_selectedNodes.Add(node.RhinoId, node);
                    }
                }
                else if (m_currentType == node.GetType() && !m_selectedNodes.ContainsKey(node.RhinoId))
                {
                    m_selectedNodes.Add(node.RhinoId, node);
                }
            }
        }

        /// <summary>
        /// Removes nodes by object id. Once none are left, all panel state is cleared and the flip
        /// button is disabled.
        /// </summary>
        private void DeselectObjects(IEnumerable<RhinoObject> rhObjects)
        {
            foreach (RhinoObject rhObj in rhObjects)
            {
                if (m_selectedNodes.ContainsKey(rhObj.Id))
                {
                    m_selectedNodes.Remove(rhObj.Id);
                }
            }

            if (m_selectedNodes.Count == 0)
            {
                CleanUp();
            }
        }

        // Stab intersections and stab notches are special in that, if they are both present, we want to focus on the intersection nodes.
        private bool ContainStabTypes()
        {
            // Returns as soon as both kinds have been seen, and returns false when either kind is
            // absent.
            bool containsIntsc = false;
            bool containsStab = false;
            foreach (DependantNode node in m_selectedNodes.Values)
            {
                Type t = node.GetType();
                if (t == typeof(StabIntersectionNode))
                {
                    containsIntsc = true;
                }
                else if (t == typeof(StabNode))
                {
                    containsStab = true;
                }

                if (containsStab && containsIntsc)
                {
                    return true;
                }
            }

            return false;
        }

        private void OnSelectionChanged(object sender, RhinoObjectSelectionEventArgs e)
        {
            // Since command are not called by script, ignore selection changed that occurs during command since we don't need them.
            // This avoid multiple recalculation.
            if (m_inCmd)
            {
                return;
            }


            if (e.Selected)
            {
                // Additions go through the same type filter as the initial selection, while
                // removals simply drop ids.
                SelectObjects(e.Document, e.RhinoObjects);
            }
            else
            {
                DeselectObjects(e.RhinoObjects);
            }
            RefreshPropertyGrid();
        }

        /// <summary>
        /// Returns the first StabIntersectionNode when both stab kinds are selected. Otherwise it
        /// returns whichever node the dictionary enumerates first, or null when the dictionary is
        /// empty.
        /// </summary>
        private DependantNode GetFirstItem()
        {
            // Stab intersections and stab notches are special in that, if they are both present, we want to focus on the intersection nodes.
            // If contain both, show the stab intersection first.
            if (ContainStabTypes())
            {
                foreach (DependantNode kp in m_selectedNodes.Values)
                {
                    if (kp.GetType() == typeof(StabIntersectionNode))
                    {
                        return kp;
                    }
                }
            }
            foreach (KeyValuePair<Guid, DependantNode> kp in m_selectedNodes)
            {
                // Only the first item
                return kp.Value;
            }
            return null;
        }

        private void CleanUp()
        {
            // Resets all selection state. It runs on deselect-all, on document open, at the end of
            // a tracked command, and when no property collection can be built.
            m_selectedNodes.Clear();
            m_nodeProperties.SelectedObject = null;
            m_propCollection = null;
            m_currentType = null;
            m_flipBtn.Enabled = false;
        }

        private void RefreshPropertyGrid()
        {
            if (m_selectedNodes.Count == 0)
            {
                m_nodeProperties.SelectedObject = null;
                m_propCollection = null;
                return;
            }

            // m_selectedNodes is not empty here, so GetFirstItem cannot return null.
            m_propCollection = GetFirstItem().GetNodeProperties();

            // Possible that node property is null because param is invalid.
            if (m_propCollection == null)
            {
                CleanUp();
                return;
            }

            foreach (KeyValuePair<Guid, DependantNode> kp in m_selectedNodes)
            {
                // Every selected node is added, including the one that built the collection, so
                // the collection carries all of them and not only the first.
                m_propCollection.Nodes.Add(kp.Value);
            }
            // The collection decides whether Flip is offered.
            m_flipBtn.Enabled = m_propCollection.CanFlip;
            m_nodeProperties.SelectedObject = m_propCollection;
        }

        /// <summary>
        /// This must run before the constructor sets up the buttons, because it creates them. It
        /// places the buttons in one scaled row above the grid.
        /// </summary>
        private void InitializeComponent()
        {
            m_flipBtn = new Button { ID = "m_flipBtn", Height = 26 };
            m_editBtn = new Button { ID = "m_editBtn", Height = 26 };
            m_infoBtn = new Button { ID = "m_infoBtn", Height = 26 };
            m_nodeProperties = new PropertyGrid { ID = "m_nodeProperties" };

            TableLayout layout = new TableLayout()
            {
                Padding = EtoUtils.LayoutPadding,
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows =
                {
                    TableLayout.HorizontalScaled(EtoUtils.ControlSpacing, m_flipBtn, m_editBtn, m_infoBtn),
                    m_nodeProperties,
                }
            };

            Content = layout;
        }
    }
}
