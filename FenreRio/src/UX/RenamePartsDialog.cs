/*
 * Shows each visible pattern part with its thumbnail, its current name and an editable new-name
 * cell, and collects the renames when OK is pressed. The rows hold values at three indexes: 0 is
 * the image, 1 is the old name and 2 is the new name. Both names start equal. On OK, or on Enter
 * in the grid, the rows whose two names differ are gathered into a dictionary the caller reads
 * through PartsToRename. The new-name column is widened to fill the grid once the dialog has been
 * shown.
 */
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using IxdeTo.Parts;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Rhino.UI;

namespace FenreRio.UX
{
  public class RenamePartsDialog : PatternNodeEtoDialog
  {
    #region Fields
    PartManager m_partMan;
    const int NameColumnWidth = 50;
    /// <summary>
    /// This is set only in RenameParts, so it stays null until OK is pressed.
    /// </summary>
    Dictionary<string, string> m_partsName;
    #endregion //Fields

    /// <summary>
    /// Returns a dictionary contains the renamed part,
    /// The key is the original name, and the value is the newly assigned name
    /// Return null if no part is renamed
    /// </summary>
    public Dictionary<string, string> PartsToRename
    {
      // After OK this dictionary holds only the rows whose text changed, so it may be empty.
      get { return m_partsName; }
    }

    #region Constructors
    /// <summary>
    /// The field initializers for m_iconsSize and m_resizableColumn run before this body, so
    /// InitializeComponent can use them.
    /// </summary>
    public RenamePartsDialog(PartManager partMan)
    {
      m_partMan = partMan;
      Resizable = true;

      InitializeComponent();
      LocalizeForm();
      FillForm();
      MapEvents();
    }
    #endregion //Constructors
    public override void SetDefaultButton()
    {
      DefaultButton = m_okBtn;
    }
    #region Events

    protected void LocalizeForm()
    {
      Title = I18n.Tr("Rename pattern part");
      m_okBtn.Text = I18n.Tr("OK");
    }

    protected override void FillForm()
    {
      var parts = m_partMan.GetPatternParts(PartManager.VisibleState.Visible);

      // The same scaled size serves as the thumbnail size and the icon column width.
      int size = Utility.ScalePixels(NodeSettings.PartIconSize);
      var tableItems = new ObservableCollection<GridItem>();
      foreach (var part in parts)
      {
        var thumbnOptions = new PartThumbnailOptions(size, -1.0, PartThumbnailOptions.Mark.None, false,false,null,false);
        Eto.Drawing.Bitmap img = part?.GetThumbnailFast(thumbnOptions).ToEto();
        // The old and new cells start with the same name, so untouched rows compare equal in
        // RenameParts and are left out.
        var newItem = new GridItem(img, part.Name, part.Name);
        tableItems.Add(newItem);
      }
      m_dataGridView.DataStore = tableItems;
      m_dataGridView.Invalidate();
    }

    /// <summary>
    /// This starts true so that size changes raised while the dialog is being set up are ignored
    /// until SafeOnShown clears it.
    /// </summary>
    bool m_inhibitResizeEvent = true;
    int m_iconsSize = Utility.ScalePixels(NodeSettings.PartIconSize);
    int m_oldNameColumnWidth = 100;
    #region Events
    /// <summary>
    /// Sever will invoke OnSizeChanged several times (4 to 5) during the initialization,
    /// which reset the column width back to its default value.
    /// so we inhibit resize event, and re-enable them when the dialog actually displayed
    /// </summary>
    protected override void SafeOnShown()
    {
      m_inhibitResizeEvent = false;
    }
    /// <summary>
    /// TextBoxCell(2) binds the cell to the new-name value at index 2 of each GridItem. This column
    /// is the one that OnSizeChanged resizes.
    /// </summary>
    GridColumn m_resizableColumn = new GridColumn
    {
      DataCell = new TextBoxCell(2),
      HeaderText = "New part name",
      Editable = true,
    };
    protected override void OnSizeChanged(EventArgs e)
    {
      if (m_inhibitResizeEvent)
      {
        return;
      }
      base.OnSizeChanged(e);
      // The column fills the width left after the icon and old-name columns. For example, a 400
      // grid width with 64 for icons and 100 for the old name gives 236.
      m_resizableColumn.Width = m_dataGridView.Width - m_iconsSize - m_oldNameColumnWidth;
    }

    protected override void MapEvents()
    {
      m_dataGridView.KeyDown += (s, e) =>
      {
        if (e.Key == Keys.Enter)
        {
          // Marking the key as handled stops the grid from processing Enter itself. PerformClick
          // then runs RenameParts through the OK button.
          e.Handled = true;
          m_okBtn.PerformClick();
        }
      };
      m_okBtn.Click += RenameParts;
    }
    /// <summary>
    /// Click to rename the pattern partd
    /// </summary>
    private void RenameParts(object sender, EventArgs e)
    {
      m_partsName = new Dictionary<string, string>();
      // The grid's data store is copied into a list before iterating, and entries that are not
      // GridItems are skipped.
      var dataStore = new List<object>(m_dataGridView.DataStore);

      foreach (var ds in dataStore)
      {
        if (ds is GridItem item)
        {
          string oldName = item.GetValue(1).ToString();
          string newName = item.GetValue(2).ToString();
          if (oldName != newName)
          {
            // Keyed by the old name, as in "Front" -> "Front Panel" when only the new cell was
            // edited.
            m_partsName.Add(oldName, newName);
          }
        }
      }
      DialogResult = DialogResult.Ok;
      Close();
    }
    #endregion //Events
    #endregion //Events

    #region UI
    private GridView m_dataGridView;
    private Button m_okBtn;

    /// <summary>
    /// A width of -1 leaves the size automatic. The table cell and row scale, so the grid takes all
    /// the extra space, and the null spacer right-aligns the OK button.
    /// </summary>
    private void InitializeComponent()
    {
      ID = "RenamePartsDialog";
      MinimumSize = new Eto.Drawing.Size(300, 300);
      this.Width = -1;
      Padding = 10;

      m_dataGridView = new GridView
      {
        ID = "m_dataGridView",
        RowHeight = 64,
        Height = 400,
        Width = -1,
      };
      // partBitmap
      m_dataGridView.Columns.Add(
        new GridColumn
        {
          DataCell = new ImageViewCell() { Binding = Eto.Forms.Binding.Property<GridItem, Image>(p => p.GetValue(0) as Image) },
          HeaderText = I18n.Tr("Part"),
          Width = m_iconsSize,
          Editable = false,
        }
      );

      // Part name
      m_dataGridView.Columns.Add(
        new GridColumn
        {
          DataCell = new TextBoxCell(1),
          HeaderText = I18n.Tr("Old part name"),
          AutoSize = true,
          Width = m_oldNameColumnWidth,
        }
      );

      m_dataGridView.Columns.Add(m_resizableColumn);

      m_okBtn = new Button { ID = "m_okBtn", Text = I18n.Tr("OK") };

      var tbl = new TableLayout();
      tbl.Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing);
      tbl.Rows.Add(
        new TableRow(
          new TableCell(m_dataGridView)
          {
            ScaleWidth = true,
          }
        )
        { ScaleHeight = true }
      );
      tbl.Rows.Add(
        TableLayout.Horizontal(
        null,
        m_okBtn)
      );
      Content = tbl;
    }
    #endregion //UI
  }
}
