/*
 * Shows each size's upper and sole length and width increments in an editable grid. On OK it
 * writes them back into the processor's size table and regenerates every size from the sample
 * size. The constructor order matters: InitializeComponent builds the columns and records their
 * indices, LocalizeForm uses those indices for headers, FillForm loads one IncrementsGridItem per
 * size, and MapEvents hooks the buttons, the R key and edit propagation. Editing one cell copies
 * its value to the other selected rows in the same column. Grid edits reach the table only through
 * OK.
 */
using IxdeTo.Grade;
using Eto.Forms;
using I18N = IxdeTo.I18n;
using System.Linq;
using System.Collections.Generic;
using Eto.Drawing;
using Rhino.Geometry;
using IxdeTo;

namespace FenreRio.UX
{
  internal class AddIncrementDialog : PatternNodeEtoDialog
  {
    private GradeProcessor m_proc;
    /// <summary>
    /// Set while OnCellEdited copies values to other rows, so that any nested CellEdited raised
    /// meanwhile returns at once.
    /// </summary>
    private bool m_isEditing = false;
    /// <summary>
    /// Assigned in InitializeComponent from Columns.Count before each Add, giving 0 size, 1 upper
    /// length, 2 upper width, 3 sole length, 4 sole width.
    /// </summary>
    private int m_sizeColIdx;
    private int m_upperLenColIdx;
    private int m_upperWidColIdx;
    private int m_soleLenColIdx;
    private int m_soleWidColIdx;
    private GridView m_tableView = new GridView { ID = "m_tableView" };
    private Button m_okBtn = new Button { ID = "m_okBtn" };
    private Button m_resetBtn = new Button { ID = "m_resetBtn" };

    public AddIncrementDialog(GradeProcessor gradeProc)
    {
      InitializeComponent();
      LocalizeForm();

      MinimumSize = new Size(210, 300);
      m_proc = gradeProc;
      // FillForm reads m_proc, so it must come after the assignment above.
      FillForm();
      MapEvents();
    }

    public override void SetDefaultButton()
    {
      DefaultButton = m_okBtn;
    }

    protected void LocalizeForm()
    {
      Title = I18N.Tr("Increments for sizes"); 
      m_resetBtn.Text = I18N.Tr("Restore default"); 

      m_okBtn.Text = I18N.Tr("OK");
      m_tableView.Columns[m_sizeColIdx].HeaderText = I18N.Tr("Size") ;
      m_tableView.Columns[m_upperLenColIdx].HeaderText =I18N.Tr("Upper Length") ;
      m_tableView.Columns[m_upperWidColIdx].HeaderText = I18N.Tr("Upper Width");
      m_tableView.Columns[m_soleLenColIdx].HeaderText = I18N.Tr("Sole Length");
      m_tableView.Columns[m_soleWidColIdx].HeaderText = I18N.Tr("Sole Width");
    }

    protected override void FillForm()
    {
      var sampleSize = m_proc.Table.SampleSizeName;
      var items = new List<SizeGridItem>();
      for (int i = 0; i < m_proc.Table.Sizes.Count; i++)
      {
        var size = m_proc.Table.Sizes[i];
        // The row is flagged as the sample when its name equals the table's sample size name; i
        // keeps the row's position in the table.
        var item = new IncrementsGridItem(size, size.Name == sampleSize, i);
        items.Add(item);
      }

      // Replaces the whole store with fresh items built from the table, which is how Reset drops
      // unsaved grid edits.
      m_tableView.DataStore = items;
    }

    protected override void MapEvents()
    {
      m_okBtn.Click += OnOkClicked;
      m_resetBtn.Click += OnResetClicked;
      m_tableView.CellEdited += OnCellEdited;
      // R goes through the button, so it gets the same confirmation prompt as a click.
      MapKey(Keys.R, () => { m_resetBtn.PerformClick(); });
    }

    protected void OnCellEdited(object s, GridViewCellEventArgs e)
    {
      if (m_isEditing)
        return;

      // Propagation runs only once the grid no longer reports an edit in progress.
      if (m_tableView.IsEditing)
      {
        return;
      }

      // change all selected rows in this column to the value that the edited cell uses
      if (m_tableView.SelectedRow < 0)
        return;

      var row = e.Item as IncrementsGridItem;
      if (row == null)
      {
        return;
      }

      m_isEditing = true;
      // Example: rows 1, 3 and 4 are selected and row 3's Sole Length is edited; rows 1 and 4 take
      // row 3's value and are reloaded one by one, and row 3 is skipped by j != row. An edit in
      // the size column matches no branch, but the other selected rows are still reloaded.
      var rows = new List<object>(m_tableView.DataStore);
      foreach (var i in m_tableView.SelectedRows)
      {
        var j = rows[i] as IncrementsGridItem;
        if (j != null && j != row)
        {
          if (e.Column == m_upperLenColIdx)
          {
              j.UpperLength = row.UpperLength;
          }
          else if (e.Column == m_soleLenColIdx)
          {
              j.SoleLength = row.SoleLength;
          }
          else if (e.Column == m_upperWidColIdx)
          {
              j.UpperWidth = row.UpperWidth;
          }
          else if (e.Column == m_soleWidColIdx)
          {
              j.SoleWidth = row.SoleWidth;
          }

          m_tableView.ReloadData(i);
        }
      }
      m_isEditing = false;
    }

    private void OnResetClicked(object sender, System.EventArgs e)
    {
      var result = MessageBox.Show(I18N.Tr("Restore to default values?"), I18N.Tr("Restore increments"), MessageBoxButtons.YesNo);
      if (result != DialogResult.Yes)
        return;

      FillForm();
      m_tableView.Focus();
    }

    private void OnOkClicked(object s, System.EventArgs e)
    {
      // map from the UI to the table
      foreach (IncrementsGridItem item in m_tableView.DataStore)
      {
        string sizeName = item.SizeName;
        SizeItem sizeItem = m_proc.Table.GetSizeItem(sizeName);
        if (sizeItem == null)
        {
          // Returns without closing; increments of rows earlier in the loop are already written to
          // the table.
          Logger.Error($"Cannot find size with name {sizeName}");
          return;
        }

        double upperLength = item.UpperLength;
        double upperWidth = item.UpperWidth;
        double soleLength = item.SoleLength;
        double soleWidth = item.SoleWidth;
        // X carries the length and Y the width, matching how IncrementsGridItem reads them.
        sizeItem.UpperIncrement = new Point2d(upperLength, upperWidth);
        sizeItem.SoleIncrement = new Point2d(soleLength, soleWidth);
      }

      // calculate all size values from the increments
      var sampleSize = m_proc.Table.GetSampleSizeItem();
      // Runs after every increment is stored, using the sample size's current upper and sole
      // dimensions as the base.
      m_proc.Table.RegenSizesFromIncrements(new Point2d(sampleSize.UpperLength, sampleSize.UpperWidth), new Point2d(sampleSize.SoleLength, sampleSize.SoleWidth));

      DialogResult = DialogResult.Ok;
      Close();
    }

    /// <summary>
    /// Clears and rebuilds all five columns. Each index is read from Columns.Count just before its
    /// Add, which ties LocalizeForm and OnCellEdited to this exact order.
    /// </summary>
    private void InitializeComponent()
    {
      // clear any existing columns
      m_tableView.Columns.Clear();

      m_tableView.DataStore = new List<SizeGridItem> { };

      // size name column
      m_sizeColIdx = m_tableView.Columns.Count;
      var sizeNameCell = new NonEditableSizeNameCell();
      var sizeNameColumn = new GridColumn { ID = "size", Width = 50, DataCell = sizeNameCell, Editable = false, Sortable = false };
      m_tableView.Columns.Add(sizeNameColumn);

      // the upper increment grids
      m_upperLenColIdx = m_tableView.Columns.Count;
      var upperLengthCell = new IncrementCell("UpperLength");
      var upperLengthColumn = new GridColumn { ID = "upperLengthInc", DataCell = upperLengthCell, Width = 75, Sortable = false, AutoSize = true };
      m_tableView.Columns.Add(upperLengthColumn);

      m_upperWidColIdx = m_tableView.Columns.Count;
      var upperWidthCell = new IncrementCell("UpperWidth");
      var upperWidthColumn = new GridColumn { ID = "upperWidthInc", DataCell = upperWidthCell, Width = 75, Sortable = false, AutoSize = true };
      m_tableView.Columns.Add(upperWidthColumn);

      // the sole increment grids
      m_soleLenColIdx = m_tableView.Columns.Count;
      var soleLengthCell = new IncrementCell("SoleLength");
      var soleLengthColumn = new GridColumn { ID = "soleLengthInc", DataCell = soleLengthCell, Width = 75, Sortable = false, AutoSize = true };
      m_tableView.Columns.Add(soleLengthColumn);

      m_soleWidColIdx = m_tableView.Columns.Count;
      var soleWidthCell = new IncrementCell("SoleWidth");
      var soleWidthColumn = new GridColumn { ID = "soleWidthInc", DataCell = soleWidthCell, Width = 75, Sortable = false, AutoSize = true };
      m_tableView.Columns.Add(soleWidthColumn);

      m_tableView.AllowMultipleSelection = true;
      
      var layout = EtoUtils.CreateTableLayout();
      layout.Rows.Add(new TableRow(m_tableView) { ScaleHeight = true});
      layout.Rows.Add(TableLayout.Horizontal(EtoUtils.ControlSpacing, null, m_resetBtn, m_okBtn));

      Resizable = true;
      Size = new Size(620, 700);
      Padding = EtoUtils.DialogPadding;
      Content = layout;
    }
  }
}
