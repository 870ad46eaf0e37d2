/*
 * Shows the document's grading table in a docked Eto panel as a grid with one row per size. Each
 * row has name, code, upper and sole dimensions, plus one button column per grading group that
 * picks the size this row maps to in that group. Toolbar buttons and a right-click menu on the
 * first column hand their work to Rhino commands through RhinoApp.RunScript. RefreshTable rebuilds
 * the grid from GradeProcessor's table, and cell edits flow through SizeGrid.OnCellEdited into Set
 * methods on GradePanelSizeGridItem that write back to the table. The panel's m_inhibitEvents flag
 * is raised around these script runs and rebuilds, and the static Refresh does nothing while it is
 * set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using IxdeTo;
using IxdeTo.Grade;
using NodeRegistry = IxdeTo.NodeRegistry;
using PatternUtility = IxdeTo.PatternUtility;
using GradeProcessor = IxdeTo.Grade.GradeProcessor;
using EtoUtils = IxdeTo.EtoUtils;
using Rhino;
using SdColor = System.Drawing.Color;
using Eto.Forms;
using Eto.Drawing;
using Rhino.UI;
using Rhino.Geometry;
using EtoExtensions = Rhino.UI.EtoExtensions;
using Color = Eto.Drawing.Color;
using Size = Eto.Drawing.Size;

namespace FenreRio.UX
{
  [System.Runtime.InteropServices.Guid("8D572B2D-BE39-4D5A-BB2F-FBC61D8A6EE1")]
  public class GradeTablePanel: Panel
  {
    /// <summary>
    /// Settings key used by LoadSettings to read, and StoreSettings to write, the show-dimension
    /// checkbox state.
    /// </summary>
    private const string ShowDimensionStateKey = "show-center-gradepanel-details";
    private const string ShowCenterStateKey = "show-dimension-gradepanel-details";
    private ContextMenu m_contextMenu;
    private ButtonMenuItem m_changeSampleItem;
    private ButtonMenuItem m_changeSampleNoGradeItem;
    /// <summary>
    /// True while this panel runs a command script or rebuilds the grid;
    /// GradePanelSizeGridItem.SetName also sets it through Instance.
    /// </summary>
    private bool m_inhibitEvents = false;
    private RhinoDoc m_doc;
    private CustomImageButton m_generateBtn;
    private CustomImageButton m_editBtn;
    private CustomImageButton m_deleteTableBtn;
    private CustomImageButton m_newGroupBtn;
    private CustomImageButton m_groupRenameBtn;
    private CustomImageButton m_groupDeleteBtn;
    private CheckBox m_showDimension;
    private ImageView m_showDimImage;
    private CustomImageButton m_showFittingsBtn;
    /// <summary>
    /// Set to the panel by its constructor; Refresh and GradePanelSizeGridItem.SetName reach the
    /// panel through it, so both need a constructed panel.
    /// </summary>
    public static GradeTablePanel Instance { get; private set; }
    private SizeGrid m_tableView;

    /// <summary>
    /// The first six columns hold fixed per-size fields; each later column belongs to one grading
    /// group and is added by AddGroupColumn.
    /// </summary>
    public class SizeGrid : GridView
    {
      /// <summary>
      /// Positions of the fixed columns in the order AddColumns adds them. OnCellEdited compares
      /// them with DisplayIndex, and SetColumnsVisibility uses them as column indexes, so they must
      /// follow that add order.
      /// </summary>
      public enum ColumnIndices
      {
        SizeColumn = 0,
        CodeColumn = 1,
        UpperLengthColumn = 2,
        UpperWidthColumn = 3,
        SoleLengthColumn = 4,
        SoleWidthColumn = 5
      }

      private int m_sizeColWidth = 50;
      private int m_codeColWidth = 50;
      private int m_lenColWidth = 80;
      private int m_widthColWidth = 80;
      private int m_soleColLen = 80;
      private int m_soleColWidth = 80;
      /// <summary>
      /// Raised by GroupCell while a picked mapping is applied to the selected rows, so the menu
      /// action is not re-entered during that loop.
      /// </summary>
      private bool m_inhibitEvents;
      /// <summary>
      /// Subtracted from the column count in AddGroupColumn so the first group column gets group
      /// index 0.
      /// </summary>
      private const int NonGroupColumns = 6;

      /// <summary>
      /// Row items set by SetDataStore and null before it runs; GroupCell indexes it by selected
      /// row, and CreateMenuForSizeGroup walks it.
      /// </summary>
      private List<GradePanelSizeGridItem> m_dataStore = null;

      /// <summary>
      /// The button shows the size this row maps to in group m_groupIndex, and clicking it opens a
      /// menu listing every size so the mapping can be changed.
      /// </summary>
      public class GroupCell: CustomCell
      {
        private SizeGrid m_owner = null;
        public int m_groupIndex;
        public GroupCell(int index, SizeGrid owner)
        {
          m_groupIndex = index;
          m_owner = owner;
        }
        protected override Control OnCreateCell(CellEventArgs e)
        {
          var control = new Button();

          
          var dataItem = e.Item as GradePanelSizeGridItem;
          // The text binds one-way to SizeName of whatever DataContext holds; it starts as the row
          // item, and OnConfigureCell swaps in the row's target size for this group.
          control.TextBinding.BindDataContext("SizeName", DualBindingMode.OneWay);
          control.DataContext = dataItem;
          control.Click += (s,evt) =>
            {
              // A picked size is applied to every selected row, not only the clicked one; null
              // entries are skipped, and the selection is cleared once all rows are updated.
              ContextMenu cm = m_owner.CreateMenuForSizeGroup((sizeGroupItem) => {
                List<int> selectedRows = new List<int>(m_owner.SelectedRows);
                if ((sizeGroupItem != null) && (!m_owner.m_inhibitEvents))
                {
                  m_owner.m_inhibitEvents = true;
                  foreach(var rowIndex in selectedRows)
                  {
                    var sizeItem = m_owner.m_dataStore[rowIndex] as GradePanelSizeGridItem;
                    if (sizeItem == null)
                      continue;
                    sizeItem?.SetGroupTargetSizes(m_groupIndex, sizeGroupItem);
                  }

                  m_owner.UnselectAll();
                  m_owner.m_inhibitEvents = false;
                  // DataContext is cleared before the new size is set so the binding sees a change
                  // and re-reads the name.
                  control.DataContext = null;
                  control.DataContext = sizeGroupItem;
                  control.Invalidate();
                }
            });
              // When the menu closes, ReloadData redraws the rows the grid has selected at that
              // moment.
              cm.Closed += (obj, evnt) => m_owner.ReloadData(m_owner.SelectedRows);
              cm.Show();
            };
          return control;

        }
        /// <summary>
        /// Sample-size rows get bold text. The button rebinds to this row's stored target for the
        /// group when there is one. Its background is the selection highlight when selected,
        /// otherwise the target's size color or, with no target, the row color, and the text color
        /// is derived from that background.
        /// </summary>
        protected override void OnConfigureCell(CellEventArgs e, Control control)
        {
          base.OnConfigureCell(e, control);
          var dataItem = e.Item as GradePanelSizeGridItem;
          if (dataItem == null)
            return;
          var button = control as Button;
          if (button == null)
            return;

          button.UpdateBindings(Eto.Forms.BindingUpdateMode.Source);
          if (dataItem.IsSampleSize)
          {
              button.Font = new Eto.Drawing.Font(button.Font.FamilyName, button.Font.Size, FontStyle.Bold);
          }
          GradePanelSizeGridItem groupTargetSize;
          // TryGetValue leaves groupTargetSize null when no target is stored for this group, so
          // the DataContext stays as it is and the row color is used below.
          dataItem.GroupsTargetSizes.TryGetValue(m_groupIndex, out groupTargetSize);
          if (groupTargetSize != null)
            button.DataContext = groupTargetSize;
        if (e.CellState == CellStates.Selected)
        {
          button.BackgroundColor = Eto.Drawing.SystemColors.Highlight;
          button.TextColor = Eto.Drawing.SystemColors.HighlightText;
        }
        else
        {
            button.BackgroundColor = groupTargetSize == null ? dataItem.RowColor : groupTargetSize.SizeColor;
            button.TextColor = Utility.GetForeEtoColorFromBack(button.BackgroundColor);
          }
          button.Invalidate();
        }
        protected override string OnGetIdentifier(CellEventArgs args)
        {
          var item = args.Item as GradePanelSizeGridItem;
          // Group cell
          return item?.SizeName ?? "";
        }
      }
      /// <summary>
      /// Height and Width of -1 leave sizing to the layout. Columns are added here so the fixed
      /// column indices exist before any data arrives.
      /// </summary>
      public SizeGrid()
      {
        Height = -1;
        Width = -1;
        AllowMultipleSelection = true;
        AllowEmptySelection = false;
        ShowHeader = true;
        Border = BorderType.Line;
        GridLines = GridLines.None;
        AddColumns();
      }
      /// <summary>
      /// Dispatches on the edited column's display position to the matching Set method of the row
      /// item, then commits, moves the selection one row down and reloads the edited row. A name
      /// edit with no key typed, or an edit in a group column, returns before the commit.
      /// </summary>
      protected override void OnCellEdited(GridViewCellEventArgs e)
      {
        int curCol = e.GridColumn.DisplayIndex;
        var item = e.Item as GradePanelSizeGridItem;
        if(item == null)
          return;
        switch(curCol)
        {
          case (int)ColumnIndices.SizeColumn:
          {
            if (!item.IsEditing)
              return;
            item.SetName();
          }
          break;
          case (int)ColumnIndices.CodeColumn:
            item.SetCode();
          break;
          case (int)ColumnIndices.UpperLengthColumn:
            item.SetUpperLength();
          break;
          case (int)ColumnIndices.UpperWidthColumn:
            item.SetUpperWidth();
          break;
          case (int)ColumnIndices.SoleLengthColumn:
            item.SetSoleLength();
          break;
          case (int)ColumnIndices.SoleWidthColumn:
            item.SetSoleWidth();
          break;
          default:
            return;
        }
        CommitEdit();
        SelectNextRow(e.Row);
        ReloadData(e.Row);
      }
      /// <summary>
      /// Name and code are editable text cells; the four dimension columns use IncrementCell bound
      /// by property name and are not editable as grid columns. RefreshTable calls this after Clear
      /// has removed all columns, so the columns are not doubled.
      /// </summary>
      public void AddColumns()
      {
        var nameCellTemplate = new EditableSizeNameCell();
        Columns.Add(new GridColumn
        {
          Width = m_sizeColWidth,
          DataCell = nameCellTemplate,
          Editable = true,
          Sortable = false,
        });
        var codeCell = new SizeCodeCell();
        Columns.Add(new GridColumn
        {
          Width = m_codeColWidth,
          DataCell = codeCell,
          Editable = true
        });
        var upperLenCell = new IncrementCell(nameof(GradePanelSizeGridItem.UpperLength));
        Columns.Add(new GridColumn
        {
          Width = m_lenColWidth,
          DataCell = upperLenCell,
          Editable = false
        });
        var upperWidthCell = new IncrementCell(nameof(GradePanelSizeGridItem.UpperWidth));
        Columns.Add(new GridColumn
        {
          Width = m_widthColWidth,
          DataCell = upperWidthCell,
          Editable = false
        });
        var soleLenCell = new IncrementCell(nameof(GradePanelSizeGridItem.SoleLength));
        Columns.Add(new GridColumn()
        {
          Width = m_soleColLen,
          DataCell = soleLenCell,
          Editable = false
        });
        var soleWidth = new IncrementCell(nameof(GradePanelSizeGridItem.SoleWidth));
        Columns.Add(new GridColumn()
        {
          Width = m_soleColWidth,
          DataCell = soleWidth,
          Editable = false
        });
      }
      /// <summary>
      /// The group index is the column count minus the six fixed columns, so groups must be added
      /// in group order right after AddColumns. For example, the first group gets 6 - 6 = 0 and the
      /// second gets 7 - 6 = 1, matching InitializeGroupTargetSizes.
      /// </summary>
      public void AddGroupColumn(string groupName)
      {
        var groupCell = new GroupCell(this.Columns.Count - NonGroupColumns, this);
        Columns.Add(new GridColumn
        {
          ID = groupName,
          Width = -1,
          DataCell = groupCell,
          Editable = false,
          HeaderText = groupName,
          AutoSize = true
        });
      }

      /// <summary>
      /// For each group and each size, takes the size name the group maps it to and stores the
      /// matching row as the row's target for that group index. If no row has that name, it falls
      /// back to the sample-size row, then to the first row. As the entries are new,
      /// SetGroupTargetSizes only records them and does not change the table.
      /// </summary>
      private void InitializeGroupTargetSizes(GradeTable table, List<GradePanelSizeGridItem> sizes)
      {
        for (int i = 0; i < table.Groups.Count; i++)
        {
          GradeGroup group = table.Groups[i];
          for (int j = 0; j < sizes.Count; j++)
          {
            var item = sizes[j];
            string targetSizeName = group.GetMappedSize(item.SizeName, "");
            GradePanelSizeGridItem targetSizeObj = sizes.Find(x => x.SizeName == targetSizeName);
            if (targetSizeObj == null)
            {
              targetSizeObj = sizes.Find(x => x.SizeName == table.SampleSizeName);
              targetSizeObj = targetSizeObj == null? sizes[0]: targetSizeObj;
            }
            item.SetGroupTargetSizes(i, targetSizeObj);
          }
        }
      }
      /// <summary>
      /// Each table size is wrapped with its position index, and group targets are filled before
      /// the grid gets the list; a table with no sizes hides the grid.
      /// </summary>
      public void SetDataStore(RhinoDoc doc, GradeTable table)
      {
        var dataStores = new List<GradePanelSizeGridItem>();
        int index = 0;
        foreach(var sizeItem in table.Sizes)
        {
          GradePanelSizeGridItem dataItem = new GradePanelSizeGridItem(doc, table, sizeItem, index);
          dataStores.Add(dataItem);
          index++;
        }
        InitializeGroupTargetSizes(table, dataStores);
        m_dataStore = dataStores;
        DataStore = m_dataStore;
        Visible = dataStores.Count > 0;
      }
      /// <summary>
      /// Adds one item per row in row order; sizeItem is declared inside the loop, so each handler
      /// passes its own row item to menuAction.
      /// </summary>
      public ContextMenu CreateMenuForSizeGroup(Action<GradePanelSizeGridItem> menuAction)
      {

        ContextMenu cm = new ContextMenu();
        for (int i = 0; i < m_dataStore.Count; i++)
        {
          var sizeItem = m_dataStore[i];
          ButtonMenuItem bmi = new ButtonMenuItem((s, e) =>
          {
              menuAction.Invoke(sizeItem);
          });
          bmi.Text = sizeItem.SizeName;
          cm.Items.Add(bmi);
        }

        return cm;
      }

      /// <summary>
      /// Removes every column, group columns included. AddColumns must run again before
      /// SetColumnsVisibility or OnCellEdited index the fixed columns.
      /// </summary>
      public void Clear()
      {
        DataStore = new List<SizeGrid>();
        Visible = false;
        Columns.Clear();
        Height = -1;
      }
      /// <summary>
      /// Toggles only the four dimension columns; name, code and group columns keep their
      /// visibility.
      /// </summary>
      public void SetColumnsVisibility(bool setVisible)
      {
        this.Columns[(int)ColumnIndices.UpperLengthColumn].Visible = setVisible;
        this.Columns[(int)ColumnIndices.UpperWidthColumn].Visible = setVisible;
        this.Columns[(int)ColumnIndices.SoleLengthColumn].Visible = setVisible;
        this.Columns[(int)ColumnIndices.SoleWidthColumn].Visible = setVisible;
      }
      /// <summary>
      /// Selects the following row, or keeps the last row selected. With 5 rows, row 2 moves to 3
      /// and row 4 stays at 4.
      /// </summary>
      public void SelectNextRow(int row)
      {
        var list = new List<object>(DataStore);
        SelectedRow = row == list.Count - 1? row: row + 1;
      }
    }
    /// <summary>
    /// A key release marks the row as editing; OnCellEdited and SetName need that flag before they
    /// try a rename.
    /// </summary>
    public class EditableSizeNameCell: SizeNameCell
    {
      protected override Control OnCreateCell(CellEventArgs e)
      {
        var control = new TextBox { ShowBorder = false, AllowDrop = false, ReadOnly = false };
        control.BindDataContext(c => c.Text, Binding.Property((GradePanelSizeGridItem r) => r.SizeName), DualBindingMode.TwoWay);
        var item = e.Item as GradePanelSizeGridItem;
        control.KeyUp += (s, ev) => item.IsEditing = true;
        return control;
      }
    }
    /// <summary>
    /// Text box bound two-way to the row's Code; a key release marks the row as editing, which
    /// SetCode requires.
    /// </summary>
    public class SizeCodeCell: CustomCell
    {
      protected override Control OnCreateCell(CellEventArgs e)
      {
        var control = new TextBox { ShowBorder = false, AllowDrop = false };
        control.BindDataContext(c => c.Text, Binding.Property((GradePanelSizeGridItem r) => r.Code), DualBindingMode.TwoWay);
        control.UpdateBindings(Eto.Forms.BindingUpdateMode.Source);
        var item = e.Item as GradePanelSizeGridItem;
        control.KeyUp += (s, ev) => item.IsEditing = true;
        return control;
      }

      /// <summary>
      /// Sample rows get bold text. Background and text colors are then chosen from the selection
      /// state, the sample color or the row color, and they override the sample background set just
      /// before.
      /// </summary>
      protected override void OnConfigureCell(CellEventArgs e, Control control)
      {
        base.OnConfigureCell(e, control);
        var dataItem = e.Item as GradePanelSizeGridItem;
        if(dataItem == null)
          return;
        var textBox = control as TextBox;
        if(dataItem.IsSampleSize)
        {
          textBox.Font = new Eto.Drawing.Font(textBox.Font.FamilyName, textBox.Font.Size, FontStyle.Bold);
          textBox.BackgroundColor = dataItem.SizeColor;
        }
        if (e.CellState == CellStates.Selected)
        {
          textBox.BackgroundColor = Eto.Drawing.SystemColors.Highlight;
          textBox.TextColor = Eto.Drawing.SystemColors.HighlightText;

        }
        else
        {
            textBox.BackgroundColor = dataItem.IsSampleSize? dataItem.SizeColor: dataItem.RowColor;
            textBox.TextColor = EtoUtils.ToEto(Utility.GetForeColorFromBack(EtoExtensions.ToSystemDrawing(textBox.BackgroundColor)));
        }
      }
      protected override string OnGetIdentifier(CellEventArgs args)
      {
        var item = args.Item as GradePanelSizeGridItem;
        return item?.SizeName ?? "";
      }
    }
    /// <summary>
    /// Wraps one SizeItem of a GradeTable. Its fields hold the values being edited until a Set
    /// method writes them to the table's size item, found by the row's current name.
    /// </summary>
    public class GradePanelSizeGridItem: SizeGridItem
    {
      private RhinoDoc m_doc;
      /// <summary>
      /// Maps a group index to the row item this size maps to in that group.
      /// </summary>
      private Dictionary<int, GradePanelSizeGridItem> m_groupNames = new Dictionary<int, GradePanelSizeGridItem>();
      private GradeTable m_table;
      public bool IsEditing = false;
      public override string ToString()
      {
        return SizeName;
      }
      /// <summary>
      /// The sample flag compares the table's sample name with this size's name. Dimensions are
      /// rounded to two decimals for display, for example 245.678 to 245.68.
      /// </summary>
      public GradePanelSizeGridItem(RhinoDoc doc, GradeTable table, SizeItem size, int index): base(size, table.SampleSizeName == size.Name, index)
      {
        m_size = size;
        m_code = size.Code;
        m_doc = doc;
        m_table = table;
        IsSampleSize = table.SampleSizeName == size.Name;
        m_length = Math.Round(size.UpperLength, 2);
        m_width = Math.Round(size.UpperWidth, 2);
        m_soleLen = Math.Round(size.SoleLength, 2);
        m_soleWidth = Math.Round(size.SoleWidth, 2);
      }
      /// <summary>
      /// If the table refuses the rename, the typed name reverts to the stored one. Otherwise the
      /// rename command runs with both names in quotes while the panel's inhibit flag is set, so
      /// Refresh does not rebuild during the command. IsEditing is cleared on every path, and
      /// Instance must be set.
      /// </summary>
      public void SetName()
      {
        if(IsEditing)
        {
          if(!m_table.CanRenameSize(m_size.Name, m_name))
          {
            m_name = m_size.Name;
          }
          else
          {
            GradeTablePanel.Instance.m_inhibitEvents = true;
            RhinoApp.RunScript($"_{RenameGradingSizeCmd.Instance.EnglishName} \"{m_size.Name}\" \"{m_name}\" ", false);
            GradeTablePanel.Instance.m_inhibitEvents = false;
            // The row shows the name the table holds after the command, refused or not.
            m_name = m_size.Name;
          }
        }
        IsEditing = false;
      }

      private string m_code;
      public string Code { get {return m_code;} set {m_code = value;} }
      /// <summary>
      /// Runs only after a key was typed. It writes the code to the size item (a null code becomes
      /// an empty string on both sides) and re-evaluates each active, valid SizeCodeNode with this
      /// size's name, or with an empty string for the sample size. It then redraws the views.
      /// </summary>
      public void SetCode()
      {
        if(!IsEditing)
          return;
        var size = m_table.GetSizeItem(m_name);
        if(m_code != null)
        {
          size.Code = m_code;
        }
        else
        {
          size.Code = "";
          m_code = "";
        }
        foreach(var sizeCodeNode in NodeRegistry.GetAllActive<SizeCodeNode>(m_doc))
        {
          if(sizeCodeNode != null && sizeCodeNode.IsValid)
          {
            if(m_name != m_table.SampleSizeName)
              sizeCodeNode.EvaluateNode(m_name);
            else
              sizeCodeNode.EvaluateNode("");
          }
        }
        m_doc.Views.Redraw();
        IsEditing = false;
      }

      public Dictionary<int, GradePanelSizeGridItem> GroupsTargetSizes
      {
        get
        {
          return m_groupNames;
        }
        private set{ m_groupNames = value; }
      }
      /// <summary>
      /// Returns without change when the group index is out of range (with 3 groups, index 3), when
      /// the target is null, or when the table has no size of that name. The first call for a group
      /// only records the target, and a later call naming the same size does nothing. A different
      /// size is replaced in the group, graded caches are cleared, pinned curves re-evaluated and
      /// views redrawn.
      /// </summary>
      public void SetGroupTargetSizes(int index, GradePanelSizeGridItem sizeMap)
      {
        if(m_table.Groups.Count <= index || sizeMap == null)
          return;
        var group = m_table.Groups[index];
        var replaceSize = m_table.GetSizeItem(sizeMap.SizeName);
        if(replaceSize == null)
          return;
        GradePanelSizeGridItem getValue;
        bool retrived = m_groupNames.TryGetValue(index, out getValue);
        if(!retrived)
        {
          m_groupNames.Add(index, sizeMap);
          return;
        }

        if(m_groupNames[index].SizeName == sizeMap.SizeName)
          return;
        group.ReplaceSize(SizeName, sizeMap.SizeName);
        m_groupNames[index] = sizeMap;
        PatternUtility.ClearAllGradedCaches(m_doc);
        GradedLinePinningConduit.Acquire(m_doc).ReevaluatePinnedCurves();
        m_doc.Views.Redraw();        
      }
      /// <summary>
      /// A negative entry restores the table's stored length. Zero or more is rounded to two
      /// decimals, for example 12.3456 to 12.35, and written to both the table and this row.
      /// </summary>
      public void SetUpperLength()
      {
        var sizeItem = m_table.GetSizeItem(m_name);
        if(m_length < 0)
          m_length = sizeItem.UpperLength;
        else
        {
          double newLength = Math.Round(m_length, 2);
          sizeItem.UpperLength = newLength;
          m_length = newLength;
        }
      }
      private double m_length;
      public double UpperLength { get {return m_length;} set {m_length = value;}}
      /// <summary>
      /// Same pattern as SetUpperLength: a negative width restores the table value, otherwise the
      /// width is rounded and stored on both sides.
      /// </summary>
      public void SetUpperWidth()
      {
        var sizeItem = m_table.GetSizeItem(m_name);
        if (m_width < 0)
          m_width = sizeItem.UpperWidth;
        else
        {
          double newWidth = Math.Round(m_width, 2);
          sizeItem.UpperWidth = newWidth;
          m_width = newWidth;
        }
      }
      private double m_width;
      public double UpperWidth {get {return m_width;} set{m_width = value;}}

      /// <summary>
      /// Same pattern for sole length: a negative entry reverts, otherwise the rounded value is
      /// written back.
      /// </summary>
      public void SetSoleLength()
      {
        var sizeItem = m_table.GetSizeItem(m_name);
        if (m_soleLen < 0)
          m_soleLen = sizeItem.SoleLength;
        else
        {
          double newLen = Math.Round(m_soleLen, 2);
          sizeItem.SoleLength = newLen;
          m_soleLen = newLen;
        }
      }
      private double m_soleLen;
      /// <summary>
      /// Writes through this setter are ignored while the row is being edited.
      /// </summary>
      public double SoleLength { get {return m_soleLen;} set{if(IsEditing) return; m_soleLen = value;}}

      /// <summary>
      /// Same pattern for sole width: a negative entry reverts, otherwise the rounded value is
      /// written back.
      /// </summary>
      public void SetSoleWidth()
      {
        var sizeItem = m_table.GetSizeItem(m_name);
        if (m_soleWidth < 0)
          m_soleWidth = sizeItem.SoleWidth;
        else
        {
          double newWidth = Math.Round(m_soleWidth, 2);
          sizeItem.SoleWidth = newWidth;
          m_soleWidth = newWidth;
        }
      }
      private double m_soleWidth;
      /// <summary>
      /// Writes are ignored while the row is being edited.
      /// </summary>
      public double SoleWidth {get {return m_soleWidth;} set{if(IsEditing) return; m_soleWidth = value;}}

    }
    /// <summary>
    /// Controls are built before settings are loaded and handlers attached. Instance and m_doc are
    /// assigned before the first Refresh, because Refresh goes through Instance and RefreshTable
    /// reads m_doc.
    /// </summary>
    public GradeTablePanel(RhinoDoc doc)
    {
      InitializeComponent();
      LoadSettings();
      RhinoDoc.CloseDocument += OnDocumentClose;
      RhinoDoc.EndOpenDocument += OnDocumentOpen;
      LocalizeForm();
      InitContextMenu();
      m_tableView.CellClick += ShowContextMenu;
      m_generateBtn.MouseUp += OnGenerateTable;
      m_editBtn.MouseUp += OnEditTable;
      m_deleteTableBtn.MouseUp += OnDeleteTable            ;
      m_newGroupBtn.MouseUp += OnNewGroup                     ;
      m_groupRenameBtn.MouseUp += OnRenameGroup                    ;
      m_groupDeleteBtn.MouseUp += OnDeleteGroup                    ;
      m_showFittingsBtn.MouseUp += OnShowFittings;
      m_showDimImage.MouseUp += (s,e)=>
      {
        // Clicking the image flips the checkbox, and its CheckedChanged handler then shows or
        // hides the dimension columns; a null state becomes false.
        m_showDimension.Checked = !m_showDimension.Checked ?? false;
      };
      m_showDimension.CheckedChanged += (sender, evt) =>
      {
        m_tableView.SetColumnsVisibility(m_showDimension.Checked.GetValueOrDefault());
      };
      StoreSettings();
      Instance = this;
      m_doc = doc;
      if(doc != null && GradeProcessor.ExistsForDoc(doc))
      {
        Refresh();
      }
    }
    private void LocalizeForm()
    {
      m_generateBtn.ToolTip     = I18n.Tr("Generate a new grading table");
      m_editBtn.ToolTip         = I18n.Tr("Edit the existing grading table");
      m_newGroupBtn.ToolTip     = I18n.Tr("Create a new grading group");
      m_groupRenameBtn.ToolTip  = I18n.Tr("Rename an existing grading group");
      m_groupDeleteBtn.ToolTip  = I18n.Tr("Delete an existing grading group");
      m_showDimension.ToolTip   = I18n.Tr("Show or hide columns");
    }
    /// <summary>
    /// The grid is rebuilt whenever a document finishes opening, through m_doc as set in the
    /// constructor.
    /// </summary>
    private void OnDocumentOpen(object sender, DocumentOpenEventArgs e)
    {
      RefreshTable();
    }
    /// <summary>
    /// On any document close the grid loses its rows and columns.
    /// </summary>
    private void OnDocumentClose(object sender, DocumentEventArgs e)
    {
      m_tableView.Clear();
      m_tableView.Invalidate();
    }
    private void StoreSettings()
    {
      FenreRio.Instance.Settings.SetBool(GradeTablePanel.ShowDimensionStateKey, m_showDimension.Checked.GetValueOrDefault());
    }
    private void LoadSettings()
    {
      m_showDimension.Checked = FenreRio.Instance.Settings.GetBool(GradeTablePanel.ShowDimensionStateKey, false);
    }

    /// <summary>
    /// The toolbar handlers each run one command by its underscore-prefixed English name without
    /// echo; none of them rebuilds the grid directly.
    /// </summary>
    private static void OnDeleteGroup(object sender, EventArgs e)
    {
      RhinoApp.RunScript($"_{GradeGroupDeleteCmd.Instance.EnglishName}", false);
    }

    private static void OnRenameGroup(object sender, EventArgs e)
    {
      RhinoApp.RunScript($"_{GradeGroupRenameCmd.Instance.EnglishName}", false);
    }

    private void OnNewGroup(object sender, EventArgs e)
    {
      RhinoApp.RunScript($"_{GradeGroupCreateCmd.Instance.EnglishName}", false);
    }

    private static void OnGenerateTable(object sender, EventArgs e)
    {
      RhinoApp.RunScript($"_{GenerateGradeTableCmd.Instance.EnglishName}", false);
    }

    private static void OnEditTable(object sender, EventArgs e)
    {
      RhinoApp.RunScript($"_{EditGradeTableCmd.Instance.EnglishName}", false);
    }

    private void OnDeleteTable(object sender, EventArgs e)
    {
      RhinoApp.RunScript($"_{DeleteGradeTableCmd.Instance.EnglishName}", false);
    }
    private static void OnShowFittings(object sender, EventArgs e)
    {
      RhinoApp.RunScript($"_{ShowFittingsCmd.Instance.EnglishName}", false);
    }

    /// <summary>
    /// Does nothing before a panel is constructed or while that panel's inhibit flag is set.
    /// </summary>
    public static void Refresh()
    {
      if(Instance != null && !Instance.m_inhibitEvents)
      {
        Instance.RefreshTable();
      }
    }

    /// <summary>
    /// The add-size items pass the selected row index as the position argument. Each raises the
    /// inhibit flag around the script and then rebuilds the grid itself.
    /// </summary>
    private void InitContextMenu()
    {
      m_contextMenu = new ContextMenu();

      var addBeforeMenuItem = new ButtonMenuItem();
      addBeforeMenuItem.Text = I18n.Tr("Add size before");
      addBeforeMenuItem.Click += (sender, e) =>
      {
        m_inhibitEvents = true;
        RhinoApp.RunScript($"_{AddGradingSizeCmd.Instance.EnglishName} Position=Before {m_tableView.SelectedRow}", false);
        m_inhibitEvents = false;
        RefreshTable();
      };
      m_contextMenu.Items.Add(addBeforeMenuItem);

      var addAfterMenuItem = new ButtonMenuItem();
      addAfterMenuItem.Text = I18n.Tr("Add size after");
      addAfterMenuItem.Click += (sender, e) =>
      {
        m_inhibitEvents = true;
        RhinoApp.RunScript($"_{AddGradingSizeCmd.Instance.EnglishName} Position=After {m_tableView.SelectedRow}", false);
        m_inhibitEvents = false;
        RefreshTable();
      };
      m_contextMenu.Items.Add(addAfterMenuItem);

      var deleteSizeMenuItem = new ButtonMenuItem();
      deleteSizeMenuItem.Text = I18n.Tr("Delete size");
      deleteSizeMenuItem.Click += OnDeleteSize;
      m_contextMenu.Items.Add(deleteSizeMenuItem);

      m_contextMenu.Items.AddSeparator();

      m_changeSampleItem       = new ButtonMenuItem();
      m_changeSampleItem.Text = I18n.Tr("Set as sample size");
      // The two sample-size items differ only in the Scale option they pass: Yeah here, and Nope
      // for the item labelled without grading.
      m_changeSampleItem.Click += (snd, e) =>
      {
        m_inhibitEvents = true;
        var item = m_tableView.SelectedItem as GradePanelSizeGridItem;
        if (item != null)
        {
          RhinoApp.RunScript($"_{ChangeSampleSizeCmd.Instance.EnglishName} {item.SizeName} Scale=Yeah", false);
          m_inhibitEvents = false;
          RefreshTable();
        }
      };
      m_contextMenu.Items.Add(m_changeSampleItem);

      m_changeSampleNoGradeItem= new ButtonMenuItem();
      m_changeSampleNoGradeItem.Text = I18n.Tr("Set as sample size without grading");
      m_changeSampleNoGradeItem.Click += (snd, e) =>
      {
        m_inhibitEvents = true;
        var item = m_tableView.SelectedItem as GradePanelSizeGridItem;
        if (item != null)
        {
          RhinoApp.RunScript($"_{ChangeSampleSizeCmd.Instance.EnglishName} {item.SizeName} Scale=Nope", false);
          m_inhibitEvents = false;
          RefreshTable();
        }
      };
      m_contextMenu.Items.Add(m_changeSampleNoGradeItem);
    }
    /// <summary>
    /// Only a right-click in the first column opens the menu. It selects the clicked row, disables
    /// both sample items when that row is already the sample size, and cancels any edit in progress
    /// before showing the menu at the cursor.
    /// </summary>
    private void ShowContextMenu(object snd, GridCellMouseEventArgs e)
    {
      if(e.Buttons != MouseButtons.Alternate || e.Column != 0)
        return;
      m_tableView.SelectedRow = e.Row;
      if ((e.Item as GradePanelSizeGridItem).IsSampleSize && m_changeSampleItem != null)
      {
        m_changeSampleItem.Enabled = false;
        m_changeSampleNoGradeItem.Enabled = false;
      }
      else
      {
        m_changeSampleItem.Enabled = true;
        m_changeSampleNoGradeItem.Enabled = true;
      }
      m_tableView.CancelEdit();
      m_contextMenu.Show(new PointF((float)MouseCursor.Location.X, (float)MouseCursor.Location.Y));
    }

    /// <summary>
    /// Builds the arguments as the count followed by each row index. With rows 1 and 4 selected,
    /// the command receives 2, then 1 and 4, with each index given once.
    /// </summary>
    private void OnDeleteSize(object sender, EventArgs args)
    {
      HashSet<int> selectedRows = new HashSet<int>(m_tableView.SelectedRows);
      int size = selectedRows.Count;
      string script = $"_{DeleteGradingSizeCmd.Instance.EnglishName} {size}";
      foreach(var rowIndex in selectedRows)
      {
        script += " " + rowIndex;
      }
      RhinoApp.RunScript(script, false);
    }
    /// <summary>
    /// Clears first, so the grid stays empty when the document has no grade processor or table.
    /// Fixed columns and headers are added before the data, and group columns after SetDataStore in
    /// group order, so column group indices match the stored targets.
    /// </summary>
    private void RefreshTable()
    {
      m_tableView.Clear();
      if (!GradeProcessor.ExistsForDoc(m_doc))
        return;
      var gradingInfo =  GradeProcessor.FromDoc(m_doc).Table;
      if (gradingInfo == null)
        return;

      m_inhibitEvents = true;

      m_tableView.AddColumns();
      m_tableView.Columns[0].HeaderText = I18n.Tr("Size");
      m_tableView.Columns[1].HeaderText = I18n.Tr("Code");
      m_tableView.Columns[2].HeaderText = I18n.Tr("Upper Length");
      m_tableView.Columns[3].HeaderText = I18n.Tr("Upper Width");
      m_tableView.Columns[4].HeaderText = I18n.Tr("Sole Length");
      m_tableView.Columns[5].HeaderText = I18n.Tr("Sole Width");

      m_tableView.SetDataStore(m_doc, gradingInfo);
      m_tableView.SetColumnsVisibility(m_showDimension.Checked.GetValueOrDefault());

      for(int i = 0; i < gradingInfo.Groups.Count; i++)
      {
        var group = gradingInfo.Groups[i];
        m_tableView.AddGroupColumn(group.Name);
      }

      m_inhibitEvents = false;
    }
    
    /// <summary>
    /// Must run before the constructor attaches handlers, since it creates every control they use.
    /// The null in the button row is an expanding gap that keeps the fittings button apart from the
    /// rest, and the grid row takes the extra height.
    /// </summary>
    public void InitializeComponent()
    {
      // Initialize the panel
      Padding = EtoUtils.DialogPadding;
      Bitmap genTableBmp = UXUtils.GetEtoBitmap("ic_panel_generate_grading_table", false);
      m_generateBtn = new CustomImageButton(genTableBmp);

      Bitmap editTableBmp = UXUtils.GetEtoBitmap("ic_panel_edit-grading-table", false);
      m_editBtn = new CustomImageButton(editTableBmp);

      Bitmap deleteTableBmp = UXUtils.GetEtoBitmap("ic_panel_delete_gradingtable", false);
      m_deleteTableBtn = new CustomImageButton(deleteTableBmp);

      Bitmap newGroupBmp = UXUtils.GetEtoBitmap("ic_grade_group_add", false);
      m_newGroupBtn = new CustomImageButton(newGroupBmp);

      Bitmap groupRenameBmp = UXUtils.GetEtoBitmap("ic_grade_group_rename", false);
      m_groupRenameBtn = new CustomImageButton(groupRenameBmp);

      Bitmap groupDeleteBmp = UXUtils.GetEtoBitmap("ic_grade_group_delete", false);
      m_groupDeleteBtn = new CustomImageButton(groupDeleteBmp);

      m_showDimension = new CheckBox
      {
        Checked = true
      };

      m_showDimImage = new ImageView();
      m_showDimImage.Image = UXUtils.GetEtoBitmap("ic_panel_toggle_dimension_cols", false);

      Bitmap showFittingsBmp = UXUtils.GetEtoBitmap("ic_show_fitting_16", false);
      m_showFittingsBtn = new CustomImageButton(showFittingsBmp);

      m_tableView = new SizeGrid();
      m_tableView.Visible = false;


      // Create a table layout and add the above controls to it
      var buttonLayout = TableLayout.Horizontal(
          m_generateBtn,
          m_editBtn,
          m_deleteTableBtn,
          m_newGroupBtn,
          m_groupRenameBtn,
          m_groupDeleteBtn,
          m_showDimension,
          m_showDimImage,
          null,
          m_showFittingsBtn
        );

      var tableLayout = new TableLayout();
      tableLayout.Spacing = new Size(EtoUtils.DialogPadding, EtoUtils.DialogPadding);

      // Add the table layout to the panels content
      tableLayout.Rows.Add(buttonLayout);
      tableLayout.Rows.Add(new TableRow(m_tableView){ ScaleHeight = true });
      Content = tableLayout;      
    }


  }
}
