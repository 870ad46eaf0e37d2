/*
 * Builds a per-document Rhino side panel where each kind of pattern node gets a row with a
 * show/hide toggle and a pick (lock) toggle, plus show-all and pick-all toggles on top. Each
 * button's Tag holds a FilteringItem of semantic masks, which the click handlers turn into
 * ShowEntitiesCmd or LockEntitiesCmd script lines run through RhinoApp.RunScript. The instance
 * flag m_inhibitEvents lets code set Checked without the CheckedChanged handlers running commands;
 * they then only refresh icons. The constructor's order matters: InitializeComponent creates the
 * buttons and fills m_buttons, then SetSemantics and SetTooltips fill them, MapEvents wires
 * handlers and InitToggleButtons sets the starting state. A static map keyed by document serial
 * number finds the panel for a document and is cleared when that document closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Rhino;
using IxdeTo;
using IxdeTo.Parts;
using Eto.Forms;
using Eto.Drawing;
using Rhino.UI;
using NodeSemantic = IxdeTo.NodeSemantic;
using I18n = IxdeTo.I18n;

namespace FenreRio.UX
{
    /// <summary>
    /// The attribute's value is what ThisPanelId reads back through typeof(EntityFilterPanel).GUID.
    /// </summary>
    [System.Runtime.InteropServices.Guid("CC5D9010-914B-4DD0-BBDA-C7A941BE8465")]
    public class EntityFilterPanel : Eto.Forms.Panel
    {
        /// <summary>
        /// Shared by all instances so the static CloseDocument handler is attached once, however
        /// many panels are built.
        /// </summary>
        private static bool s_closeDocRegistered;
        /// <summary>
        /// Keyed by RhinoDoc.RuntimeSerialNumber; the constructor overwrites the entry, so the
        /// panel built last for a document is the one Get returns.
        /// </summary>
        private static Dictionary<uint, EntityFilterPanel> s_instance = new Dictionary<uint, EntityFilterPanel>();

        private static readonly Guid ThisPanelId = typeof(EntityFilterPanel).GUID;

        /// <summary>
        /// Filter carried in each button's Tag: In holds the semantics that select a node, Out
        /// those that exclude it, and IsText adds text objects. UpdateCheckboxes counts a node for
        /// a row only when its semantic shares no bit with Out and at least one bit with In.
        /// </summary>
        internal class FilteringItem
        {
            internal NodeSemantic In;
            internal NodeSemantic Out;
            internal bool IsText;
        }

        /// <summary>
        /// One panel row per value, in declaration order. Every value needs an image in
        /// FillImageViews, or InitializeComponent throws on the lookup, and a SetSemantic call, or
        /// its buttons keep a null Tag that the handlers dereference.
        /// </summary>
        internal enum NodeType
        {
            BaseCurve,
            Boundary,
            Chain,
            Margin,
            Mirror,
            Transform,
            Construction,
            Average,
            Decoration,
            Gimp,
            Marker,
            Notch,
            Stab,
            Smooth,
            Annotation,
            Printbox,
            Text,
            Center,
            Hatch
        }
        private RhinoDoc m_doc;
        /// <summary>
        /// Not a counter: every method that sets it back to false ends suppression for its callers
        /// too, so nested quiet sections end early unless the caller sets it again.
        /// </summary>
        private bool m_inhibitEvents;
        /// <summary>
        /// Together with m_rightClickState, this records the last non-primary click on a show
        /// button and the show states from just before it, so a second such click on the same
        /// button can restore them.
        /// </summary>
        CustomToggleButton m_lastRightClicked;
        Dictionary<CustomToggleButton, bool> m_rightClickState = new Dictionary<CustomToggleButton, bool>();
        private Dictionary<NodeType, Bitmap> m_nodeImages = new Dictionary<NodeType, Bitmap>();
        private GroupBox m_mainBox;

        /// <summary>
        /// Item1 is the row's show toggle, Item2 its pick toggle; filled by BuildRow during
        /// InitializeComponent.
        /// </summary>
        private Dictionary<NodeType, Tuple<CustomToggleButton, CustomToggleButton>> m_buttons = new Dictionary<NodeType, Tuple<CustomToggleButton, CustomToggleButton>>();
        private CustomToggleButton m_showAllBtn;
        private CustomToggleButton m_pickAllBtn;

        /// <summary>
        /// Returns null when no panel was built for the document or the document has since closed.
        /// </summary>
        public static EntityFilterPanel Get(RhinoDoc doc)
        {
            if (!s_instance.ContainsKey(doc.RuntimeSerialNumber))
                return null;
            return s_instance[doc.RuntimeSerialNumber];
        }

        /// <summary>
        /// InitializeComponent must run first because it creates the buttons that SetSemantics,
        /// SetTooltips and MapEvents index into m_buttons.
        /// </summary>
        public EntityFilterPanel(RhinoDoc doc)
        {
            m_doc = doc;
            InitializeComponent();
            SetSemantics();
            SetTooltips();
            if (m_doc != null)
            {
                var partManager = PartManager.AcquireFromDoc(m_doc);
                EnablePrintBox(partManager.ShowPrintBoxes);
                EnableHatch(partManager.ShowHatches);
            }
            else
            {
                EnablePrintBox(true);
                EnableHatch(true);
            }
            MapEvents();
            InitToggleButtons();
            s_instance[doc.RuntimeSerialNumber] = this;
        }

        /// <summary>
        /// Static, so it serves every panel; afterwards Get returns null for the closed document.
        /// </summary>
        private static void OnCloseDocument(object sender, DocumentEventArgs e)
        {
            if (s_instance.ContainsKey(e.DocumentSerialNumber))
                s_instance.Remove(e.DocumentSerialNumber);
        }

        /// <summary>
        /// Each show button has two handlers: CheckedChanged for the plain toggle and MouseUp,
        /// which passes on the mouse button so OnVizCheckClick can tell a primary click from any
        /// other. The lambdas capture the per-iteration locals, so each handler acts on its own
        /// row's button.
        /// </summary>
        private void MapEvents()
        {
            m_showAllBtn.CheckedChanged += (sender, evt) =>
            {
                SetVisibility(m_showAllBtn);
            };
            m_pickAllBtn.CheckedChanged += PickAllChecked;
            foreach (NodeType nodeType in Enum.GetValues(typeof(NodeType)))
            {
                var showButton = m_buttons[nodeType].Item1;
                showButton.CheckedChanged += (sender, evt) =>
                {
                    SetVisibility(showButton);
                };
                showButton.MouseUp += (sender, evt) =>
                {
                    OnVizCheckClick(sender, new MouseEventArgs(evt.Buttons, evt.Modifiers, location: evt.Location));
                };
                var pickButton = m_buttons[nodeType].Item2;
                pickButton.CheckedChanged += (sender, evt) =>
                {
                    SpecialSelect(pickButton);
                };
                pickButton.MouseUp += OnPickCheckClick;
            }
            if (!s_closeDocRegistered)
            {
                RhinoDoc.CloseDocument += OnCloseDocument;
                s_closeDocRegistered = true;
            }
        }

        /// <summary>
        /// Syncs the show toggles with the nodes' actual visibility once the panel has loaded.
        /// </summary>
        protected override void OnLoadComplete(EventArgs e)
        {
            base.OnLoadComplete(e);
            UpdateCheckboxes(m_doc);
        }

        private void SetSemantics()
        {
            // The show-all and pick-all buttons share a single filter object. Its In covers every
            // semantic (All itself is left out, as it does not fit the commands' integer options),
            // so they act on every kind of node, and IsText adds texts.
            m_pickAllBtn.Tag = m_showAllBtn.Tag = new FilteringItem
            {
                In = Enum.GetValues(typeof(NodeSemantic)).Cast<NodeSemantic>().Where(s => s != NodeSemantic.All).Aggregate((a, b) => a | b),
                IsText = true
            };
            // Rows with Out set to Mirror|Transform skip nodes that also carry a mirror or
            // transform semantic; those are left to the Mirror and Transform rows, which in turn
            // skip nodes that also carry CutBoundary, Stab or Marker.
            SetSemantic(NodeType.BaseCurve, NodeSemantic.BaseCurve, NodeSemantic.Mirror | NodeSemantic.Transform);
            SetSemantic(NodeType.Boundary, NodeSemantic.CutBoundary);
            SetSemantic(NodeType.Chain, NodeSemantic.ChainCurve, NodeSemantic.Mirror | NodeSemantic.Transform);
            SetSemantic(NodeType.Margin, NodeSemantic.Margin, NodeSemantic.Mirror | NodeSemantic.Transform);
            SetSemantic(NodeType.Mirror, NodeSemantic.Mirror, NodeSemantic.CutBoundary | NodeSemantic.Stab | NodeSemantic.Marker);
            SetSemantic(NodeType.Transform, NodeSemantic.Transform, NodeSemantic.CutBoundary | NodeSemantic.Stab | NodeSemantic.Marker);
            SetSemantic(NodeType.Construction, NodeSemantic.Construction, NodeSemantic.Mirror | NodeSemantic.Transform);
            SetSemantic(NodeType.Average, NodeSemantic.AverageCurve, NodeSemantic.Mirror | NodeSemantic.Transform);
            SetSemantic(NodeType.Decoration, NodeSemantic.Decoration);
            SetSemantic(NodeType.Gimp, NodeSemantic.Gimp, NodeSemantic.Mirror | NodeSemantic.Transform);
            SetSemantic(NodeType.Marker, NodeSemantic.Marker);
            SetSemantic(NodeType.Notch, NodeSemantic.Notch, NodeSemantic.Mirror | NodeSemantic.Transform);
            SetSemantic(NodeType.Stab, NodeSemantic.Stab);
            SetSemantic(NodeType.Smooth, NodeSemantic.CornerSmooth, NodeSemantic.Mirror | NodeSemantic.Transform);
            SetSemantic(NodeType.Annotation, NodeSemantic.Annotation, NodeSemantic.Mirror | NodeSemantic.Transform);
            SetSemantic(NodeType.Printbox, NodeSemantic.PrintBox, NodeSemantic.Mirror | NodeSemantic.Transform);
            // With In and Out both Invalid, used here as the empty mask, this row matches no node
            // semantic and acts only through IsText.
            SetSemantic(NodeType.Text, NodeSemantic.Invalid, NodeSemantic.Invalid, isText: true);
            SetSemantic(NodeType.Center, NodeSemantic.GradeCenter);
            SetSemantic(NodeType.Hatch, NodeSemantic.Hatch);
        }

        /// <summary>
        /// Every string goes through I18n.Tr, so the tooltips appear in the active language.
        /// </summary>
        private void SetTooltips()
        {
            m_showAllBtn.ToolTip = I18n.Tr("Show or hide all entities");
            m_pickAllBtn.ToolTip = I18n.Tr("Pick entities selected");
            SetTooltip(NodeType.BaseCurve, I18n.Tr("Show or hide basecurve line"), I18n.Tr("Pick basecurve line"));
            SetTooltip(NodeType.Boundary, I18n.Tr("Show or hide boundaries"), I18n.Tr("Pick boundaries"));
            SetTooltip(NodeType.Chain, I18n.Tr("Show or hide constrained chains"), I18n.Tr("Pick constrained chains"));
            SetTooltip(NodeType.Margin, I18n.Tr("Show or hide margins"), I18n.Tr("Pick margins"));
            SetTooltip(NodeType.Mirror, I18n.Tr("Show or hide mirror entities"), I18n.Tr("Pick mirror entities"));
            SetTooltip(NodeType.Transform, I18n.Tr("Show or hide transform entities"), I18n.Tr("Pick transform entities"));
            SetTooltip(NodeType.Construction, I18n.Tr("Show or hide construction lines"), I18n.Tr("Pick construction lines"));
            SetTooltip(NodeType.Average, I18n.Tr("Show or hide average curves"), I18n.Tr("Pick average curves"));
            SetTooltip(NodeType.Decoration, I18n.Tr("Show or hide constrained decorations"), I18n.Tr("Pick constrained decorations"));
            SetTooltip(NodeType.Gimp, I18n.Tr("Show or hide gimps"), I18n.Tr("Pick gimps"));
            SetTooltip(NodeType.Marker, I18n.Tr("Show or hide markers"), I18n.Tr("Pick markers"));
            SetTooltip(NodeType.Notch, I18n.Tr("Show or hide notches"), I18n.Tr("Pick notches"));
            SetTooltip(NodeType.Stab, I18n.Tr("Show or hide Stabs"), I18n.Tr("Pick Stabs"));
            SetTooltip(NodeType.Smooth, I18n.Tr("Show or hide smooth corners"), I18n.Tr("Pick smooth corners"));
            SetTooltip(NodeType.Annotation, I18n.Tr("Show or hide annotations"), I18n.Tr("Pick annotations"));
            SetTooltip(NodeType.Printbox, I18n.Tr("Show or hide print boxes"), I18n.Tr("Pick print boxes"));
            SetTooltip(NodeType.Text, I18n.Tr("Show or hide texts and arrows"), I18n.Tr("Pick texts and arrows"));
            SetTooltip(NodeType.Center, I18n.Tr("Show or hide grade centers"), I18n.Tr("Pick grade centers"));
            SetTooltip(NodeType.Hatch, I18n.Tr("Show or hide hatches"), I18n.Tr("Pick hatches"));
        }

        /// <summary>
        /// The show and pick buttons get separate FilteringItem objects with equal contents. With
        /// the default Out of Invalid the row excludes nothing.
        /// </summary>
        void SetSemantic(NodeType nodeType, NodeSemantic inSemantic, NodeSemantic outSemantic = NodeSemantic.Invalid, bool isText = false)
        {
            m_buttons[nodeType].Item1.Tag = new FilteringItem { In = inSemantic, Out = outSemantic, IsText = isText };
            m_buttons[nodeType].Item2.Tag = new FilteringItem { In = inSemantic, Out = outSemantic, IsText = isText };
        }

        void SetTooltip(NodeType nodeType, string showTooltip, string pickTooltip)
        {
            m_buttons[nodeType].Item1.ToolTip = showTooltip;
            m_buttons[nodeType].Item2.ToolTip = pickTooltip;
        }

        /// <summary>
        /// If pick-all is checked, clearing it goes through PickAllChecked, which clears every
        /// row's pick button and runs the unlock command. Otherwise the row pick buttons are
        /// cleared quietly. Every show button is then checked without running commands, and
        /// RefreshShowAll(true) checks show-all because all rows are now on.
        /// </summary>
        void InitToggleButtons()
        {
            if (m_pickAllBtn.Checked) // Disable picking at start
                m_pickAllBtn.Checked = false;
            else
            {
                m_inhibitEvents = true;
                foreach (var pair in m_buttons)
                    pair.Value.Item2.Checked = false;
                m_inhibitEvents = false;
            }
            EnablePrintBox(true);
            EnableHatch(true);
            m_inhibitEvents = true;
            foreach (var pair in m_buttons)
                pair.Value.Item1.Checked = true;
            RefreshShowAll(true);
            m_inhibitEvents = false;
        }

        /// <summary>
        /// A primary click forgets any solo state and applies the toggle. Any other button solos
        /// the clicked row, showing it and hiding the rest. The same click again restores the
        /// states from before. The changes are then sent as at most one show and one hide command.
        /// </summary>
        private void OnVizCheckClick(object sender, MouseEventArgs e)
        {
            if (m_inhibitEvents)
                return;
            var chkBox = sender as CustomToggleButton;
            if (chkBox == null)
                return;
            if (e.Buttons == MouseButtons.Primary)
            {
                m_rightClickState.Clear();
                m_lastRightClicked = null;
                SetVisibility(chkBox);
                return;
            }

            bool clickUndone = false;
            Dictionary<CustomToggleButton, bool> origState = new Dictionary<CustomToggleButton, bool>();
            m_inhibitEvents = true;

            // Only a second consecutive non-primary click on the same button counts as an undo; a
            // click on another row starts a new solo.
            if (m_lastRightClicked != null && chkBox == m_lastRightClicked)
            {
                foreach (var pair in m_rightClickState)
                {
                    var button = pair.Key;
                    origState[button] = button.Checked;
                    button.Checked = pair.Value; // Restore original state when clicked consecutively
                }
                chkBox = null;
                m_rightClickState.Clear();
                m_lastRightClicked = null;
                clickUndone = true;
            }

            // Each new solo records the states it finds, which may already be a previous solo; an
            // undo therefore returns to the state just before the latest solo.
            if (!clickUndone)
            {
                SuspendLayout();
                foreach (var pair in m_buttons)
                {
                    var button = pair.Value.Item1; 
                    m_rightClickState[button] = button.Checked;
                    origState[button] = button.Checked;
                    if (button != chkBox)
                        button.Checked = false;
                    else
                        button.Checked = true;
                }
                ResumeLayout();
                m_lastRightClicked = chkBox;
            }

            // Recomputes show-all from the rows, so it ends checked only if every row is on.
            RefreshShowAll(true);
            m_inhibitEvents = false;

            // Note on semantics: 
            // 0xFFFFFFFFFFFFFFFF (all semantics) for out filter means, if a node ends up with no semantic at the end, it
            // would be erroneusly excluded if we do not turn any semantic off (out =0); so there must be at least one semantic
            // turned off.
            // 0 (no semantic) for in filter means, if a node ends up with no semantic at the end, it would be included
            // regardless if it is turned on.

            FilteringItem checking = new FilteringItem { Out = unchecked((NodeSemantic) 0xFFFFFFFFFFFFFFFF) }; // The default NodeSemantic filter is excluding everything. 
            FilteringItem unchecking = new FilteringItem { Out = unchecked((NodeSemantic) 0xFFFFFFFFFFFFFFFF) }; // The default NodeSemantic filter is excluding everything. 
            // Only rows whose state differs from origState take part. In is OR-ed and Out is
            // AND-ed, so the merged Out excludes only what every changed row excludes. Example: if
            // Chain and Margin were turned off, unchecking gets In = ChainCurve|Margin and Out =
            // Mirror|Transform.
            foreach (var pair in origState)
            {
                var button = pair.Key;
                if (button.Checked != pair.Value) // state changed
                {
                    FilteringItem filterItem = button.Tag as FilteringItem;
                    if (button.Checked) // checked now on
                    {
                        checking.In |= filterItem.In;
                        checking.Out &= filterItem.Out;
                        if (filterItem.IsText)
                            checking.IsText = true;
                    }
                    else // unchecked now off
                    {
                        unchecking.In |= filterItem.In;
                        unchecking.Out &= filterItem.Out;
                        if (filterItem.IsText)
                            unchecking.IsText = true;
                    }
                }
            }
            // Both commands always run; when nothing was turned on, checking still has In empty
            // and Out all bits.
            ExecuteVizCommand(checking, true);
            ExecuteVizCommand(unchecking, false);
        }

        /// <summary>
        /// The icon updates even while events are inhibited, so programmatic Checked changes stay
        /// visible. Show-all runs its command once with the all-semantics filter, then quietly
        /// copies its state to every row, so the rows run no commands of their own. A row's change
        /// updates show-all through RefreshShowAll.
        /// </summary>
        private void SetVisibility(CustomToggleButton showBtn)
        {
            showBtn.Image =  (showBtn.Checked ? Icons.ic_pannel_show : Icons.ic_pannel_hide).ToEto();
            if (m_inhibitEvents)
                return;
            ExecuteVizCommand(showBtn.Tag as FilteringItem, showBtn.Checked);
            if (showBtn == m_showAllBtn)
            {
                m_inhibitEvents = true;
                bool check = showBtn.Checked;
                foreach (var pair in m_buttons)
                    pair.Value.Item1.Checked = check;
                m_inhibitEvents = false;
            }
            else
                RefreshShowAll(showBtn.Checked);
        }

        /// <summary>
        /// Both masks are written as decimal integers and the booleans as True/False. The false
        /// argument to RunScript keeps the script from being echoed to the command line.
        /// </summary>
        private static void ExecuteVizCommand(FilteringItem filterItem, bool checking)
        {
            RhinoApp.RunScript($"_{ShowEntitiesCmd.Instance.EnglishName} in={Convert.ToUInt64(filterItem.In)} out={Convert.ToUInt64(filterItem.Out)} text={filterItem.IsText} show={checking} _Enter", false);
        }

        /// <summary>
        /// Only non-primary clicks act, and only while picking is off and this row is unchecked.
        /// Checking pick-all is not inhibited, so PickAllChecked runs and locks every entity. The
        /// rows are then set quietly so only this one is checked. Finally SpecialSelect unlocks
        /// this row's kind, leaving it the only pickable kind.
        /// </summary>
        private void OnPickCheckClick(object sender, MouseEventArgs e)
        {
            if (e.Buttons == MouseButtons.Primary)
                return;
            var pickButton = sender as CustomToggleButton;
            if (pickButton == null)
                return;
            if (m_pickAllBtn.Checked)
                return;
            if (pickButton.Checked)
                return;
            SuspendLayout();
            m_pickAllBtn.Checked = true;
            m_inhibitEvents = true;
            foreach (var pair in m_buttons)
            {
                var button = pair.Value.Item2;
                if (button == pickButton)
                {
                    button.Checked = true;
                    button.Image = Icons.ic_pannel_lock_off.ToEto();
                }
                else
                {
                    button.Checked = false;
                    button.Image = Icons.ic_pannel_lock_on.ToEto();
                }
            }
            m_inhibitEvents = false;
            ResumeLayout();
            SpecialSelect(pickButton);
        }

        /// <summary>
        /// While pick-all is on, every row shows the lock icon.
        /// </summary>
        private void PickAllChecked(object sender, EventArgs e)
        {
            m_pickAllBtn.Image = m_pickAllBtn.Checked ? Icons.ic_pannel_lock_on.ToEto() : Icons.ic_pannel_lock_off.ToEto();
            if (m_inhibitEvents)
                return;
            m_inhibitEvents = true;
            foreach (var pair in m_buttons)
            {
                var button = pair.Value.Item2;
                button.Checked = false;
                button.Image = m_pickAllBtn.Checked ? Icons.ic_pannel_lock_on.ToEto() : Icons.ic_pannel_lock_off.ToEto();
            }
            m_inhibitEvents = false;

            // The selection is read before the lock command runs so it can be selected again
            // afterwards.
            var selected = Utility.GetSelectedObjects(m_doc);
            FilteringItem filterItem = m_pickAllBtn.Tag as FilteringItem;
            // The pick-all Tag covers every semantic and texts with an empty Out, so this locks or
            // unlocks everything at once, depending on pick-all's new state.
            RhinoApp.RunScript($"_{LockEntitiesCmd.Instance.EnglishName} in={Convert.ToInt64(filterItem.In)} out={Convert.ToInt64(filterItem.Out)} text={filterItem.IsText} lock={m_pickAllBtn.Checked} _Enter", false);
            // m_inhibitEvents is already false again, so each row that CheckAppropriatePickBoxes
            // checks runs SpecialSelect and unlocks its kind. Selected objects thus keep their
            // kinds pickable.
            if (m_pickAllBtn.Checked)
            {
                foreach (var rhObj in selected)
                {
                    var node = NodeRegistry.Get(m_doc, rhObj.Id);
                    if (node != null)
                    {
                        var nodeSemantic = node.GetNodeSemantic();
                        CheckAppropriatePickBoxes(nodeSemantic);
                    }
                    m_doc.Objects.Select(rhObj.Id, true);
                }
            }
        }

        /// <summary>
        /// Skips rows already checked. A semantic that hits the row's Out only shows the lock icon.
        /// One that hits In checks the row, whose CheckedChanged handler then unlocks that kind.
        /// Example: a ChainCurve node with no Mirror or Transform bit misses the Chain row's Out
        /// and hits its In, so the Chain row is checked.
        /// </summary>
        private void CheckAppropriatePickBoxes(NodeSemantic semantic)
        {
            SuspendLayout();
            foreach (NodeType nodeType in Enum.GetValues(typeof(NodeType)))
            {
                var button = m_buttons[nodeType].Item2;
                if (button.Checked)
                {
                    button.Image = Icons.ic_pannel_lock_off.ToEto();
                    continue; // already blocked;
                }
                var filter = button.Tag as FilteringItem;
                if ((semantic & filter.Out) != NodeSemantic.Invalid)
                    button.Image = Icons.ic_pannel_lock_on.ToEto();
                else if ((semantic & filter.In) != NodeSemantic.Invalid )
                    button.Checked = true;
            }
            ResumeLayout();
        }

        /// <summary>
        /// A checked pick button means its kind is unlocked, so lock is sent as the inverse of
        /// Checked. Nothing runs while picking is off or events are inhibited.
        /// </summary>
        private void SpecialSelect(CustomToggleButton pickButton)
        {
            if (m_pickAllBtn.Checked && !pickButton.Checked)
                pickButton.Image = Icons.ic_pannel_lock_on.ToEto();
            else
                pickButton.Image = Icons.ic_pannel_lock_off.ToEto();
            if (m_inhibitEvents)
                return;
            if (!m_pickAllBtn.Checked)
                return;

            FilteringItem filterItem = pickButton.Tag as FilteringItem;
            RhinoApp.RunScript($"_{LockEntitiesCmd.Instance.EnglishName} in={Convert.ToInt64(filterItem.In)} out={Convert.ToInt64(filterItem.Out)} text={filterItem.IsText} lock={!pickButton.Checked} _Enter", false);
        }

        public bool IsPicking()
        {
            return m_pickAllBtn.Checked;
        }

        /// <summary>
        /// ORs the In masks of the checked pick rows and returns Invalid when none is checked. The
        /// Text row adds nothing because its In is empty.
        /// </summary>
        internal NodeSemantic IncludePickSemantics()
        {
            NodeSemantic semantic = NodeSemantic.Invalid;
            foreach (var pair in m_buttons)
            {
                var button = pair.Value.Item2;
                var filterItem = button.Tag as FilteringItem;
                if (button.Checked)
                    semantic |= filterItem.In;
            }
            return semantic;
        }

        /// <summary>
        /// Inhibits events so that setting show-all neither runs a command nor spreads to the rows
        /// through SetVisibility. It always ends with the flag set to false, even if the caller had
        /// set it.
        /// </summary>
        private void RefreshShowAll(bool isShow)
        {
            m_inhibitEvents = true;
            if (isShow)
            {
                bool res = true;
                foreach (var pair in m_buttons)
                {
                    var button = pair.Value.Item1;
                    res &= button.Checked;
                }
                m_showAllBtn.Checked = res;
            }
            else
                m_showAllBtn.Checked = false;
            m_inhibitEvents = false;
        }

        public void EnablePrintBox(bool showOrHide)
        {
            InternalEnablePrintBox(showOrHide);
        }
        /// <summary>
        /// Enables or disables both of the row's buttons and sets its show toggle quietly.
        /// SetVisibility still swaps the icon but runs no command.
        /// </summary>
        private void InternalEnablePrintBox(bool showOrHide)
        {
            m_buttons[NodeType.Printbox].Item1.Enabled = showOrHide;
            m_buttons[NodeType.Printbox].Item2.Enabled = showOrHide;
            m_inhibitEvents = true;
            m_buttons[NodeType.Printbox].Item1.Checked = showOrHide;
            m_inhibitEvents = false;
        }

        public void EnableHatch(bool showOrHide)
        {
            InternalEnableHatch(showOrHide);
        }
        /// <summary>
        /// Same as InternalEnablePrintBox, applied to the Hatch row.
        /// </summary>
        private void InternalEnableHatch(bool showOrHide)
        {
            m_buttons[NodeType.Hatch].Item1.Enabled = showOrHide;
            m_buttons[NodeType.Hatch].Item2.Enabled = showOrHide;
            m_inhibitEvents = true;
            m_buttons[NodeType.Hatch].Item1.Checked = showOrHide;
            m_inhibitEvents = false;
        }

        /// <summary>
        /// Not inhibited, so if picking was on, PickAllChecked runs and sends the unlock-all
        /// command.
        /// </summary>
        internal void DisablePicking()
        {
            m_pickAllBtn.Checked = false;
        }
        /// <summary>
        /// Hidden panels skip the scan of active nodes.
        /// </summary>
        internal void OnEndCommand(RhinoDoc doc)
        {
            if (!Visible)
                return;
            UpdateCheckboxes(doc);
        }
        /// <summary>
        /// For each row, counts the active nodes it matches and how many of them are visible, and
        /// checks the row when any of them is visible. Rows that match no node keep their state, as
        /// does the Text row, whose empty In never matches. Show-all is not recomputed here.
        /// </summary>
        private void UpdateCheckboxes(RhinoDoc doc)
        {
            // This does not consider the state of m_pickAllBtn
            m_inhibitEvents = true;
            var semantics = new List<Tuple<PatternNode, NodeSemantic>>();
            foreach (var node in GetActiveNodes(doc))
                semantics.Add(Tuple.Create(node, node.GetNodeSemantic()));
            foreach (var pair in m_buttons)
            {
                var button = pair.Value.Item1;
                var filterItem = button.Tag as FilteringItem;
                int nodes = 0;
                int visible = 0;
                foreach (var nodeSemantic in semantics)
                {
                    var semantic = nodeSemantic.Item2;
                    if ((filterItem.Out & semantic) == NodeSemantic.Invalid && (filterItem.In & semantic) != NodeSemantic.Invalid)
                    {
                        ++nodes;
                        if (nodeSemantic.Item1.IsVisible)
                            ++visible;
                    }
                }
                if (nodes > 0)
                {
                    if (nodes == visible)
                        button.Checked = true;
                    else if (visible > 0)
                        button.Checked = true;
                    else
                        button.Checked = false;
                }
            }
            m_inhibitEvents = false;
        }

        /// <summary>
        /// Uses the part manager's active nodes when a manager exists for the document and has any.
        /// Otherwise it falls back to every active PatternNode in the registry. Either way a new
        /// list is returned.
        /// </summary>
        public static List<PatternNode> GetActiveNodes(RhinoDoc doc)
        {
            if (PartManager.ExistsForDoc(Utility.GetIdFromDoc(doc)))
            {
                var active = PartManager.AcquireFromDoc(doc).GetActiveNodes();
                if (active.Count > 0)
                    return new List<PatternNode>(active);
            }
            return NodeRegistry.GetAllActive<PatternNode>(doc);
        }

        /// <summary>
        /// Builds a header row with show-all, an icon and pick-all, then two empty spacer rows.
        /// BuildRow then adds one row per NodeType, with two more spacers after Average. A last row
        /// with ScaleHeight takes up the spare height, and everything sits in a Scrollable.
        /// m_buttons is filled here, which is why the constructor calls this first.
        /// </summary>
        public void InitializeComponent()
        {
            FillImageViews();
            m_mainBox = new GroupBox();
            m_showAllBtn = new CustomToggleButton(false, SystemColors.Highlight, SystemColors.ControlBackground, Hires_Icons.ic_pannel_show.ToEto(), Hires_Icons.ic_pannel_hide.ToEto())
            {
                ID = "m_showAllBtn",
                Width = 22,
                Height = 22
            };
            m_pickAllBtn = new CustomToggleButton(false, SystemColors.Highlight, SystemColors.ControlBackground, Hires_Icons.ic_pannel_lock_on.ToEto(), Hires_Icons.ic_pannel_lock_off.ToEto())
            {
                ID = "m_pickAllBtn",
                Width = 22,
                Height = 22
            };
            var layout = new TableLayout
            {
                Padding = EtoUtils.LayoutPadding,
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows =
                {
                    new TableRow
                    {
                        Cells =
                        {
                            EtoUtils.NonStretchableInRowHoriz(m_showAllBtn),
                            new Panel { Content = Hires_Icons.ic_select_all.ToEto(), Width = 24, Height = 24 },
                            EtoUtils.NonStretchableInRowHoriz(m_pickAllBtn)
                        }
                    },
                    new TableRow(new TableCell[3]),
                    new TableRow(new TableCell[3])
                }
            };
            foreach (NodeType nodeType in Enum.GetValues(typeof(NodeType)))
            {
                layout.Rows.Add(BuildRow(nodeType, m_nodeImages[nodeType]));
                if (nodeType == NodeType.Average)
                {
                    layout.Rows.Add(new TableRow(new TableCell[3]));
                    layout.Rows.Add(new TableRow(new TableCell[3]));
                }
            }
            layout.Rows.Add(new TableRow(new TableCell[3]) { ScaleHeight = true });
            m_mainBox.Content = new TableLayout
            {
                Padding = EtoUtils.LayoutPadding,
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows = { layout }
            };
            Content = new Scrollable { Content = m_mainBox };
        }

        /// <summary>
        /// Must cover every NodeType because InitializeComponent indexes this map for each value.
        /// </summary>
        private void FillImageViews()
        {
            m_nodeImages[NodeType.BaseCurve] = Hires_Icons.ic_line_edit_N_preview_16.ToEto();
            m_nodeImages[NodeType.Boundary] = Hires_Icons.ic_boundary_create_16.ToEto();
            m_nodeImages[NodeType.Chain] = Hires_Icons.ic_constraint_line_create_16.ToEto();
            m_nodeImages[NodeType.Margin] = Hires_Icons.ic_margin_create_16.ToEto();
            m_nodeImages[NodeType.Mirror] = Hires_Icons.ic_mirror_create_16.ToEto();
            m_nodeImages[NodeType.Transform] = Hires_Icons.ic_translation_line_create_16.ToEto();
            m_nodeImages[NodeType.Construction] = Hires_Icons.ic_construction_line_create_16.ToEto();
            m_nodeImages[NodeType.Average] = Hires_Icons.ic_tween_curve_16.ToEto();
            m_nodeImages[NodeType.Decoration] = Hires_Icons.ic_decorations_create_16.ToEto();
            m_nodeImages[NodeType.Gimp] = Hires_Icons.ic_gimp_line_create_16.ToEto();
            m_nodeImages[NodeType.Marker] = Hires_Icons.ic_marker_create_16.ToEto();
            m_nodeImages[NodeType.Notch] = Hires_Icons.ic_notch_create_16.ToEto();
            m_nodeImages[NodeType.Stab] = Hires_Icons.ic_stab_create_16.ToEto();
            m_nodeImages[NodeType.Smooth] = Hires_Icons.ic_chamfer_radius_create_16.ToEto();
            m_nodeImages[NodeType.Annotation] = Hires_Icons.ic_add_annotation_16.ToEto();
            m_nodeImages[NodeType.Printbox] = Hires_Icons.ic_print_box_16.ToEto();
            m_nodeImages[NodeType.Text] = Hires_Icons.ic_text_24.ToEto();
            m_nodeImages[NodeType.Center] = Hires_Icons.ic_toggle_grade_center.ToEto();
            m_nodeImages[NodeType.Hatch] = Hires_Icons.ic_hatch.ToEto();
        }

        /// <summary>
        /// Registers the row's show/pick pair in m_buttons. Control IDs follow the enum name, for
        /// example "m_showHatch" and "m_pickHatch".
        /// </summary>
        private TableRow BuildRow(NodeType nodeType, Bitmap nodeImage)
        {
            var showButton = new CustomToggleButton(false, SystemColors.Highlight, SystemColors.ControlBackground, Hires_Icons.ic_pannel_show.ToEto(), Hires_Icons.ic_pannel_hide.ToEto())
            {
                ID = $"m_show{nodeType}",
                ImagePosition = ButtonImagePosition.Overlay,
                Text = null,
                Size = new Size(24, 24)
            };
            var imageView = new ImageView { Image = nodeImage, Width = 24, Height = 24 };
            var pickButton = new CustomToggleButton(false, SystemColors.Highlight, SystemColors.ControlBackground, Hires_Icons.ic_pannel_lock_on.ToEto(), Hires_Icons.ic_pannel_lock_off.ToEto())
            {
                ID = $"m_pick{nodeType}",
                ImagePosition = ButtonImagePosition.Overlay,
                Text = null,
                Size = new Size(24, 24)
            };
            m_buttons[nodeType] = Tuple.Create(showButton, pickButton);
            return new TableRow
            {
                Cells =
                {
                    EtoUtils.NonStretchableInRowHoriz(showButton),
                    imageView,
                    EtoUtils.NonStretchableInRowHoriz(pickButton)
                }
            };
        }
    }
}
