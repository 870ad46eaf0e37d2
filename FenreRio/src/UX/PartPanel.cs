/*
 * Shows the parts of one Rhino document as a ListView. Each row has a thumbnail, a visibility
 * checkbox and up to five optional property columns. UpdateParts clears the list and rebuilds it
 * from the document's PartManager. It runs after a document opens, after most commands end, when
 * efficiency is updated, after icon zoom and when columns are toggled. Buttons, menu items, keys
 * and drag and drop mostly build a command string and run it with RhinoApp.RunScript; only
 * selection and select-all set IsActive directly. The handlers share the m_inhibitEvents flag so
 * that changes the code makes to the list do not run commands again, and two one-shot timers group
 * bursts of input.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Timers;
using System.Windows.Forms;

using Rhino;
using Rhino.UI;
using Rhino.DocObjects;
using Rhino.Commands;

using IxdeTo;
using IxdeTo.Grade;
using IxdeTo.Parts;

using Utility = IxdeTo.Utility;
using Font = System.Drawing.Font;

namespace FenreRio.UX
{
    [Guid("297F5591-D361-4959-BCE5-5BBF4753A33C")]
    public partial class PartPanel: UserControl, IPartPanel
    {
        /// <summary>
        /// The document whose PartManager feeds the list. Handlers look the manager up from this
        /// document each time and never keep it in a field.
        /// </summary>
        private RhinoDoc m_doc;
        ToolTip m_tooltip = new ToolTip();

        const int NameColumnWidth = 200;
        /// <summary>
        /// Default width of each property column, used only when the list has no columns yet to
        /// copy widths from.
        /// </summary>
        const int PropColumnWidth = 75;

        /// <summary>
        /// Time of the last automatic scroll during a drag. OnDuringDrag waits 0.3 s after it
        /// before scrolling or moving the insertion mark again, so holding the cursor near an edge
        /// steps about three rows a second instead of racing to the end.
        /// </summary>
        private DateTime m_lastScroll = DateTime.Now;
        /// <summary>
        /// m_inactiveFont, m_activeFont and m_autoFont stay null until GenItemForPart first runs.
        /// They are then taken from that item's default font: plain, bold and italic.
        /// DisplayPartActiveState assigns them to rows, so it must only see rows built after that
        /// point.
        /// </summary>
        private Font m_inactiveFont;
        private Font m_activeFont;
        private Font m_autoFont;
        /// <summary>
        /// Guard checked by the list, checkbox and view handlers. It is set while code changes
        /// Checked, Selected or the checkboxes itself, so those changes do not activate parts or
        /// run commands. It is a plain bool, not a counter: any inner clear, such as the one at the
        /// end of UpdateParts, also clears it for the caller.
        /// </summary>
        private bool m_inhibitEvents;
        /// <summary>
        /// One-shot 80 ms timer that is restarted on each Ctrl+wheel notch. A quick run of notches
        /// therefore leads to a single UpdateParts, which rebuilds every thumbnail at the new size,
        /// rather than one rebuild per notch.
        /// </summary>
        private System.Timers.Timer m_zoomStopwatch = new System.Timers.Timer();
        private ContextMenuStrip m_contextMenu;
        private ContextMenuStrip m_filterColumnMenu;
        /// <summary>
        /// Kept so that OnContextMenuOpening can hide or show these two entries for the current
        /// selection and grade data.
        /// </summary>
        private ToolStripItem m_assessmentItem;
        private ToolStripItem m_showPartInfoItem;
        /// <summary>
        /// Five column flags, by index: 0 Active, 1 Area, 2 Perimeter, 3 Efficiency, 4 Type (the Is
        /// Sole entry). UpdateParts adds columns and GenItemForPart adds subitems in this same
        /// order and under the same tests, so subitem k stays under column k.
        /// </summary>
        private bool[] m_isColumnVisible;

        /// <summary>
        /// Rows whose checkbox changed since the last flush. OnSelectionStopwatchEnded reads each
        /// row's Checked state when it fires, so a row toggled twice is listed twice with its final
        /// state.
        /// </summary>
        private List<ListViewItem> m_checkedParts = new List<ListViewItem>();
        /// <summary>
        /// One-shot 50 ms timer that is restarted on each checkbox change. When it fires, all
        /// pending visibility changes go into one command.
        /// </summary>
        private System.Timers.Timer m_checkedStopwatch = new System.Timers.Timer();

        /// <summary>
        /// Maps each category name to its ListViewGroup. UpdateParts rebuilds it before generating
        /// rows, because GenItemForPart indexes it directly: a part category not returned by
        /// GetCategories would throw KeyNotFoundException.
        /// </summary>
        Dictionary<string, ListViewGroup> m_groups = new Dictionary<string, ListViewGroup>();

        // Settings keys
        private const string DetailStateKey = "ux-partpanel-details";
        /// <summary>
        /// Each key holds one m_isColumnVisible flag. StoreSettings writes all of them together and
        /// LoadSettings reads them back, defaulting to visible for every column except the Type
        /// column.
        /// </summary>
        private const string ActiveIsVisibleKey = "ux-partpanel-activeVisible";
        private const string AreaIsVisibleKey = "ux-partpanel-areaVisible";
        private const string PeripheralIsVisibleKey = "ux-partpanel-peripheralVisible";
        private const string EfficiencyIsVisibleKey = "ux-partpanel-efficiencyVisible";
        private const string IsSoleIsVisibleKey = "ux-partpanel-isSoleVisible";

    /// <summary>
    /// The order of calls matters. InitializeComponent creates the controls. LoadSettings must fill
    /// m_isColumnVisible before InitPartListView, which calls UpdateParts and reads the flags.
    /// InitContextMenu also reads the flags for its check marks. InitButtons runs last, so it
    /// rescales whatever image ToggleView may already have put on the toggle button.
    /// </summary>
    public PartPanel(RhinoDoc doc)
    {
      m_doc = doc;
      // Five slots, matching the five setting keys and the five optional columns.
      m_isColumnVisible = new bool[5];

      InitializeComponent();
      LoadSettings();
      InitPartListView();
      InitContextMenu();
      InitButtons();

      this.m_toggleViewBtn.Click += OnToggleViewClick;
      this.m_deletePartBtn.Click += OnDeleteButtonClicked;
      this.m_newPartBtn.Click += OnNewPartClicked;
      // Both arrow buttons move the selection by one row; the step size is the only argument the
      // move handlers take.
      this.m_upBtn.Click += delegate(object sender, EventArgs evt) { OnUpButtonClick(1); };
      this.m_downBtn.Click += delegate(object sender, EventArgs e) { OnDownButtonClick(1); };
      this.m_showMasterBtn.Click += OnToggleMasterClick;
      this.m_filterColumnBtn.Click += OnFilterColumnClick;
      this.m_reassessBtn.Click += OnReAssessAll;

      // Wired to KeyUp, so the shortcuts in OnListKeyDown act when the key is released.
      this.m_partListView.KeyUp += OnListKeyDown;
      // The wheel only zooms thumbnails when Ctrl alone is held; ListMouseWheel ignores every
      // other wheel event.
      this.m_partListView.MouseWheel += ListMouseWheel;
      this.m_generatingLineChk.CheckedChanged += ToggleGenerating;
      this.m_printBoxesChk.CheckedChanged += TogglePrintBoxes;
      this.m_selectAllBtn.Click += delegate(object s, EventArgs e) { SelectAll(); };
      this.m_findBtn.Click += delegate(object s, EventArgs e) { SearchName(); };

      m_tooltip.SetToolTip(m_toggleViewBtn, I18n.Tr("Toggle between mosaic and detailed view"));
      m_tooltip.SetToolTip(m_deletePartBtn, I18n.Tr("Delete all the selected parts"));
      m_tooltip.SetToolTip(m_newPartBtn, I18n.Tr("Create a new part"));
      m_tooltip.SetToolTip(m_upBtn, I18n.Tr("Move the selected part up"));
      m_tooltip.SetToolTip(m_downBtn, I18n.Tr("Move the selected part down"));
      m_tooltip.SetToolTip(m_generatingLineChk, I18n.Tr("Show generating lines"));
      m_tooltip.SetToolTip(m_printBoxesChk, I18n.Tr("Show print boxes"));
      m_tooltip.SetToolTip(m_showMasterBtn, I18n.Tr("Toggle the master part"));
      m_tooltip.SetToolTip(m_reassessBtn, I18n.Tr("Re-evaluate material efficiency for all parts"));
      m_tooltip.SetToolTip(m_selectAllBtn, I18n.Tr("Select all parts"));
      
      // Update all parts which material efficiency was done through the assessment
      PartAssesser.UpdateEfficiency += UpdateEfficiency;

            Utility.ForwardRhinoShortcuts(this);
        }

        /// <summary>
        /// Makes every toolbar button flat, borderless and transparent, then rescales its designer
        /// image for the screen DPI. The two checkboxes keep their style and only get the image
        /// rescaled.
        /// </summary>
        private void InitButtons()
        {
            Action<Button> forEach = bttn =>
            {
                bttn.FlatStyle = FlatStyle.Flat;
                bttn.FlatAppearance.BorderSize = 0;
                bttn.BackColor = Color.Transparent;
                bttn.Image = Utility.ScaleToActualDpi(bttn.Image);
            };

            forEach(m_upBtn);
            forEach(m_downBtn);
            forEach(m_showMasterBtn);
            forEach(m_deletePartBtn);
            forEach(m_filterColumnBtn);
            forEach(m_newPartBtn);
            forEach(m_reassessBtn);
            forEach(m_toggleViewBtn);
            forEach(m_selectAllBtn);
            forEach(m_findBtn);

            this.m_generatingLineChk.Image = Utility.ScaleToActualDpi(this.m_generatingLineChk.Image);
            this.m_printBoxesChk.Image =     Utility.ScaleToActualDpi(this.m_printBoxesChk.Image);
        }

        #region event_router

        /// <summary>
        /// Runs the assessment command by its literal name with echo off, so the script text is not
        /// shown on the command line.
        /// </summary>
        private void OnReAssessAll(object sender, EventArgs e)
        {
            RhinoApp.RunScript("_J_PartAssessAll", false);
        }
            
        /// <summary>
        /// Fills the list first, then sets up the two timers and the drag and click handlers.
        /// Setting SynchronizingObject to this makes System.Timers.Timer raise Elapsed on the
        /// control's UI thread, which the handlers need because they touch the ListView.
        /// </summary>
        private void InitPartListView()
        {
            UpdateParts();

            m_checkedStopwatch.SynchronizingObject = this;
            m_checkedStopwatch.Interval = 50;
            // AutoReset false makes the timer fire once per Start. Stop followed by Start in
            // OnItemChecked then pushes the deadline back 50 ms on each change.
            m_checkedStopwatch.AutoReset = false;
            m_checkedStopwatch.Elapsed += OnSelectionStopwatchEnded;

            m_partListView.MultiSelect = true;

            m_zoomStopwatch.SynchronizingObject = this;
            m_zoomStopwatch.Interval = 80;
            m_zoomStopwatch.AutoReset = false;
            m_zoomStopwatch.Elapsed += (s, e) => UpdateParts();

            AllowDrop = true;
            m_partListView.AllowDrop = true;

            m_partListView.DragDrop += OnDragEnd;
            m_partListView.DragOver += OnDuringDrag;
            m_partListView.ItemDrag += OnDragStart;

            // Index -1 hides the insertion mark when the drag leaves the list without dropping.
            m_partListView.DragLeave += delegate (object sender, EventArgs evt)
            {
                m_partListView.InsertionMark.Index = -1;
            };

            m_partListView.MouseClick += OnPartListItemClick;
            m_partListView.MouseDoubleClick += OnItemDoubleClick;

            // These two handlers are the only list events that change part state; both return at
            // once while m_inhibitEvents is set.
            m_partListView.ItemChecked += OnItemChecked;
            m_partListView.ItemSelectionChanged += OnItemSelectionChanged;
        }
        #endregion

        #region DocEvent

        public void OnNewDocument(DocumentEventArgs e)
        {
            UpdateParts();
        }

        /// <summary>
        /// While a document opens, the guard makes CheckEndCommand and UpdateEfficiency skip, so
        /// the list is not rebuilt from a half-loaded document. OnEndOpenDocument then rebuilds
        /// once and clears the guard.
        /// </summary>
        public void OnBeginOpenDocument(DocumentEventArgs e)
        {
            m_inhibitEvents = true;
        }

        public void OnEndOpenDocument(DocumentOpenEventArgs e)
        {
            UpdateParts();
            m_inhibitEvents = false;
        }
        #endregion

        #region ListViewMouseWheel

        /// <summary>
        /// Ctrl+wheel changes the stored thumbnail size. The step is 3 * Delta /
        /// MouseWheelScrollDelta: one notch up (Delta 120, scroll delta 120) adds 3 px, two notches
        /// down (-240) take off 6. The result is clamped to 16..255, so 254 plus 3 gives 255. The
        /// size is stored at once, but the list is only rebuilt when the zoom timer ends.
        /// </summary>
        private void ListMouseWheel(object sender, MouseEventArgs e)
        {
            // Exact comparison: Ctrl with Shift or Alt also held does not zoom.
            if (ModifierKeys != Keys.Control) {
                return;
            }

            // Ignores wheel turns while a mouse button is held, and zero deltas, which would store
            // an unchanged size and still start a rebuild.
            if (e.Button != MouseButtons.None || e.Delta is 0) {
                return;
            }

            int currentSize = NodeSettings.PartIconSize;
            int finalMove = 3 * e.Delta / SystemInformation.MouseWheelScrollDelta;
            int dest = RhinoMath.Clamp(currentSize + finalMove, 16, 255);
            NodeSettings.SetNumber(NodeSettings.PartIconSizeKey, dest);

            m_zoomStopwatch.Stop();
            m_zoomStopwatch.Start();
        }
        #endregion

        #region ConversionHelper

        /// <summary>
        /// Converts a Part to a ListViewItem
        /// </summary>
        private ListViewItem GenItemForPart(PartLike part)
        {
            // The first column is the part name. Other handlers find the part again through
            // manager.Get(item.Text), so the row text is the only link back to the part.
            ListViewItem ret = new ListViewItem(part.Name);
            // Lets each subitem keep its own font and colours, which the red Efficiency cell and
            // the bold or italic rows need.
            ret.UseItemStyleForSubItems = false;

            // Parts with no category, or with the category "__AutoPart__", are left outside all
            // groups.
            if (!String.IsNullOrEmpty(part.Category) && !String.Equals(part.Category, "__AutoPart__")) {
                ret.Group = m_groups[part.Category];
            }

            //Get values for each subcolumn: Area, Efficiency, etc.
            string area = "N/A", peri = "N/A", active = "", eff = "N/A";
            Color fontForeColor = ret.ForeColor, fontBackColor = ret.BackColor;
            Font fontUsed = ret.Font;
            // Runs once, on the first row built; see the font fields.
            if (m_activeFont is null) {
                fontUsed = ret.Font;
                m_inactiveFont = ret.Font;
                m_activeFont = new Font(fontUsed, FontStyle.Bold);
                m_autoFont = new Font(fontUsed, FontStyle.Italic);
            }

            bool hasEfficiencyData = true;
            // Only PatternPart rows get values. Any other part keeps N/A texts, a blank Active
            // cell and the italic font, and gets no Type cell.
            var pat = part as PatternPart;
            if (pat is not null) {
                if (m_isColumnVisible[1]) {
                    // Shell parts show "-"; other parts get three decimals, e.g. 12.3456 becomes
                    // "12.346". Each value is read only when its column is visible.
                    area = pat.PartSemantic == PatternPart.Semantic.Shell ? "-" : pat.Area.ToString("F3");
                }
                if (m_isColumnVisible[2]) {                     
                    peri = pat.PartSemantic == PatternPart.Semantic.Shell ? "-" : pat.Peripheral.ToString("F3");
                }

                // Efficiency text: "Shell" for shells; "Invalid" when the current assessment is
                // not valid; otherwise the maximum efficiency with two decimals and a percent
                // sign, e.g. 87.456 becomes "87.46%". A maximum of -1 keeps "N/A".
                if (!pat.IsCurrentAssessValid() || pat.PartSemantic == PatternPart.Semantic.Shell) {
                    if (pat.PartSemantic == PatternPart.Semantic.Shell) {
                        eff = I18n.Tr("Shell");
                        hasEfficiencyData = true;
                    } else {
                        eff = I18n.Tr("Invalid");
                        hasEfficiencyData = false;
                    }
                } else {
                    double maxMatEffi = pat.GetMaxEfficiency();
                    if (maxMatEffi != -1) {
                        eff = maxMatEffi.ToString("F2") + "%";
                    }
                }
                
                // An active pattern part is shown selected and bold, with "Yes" in its Active
                // cell.
                if (part.IsActive) {
                    ret.Selected = true;
                    ret.Font = m_activeFont;
                    fontUsed = m_activeFont;
                    active = "Yes";
                }
                pat.UpdateVisibility();
            } else {
                ret.Font = m_autoFont;
                fontUsed = m_autoFont;
                active = "";
            }

            // Subitems are appended in column order, and only for visible columns, so the cell
            // positions line up with the columns UpdateParts adds.
            if (m_isColumnVisible[0]) {
                //  "Active"
                ret.SubItems.Add(active, fontForeColor, fontBackColor, fontUsed);
            }
            if (m_isColumnVisible[1]) { 
                //  "Area"
                ret.SubItems.Add(area, fontForeColor, fontBackColor, fontUsed);
            }
            if (m_isColumnVisible[2]) {
                //  "Perimeter"
                ret.SubItems.Add(peri, fontForeColor, fontBackColor, fontUsed);
            }
            if (m_isColumnVisible[3]) {
                //  "Efficiency"
                if (pat is not null && pat.PartSemantic == PatternPart.Semantic.Shell) {
                    ret.SubItems.Add(eff, fontForeColor, fontBackColor, fontUsed);
                } else {
                    //  Highlight invalid efficiency text in red.
                    if (pat is not null && (!hasEfficiencyData || pat.GetMaxEfficiency() < NodeSettings.MinAssesmentEfficency)) {
                        Color highlightBackGround = Color.FromArgb(230, 30, 30);
                        ret.SubItems.Add(eff, Color.White, highlightBackGround, fontUsed);
                    } else {
                        ret.SubItems.Add(eff, fontForeColor, fontBackColor, fontUsed);
                    }
                }
            }
            if (m_isColumnVisible[4] && pat is not null) {
                //  "Is Sole". What-sort of PatternPart is this part?
                ret.SubItems.Add(pat.PartSemantic.ToString(), fontForeColor, fontBackColor, fontUsed);
            }

            // Checked shows IsVisible and Selected shows IsActive. UpdateParts holds
            // m_inhibitEvents while rows are added, so these values do not reach the change
            // handlers.
            ret.Checked = part.IsVisible;
            ret.Selected = part.IsActive;
            return ret;
        }

        /// <summary>
        /// Builds one square, DPI-scaled thumbnail per part, with print boxes marked, in the
        /// manager's enumeration order. UpdateParts numbers ImageIndex in that same order, so image
        /// i belongs to row i.
        /// </summary>
        private static ImageList GenIcons(PartManager manager)
        {
            int size = Utility.ScalePixels(NodeSettings.PartIconSize);
            var imgList = new ImageList() { ImageSize = new Size(size,size)};
            foreach (var part in manager) {
                var options = new PartThumbnailOptions(
                    size, -1, PartThumbnailOptions.Mark.None);

                options.Marks = PartThumbnailOptions.Mark.Printboxes;
                imgList.Images.Add(part.GetThumbnailFast(options));
            }
            return imgList;
        }
        #endregion

        public void UpdateParts()
        {
            // Position to restore after the rebuild. In Details view with groups it is the first
            // selected index; without groups it is the top visible row. In icon view it stays 0,
            // and only values above 0 are restored.
            int saveSelectViewIdx = 0;
            if (m_partListView.View is View.Details) {
                if (m_partListView.ShowGroups) {
                    var selected = m_partListView.SelectedIndices;
                    saveSelectViewIdx = selected.Count > 0 ? selected[0] : 0;
                } else {
                    saveSelectViewIdx = m_partListView.TopItem is null ? 0 : m_partListView.TopItem.Index;
                }
            }

            // Holding the guard and BeginUpdate keeps the many Checked, Selected and checkbox
            // changes below from reaching the handlers or redrawing the list row by row.
            m_inhibitEvents = true;
            m_partListView.BeginUpdate();

            //  Clear the columns.
            var widths = new int[] {
                Utility.ScalePixels(NodeSettings.PartIconSize) * 2,
                PropColumnWidth, PropColumnWidth, PropColumnWidth, PropColumnWidth, PropColumnWidth
            };

            // Widths the user set are copied by position from the current columns before Clear
            // removes them, so a resized layout survives a rebuild.
            var columns = m_partListView.Columns;
            if (columns.Count != 0) {
                for (int i = 0; i < columns.Count; i++) {
                    widths[i] = columns[i].Width;
                }
            }

            m_partListView.Clear();

            var manager = PartManager.AcquireFromDocId(Utility.GetIdFromDoc(m_doc));
            // These are set while the guard is held, so ToggleGenerating and TogglePrintBoxes only
            // mirror the manager and run no command.
            m_generatingLineChk.Checked = manager.ShowGeneratingLines;
            m_printBoxesChk.Checked = manager.ShowPrintBoxes;
            var categories = manager.GetCategories();
            m_groups.Clear();
            m_partListView.Groups.Clear();
            m_partListView.ShowGroups = false;
            // Groups are shown only when the manager reports at least one category.
            if (categories.Count > 0) {
                foreach (var category in categories) {
                    var group = new ListViewGroup(category);
                    m_groups[category] = group;
                    m_partListView.Groups.Add(group);
                }
                m_partListView.ShowGroups = true;
            }

            int index = 0;
            foreach (var part in manager) {
                var item = GenItemForPart(part);
                // Row position and image position are kept equal; DisplayPartActiveState writes
                // images by item.Index on that basis.
                item.ImageIndex = index;
                m_partListView.Items.Add(item);
                index++;
            }

            
            var imgLst = GenIcons(manager);
            m_partListView.SmallImageList = imgLst;
            m_partListView.LargeImageList = imgLst;

            // Checkboxes and columns are added only when there is at least one part. An empty
            // document leaves no columns, so the next rebuild starts again from the default
            // widths.
            if (m_partListView.Items.Count > 0) {
                m_partListView.CheckBoxes = true;

                //  Initialize the columns.
                columns.Add(I18n.Tr("Name"), widths[0]);

                if (m_isColumnVisible[0])
                    columns.Add(I18n.Tr("Active"), widths[1], HorizontalAlignment.Center);
                if (m_isColumnVisible[1])
                    columns.Add(I18n.Tr("Area"), widths[2], HorizontalAlignment.Right);
                if (m_isColumnVisible[2])
                    columns.Add(I18n.Tr("Perimeter"), widths[3], HorizontalAlignment.Right);
                if (m_isColumnVisible[3])
                    columns.Add(I18n.Tr("Efficiency"), widths[4], HorizontalAlignment.Right);
                if (m_isColumnVisible[4])
                    columns.Add(I18n.Tr("Type"), widths[5], HorizontalAlignment.Center);
            }

      // Second pass over the rows, made after the image lists exist, so that each active part gets
      // its thumbnail with the tick drawn over it.
      for (int i = 0; i < m_partListView.Items.Count; i++) {
        var item = m_partListView.Items[i];
        var part = manager.Get(item.Text);
        if (part.IsActive)
          DisplayPartActiveState(part, item);
      }
      
            m_partListView.EndUpdate();
            // Scrolls back to the saved row only if it still exists after the rebuild.
            if (saveSelectViewIdx > 0 && m_partListView.Items.Count > saveSelectViewIdx) {
                m_partListView.TopItem = m_partListView.Items[saveSelectViewIdx];
            }

            m_inhibitEvents = false;
        }

        #region endcommandEvent

        public void OnEndCommand(CommandEventArgs e)
        {
            CheckEndCommand(e);
        }

        /// <summary>
        /// Rebuilds the list after any command except the two proxy commands, and never while the
        /// guard is set, e.g. during document open.
        /// </summary>
        private void CheckEndCommand(CommandEventArgs e)
        {
            if (m_inhibitEvents || e.CommandEnglishName == "ReplaceObjectProxy" || e.CommandEnglishName == "GetObjectProxy") {
                return;
            }
            UpdateParts();
        }

        #endregion

        #region Update_Efficiency

        /// <summary>
        /// Handler for the static PartAssesser.UpdateEfficiency event subscribed in the
        /// constructor; it rebuilds the list unless the guard is set.
        /// </summary>
        private void UpdateEfficiency()
        {
            if (m_inhibitEvents)
                return;

            UpdateParts();
        }
        #endregion

        void OnToggleMasterClick(object sender, EventArgs e)
        {
            RhinoApp.RunScript("_" + ShowMasterCmd.Instance.EnglishName, false);
        }

        private static void OnNewPartClicked(object sender, EventArgs e)
        {
            RhinoApp.RunScript("_" + PartCreateCmd.Instance.EnglishName, false);
        }

        #region Move Button Actions

        /// <summary>
        /// Runs the swap command as "count old new old new ...", e.g. count 2 with " 2 3 1 2", and
        /// runs nothing when no row moves. It then selects the rows at their new indices and
        /// scrolls to the first one in the list.
        /// </summary>
        private void RunAndSelect(int swapCount, string swappingStr, List<int> selectList)
        {
            if (swapCount > 0) {
                string swapCmd = "_" + PartSwapCmd.Instance.EnglishName + " ";
                RhinoApp.RunScript(swapCmd + swapCount.ToString() + swappingStr, false);
            }
            
            if (selectList.Count > 0) {
                m_partListView.SelectedIndices.Clear();
                foreach (int newLoc in selectList) {
                    m_partListView.Items[newLoc].Selected = true;
                }

                int first = selectList[0];
                if (first < m_partListView.Items.Count) {
                    m_partListView.Items[first].EnsureVisible();
                }
            }
        }

        /// <summary>
        /// Walks the selection from the last row to the first, so a lower row claims its new slot
        /// before the row above it. With five rows and {1,2} selected, 2 goes to 3 and then 1 goes
        /// to 2, giving " 2 3 1 2". With {3,4} selected, 4 is clamped to 4, 3 finds slot 4 taken
        /// and stays, and no swap is sent.
        /// </summary>
        private void OnDownButtonClick(int moveCount)
        {
            if (m_partListView.SelectedItems.Count <= 0) {
                return;
            }
            StringBuilder swapIndices = new StringBuilder();
            int swapCount = 0;
            var selectedIndexList = new List<int>();
            for (int i = m_partListView.SelectedItems.Count - 1; i > -1; i--) {
                int oldLoc = m_partListView.SelectedItems[i].Index;
                int newLoc = RhinoMath.Clamp(oldLoc + moveCount, 0, m_partListView.Items.Count - 1);
                if (!selectedIndexList.Contains(newLoc)) {
                    if (newLoc != oldLoc) {
                        swapIndices.Append(" " + oldLoc.ToString() + " " + newLoc.ToString());
                        swapCount++;
                    }
                } else {
                    newLoc = oldLoc;
                }

                selectedIndexList.Add(newLoc);
            }
            RunAndSelect(swapCount, swapIndices.ToString(), selectedIndexList);
        }

        /// <summary>
        /// Mirror of OnDownButtonClick, walking from the first selected row down. With {0,2}
        /// selected, 0 is clamped to 0 and 2 goes to 1, giving the single pair " 2 1".
        /// </summary>
        void OnUpButtonClick(int moveCount)
        {
            if (m_partListView.SelectedItems.Count <= 0) {
                return;
            }

            var swapIndices = new StringBuilder();
            var newSwapPos = new List<int>();
            int swapCount = 0;
            for (int i = 0; i < m_partListView.SelectedItems.Count; i++) {
                int oldLoc = m_partListView.SelectedItems[i].Index;
                int newLoc = RhinoMath.Clamp(oldLoc - moveCount, 0, m_partListView.Items.Count - 1);
                // A slot already given to another selected row cannot be taken, so the row keeps
                // its place instead of jumping past it.
                if (!newSwapPos.Contains(newLoc)) {
                    if (newLoc != oldLoc) {
                        swapIndices.Append(" " + oldLoc.ToString() + " " + newLoc.ToString());
                        swapCount++;
                    }
                } else {
                    newLoc = oldLoc;
                }
                newSwapPos.Add(newLoc);
            }
            RunAndSelect(swapCount, swapIndices.ToString(), newSwapPos);
        }
        #endregion

        /// <summary>
        /// Quotes each selected name and ends with _Enter so that the delete command stops asking
        /// for names. The Delete key runs the same path.
        /// </summary>
        private void OnDeleteButtonClicked(object sender, EventArgs e)
        {
            if (m_partListView.SelectedItems.Count is 0) {
                return;
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("_" + PartDeleteCmd.Instance.EnglishName + " ");
            for (int i = 0; i < m_partListView.SelectedItems.Count; i++) {
                string partName = m_partListView.SelectedItems[i].Text;
                sb.Append("\"" + partName + "\" ");
            }
            sb.Append(" _Enter");
            RhinoApp.RunScript(sb.ToString(), false);
        }

        /// <summary>
        /// Refreshes the check marks of the first four filter entries from the flags, then opens
        /// the menu at the cursor.
        /// </summary>
        void OnFilterColumnClick(object sender, EventArgs e)
        {
            for (int i = 0; i < 4; ++i) {
                ((ToolStripMenuItem)m_filterColumnMenu.Items[i]).Checked = m_isColumnVisible[i];
            }
            m_filterColumnMenu.Show(Cursor.Position);
        }

        void OnToggleViewClick(object sender, EventArgs e)
        {
            ToggleView();
        }

        /// <summary>
        /// Switches between Details and LargeIcon. The button then shows the icon of the mode it
        /// would switch to. The new view is saved each time.
        /// </summary>
        void ToggleView()
        {
            if (m_inhibitEvents) {
                return;
            }

            if (m_partListView.View is View.Details) {
                m_partListView.View = View.LargeIcon;
                m_toggleViewBtn.Image = Icons.ic_pannel_view_mode_list;
            } else {
                m_partListView.View = View.Details;
                m_toggleViewBtn.Image = Icons.ic_pannel_view_mode_mosaic;
            }
            StoreSettings();

            m_partListView.Invalidate();
        }

        #region contextMenu

        private void InitContextMenu()
        {
            // Right click menu on check list
            m_contextMenu = new ContextMenuStrip();
            // The F2 shown in the label matches the F2 key handled in OnListKeyDown.
            m_contextMenu.Items.Add(I18n.Tr("Edit part") + " (F2)").Click += OnPartEdit;
            m_contextMenu.Items.Add(I18n.Tr("Select objects")).Click += OnPartSelectObjects;
            m_contextMenu.Items.Add(I18n.Tr("Add selected objects")).Click += OnAddObjectToPart;
            m_contextMenu.Items.Add(I18n.Tr("Remove selected objects")).Click += OnRemoveObjectToPart;
            m_contextMenu.Items.Add(new ToolStripSeparator());
            m_contextMenu.Items.Add(I18n.Tr("Duplicate part")).Click += OnPartDuplicate;
            m_contextMenu.Items.Add(I18n.Tr("Delete part")).Click += OnPartDelete;
            m_contextMenu.Items.Add(new ToolStripSeparator());
            m_showPartInfoItem = m_contextMenu.Items.Add(I18n.Tr("Show graded part info"));
            m_showPartInfoItem.Click += OnShowPartInfo;
            m_contextMenu.Items.Add(I18n.Tr("Add objects as marker")).Click += OnAddObjectsAsMarker;
            m_contextMenu.Items.Add(I18n.Tr("Assign category")).Click += OnAssignCategoryClicked;
            m_assessmentItem = m_contextMenu.Items.Add(I18n.Tr("Assess part"));
            m_assessmentItem.Click += OnPartAssess;
            m_contextMenu.Items.Add(I18n.Tr("Combine dies")).Click += OnPartCombine;
            m_contextMenu.Opening += OnContextMenuOpening;

            // The five entries follow the m_isColumnVisible index order, which the click handler
            // below relies on.
            m_filterColumnMenu = new ContextMenuStrip();
            m_filterColumnMenu.Items.Add(I18n.Tr("Active"));
            m_filterColumnMenu.Items.Add(I18n.Tr("Area"));
            m_filterColumnMenu.Items.Add(I18n.Tr("Perimeter"));
            m_filterColumnMenu.Items.Add(I18n.Tr("Efficiency"));
            m_filterColumnMenu.Items.Add(I18n.Tr("Is Sole"));
            for (int i = 0; i < 5; ++i) {
                var item = m_filterColumnMenu.Items[i] as ToolStripMenuItem;
                if (item is not null) {
                    item.Checked = m_isColumnVisible[i];
                    item.CheckOnClick = true;
                }
                // CheckOnClick already flips the check mark. The handler flips the flag at the
                // entry's index and rebuilds the list, then saves. Since item is declared inside
                // the loop, each closure keeps its own entry.
                m_filterColumnMenu.Items[i].Click += (object snd, EventArgs evt) => {
                    if (snd is ToolStripMenuItem) {
                        var idx = m_filterColumnMenu.Items.IndexOf(item);
                        m_isColumnVisible[idx] = !m_isColumnVisible[idx];
                        UpdateParts();
                    }
                    StoreSettings();
                };
            }
        }

        /// <summary>
        /// Shows "Show graded part info" only when the document has grade data with a valid table,
        /// and hides "Assess part" when the first selected part is a Shell.
        /// </summary>
        void OnContextMenuOpening(object sender, EventArgs e)
        {
            var gradeData = GradeProcessor.FromDoc(m_doc);

            m_inhibitEvents = true;
            m_showPartInfoItem.Visible = gradeData is not null && gradeData.IsTableValid(false);
            m_assessmentItem.Visible = true;

            if (m_partListView.SelectedItems.Count > 0) {
                var manager = PartManager.AcquireFromDoc(m_doc);
                string partName = m_partListView.SelectedItems[0].Text;
                var part = manager.Get(partName) as PatternPart;
                if (part is not null && part.PartSemantic == PatternPart.Semantic.Shell) {
                    m_assessmentItem.Visible = false;
                }
            }

            m_inhibitEvents = false;
        }

        private void OnPartSelectObjects(object sender, EventArgs e)
        {
            string cmd = "!_" + PartSelectObjectCmd.Instance.EnglishName;
            RhinoApp.RunScript(cmd, false);
        }

        /// <summary>
        /// Despite its name, returns parts, not names: the manager's active parts plus every
        /// selected row that resolves to a PatternPart. The HashSet keeps a part that is both
        /// active and selected only once.
        /// </summary>
        public HashSet<PatternPart> GetSelectedPartNames(PartManager manager)
        {
            HashSet<PatternPart> uniqueParts = new HashSet<PatternPart>();
            uniqueParts.UnionWith(manager.GetActiveParts());

            ListView.SelectedListViewItemCollection items = m_partListView.SelectedItems;
            if (items is null || items.Count is 0) {
                return uniqueParts;
            }
            foreach (ListViewItem item in items) {
                var getPart = manager.Get(item.Text) as PatternPart;
                if (getPart is not null) {
                    uniqueParts.Add(getPart);
                }
            }
            return uniqueParts;
        }

        private void OnAddObjectsAsMarker(object sender, EventArgs e)
        {
            RhinoApp.RunScript("_" + AddCurveAsMarkerCmd.Instance.EnglishName, false);
        }

        private void OnAddObjectToPart(object sender, EventArgs e)
        {
            RhinoApp.RunScript("_" + PartMoveObjectCmd.Instance.EnglishName, false);
        }

        private void OnRemoveObjectToPart(object sender, EventArgs e)
        {
            RhinoApp.RunScript("_" + PartRemoveObjectCmd.Instance.EnglishName, false);
        }

        private void OnAssignCategoryClicked(object sender, EventArgs e)
        {
            RhinoApp.RunScript("_" + PartAssignCategoryCmd.Instance.EnglishName, false);
        }

        /// <summary>
        /// Assesses only the first selected part. The "-" prefix runs the command's command-line
        /// form, which takes the quoted name.
        /// </summary>
        private void OnPartAssess(object sender, EventArgs e)
        {
            if (m_partListView.SelectedItems.Count <= 0) {
                return;
            }

            string partName = m_partListView.SelectedItems[0].Text;
            RhinoApp.RunScript("_-" + PartAssessmentCmd.Instance.EnglishName + " " + " \"" + partName + "\"", false);
        }

        private void OnPartCombine(object sender, EventArgs e)
        {
            if (m_partListView.SelectedItems.Count <= 0) {
                return;
            }

            string partName = m_partListView.SelectedItems[0].Text;
            RhinoApp.RunScript("_" + PartCombineCmd.Instance.EnglishName + " " + " \"" + partName + "\"", false);
        }

        private void OnPartDelete(object sender, EventArgs e)
        {
            if (m_partListView.SelectedItems.Count <= 0) {
                return;
            }
            
            // Starts with spaces so the quoted names are separated from the command name.
            string partNames = "  ";
            for (int i = 0; i < m_partListView.SelectedItems.Count; i++) {
                string partName = m_partListView.SelectedItems[i].Text;
                partNames += "\"" + partName + "\" ";
            }

            RhinoApp.RunScript("_" + PartDeleteCmd.Instance.EnglishName + partNames + " _Enter", false);
        }

        private void OnPartDuplicate(object sender, EventArgs e)
        {
            if (m_partListView.SelectedItems.Count <= 0) {
                return;
            }

            string partNames = "  ";
            for (int i = 0; i < m_partListView.SelectedItems.Count; i++) {
                string partName = m_partListView.SelectedItems[i].Text;
                partNames += "\"" + partName + "\" ";
            }
            // Uses the command-line form ("_-") with all the selected names, then _Enter to end
            // the name input.
            RhinoApp.RunScript("_-" + PartDuplicateCmd.Instance.EnglishName + partNames + " _Enter", false);
        }

        /// <summary>
        /// The default arguments let OnListKeyDown call this with none on F2.
        /// </summary>
        private void OnPartEdit(object sender=null, EventArgs e=null)
        {
            if (m_partListView.SelectedItems.Count <= 0) {
                return;
            }
            string partName = m_partListView.SelectedItems[0].Text;
            RhinoApp.RunScript("_" + PartEditCmd.Instance.EnglishName + " \"" + partName + "\"", false);
        }

        private void OnShowPartInfo(object sender=null, EventArgs e=null)
        {
            if (m_partListView.SelectedItems.Count <= 0) {
                return;
            }
            string partName = m_partListView.SelectedItems[0].Text;
            RhinoApp.RunScript("_" + ShowPartInfoCmd.Instance.EnglishName + " \"" + partName + "\"", false);
        }

        #endregion

        #region checkbox Events

        /// <summary>
        /// Skipped while UpdateParts copies the manager's state into the checkbox. Otherwise it
        /// runs the toggle command with Toggle=Show or Hide to match the box's new state.
        /// </summary>
        private void ToggleGenerating(object sender, EventArgs e)
        {
            if (m_inhibitEvents) {
                return;
            }
            string toggle = m_generatingLineChk.Checked ? "Show" : "Hide";
            string command = "_" + PartToggleGeneratingLinesCmd.Instance.EnglishName + " Toggle=" + toggle;
            RhinoApp.RunScript(command, false);
        }

        private void TogglePrintBoxes(object sender, EventArgs e)
        {
            if (m_inhibitEvents) {
                return;
            }
            string toggle = m_printBoxesChk.Checked ? "Show" : "Hide";
            string command = "_" + PartTogglePrintboxesCmd.Instance.EnglishName + " Toggle=" + toggle;
            RhinoApp.RunScript(command, false);
        }
        #endregion

        #region OnDragEvent(s)

        /// <summary>
        /// Restyles one row as active or inactive and replaces its thumbnail. For an active part
        /// every cell turns bold, Active reads "Yes" (cell 1 whenever that column is shown), and
        /// the tick image is stretched over the thumbnail inset by 5 px: a 64 px icon gets it in a
        /// 54x54 area at (5,5). Inactive rows get plain, or italic for non-pattern parts. The
        /// viewports are redrawn at the end.
        /// </summary>
        private void DisplayPartActiveState(PartLike part, ListViewItem item)
        {
            if (part.IsActive) {
                item.Font = m_activeFont;

                for (int i = 0; i < item.SubItems.Count; i++) {
                    item.SubItems[i].Font = m_activeFont;
                }

                if (m_isColumnVisible[0]) {
                    item.SubItems[1].Text = "Yes";
                }

                var options = new PartThumbnailOptions(
                    Utility.ScalePixels(NodeSettings.PartIconSize), -1, PartThumbnailOptions.Mark.None);
                options.Marks = PartThumbnailOptions.Mark.Printboxes;
                var img2 = new Bitmap(part.GetThumbnailFast(options));
                using (Graphics g = Graphics.FromImage(img2)) {
                    var bmICON = Icons.img_check_tick;
                    var area = new RectangleF(0, 0, bmICON.Size.Width, bmICON.Size.Height);
                    var location = new RectangleF(
                        5, 5, img2.Size.Width - 10, img2.Size.Height - 10);
                    g.DrawImage(bmICON, location, area, GraphicsUnit.Pixel);

                    // A row not in the list has Index -1. Small and large views share one
                    // ImageList, so this replacement shows in both.
                    if (item.Index > -1)
                        m_partListView.SmallImageList.Images[item.Index] = img2;
                }

            } else {
                if (part is PatternPart) {
                    item.Font = m_inactiveFont;

                    for (int i = 0; i < item.SubItems.Count; i++) {
                        item.SubItems[i].Font = m_inactiveFont;
                    }
                } else {
                    item.Font = m_autoFont;

                    for (int i = 0; i < item.SubItems.Count; i++) {
                        item.SubItems[i].Font = m_autoFont;
                    }
                }

                if (m_isColumnVisible[0])
                {
                    item.SubItems[1].Text = "";
                }

                var options = new PartThumbnailOptions(
                    Utility.ScalePixels(NodeSettings.PartIconSize), -1, PartThumbnailOptions.Mark.None);
                options.Marks = PartThumbnailOptions.Mark.Printboxes;
                var img = part.GetThumbnailFast(options);
                if (item.Index > -1)
                    m_partListView.SmallImageList.Images[item.Index] = img;
            }

            m_doc.Views.Redraw();
        }

        /// <summary>
        /// The dragged row itself is the drag data, which OnDragEnd reads back as a ListViewItem.
        /// </summary>
        private void OnDragStart(object sender, ItemDragEventArgs e)
        {
            m_partListView.DoDragDrop(e.Item, DragDropEffects.All);
        }

        /// <summary>
        /// Shows Move while dragging. Within 5 % of the top or bottom edge it scrolls one row, e.g.
        /// below y 475 in a 500 px list. The insertion mark goes before the hovered row when the
        /// cursor is in its upper half and after it otherwise.
        /// </summary>
        private void OnDuringDrag(object sender, DragEventArgs e)
        {
            e.Effect = DragDropEffects.Move;
            if (DateTime.Now < m_lastScroll.AddSeconds(0.3)) {
                return;
            }

            Point point = m_partListView.PointToClient(new Point(e.X, e.Y));
            var listItemAt = m_partListView.GetItemAt(point.X, point.Y);
            if (listItemAt is null) {
                return;
            }

            if (point.Y > m_partListView.Height * 0.95 && listItemAt.Index < m_partListView.Items.Count - 1) {
                m_partListView.Items[listItemAt.Index + 1].EnsureVisible();
                m_lastScroll = DateTime.Now;
            }
            if (point.Y < m_partListView.Height * 0.05 && listItemAt.Index > 0) {
                m_partListView.Items[listItemAt.Index - 1].EnsureVisible();
                m_lastScroll = DateTime.Now;
            }

            var c = listItemAt.GetBounds(ItemBoundsPortion.Entire);
            int index = point.Y < c.Top + c.Height / 2 ? listItemAt.Index : listItemAt.Index + 1;
            m_partListView.InsertionMark.Index = index;
        }

        /// <summary>
        /// Computes the drop slot the same way as OnDuringDrag. A drop on empty space keeps the old
        /// index. Then it sends the swap command for all selected rows through MoveItems.
        /// </summary>
        private void OnDragEnd(object sender, DragEventArgs dragEvent)
        {
            var fromData = dragEvent.Data.GetData(typeof(ListViewItem)) as ListViewItem;
            if (fromData is null) {
                return;
            }

            int oldIdx = fromData.Index;
            Point point = m_partListView.PointToClient(new Point(dragEvent.X, dragEvent.Y));
            var itemAt = m_partListView.GetItemAt(point.X, point.Y);
            int newIdx = -1;
            if (itemAt is not null) {
                var hitBounds = itemAt.GetBounds(ItemBoundsPortion.Entire);
                newIdx = point.Y < hitBounds.Top + hitBounds.Height / 2 ? itemAt.Index : itemAt.Index + 1;
            } else {
                newIdx = oldIdx;
            }

            // When dropping below the original row, the slot is moved up one to account for the
            // row leaving. Row 1 dropped on the lower half of row 3 gives 4 and then 3; on the
            // last row of the list it stays within range.
            if (oldIdx < newIdx) {
                newIdx--;
            }

            m_partListView.BeginUpdate();
            var selectedIndices = new List<int>();
            // SelectedIndices lists rows in ascending order, which MoveItems expects: the first
            // entry is the topmost row.
            foreach (int idx in m_partListView.SelectedIndices) {
                selectedIndices.Add(idx);
            }

            MoveItems(m_partListView.Items, selectedIndices, oldIdx, newIdx);
            m_partListView.EndUpdate();
            m_partListView.Items[newIdx].EnsureVisible();
            m_partListView.InsertionMark.Index = -1;
        }
        #endregion

        #region OnListClick

        /// <summary>
        /// Only the right button does something here: it opens the part context menu at the cursor.
        /// </summary>
        private void OnPartListItemClick(object sender, MouseEventArgs e)
        {
            if (m_inhibitEvents) {
                return;
            }

            if (e.Button is MouseButtons.Right) {
                m_contextMenu.Show(Cursor.Position);
            }
        }

        /// <summary>
        /// Scrolls to the first row whose text equals the name exactly, case included; does nothing
        /// if there is none.
        /// </summary>
        public void MakePartVisible(string partName)
        {
            foreach (var item in m_partListView.Items) {
                var listItm = item as ListViewItem;
                if (listItm is null)
                    continue;

                if (listItm.Text == partName) {
                    listItm.EnsureVisible();
                    return;
                }
            }
        }

        /// <summary>
        /// Makes the double-clicked part the active part. For an AutoPart, or when the current
        /// layer is not under the "Assessments" layer, it also selects, checks and focuses the row
        /// under the guard and rebuilds the list. The viewports are redrawn in every case where a
        /// part was found.
        /// </summary>
        public void OnItemDoubleClick(object sender, MouseEventArgs e)
        {
            var getItem = m_partListView.GetItemAt(e.X, e.Y);
            if (getItem is null) {
                return;
            }

            PartManager manager = PartManager.AcquireFromDoc(m_doc);
            PartLike part = manager.Get(getItem.Text);
            if (part is null) {
                return;
            }

            PartUtils.SetActivePart(m_doc, part);

            var layer = m_doc.Layers.CurrentLayer;
            int assessLayer = Utility.FindLayerByFullPath(m_doc, "Assessments");

            if (part is AutoPart || !layer.IsChildOf(assessLayer)) {
                m_inhibitEvents = true;
                getItem.Selected = true;
                getItem.Checked = true;
                getItem.Focused = true;
                m_inhibitEvents = false;

                UpdateParts();
            }
            m_doc.Views.Redraw();
        }

        /// <summary>
        /// Selecting or deselecting a row sets IsActive to match and restyles the row. Rows whose
        /// part is hidden are left inactive, so a part must be visible to be activated by
        /// selection.
        /// </summary>
        private void OnItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
        {
            if (m_inhibitEvents) {
                return;
            }

            ListViewItem item = e.Item;
            string partName = item.Text;

            PartManager manager = PartManager.AcquireFromDocId(Utility.GetIdFromDoc(m_doc));
            PartLike part = manager.Get(partName);
            if (part is null || !part.IsVisible) {
                return;
            }

            part.IsActive = e.IsSelected;
            DisplayPartActiveState(part, item);
        }

        /// <summary>
        /// Queues the row and restarts the 50 ms timer. Ten boxes toggled less than 50 ms apart
        /// give one command with ten entries.
        /// </summary>
        private void OnItemChecked(object sender, ItemCheckedEventArgs e)
        {
            if (m_inhibitEvents) {
                return;
            }

            // Postpone change is the IsVisible to group the command and be not flood with ignorable visibility changes.
            m_checkedParts.Add(e.Item);

            m_checkedStopwatch.Stop();
            m_checkedStopwatch.Start();
        }

        /// <summary>
        /// Builds one command-line toggle command with a "Show" or "Hide" entry and the quoted name
        /// for each queued row that still resolves to a part. A row becomes active only when it is
        /// both checked and selected. The queue is emptied before the command runs, under the
        /// guard.
        /// </summary>
        private void OnSelectionStopwatchEnded(object sender, EventArgs args)
        {
            var manager = PartManager.AcquireFromDocId(Utility.GetIdFromDoc(m_doc));
            var activatedParts = new List<Tuple<PartLike, ListViewItem>>();

            string command = "_-" + PartToggleVisibilityCmd.Instance.EnglishName;
            foreach (ListViewItem item in m_checkedParts) {
                string partName = item.Text;
                var part = manager.Get(partName);
                if (part is not null) {
                    command += " " + PartToggleVisibilityCmd.VisibilityToggleName + "="
                        + (item.Checked ? "Show" : "Hide") + " \"" + part.Name + "\"";
                    part.IsActive = item.Checked && item.Selected;

                    if (item.Selected) {
                        activatedParts.Add(Tuple.Create(part, item));
                    }
                }
            }
            m_checkedParts.Clear();

            m_inhibitEvents = true;
            RhinoApp.RunScript(command + " _Enter", false);
            m_inhibitEvents = false;

            // Copies IsVisible back into the checkboxes after the command, then restyles the
            // selected rows that were in the batch.
            UpdateVisibility();

            foreach (var tupl in activatedParts) {
                var part = tupl.Item1;
                DisplayPartActiveState(part, tupl.Item2);
            }
        }
        #endregion

        #region key_event_binding

        /// <summary>
        /// Delete, F2 and M compare KeyCode, so they fire whatever modifiers are held. Ctrl+A and
        /// Ctrl+F compare KeyData, so they need Ctrl and no other modifier. M runs the show-master
        /// command with echo on.
        /// </summary>
        private void OnListKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode is Keys.Delete) {
                OnDeleteButtonClicked(null, null);
                e.Handled = true;
            } else if (e.KeyCode is Keys.F2) {
                OnPartEdit();
                e.Handled = true;
            } else if (e.KeyCode is Keys.M) {
                RhinoApp.RunScript("_" + ShowMasterCmd.Instance.EnglishName, true);
                e.Handled = true;
            } else if (e.KeyCode == Keys.Escape) {
                m_partListView.InsertionMark.Index = -1;
                e.Handled = true;
            } else if (e.KeyData == (Keys.A | Keys.Control)) {
                SelectAll();
                e.Handled = true;
            } else if (e.KeyData == (Keys.F | Keys.Control)) {
                SearchName();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Selects every row under the guard, so OnItemSelectionChanged does not run. It then
        /// activates only the checked rows directly, the same visible-only rule that handler
        /// applies.
        /// </summary>
        private void SelectAll()
        {
            m_inhibitEvents = true;

            var manager = PartManager.AcquireFromDocId(Utility.GetIdFromDoc(m_doc));
            for (int i = 0; i < m_partListView.Items.Count; i++) {
                var item = m_partListView.Items[i];
                item.Selected = true;
                if (item.Checked) {
                    string partName = item.Text;                    
                    var part = manager.Get(partName);
                    if (part is not null) {
                        part.IsActive = true;
                        DisplayPartActiveState(part, item);
                    }
                }
            }

            m_inhibitEvents = false;
        }

        /// <summary>
        /// Finds the first row, in list order, whose name contains the input without regard to
        /// case; "wing" matches "Left Wing". Only that row is then selected, under the guard, so
        /// the match is not activated. Empty input matches the first row, and Cancel returns
        /// without changes.
        /// </summary>
        private void SearchName()
        {
            m_inhibitEvents = true;

            if (!Dialogs.ShowEditBox(I18n.Tr("Find part"), I18n.Tr("Name to search"), "", false, out var input)) {
                m_inhibitEvents = false;
                return;
            }
            
            //  Search using lower case
            input = input.ToLowerInvariant();

            //  Find the index
            int selectedIndex = -1;
            for (int i = 0; i < m_partListView.Items.Count; i++) {
                var currName = m_partListView.Items[i].Text.ToLowerInvariant();
                if (currName.Contains(input)) {
                    selectedIndex = i;
                    break;
                }
            }

            if (selectedIndex != -1) {
                m_partListView.EnsureVisible(selectedIndex);
                m_partListView.SelectedIndices.Clear();
                m_partListView.SelectedIndices.Add(selectedIndex);
            }

            m_inhibitEvents = false;
        }
        #endregion

        #region Options

        /// <summary>
        /// Saves the view mode and all five column flags together on each call.
        /// </summary>
        void StoreSettings()
        {
            var settings = FenreRio.Instance.Settings;
            settings.SetBool(DetailStateKey, m_partListView.View is View.Details);
            settings.SetBool(ActiveIsVisibleKey, m_isColumnVisible[0]);
            settings.SetBool(AreaIsVisibleKey, m_isColumnVisible[1]);
            settings.SetBool(PeripheralIsVisibleKey, m_isColumnVisible[2]);
            settings.SetBool(EfficiencyIsVisibleKey, m_isColumnVisible[3]);
            settings.SetBool(IsSoleIsVisibleKey, m_isColumnVisible[4]);
        }

        void LoadSettings()
        {
            var settings = FenreRio.Instance.Settings;
            m_isColumnVisible[0] = settings.GetBool(ActiveIsVisibleKey, true);
            m_isColumnVisible[1] = settings.GetBool(AreaIsVisibleKey, true);
            m_isColumnVisible[2] = settings.GetBool(PeripheralIsVisibleKey, true);
            m_isColumnVisible[3] = settings.GetBool(EfficiencyIsVisibleKey, true);
            m_isColumnVisible[4] = settings.GetBool(IsSoleIsVisibleKey, false);

            bool initialView = settings.GetBool(DetailStateKey, true);
            // The designer starts in Details view, so a stored non-detail view is applied by
            // toggling once; ToggleView also writes the settings back.
            if (initialView is false) {
                ToggleView();
            }
        }

        /// <summary>
        /// Sets each checkbox from its part's IsVisible; rows whose name no longer resolves keep
        /// their current state.
        /// </summary>
        void UpdateVisibility()
        {
            var manager = PartManager.AcquireFromDocId(Utility.GetIdFromDoc(m_doc));
            for (int i = 0; i < m_partListView.Items.Count; i++) {
                var item = m_partListView.Items[i];
                if (item is not null) {
                    var part = manager.Get(item.Text);
                    if (part is not null) {
                        m_partListView.Items[i].Checked = part.IsVisible;
                    }
                }
            }
            m_partListView.Invalidate();
        }
        #endregion

        #region utility_functions

        /// <summary>
        /// Moves up without going past the top: from 2 by 5 gives 0.
        /// </summary>
        private int ComputeFinalIndexMovingUp(int oldIdx, int shift)
        {
            return Math.Max(oldIdx - shift, 0);
        }

        /// <summary>
        /// Moves down without going past the last row: in six rows, from 4 by 3 gives 5.
        /// </summary>
        private int ComputeFinalIndexMovingDown(int listLength, int oldIdx, int shift)
        {
            return Math.Min(oldIdx + shift, listLength - 1);
        }

        /// <summary>
        /// Turns a drag of several selected rows into a single swap command; the ListView rows only
        /// change at the next UpdateParts. Moving up, indices [3,4] from 3 to 1 give " 3 1 4 2".
        /// Moving down in six rows, [1,2] from 1 to 3 give " 2 4 1 3", built from the bottom row
        /// up.
        /// </summary>
        private void MoveItems(IList originalList, List<int> indices, int fromIdx, int toIdx)
        {
            //  Idea:   Each run of this function moves ALL Selected indices to target index
            //          it does this by placing all items first found above target one by one
            //          below target; while being placed, it substracts the number of steps for 
            //          each for the same effect.
            //
            //          All indices below target are places below target and characters are
            //          substracted by the shift jump number needed for the precedent characters.
            //          E.g: 1 6 5 7 2 3 4 -> 5 move to 2 nd postion:
            //
            //          place 1 at positon 1            (NO CHANGE).            
            //          place 7 at postion 2            2 -> 7;     [jump 6 steps]
            //          place 2 at postion 3            2 -> 6      [jump 5 steps]
            //          place 4 at postion 4            2 -> 5      [jump 4 steps]
            //          place 3 at position 
            //
            //          All elemets [t, infinety) are placed after the target, one by one keeping
            //          their order, not affecting the elements in the [0,t) interval.
            //          e.g: 2 3 1 6 7 4, 3 to 2 nd position: 2 becomes {2, 1, 4}.
            //
            //          Jump for each element is incremented by the number of times 
            //          that was jumped by the precedent element. if precedent element is below target,
            //          do not carry the 0 jump forward.
            //                  
            string changeCommand = "";
            if (fromIdx > toIdx) {
                //  Drag to Above
                int decOff = fromIdx - toIdx;
                // The topmost row may move up by the full drag distance, but not above row 0.
                // currLoc then marks the next slot a later row can take.
                int currLoc = Math.Max(indices[0] - decOff, 0);
                for (int i = 0; i < indices.Count; i++) {
                    // The step is capped by the distance to the cursor, so a row never lands on a
                    // slot already given to the row before it. For [3,4] moved by 2, 3 goes to 1,
                    // the cursor goes to 2, and 4 moves its full 2 steps to 2.
                    currLoc = ComputeFinalIndexMovingUp(indices[i], Math.Min(decOff, (indices[i] - currLoc)));
                    changeCommand = changeCommand + " " + indices[i].ToString() + " " + currLoc.ToString();
                    currLoc++;
                }
            } else {
                //  Drag to Below
                int incOff = toIdx - fromIdx;
                // The bottom row's landing slot is its index plus the drag distance, limited to
                // the last row.
                int currLoc = Math.Min(indices[indices.Count - 1] + incOff, originalList.Count - 1);
                for (int i = indices.Count - 1; i >= 0; i--) {
                    // The cap currLoc - indices[i] stops an item from landing past the slot chosen
                    // for the one after it. As in the upward branch, the cursor then moves one
                    // slot, here upward.
                    currLoc = ComputeFinalIndexMovingDown(originalList.Count, indices[i], Math.Min(incOff, currLoc - indices[i]));
                    changeCommand = changeCommand + " " + indices[i].ToString() + " " + currLoc.ToString();
                    currLoc--;
                }
            }

            // The count of pairs comes first, as in RunAndSelect, and one pair is sent for every
            // selected row, including rows whose slot does not change.
            RhinoApp.RunScript("_" + PartSwapCmd.Instance.EnglishName + " " + indices.Count.ToString() + changeCommand, false);
        }
        #endregion
    }
}
