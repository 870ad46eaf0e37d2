/*
 * Shows the parts of a Rhino document as a grid of thumbnail tiles, each with a visibility check
 * box and a name label. UpdateParts rebuilds the grid from the document's PartManager after
 * commands, document opening, efficiency updates and icon-size zooming. Buttons, context-menu
 * entries, keys, drag and drop and check boxes are mostly turned into command scripts run through
 * RhinoApp.RunScript; selection and double-click change part activity directly. The shared flag
 * m_inhibitEvents silences the handlers while the panel itself changes grid or toggle state.
 * Check-box changes are gathered by a half-second timer and sent as one visibility command.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using IxdeTo.Grade;
using IxdeTo.Parts;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.UI;
using Control = Eto.Forms.Control;
using DataObject = Eto.Forms.DataObject;
using Font = Eto.Drawing.Font;
using ImageButton = Rhino.UI.Controls.ImageButton;

namespace FenreRio.UX;

[Guid("297F5591-D361-4959-BCE5-5BBF4753A33C")]
public class PartPanelEto : Panel, IPartPanel
{
	/// <summary>
	/// Row model for one part: the base item carries check state, name text, thumbnail and key, and
	/// Active marks the row drawn with a tick and bold label.
	/// </summary>
	internal class PartItem : ImageListCheckItem, INotifyPropertyChanged
	{
		bool m_active;

		public event PropertyChangedEventHandler PropertyChanged;

		public bool Active
		{
			get => m_active;
			// Raises PropertyChanged on every set, even when the value does not change.
			set
			{
				m_active = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Active"));
			}
		}

		/// <summary>
		/// UpdateParts passes the part name as both text and key, visibility as the check state and
		/// the part's activity as Active.
		/// </summary>
		public PartItem(bool? checkedState, string text, Eto.Drawing.Bitmap image, string key, bool active = false) : base(
			checkedState, text, image,
			key)
		{
			Active = active;
		}
	}

	/// <summary>
	/// Time of the last edge-of-grid hit while dragging; OnDuringDrag skips work until 0.3 s after
	/// it.
	/// </summary>
	DateTime m_lastScroll = DateTime.Now;
	/// <summary>
	/// Debounce for Ctrl+wheel zoom; ListMouseWheel restarts it and its Elapsed handler rebuilds
	/// the grid.
	/// </summary>
	UITimer m_zoomStopwatch = new UITimer();
	RhinoDoc m_doc;
	/// <summary>
	/// While true, handlers for selection, checking, toggles, command end and efficiency updates
	/// return early so the panel's own grid changes do not run commands or change part activity.
	/// </summary>
	bool m_inhibitEvents = false;
	ContextMenu m_contextMenu;
	ContextMenu m_filterColumnMenu;
	ImageButton m_newPartBtn;
	ImageButton m_downBtn;
	ImageButton m_upBtn;
	ImageButton m_showMasterBtn;
	ToggleButton m_generatingLinesBtn;
	ToggleButton m_printBoxesBtn;
	ImageButton m_findBtn;
	ImageButton m_selectAllBtn;
	ImageButton m_reassessAllBtn;
	ImageButton m_deletePartBtn;
	CheckableGridCollection<PartItem> m_partGridCollection;

	/// <summary>
	/// Rows whose check box changed since the last flush; OnItemChecked adds to it and
	/// OnSelectionStopwatchEnded drains and clears it.
	/// </summary>
	List<PartItem> m_checkedParts = new List<PartItem>();
	/// <summary>
	/// Half-second batching timer for check-box changes.
	/// </summary>
	UITimer m_checkedStopwatch = new UITimer();

	/// <summary>
	/// Checkable wrapper for CustomGridCollection
	/// </summary>
	internal class CheckableGridCollection<T> : CustomGridCollection<T> where T : class
	{
		public event EventHandler CheckedItemsChanged;
		/// <summary>
		/// The getter wraps the live list without copying it. The setter clears it and copies only
		/// non-null values. Each Clear and Add raises CheckedItemsChanged, so assigning three items
		/// raises four events.
		/// </summary>
		public ReadOnlyCollection<T> CheckedItems
		{
			get => new ReadOnlyCollection<T>(m_checkedItems);
			set
			{
				m_checkedItems.Clear();
				foreach (T val in value)
				{
					if (val is not null)
					{
						m_checkedItems.Add(val);
					}
				}
			}
		}

		public CheckableGridCollection(List<T> items, Func<ObservableCollection<T>, int, Control> generator,
			Action<Control, ObservableCollection<T>, int> updater) : base(items, generator, updater)
		{
			// Created before the handler is attached, so every later change to the list is
			// forwarded.
			m_checkedItems = new ObservableCollection<T>();
			m_checkedItems.CollectionChanged += OnCheckedItemsChanged;

			BackgroundColor = Colors.Transparent;
		}

		ObservableCollection<T> m_checkedItems;

		void OnCheckedItemsChanged(object sender, EventArgs e)
		{
			// The sender passed on is the underlying ObservableCollection, not this grid.
			CheckedItemsChanged?.Invoke(sender, e);
		}
	}

	/// <summary>
	/// The order matters: InitialiseComponents creates the buttons and the grid that every later
	/// step touches. InitPartListView fills the grid only when a document was given. Localize sets
	/// tooltips on the existing buttons.
	/// </summary>
	public PartPanelEto(RhinoDoc doc)
	{
		this.m_doc = doc;
		InitialiseComponents();

		LoadSettings();

		InitPartListView();

		InitContextMenu();

		SetupIcons();

		MapEvents();

		Localize();

		this.ForwardRhinoShortcuts();
	}

	void MapEvents()
	{
		m_deletePartBtn.Click += OnDeleteButtonClicked;
		m_newPartBtn.Click += OnNewPartClicked;

		// Both arrow buttons move the selection by exactly one row.
		m_upBtn.Click += (object sender, EventArgs evt) => { OnUpButtonClick(1); };
		m_downBtn.Click += (object sender, EventArgs e) => { OnDownButtonClick(1); };
		m_showMasterBtn.Click += OnToggleMasterClick;

		m_reassessAllBtn.Click += OnReAssessAll;

		// Bound to KeyUp, so the shortcuts in OnListKeyDown act when the key is released.
		m_partGridCollection.KeyUp += OnListKeyDown;
		m_partGridCollection.MouseWheel += ListMouseWheel;

		m_generatingLinesBtn.CheckedChanged += ToggleGenerating;
		m_printBoxesBtn.CheckedChanged += TogglePrintBoxes;

		m_selectAllBtn.Click += (object s, EventArgs e) => { SelectAll(); };
		m_findBtn.Click += (object s, EventArgs e) => { SearchName(); };

		// Efficiency updates from part assessment trigger a full rebuild unless events are
		// suppressed.
		PartAssesser.UpdateEfficiency += UpdateEfficiency;
	}

	public void OnNewDocument(DocumentEventArgs e)
	{
		UpdateParts();
	}

	/// <summary>
	/// Suppresses rebuilds for the whole document load; OnEndOpenDocument rebuilds once and lifts
	/// the suppression.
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

	// Localisation has been included, and should be updated if future localisations happen.
	void Localize()
	{
		m_deletePartBtn.ToolTip = I18n.Tr("Delete all the selected parts");
		m_newPartBtn.ToolTip = I18n.Tr("Create a new part");
		m_upBtn.ToolTip = I18n.Tr("Move the selected part up");
		m_downBtn.ToolTip = I18n.Tr("Move the selected part down");
		m_generatingLinesBtn.ToolTip = I18n.Tr("Show generating lines");
		m_printBoxesBtn.ToolTip = I18n.Tr("Show print boxes");
		m_showMasterBtn.ToolTip = I18n.Tr("Toggle the master part");
		m_reassessAllBtn.ToolTip = I18n.Tr("Re-evaluate material efficiency for all parts");
		m_selectAllBtn.ToolTip = I18n.Tr("Select all parts");
	}

	/// <summary>
	/// Set icons for the buttons
	/// </summary>
	void SetupIcons()
	{
		m_deletePartBtn.Image = Icons.ic_pannel_delet.ToEto();
		m_newPartBtn.Image = Icons.ic_pannel_new.ToEto();
		m_upBtn.Image = Icons.ic_pannel_bring_forward.ToEto();
		m_downBtn.Image = Icons.ic_pannel_bring_backward.ToEto();

		m_generatingLinesBtn.Image = Icons.ic_part_edit_selective_16.ToEto();
		m_reassessAllBtn.Image = Icons.ic_part_assessment_16.ToEto();
		m_printBoxesBtn.Image = Icons.ic_print_box_16.ToEto();
		m_showMasterBtn.Image = Icons.ic_master_show_16.ToEto();
		m_findBtn.Image = Icons.ic_find_16.ToEto();
	}

	void OnReAssessAll(object sender, EventArgs e)
	{
		// Runs the English-named command, as with the other "_" prefixed scripts; false keeps the
		// script from being echoed on the command line.
		RhinoApp.RunScript("_J_PartAssessAll", false);
	}

	void InitPartListView()
	{
		if (m_doc is not null)
		{
			UpdateParts();
		}

		// Check-box changes within 0.5 s of each other are sent as one visibility command.
		m_checkedStopwatch.Interval = 0.5;
		m_checkedStopwatch.Elapsed += OnSelectionStopwatchEnded;

		m_partGridCollection.AllowMultiSelection = true;

		m_zoomStopwatch.Interval = 0.08; // in seconds
		// UpdateParts reads the new icon size from NodeSettings, so thumbnails are regenerated at
		// the zoomed size.
		m_zoomStopwatch.Elapsed += (object s, EventArgs e) => { UpdateParts(); };

		// Enable Drag Drop
		AllowDrop = true;
		m_partGridCollection.AllowDrop = true;
		m_partGridCollection.DragDrop += OnDragEnd;
		m_partGridCollection.DragOver += OnDuringDrag;
		m_partGridCollection.MouseMove += OnDragStart;

		m_partGridCollection.MouseDoubleClick += OnItemDoubleClick;
		m_partGridCollection.ItemClicked += OnPartListItemClick;
		m_partGridCollection.SelectedItemsChanged += OnItemSelectionChanged;
	}

	void ListMouseWheel(object sender, MouseEventArgs e)
	{
		// Only zoom while the control key is held.
		if (e.Modifiers != Keys.Control)
		{
			return;
		}

		// Ignores wheel events while a mouse button is down or when the delta is zero in both
		// directions.
		if (e.Buttons != MouseButtons.None || (e.Delta.Width == 0 && e.Delta.Height == 0))
		{
			return;
		}

		int iconSize = NodeSettings.PartIconSize;

		// Each wheel notch changes the size by 3 pixels, because Eto gives Height as the number of
		// notches (the system delta already divided by 120). Example: two notches give +6.
		float increaseSpeed = 3 * e.Delta.Height;

		// The icon size stays between 16 and 255 pixels. Example: 100 with two notches up gives
		// 106; 254 with one notch up gives 257, clamped to 255.
		double newIconSize = RhinoMath.Clamp(iconSize + increaseSpeed, 16, 255);

		NodeSettings.SetNumber(NodeSettings.PartIconSizeKey, (int)newIconSize);

		// Stopping before starting pushes the rebuild to 0.08 s after the latest notch, so a quick
		// run of notches rebuilds the grid once instead of once per notch.
		m_zoomStopwatch.Stop();
		m_zoomStopwatch.Start();
	}

	public void UpdateParts()
	{
		SuspendLayout();
		// Rebuilding fires selection and check events; the flag keeps those handlers from running
		// commands or changing part activity.
		m_inhibitEvents = true;

		// Selection is read before the store is cleared so it can be restored by row number
		// afterwards.
		var selectedItems = m_partGridCollection.SelectedIndices;

		m_partGridCollection.ClearDataStore();

		var mgr = PartManager.AcquireFromDocId(Utility.GetIdFromDoc(m_doc));

		// Setting these toggles raises CheckedChanged, but ToggleGenerating and TogglePrintBoxes
		// return early because events are inhibited, so syncing from the manager does not run the
		// toggle commands again.
		m_generatingLinesBtn.Checked = mgr.ShowGeneratingLines;
		m_printBoxesBtn.Checked = mgr.ShowPrintBoxes;

		var items = new List<PartItem>();

		// Rows are built in the manager's enumeration order, which is the order the up, down and
		// drag moves refer to by index.
		foreach (var part in mgr)
		{
			var thumbnailOpts = new PartThumbnailOptions(
				NodeSettings.PartIconSize, -1, PartThumbnailOptions.Mark.None, false, false, null);
			// The mark passed to the constructor is replaced, so thumbnails always show print
			// boxes.
			thumbnailOpts.Marks = PartThumbnailOptions.Mark.Printboxes;
			var thumbnailImage = part.GetThumbnailFast(thumbnailOpts);

			var item = new PartItem(part.IsVisible, part.Name, EtoUtils.ToEto(thumbnailImage), part.Name
				, part.IsActive
			);
			items.Add(item);
		}

		m_partGridCollection.AddItems(items);

		// Restore selection since UpdateParts will reset it when adding new items; rows of removed
		// parts are dropped
		m_partGridCollection.SelectedIndices = new HashSet<int>(selectedItems.Where(i => i < items.Count));

		// Update grid collection
		m_partGridCollection.UpdateItems();

		// The flag is cleared only after layout resumes, so events raised while rows are restored
		// stay suppressed.
		ResumeLayout();

		m_inhibitEvents = false;
	}

	/// <summary>
	/// Scrolls to the first row whose name matches. Nothing happens when no row matches or the
	/// row's panel, found by its "m_panel_" ID, does not exist.
	/// </summary>
	public void MakePartVisible(string partName)
	{
		foreach (var item in m_partGridCollection.Items)
		{
			if (item != null && item.Text == partName)
			{
				Panel viewControl = m_partGridCollection.FindChild<Panel>("m_panel_" + partName);
				if (viewControl == null)
				{
					break;
				}

				// The scroll position becomes the bottom-right corner of the row's panel bounds.
				m_partGridCollection.ScrollPosition = (Point)viewControl.Bounds.BottomRight;
				break;
			}
		}
	}


	#region Listeners
	public void OnEndCommand(CommandEventArgs e)
	{
		CheckEndCommand(e);
	}

	void CheckEndCommand(CommandEventArgs e)
	{
		// The two proxy commands are skipped; every other finished command rebuilds the grid.
		if (m_inhibitEvents || e.CommandEnglishName == "ReplaceObjectProxy" ||
		    e.CommandEnglishName == "GetObjectProxy")
		{
			return;
		}

		UpdateParts();
	}

	// Update efficiency for all entries
	void UpdateEfficiency()
	{
		if (m_inhibitEvents)
			return;
		UpdateParts();
	}

	void OnToggleMasterClick(object sender, EventArgs e)
	{
		RhinoApp.RunScript("_" + ShowMasterCmd.Instance.EnglishName, false);
	}

	/// <summary>
	/// Create a new part by clicking it.
	/// </summary>
	/// <param name="sender"></param>
	/// <param name="e"></param>
	static void OnNewPartClicked(object sender, EventArgs e)
	{
		RhinoApp.RunScript("_" + PartCreateCmd.Instance.EnglishName, false);
	}
	#endregion

	#region MoveActions

	/// <summary>
	/// The script is the swap count followed by old/new index pairs. It runs only when at least one
	/// pair exists, and the new selection is applied even when nothing moved.
	/// </summary>
	void RunAndSelect(int swapCount, string swappingStr, List<int> selectList)
	{
		if (swapCount > 0)
		{
			RhinoApp.RunScript(
				$"_{PartSwapCmd.Instance.EnglishName} {swapCount.ToString()}{swappingStr}",
				false);
		}

		if (selectList.Count > 0)
		{
			m_partGridCollection.SelectedIndices = new HashSet<int>(selectList);
		}
	}

	/// <summary>
	/// Example with rows 1 and 3 selected out of five: row 3 goes to 4 and row 1 to 2, giving the
	/// script "_&lt;swap&gt; 2 3 4 1 2". With rows 3 and 4 selected, row 4 is clamped in place and
	/// row 3's target 4 is already taken, so row 3 stays and no script runs.
	/// </summary>
	void OnDownButtonClick(int moveCount)
	{
		if (m_partGridCollection.SelectedItems.Count > 0)
		{
			StringBuilder swappingStr = new StringBuilder();
			int swapCount = 0;
			var newSelect = new List<int>();
			// Moving down goes through the selection from the end so targets already claimed are
			// not reused. Each pass takes the selected index of its place in row order.
			var selected = m_partGridCollection.SelectedIndices.OrderBy(x => x).ToList();
			for (int i = selected.Count - 1; i > -1; i--)
			{
				int oldIndex = selected[i]; // Name of old index
				// The target is clamped to the list, so the last row cannot move further down.
				int newIndex = RhinoMath.Clamp(oldIndex + moveCount, 0, m_partGridCollection.Items.Count - 1);
				// A target already claimed by a lower selected row keeps this row in place, so
				// blocks pressed against the end do not overlap.
				if (newSelect.Contains(newIndex))
				{
					newIndex = oldIndex;
				}
				else
				{
					if (newIndex != oldIndex)
					{
						swappingStr.Append(" " + oldIndex.ToString() + " " + newIndex.ToString());
						swapCount++;
					}
				}

				newSelect.Add(newIndex);
			}

			RunAndSelect(swapCount, swappingStr.ToString(), newSelect);
		}
	}

	/// <summary>
	/// Mirrors OnDownButtonClick, walking the selection top to bottom so rows pressed against row 0
	/// keep their places. Example: rows 0 and 2 selected, row 0 stays and row 2 goes to 1, giving
	/// one pair " 2 1".
	/// </summary>
	void OnUpButtonClick(int moveCount)
	{
		if (m_partGridCollection.SelectedItems.Count > 0)
		{
			StringBuilder swappingStr = new StringBuilder();
			var selectList = new List<int>();
			int swapCount = 0;

			var selected = m_partGridCollection.SelectedIndices.OrderBy(x => x).ToList();
			for (int i = 0; i < selected.Count; i++)
			{
				int oldIndex = selected[i]; // Name of old index
				int newIndex = RhinoMath.Clamp(oldIndex - moveCount, 0, m_partGridCollection.Items.Count - 1);
				if (selectList.Contains(newIndex))
				{
					newIndex = oldIndex;
				}
				else
				{
					if (newIndex != oldIndex)
					{
						swappingStr.Append(" " + oldIndex.ToString() + " " + newIndex.ToString());
						swapCount++;
					}
				}

				selectList.Add(newIndex);
			}

			RunAndSelect(swapCount, swappingStr.ToString(), selectList);
		}
	}

	void OnDeleteButtonClicked(object sender, EventArgs e)
	{
		if (m_partGridCollection.SelectedItems.Count == 0)
		{
			return;
		}

		// Each selected name is quoted so names with spaces reach the command as single values;
		// _Enter ends the list. Example for rows "A" and "B C": "_<delete> \"A\" \"B C\"  _Enter".
		var str = new StringBuilder();
		str.Append("_" + PartDeleteCmd.Instance.EnglishName + " ");
		for (int i = 0; i < m_partGridCollection.SelectedItems.Count; i++)
		{
			var selectedPartName = m_partGridCollection.SelectedItems[i].Text;
			str.Append("\"" + selectedPartName + "\" ");
		}

		str.Append(" _Enter");
		RhinoApp.RunScript(str.ToString(), false);
	}

	#endregion

	#region EditContext
	/// <summary>
	/// Initialize the context, set the handlers.
	/// </summary>
	void InitContextMenu()
	{
		// Each item gets an ID so OnContextMenuOpening can find entries by ID rather than by
		// localized text.
		ButtonMenuItem CreateMenuItem(string text, EventHandler<EventArgs> handler, string id)
		{
			var item = new ButtonMenuItem() { Text = text, ID = id };
			item.Click += handler;
			return item;
		}

		m_contextMenu = new ContextMenu();
		m_contextMenu.Items.Add(CreateMenuItem(
			I18n.Tr("Edit part") + " (F2)",
			OnPartEdit,
			"k-ctx-menu-edit-part"
		));
		m_contextMenu.Items.Add(
			CreateMenuItem(
				I18n.Tr("Select objects"),
				OnPartSelectObjects,
				"k-ctx-menu-sel-objs"
			));
		m_contextMenu.Items.Add(CreateMenuItem(
			I18n.Tr("Add selected objects"),
			OnAddObjectToPart,
			"k-ctx-menu-add-objs"
		));
		m_contextMenu.Items.Add(CreateMenuItem(
			I18n.Tr("Remove selected objects"),
			OnRemoveObjectToPart,
			"k-ctx-menu-remove-objs"
		));
		m_contextMenu.Items.Add(new SeparatorMenuItem());

		m_contextMenu.Items.Add(CreateMenuItem(
			I18n.Tr("Duplicate part"),
			OnPartDuplicate,
			"k-ctx-menu-duplicate"
		));
		m_contextMenu.Items.Add(CreateMenuItem(
			I18n.Tr("Delete part"),
			OnPartDelete,
			"k-ctx-menu-del-part"
		));

		m_contextMenu.Items.Add(new SeparatorMenuItem());
		m_contextMenu.Items.Add(CreateMenuItem(
			I18n.Tr("Show graded part info"),
			OnShowPartInfo,
			"k-ctx-menu-show-part-info"
		));

		m_contextMenu.Items.Add(CreateMenuItem(
			I18n.Tr("Add objects as marker"),
			OnAddObjectsAsMarker,
			"k-ctx-menu-add-marker"
		));
		m_contextMenu.Items.Add(CreateMenuItem(
			I18n.Tr("Assign category"),
			OnAssignCategoryClicked,
			"k-ctx-menu-assign-cat"
		));

		m_contextMenu.Items.Add(CreateMenuItem(
			I18n.Tr("Assess part"),
			OnPartAssess,
			"k-ctx-menu-assess"
		));

		m_contextMenu.Items.Add(CreateMenuItem(
			I18n.Tr("Combine dies"),
			OnPartCombine,
			"k-ctx-menu-combine"
		));

		// Visibility of some entries is decided each time the menu opens, from the current
		// selection and grading table.
		m_contextMenu.Opening += OnContextMenuOpening;
	}

	void OnContextMenuOpening(object sender, EventArgs e)
	{
		// gp may be null; the part-info entry is shown only when a processor exists and
		// IsTableValid(false) returns true.
		GradeProcessor gp = GradeProcessor.FromDoc(m_doc);
		m_inhibitEvents = true;
		bool canCombine = false;

		// The flag is true when the first selected row's part is not a shell PatternPart,
		// including names that do not resolve to a PatternPart. With no selection it stays false.
		if (m_partGridCollection.SelectedItems.Count > 0)
		{
			var mgr = PartManager.AcquireFromDoc(m_doc);
			string partName = m_partGridCollection.SelectedItems[0].Text;
			var part = mgr.Get(partName) as PatternPart;
			if (part is null || part.PartSemantic != PatternPart.Semantic.Shell)
			{
				canCombine = true;
			}
		}

		foreach (MenuItem item in m_contextMenu.Items)
		{
			if (item is ButtonMenuItem subMenu)
			{
				switch (subMenu.ID)
				{
					case "k-ctx-menu-show-part-info":
						subMenu.Visible = gp?.IsTableValid(false) == true;
						break;
					// The flag gates the assess entry; the combine entry stays visible.
					case "k-ctx-menu-assess":
						subMenu.Visible = canCombine;
						break;
				}
			}
		}

		m_inhibitEvents = false;
	}

	void OnPartSelectObjects(object sender, EventArgs e)
	{
		// The "!" prefix cancels any running command before this one starts.
		RhinoApp.RunScript("!_" + PartSelectObjectCmd.Instance.EnglishName, false);
	}

	/// <summary>
	/// Returns the manager's active parts together with the parts of the selected rows; the set
	/// drops duplicates, and rows whose names do not resolve to a PatternPart are skipped.
	/// </summary>
	public HashSet<PatternPart> GetSelectedPartNames(PartManager manager)
	{
		HashSet<PatternPart> selectedParts = new HashSet<PatternPart>();

		// Selected parts
		var activeParts = manager.GetActiveParts();
		selectedParts.UnionWith(activeParts);

		var selectRows = m_partGridCollection.SelectedItems;
		if (selectRows is null || selectRows.Count == 0)
		{
			return selectedParts;
		}

		foreach (var entry in selectRows)
		{
			var part = manager.Get(entry.Text) as PatternPart;
			if (part is not null)
			{
				selectedParts.Add(part);
			}
		}

		return selectedParts;
	}

	void OnAddObjectsAsMarker(object sender, EventArgs e)
	{
		RhinoApp.RunScript("_" + AddCurveAsMarkerCmd.Instance.EnglishName, false);
	}

	void OnAddObjectToPart(object sender, EventArgs e)
	{
		RhinoApp.RunScript("_" + PartMoveObjectCmd.Instance.EnglishName,
			false);
	}

	void OnRemoveObjectToPart(object sender, EventArgs e)
	{
		RhinoApp.RunScript("_" + PartRemoveObjectCmd.Instance.EnglishName, false);
	}

	void OnAssignCategoryClicked(object sender, EventArgs e)
	{
		RhinoApp.RunScript("_" + PartAssignCategoryCmd.Instance.EnglishName, false);
	}

	void OnPartAssess(object sender, EventArgs e)
	{
		if (m_partGridCollection.SelectedItems.Count > 0)
		{
			string partName = m_partGridCollection.SelectedItems[0].Text;
			// The "-" prefix runs the command-line form of the command; only the first selected
			// row is used.
			RhinoApp.RunScript($"_-{PartAssessmentCmd.Instance.EnglishName} " + " \"" + partName + "\"",
				false);
		}
	}

	void OnPartCombine(object sender, EventArgs e)
	{
		if (m_partGridCollection.SelectedItems.Count > 0)
		{
			string partName = m_partGridCollection.SelectedItems[0].Text;
			RhinoApp.RunScript($"_{PartCombineCmd.Instance.EnglishName} " + " \"" + partName + "\"",
				false);
		}
	}

	void OnPartDelete(object sender, EventArgs e)
	{
		if (m_partGridCollection.SelectedItems.Count > 0)
		{
			// Same script shape as OnDeleteButtonClicked, built with plain string concatenation.
			string str = "  ";
			for (int i = 0; i < m_partGridCollection.SelectedItems.Count; i++)
			{
				var selectedPartName = m_partGridCollection.SelectedItems[i].Text;
				str = str + "\"" + selectedPartName + "\" ";
			}

			RhinoApp.RunScript("_" + PartDeleteCmd.Instance.EnglishName + str + " _Enter",
				false);
		}
	}

	void OnPartDuplicate(object sender, EventArgs e)
	{
		if (m_partGridCollection.SelectedItems.Count > 0)
		{
			string str = "  ";
			for (int i = 0; i < m_partGridCollection.SelectedItems.Count; i++)
			{
				var selectedPartName = m_partGridCollection.SelectedItems[i].Text;
				str = str + "\"" + selectedPartName + "\" ";
			}

			// The command-line form of duplicate receives every selected name.
			RhinoApp.RunScript(
				$"_-{PartDuplicateCmd.Instance.EnglishName}" + str + " _Enter",
				false);
		}
	}

	/// <summary>
	/// Default arguments let the F2 shortcut call this without an event.
	/// </summary>
	void OnPartEdit(object sender = null, EventArgs e = null)
	{
		if (m_partGridCollection.SelectedItems.Count > 0)
		{
			string partName = m_partGridCollection.SelectedItems[0].Text;
			RhinoApp.RunScript("_" + PartEditCmd.Instance.EnglishName + " \"" + partName + "\"",
				false);
		}
	}

	void OnShowPartInfo(object sender = null, EventArgs e = null)
	{
		if (m_partGridCollection.SelectedItems.Count > 0)
		{
			string partName = m_partGridCollection.SelectedItems[0].Text;
			RhinoApp.RunScript("_" + ShowPartInfoCmd.Instance.EnglishName + " \"" + partName + "\"",
				false);
		}
	}
	#endregion

	#region Toggles

	/// <summary>
	/// Returns during rebuilds so syncing the toggle from the manager does not run the command;
	/// otherwise sends Show or Hide to match the new button state.
	/// </summary>
	void ToggleGenerating(object sender, EventArgs e)
	{
		if (m_inhibitEvents)
			return;
		RhinoApp.RunScript("_" + PartToggleGeneratingLinesCmd.Instance.EnglishName + " Toggle=" +
		                   (m_generatingLinesBtn.Checked is true ? "Show" : "Hide"), false);
	}

	void TogglePrintBoxes(object sender, EventArgs e)
	{
		if (m_inhibitEvents)
			return;
		RhinoApp.RunScript("_" + PartTogglePrintboxesCmd.Instance.EnglishName + " Toggle=" +
		                   (m_printBoxesBtn.Checked is true ? "Show" : "Hide"), false);
	}

	#endregion

	#region Drag-drop within list

	/// <summary>
	/// Starts a drag on every mouse move with the primary button held. The row index, item and row
	/// control are stored under the keys "index", "item" and "control" for OnDuringDrag and
	/// OnDragEnd.
	/// </summary>
	void OnDragStart(object sender, MouseEventArgs e)
	{
		if (e.Buttons != MouseButtons.Primary)
		{
			return;
		}

		var info = m_partGridCollection.GetItemAtLocation(new Point((int)e.Location.X, (int)e.Location.Y), out var item, out var control);

		var d = new DataObject();
		d.SetObject(info, "index");
		d.SetObject(item, "item");
		d.SetObject(control, "control");
		m_partGridCollection.DoDragDrop(d, DragEffects.All);
	}

	void OnDuringDrag(object sender, DragEventArgs e)
	{
		e.Effects = DragEffects.Move;

		// If we already scrolled recently, don't do it again until a short time has passed
		if (DateTime.Now < m_lastScroll.AddSeconds(0.3))
		{
			return;
		}

		// The stored index is the row the drag started from, not the row under the pointer.
		int index = e.Data.GetObject<int>("index");
		var location = e.Location;


		if (index == -1)
		{
			return;
		}

		// Refreshes the timestamp when the pointer is in the bottom 5% of the grid and the dragged
		// row is not the last one, or in the top 5% and it is not the first.
		if (location.Y > m_partGridCollection.Height * 0.95 && index < m_partGridCollection.Items.Count - 1)
		{
			m_lastScroll = DateTime.Now;
		}

		if (location.Y < m_partGridCollection.Height * 0.05 && index > 0)
		{
			m_lastScroll = DateTime.Now;
		}
	}

	void OnDragEnd(object sender, DragEventArgs e)
	{
		var draggedItem = e.Data.GetObject<PartItem>("item");
		int fromIdx = e.Data.GetObject<int>("index");
		var draggedRow = e.Data.GetObject<Control>("control");

		// Shouldn't happen, but we'll never be able to recover from it.
		if (draggedItem is null || draggedRow is null || fromIdx == -1)
		{
			return;
		}

		// This is the point we dragged to, and the row under it; a drop on no row moves nothing.
		var loc = e.Location;
		int dropIdx = m_partGridCollection.GetItemAtLocation(new Point((int)loc.X, (int)loc.Y), out _, out var dropRow);
		if (dropIdx == -1)
		{
			return;
		}

		int toIdx = -1;
		var loc1 = dropRow.Bounds;

		// The drop target is decided against the bounds of the row under the drop, which are in
		// the scrolled content's coordinates: the upper half means that row's index and the lower
		// half one past it.
		if (loc.Y + m_partGridCollection.ScrollPosition.Y < loc1.Top + loc1.Height / 2)
		{
			toIdx = dropIdx;
		}
		else
		{
			toIdx = dropIdx + 1;
		}

		// The dragged row leaves its slot, so a target below it moves up by one. Example: dragging
		// row 1 onto the lower half of row 3 gives 4, then 3.
		if (fromIdx < toIdx)
		{
			toIdx--;
		}

		m_partGridCollection.SuspendLayout();

		// The selected rows, in ascending order, are what move; the dragged row only sets the
		// distance.
		var checkedItems = new List<int>();
		foreach (int i in m_partGridCollection.SelectedIndices.OrderBy(x => x))
		{
			checkedItems.Add(i);
		}

		MoveItems(m_partGridCollection.Items, checkedItems, fromIdx, toIdx);
		m_partGridCollection.ResumeLayout();
	}
	#endregion

	/// <summary>
	/// Only right-clicks act here; left-click selection is handled by the grid.
	/// </summary>
	void OnPartListItemClick(object sender, MouseEventArgs e)
	{
		if (m_inhibitEvents)
		{
			return;
		}

		if (e.Buttons == MouseButtons.Alternate)
		{
			// Sender must be a panel
			if (sender is not Panel panel)
			{
				return;
			}

			// The click position is local to the row panel. Adding the panel's location and
			// subtracting the scroll gives grid coordinates. Example: panel at (0,300), click at
			// (10,20), scroll (0,250) shows the menu at (10,70).
			m_contextMenu.Show(m_partGridCollection, panel.Location + e.Location - m_partGridCollection.ScrollPosition);
		}
	}

	/// <summary>
	/// Listener of PartInfo list double click
	/// Set the clicked part active.
	/// </summary>
	/// <param name="sender"></param>
	/// <param name="e"></param>
	public void OnItemDoubleClick(object sender, MouseEventArgs e)
	{
		// The item which was double clicked
		var pos = e.Location;
		var info = m_partGridCollection.GetItemAtLocation(new Point((int)pos.X, (int)pos.Y), out var item, out var control);

		if (item == null || control == null)
		{
			return;
		}

		// Find the part which was double clicked
		var mgr = PartManager.AcquireFromDoc(m_doc);
		var part = mgr.Get(item.Text);

		if (part == null)
		{
			return;
		}

		// The part is made active first; the row is then checked and the grid rebuilt only for an
		// AutoPart or when the current layer is not under the "Assessments" layer.
		PartUtils.SetActivePart(m_doc, part);
		Layer current_layer = m_doc.Layers.CurrentLayer;
		int newLyrId = Utility.FindLayerByFullPath(m_doc, "Assessments");
		if (part is AutoPart || !current_layer.IsChildOf(newLyrId))

		{
			// Checking the row with events inhibited keeps OnItemChecked from queuing a visibility
			// command.
			m_inhibitEvents = true;
			item.Checked = true;
			control.Focus();
			m_inhibitEvents = false;
			UpdateParts();
		}


		// Views are redrawn in every case that reaches this point, whether or not the grid was
		// rebuilt.
		m_doc.Views.Redraw();
	}

	void OnItemSelectionChanged(object sender, EventArgs e)
	{
		if (m_inhibitEvents)
		{
			return;
		}

		// Each checked row with a visible part becomes active exactly when its row is selected.
		// Unchecked rows and hidden parts keep their state. A checked row whose name no longer
		// resolves ends the pass, leaving later rows untouched.
		for (var i = 0; i < m_partGridCollection.Items.Count; i++)
		{
			var item = m_partGridCollection.Items[i];
			if (item.Checked is true)
			{
				var partName = item.Text;
				var mgr = PartManager.AcquireFromDocId(Utility.GetIdFromDoc(m_doc));
				var part = mgr.Get(partName);
				if (part is null)
				{
					return;
				}

				if (part.IsVisible)
				{
					bool toBeActive = m_partGridCollection.SelectedIndices.Contains(i);
					part.IsActive = toBeActive;
				}
			}
		}
	}

	void OnItemChecked(object sender, EventArgs e)
	{
		if (m_inhibitEvents)
		{
			return;
		}

		// The check box's Tag holds the part name set when the row was built, used to find the
		// row's item.
		if (sender is CheckBox cb)
		{
			foreach (var item in m_partGridCollection.Items)
			{
				if (item.Text == cb.Tag.ToString())
				{
					m_checkedParts.Add(item);
					break;
				}
			}
		}

		// Restarting the timer on each change means the flush runs 0.5 s after the last click, not
		// the first.
		m_checkedStopwatch.Stop();
		m_checkedStopwatch.Start();
	}

	void OnSelectionStopwatchEnded(object sender, EventArgs args)
	{
		// Stopped so the timer does not fire again until another check box changes.
		m_checkedStopwatch.Stop();


		PartManager mgr = PartManager.AcquireFromDocId(Utility.GetIdFromDoc(m_doc));
		var togglePartCache = new List<(PartLike Part, PartItem Item)>();
		var script = $"_-{PartToggleVisibilityCmd.Instance.EnglishName}";
		foreach (var item in m_checkedParts)
		{
			var partName = item.Text;
			PartLike part = mgr.Get(partName);
			if (part is null)
			{
				continue;
			}

			// Adds one "name=Show|Hide \"part\"" pair per queued row, using the row's check state
			// at flush time. A box toggled twice is queued twice, and both pairs carry the same
			// final state.
			script += $" {PartToggleVisibilityCmd.VisibilityToggleName}=" +
			          (item.Checked == true ? "Show" : "Hide") + " \"" + part.Name + "\"";


			// A part stays active only if its row is checked and selected; the selected ones are
			// also remembered for re-activation.
			bool justSelected = m_partGridCollection.SelectedItems.Contains(item);
			//Deactivate all after selection if it is unchecked
			part.IsActive = (item.Checked == true) && justSelected;

			if (justSelected)
			{
				togglePartCache.Add((part, item));
			}
		}

		m_checkedParts.Clear();
		// The command's own events are suppressed while it runs.
		m_inhibitEvents = true;
		RhinoApp.RunScript(script + " _Enter", false);
		m_inhibitEvents = false;

		// Check boxes are synced from the parts' visibility before the remembered parts and their
		// rows are marked active again.
		UpdateVisibility();
		// Re-activate the selected parts.
		for (var i = 0; i < togglePartCache.Count; i++)
		{
			togglePartCache[i].Part.IsActive = true;
			togglePartCache[i].Item.Active = true;
		}
	}

	/// <summary>
	/// Keyboard press in the list changes some settings.
	/// </summary>
	/// <param name="sender"></param>
	/// <param name="e"></param>
	void OnListKeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key == Keys.Delete)
		{
			OnDeleteButtonClicked(null, null);
			e.Handled = true;
		}
		else if (e.Key == Keys.F2)
		{
			OnPartEdit();
			e.Handled = true;
		}
		else if (e.Key == Keys.Enter)
		{
			// Unlike the other scripts, this one is echoed to the command line.
			RhinoApp.RunScript("_" + ShowMasterCmd.Instance.EnglishName, true);
			e.Handled = true;
		}
		else if (e.Key == Keys.Space)
		{
			// Don't change mouse selection if toggling a check box.
			e.Handled = true;
		}
		else if (e.KeyData == (Keys.Control | Keys.A))
		{
			//Select all
			SelectAll();
			e.Handled = true;
		}
		else if (e.KeyData == (Keys.Control | Keys.F))
		{
			SearchName();
			e.Handled = true;
		}
	}

	/// <summary>
	/// With events suppressed, OnItemSelectionChanged does not run; checked rows' parts are made
	/// active, and unchecked rows' parts keep their current activity.
	/// </summary>
	void SelectAll()
	{
		m_inhibitEvents = true;
		PartManager mgr = PartManager.AcquireFromDocId(Utility.GetIdFromDoc(m_doc));
		// Every row is selected with events suppressed, and only checked parts whose name resolves
		// become active.
		m_partGridCollection.SelectAll();
		for (var i = 0; i < m_partGridCollection.Items.Count; i++)
		{
			var item = m_partGridCollection.Items[i];

			if (item.Checked is true)
			{
				var partName = item.Text;
				var part = mgr.Get(partName);
				if (part != null)
				{
					part.IsActive = true;
				}
			}
		}

		m_inhibitEvents = false;
	}

	void SearchName()
	{
		m_inhibitEvents = true;
		// The flag is restored before returning when the dialog is cancelled.
		if (!Dialogs.ShowEditBox(I18n.Tr("Find part"), I18n.Tr("Name to search"), "", false,
			out var partName))
		{
			m_inhibitEvents = false;
			return;
		}

		// Matching is a case-insensitive substring test taking the first row in grid order; an
		// empty search matches the first row.
		partName = partName.ToLowerInvariant();

		int index = -1;
		string name = "";
		for (var i = 0; i < m_partGridCollection.Items.Count; i++)
		{
			name = m_partGridCollection.Items[i].Text;
			if (name.ToLowerInvariant().Contains(partName))
			{
				index = i;
				break;
			}
		}

		// This is hacky; combining confirmation of being updated and exists in one judgement.
		if (index != -1 && m_partGridCollection.FindChild<Panel>("m_panel_" + name) is not null)
		{
			m_partGridCollection.EnsureVisible(index);
			m_partGridCollection.SelectedIndex = index;
		}

		m_inhibitEvents = false;
	}

	#region Configuration

	void StoreSettings()
	{
		var settings = FenreRio.Instance.Settings;
	}

	void LoadSettings()
	{
		var settings = FenreRio.Instance.Settings;
	}


	#endregion
	/// <summary>
	/// Sets each row's check box from its part's visibility; rows whose names do not resolve keep
	/// their state.
	/// </summary>
	void UpdateVisibility()
	{
		var mgr = PartManager.AcquireFromDocId(Utility.GetIdFromDoc(m_doc));
		for (var i = 0; i < m_partGridCollection.Items.Count; i++)
		{
			var item = m_partGridCollection.Items[i];

			if (item is not null)
			{
				var part = mgr.Get(item.Text);
				if (part is not null)
				{
					m_partGridCollection.Items[i].Checked = part.IsVisible;
				}
			}
		}

		m_partGridCollection.Invalidate();
	}

	#region Move Items

	/// <summary>
	/// Moves up by shift but never past row 0.
	/// </summary>
	int ComputeFinalIndexMovingUp(int oldIdx, int shift)
	{
		return Math.Max(oldIdx - shift, 0);
	}

	/// <summary>
	/// Moves down by shift but never past the last row.
	/// </summary>
	int ComputeFinalIndexMovingDown(int listLength, int oldIdx, int shift)
	{
		return Math.Min(oldIdx + shift, listLength - 1);
	}

	/// <summary>
	/// Builds one swap script for a drag. Moving up walks the indices forward, and each row may
	/// move only as far as the slot after the previous row's target. Example: indices [4,5], from 5
	/// to 2: shift 3, row 4 goes to 1 and row 5 to 2, giving "_&lt;swap&gt; 2 4 1 5 2".
	/// </summary>
	void MoveItems(IList originalList, List<int> indices, int fromIdx, int toIdx)
	{
		string swappingStr = "";

		if (fromIdx > toIdx)
		{
			int shift = fromIdx - toIdx;
			int lastIndex = Math.Max(indices[0] - shift, 0);

			for (int i = 0; i < indices.Count; i++)
			{
				lastIndex = ComputeFinalIndexMovingUp(indices[i], Math.Min(shift, indices[i] - lastIndex));
				swappingStr += " " + indices[i].ToString() + " " + lastIndex.ToString();
				lastIndex++;
			}
		}
		else
		{
			// Moving down walks the indices backwards, and each row stops at the slot before the
			// previous target. Example: six rows, indices [1,2], from 1 to 3: shift 2, row 2 goes
			// to 4, then row 1 to 3.
			int shift = toIdx - fromIdx;
			int lastIndex = Math.Min(indices[indices.Count - 1] + shift, originalList.Count - 1);

			for (int i = indices.Count - 1; i >= 0; i--)
			{
				lastIndex = ComputeFinalIndexMovingDown(originalList.Count, indices[i], Math.Min(shift, lastIndex - indices[i]));
				swappingStr += " " + indices[i].ToString() + " " + lastIndex.ToString();
				lastIndex--;
			}
		}

		RhinoApp.RunScript("_" + PartSwapCmd.Instance.EnglishName + " " + indices.Count.ToString() + swappingStr, false);
	}
	#endregion

	#region Layout Logic

	/// <summary>
	/// Main entry that starts UI initialization.
	/// </summary>
	public void InitialiseComponents()
	{
		m_newPartBtn = new ImageButton();
		m_downBtn = new ImageButton();
		m_upBtn = new ImageButton();
		m_showMasterBtn = new ImageButton();
		m_generatingLinesBtn = new ToggleButton() { Checked = false};
		m_printBoxesBtn = new ToggleButton() { Checked = false};
		m_findBtn = new Rhino.UI.Controls.ImageButton();
		m_selectAllBtn = new Rhino.UI.Controls.ImageButton();
		m_reassessAllBtn = new Rhino.UI.Controls.ImageButton();
		m_deletePartBtn = new ImageButton();

		// Builds one row tile. The control IDs embed the part name; MakePartVisible, SearchName
		// and the updater find the controls by these IDs.
		Func<ObservableCollection<PartItem>, int, Control> convGen = (coll, index) =>
		{
			var lblText = new Label()
			{
				ID = "m_label_" + coll[index].Text,
				TextAlignment = TextAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center,
				Width = coll[index].Image.Width,
				Height=24,
			};

			// The label is sized to the thumbnail width, and long names are cut to fit it.
			WriteParts(coll[index].Text, lblText, coll[index].Image.Width, 4);

			var btnCheck = new CheckBox
			{
				ID = "m_checkbox_" + coll[index].Text,
				Checked = coll[index].Checked,
				Width = 18,
				Height = 18,
			};

			btnCheck.DataContext = coll[index];
			// Binding keeps the check box and the item's Checked in step, so the flush and
			// UpdateVisibility see each other's changes.
			btnCheck.BindDataContext(c => c.Checked, Binding.Property((PartItem r) => r.Checked));


			btnCheck.Tag = coll[index].Text;
			// Each check change queues the row for the batched visibility command.
			btnCheck.CheckedChanged += OnItemChecked;

			var viewControl = new ImageView()
			{
				ID = "m_image_" + coll[index].Text,

				Image = coll[index].Image,

				Width = coll[index].Image.Width,
				Height = coll[index].Image.Height
			};

			// This is the UI part to load images to be displayed in the grid to represent things
			const int padding = 4;
			const int spacing = 4;

			// Example tile size with an 18 px check box, a 64×64 thumbnail and a 24 px label:
			// width 8+4+18+64 = 94 and height 8+4+64+24 = 100.
			var tableLayout = new TableLayout
			{
				Padding = padding,
				Spacing = new Size(spacing, spacing),
				Rows =
				{
					// One row with two columns: a check box and a thumbnail
					new TableRow(btnCheck, viewControl),

					// Another row for the name
					new TableRow(null, lblText),
				}
			};

			// Create the overall panel with the layout
			var panel = new Panel
			{
				ID = "m_panel_" + coll[index].Text,

				Content = tableLayout,

				BackgroundColor = m_partGridCollection.SelectedIndices.Contains(index)
					? SystemColors.Selection
					: Colors.Transparent,

				Size = new Size(2 * padding + spacing + btnCheck.Width + viewControl.Width, 2 * padding + spacing + viewControl.Height + lblText.Height)
			};

			return panel;
		};

		// Refreshes an existing tile: selection background, check box, tick overlay and bold label
		// all follow the current selection and check state.
		Action<Control, ObservableCollection<PartItem>, int> updater = (control, coll, index) =>
		{
			// If the panel within the grid has its selection cleared, unhighlight it
			if ((control as Panel) is not { } panel)
			{
				return;
			}

			var selected = m_partGridCollection.SelectedIndices.Contains(index);

			panel.BackgroundColor = selected
				? SystemColors.Selection
				: Colors.Transparent;

			if (panel.FindChild<CheckBox>("m_checkbox_" + coll[index].Text) is { } checkBox)
			{
				checkBox.Checked = coll[index].Checked;
			}

			if (panel.FindChild<ImageView>("m_image_" + coll[index].Text) is { } image)
			{
				// Draws on a new bitmap built from the item's thumbnail, so the stored image stays
				// unmarked when the row is later deactivated.
				var bitmap = new Bitmap(coll[index].Image);

				// A row is active only when it is both selected and checked; setting this raises
				// PropertyChanged.
				coll[index].Active = selected && coll[index].Checked == true;

				if (coll[index].Active)
				{
					using (var g = new Graphics(bitmap))
					{
						var tick = Icons.img_check_tick.ToEto();

						var rect1 = new RectangleF(0, 0, tick.Size.Width, tick.Size.Height);

						// The tick is scaled into the thumbnail inset 5 px on each side. Example:
						// a 64 px thumbnail gets a 54×54 tick at (5,5).
						var rect2 = new RectangleF(5, 5, coll[index].Image.Size.Width - 10, coll[index].Image.Size.Height - 10);

						g.DrawImage(tick, rect1, rect2);
					}
				}

				image.Image = bitmap;
			}

			if (panel.FindChild<Label>("m_label_" + coll[index].Text) is { } label)
			{
				label.Font = new Font(label.Font.FamilyName, label.Font.Size, coll[index].Active ? FontStyle.Bold : FontStyle.None);
				WriteParts(coll[index].Text, label, coll[index].Image.Width, 4);
			}

			panel.Invalidate();
		};

		m_partGridCollection = new CheckableGridCollection<PartItem>(new List<PartItem>(), convGen, updater);
		// Reapplies tile highlighting whenever the selection changes; OnItemSelectionChanged is a
		// second handler for the same event.
		m_partGridCollection.SelectedItemsChanged += (s, e) => m_partGridCollection.UpdateItems();

		PerformLayout();
	}

	/// <summary>
	/// Overall layout of the panel.
	/// </summary>
	void PerformLayout()
	{
		// Layout
		var layout = new TableLayout
		{
			Padding = 4,
			Spacing = new Size(4, 4),
			Rows =
			{
				// Top row of buttons
				TableLayout.Horizontal(4,
					m_newPartBtn,
					m_downBtn,
					m_upBtn,
					m_showMasterBtn,
					m_generatingLinesBtn,
					m_printBoxesBtn,
					null,
					m_findBtn,
					m_selectAllBtn,
					m_reassessAllBtn,
					m_deletePartBtn),

				TableRow.Scaled(m_partGridCollection)
			}
		};

		Content = layout;
	}
	#endregion

	// A utility function that emulates the Eto semantics of "aux text", where the text does not cross the boundaries
	// of the container.  It permits an explicit left buffer, since there is a one pixel line on the left of the bounding rectangle.
	internal static void WriteParts(string originalText, Label label, int maxWidth, int padding)
	{
		// Text that fits is used as-is without the padding; truncated candidates must fit with the
		// padding added.
		var size = label.Font.MeasureString(originalText);

		// If we're under the limit, fine
		if (size.Width <= maxWidth)
		{
			label.Text = originalText;
			return;
		}

		// Else, add a mouse over and remove one character then check
		label.ToolTip = originalText;

		// Tries prefixes from length minus two down to one character, each followed by "...", and
		// keeps the first that fits. Example: "Sleeve" tries "Slee...", then "Sle...", and so on
		// to "S...". If none fits, the label's text is left as it was, while the tooltip is
		// already set.
		for (int i = originalText.Length - 2; i > 0; i--)
		{
			var text = originalText.Substring(0, i) + "...";

			size = label.Font.MeasureString(text);
			if (size.Width + padding > maxWidth)
			{
				continue;
			}

			label.Text = text;
			return;
		}
	}
}
