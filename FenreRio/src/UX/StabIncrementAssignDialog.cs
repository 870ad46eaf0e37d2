/*
 * Two dialogs show one grid row per size of m_table and let the user set increments for a set of
 * stab nodes or stab intersection nodes. Each dialog reads its starting values from the first node
 * only. When several rows are selected, an edit in the radius column is copied to every selected
 * row. UpdateNodes writes every row to every node, so all nodes end up with the same increments
 * for each size.
 */
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using IxdeTo.Grade;

namespace FenreRio.UX;

internal class StabIncrementAssignDialog : GradeNodeIncrementDialog
{
  private List<StabNode> m_nodes = new();

  private List<StabSizeGridItem> m_dataStore = new();

  public StabIncrementAssignDialog(List<PatternNode> nodes) : base(nodes)
  {
    Title = I18n.Tr("Stab increment assignment");
    MinimumSize = new Size(300, 300);

    foreach (var n in nodes)
    {
      // Each input node is cast with as, so list positions match the input order.
      m_nodes.Add(n as StabNode);
    }

    FillForm();

    m_incDataView.CellEdited += OnCellEdited;
  }
  public override void SetDefaultButton()
  {
    DefaultButton = m_okBtn;
  }
  /// <summary>
  /// Appended after the base columns; OnCellEdited expects the radius column at index 2.
  /// </summary>
  protected override void AddSpecificColumns()
  {
    m_incDataView.Columns.Add(new GridColumn
    {
      HeaderText = I18n.Tr("Count increment"),
      DataCell = new DropDownCell(m_incDataView)
    });

    m_incDataView.Columns.Add(new GridColumn
    {
      HeaderText = I18n.Tr("Radius increment"),
      DataCell = new IncrementCell(nameof(StabSizeGridItem.RadiusIncrement))
    });
  }
  
  /// <summary>
  /// Copies only the radius increment. With one or no rows selected, nothing is copied.
  /// </summary>
  private void OnCellEdited(object s, GridViewCellEventArgs e)
  {
    // A row of -1 would index outside m_dataStore.
    if (e.Row == -1)
      return;

    var item = m_dataStore[e.Row];
    var rows = new List<int>(m_incDataView.SelectedRows);
    if (rows.Count <= 1)
      return;

    if (e.Column == 2)
    {
      foreach (var r in rows)
      {
        m_dataStore[r].RadiusIncrement = item.RadiusIncrement;
        m_incDataView.ReloadData(r);
      }
    }
  }

  protected override void SetDataStore()
  {
    // For sizes S, M and L this builds rows 0 to 2, flagging the row whose name equals
    // SampleSizeName as the sample size.
    var n = m_nodes[0];

    for (int i = 0; i < m_table.Sizes.Count; i++)
    {
      var s = m_table.Sizes[i];

      var item = new StabSizeGridItem(s, m_table.SampleSizeName == s.Name, i, n.GetObjCountIncrement(s.Name),
        n.GetRadiusIncrement(s.Name));

      m_dataStore.Add(item);
    }

    m_incDataView.DataStore = m_dataStore;
  }

  /// <summary>
  /// Values are written per size name, so a size missing from the table is left unchanged on the
  /// nodes.
  /// </summary>
  protected override void UpdateNodes()
  {
    foreach (var n in m_nodes)
    {
      foreach (var ds in m_dataStore)
      {
        n.SetObjCountIncrement(ds.ObjCountIncrement, ds.SizeName);
        n.SetRadiusIncrement(ds.RadiusIncrement, ds.SizeName);
      }
    }
  }

  #region Helper classes

  /// <summary>
  /// Adds a radius increment to the count increment carried by DecoSizeGridItem.
  /// </summary>
  internal class StabSizeGridItem : DecoSizeGridItem
  {
    private double m_radiusIncrement;

    public double RadiusIncrement
    {
      get => m_radiusIncrement;
      set => m_radiusIncrement = value;
    }

    public StabSizeGridItem(SizeItem size, bool isSampleSize, int index, int increment, double radiusInc)
      : base(size, isSampleSize, index, increment)
    {
      m_radiusIncrement = radiusInc;
    }
  }
  #endregion
}


/// <summary>
/// Same flow as the stab dialog, but for intersection nodes and with a radius increment only.
/// </summary>
internal class StabIsectIncrementAssignDialog : GradeNodeIncrementDialog
{
  private List<StabIntersectionNode> m_nodes = new();

  private List<StabIsectSizeGridItem> m_dataStore = new();

  public StabIsectIncrementAssignDialog(List<PatternNode> nodes) : base(nodes)
  {
    Title = I18n.Tr("Stab radius increment assignment");
    ID = nameof(StabIsectIncrementAssignDialog);

    foreach (var n in nodes)
    {
      m_nodes.Add(n as StabIntersectionNode);
    }

    FillForm();

    m_incDataView.CellEdited += OnCellEdited;
  }

  public override void SetDefaultButton()
  {
    DefaultButton = m_okBtn;
  }
  /// <summary>
  /// The only added column; OnCellEdited expects it at index 1.
  /// </summary>
  protected override void AddSpecificColumns()
  {
    m_incDataView.Columns.Add(new GridColumn
    {
      HeaderText = I18n.Tr("Radius Increment"),
      DataCell = new IncrementCell(nameof(StabIsectSizeGridItem.RadiusIncrement))
    });
  }

  protected void OnCellEdited(object s, GridViewCellEventArgs e)
  {
    if (e.Row == -1)
      return;

    var item = m_dataStore[e.Row];
    var rows = new List<int>(m_incDataView.SelectedRows);
    if (rows.Count <= 1)
      return;

    if (e.Column == 1)
    {
      foreach (var r in rows)
      {
        m_dataStore[r].RadiusIncrement = item.RadiusIncrement;
        m_incDataView.ReloadData(r);
      }
    }
  }

  /// <summary>
  /// Each row reads its radius increment from the first node inside its constructor.
  /// </summary>
  protected override void SetDataStore()
  {
    var n = m_nodes[0];

    for (int i = 0; i < m_table.Sizes.Count; i++)
    {
      var s = m_table.Sizes[i];

      var item = new StabIsectSizeGridItem(s, m_table.SampleSizeName == s.Name, i, n);

      m_dataStore.Add(item);
    }

    m_incDataView.DataStore = m_dataStore;
  }

  protected override void UpdateNodes()
  {
    foreach (var n in m_nodes)
    {
      foreach (var ds in m_dataStore)
      {
        n.SetRadiusIncrement(ds.RadiusIncrement, ds.SizeName);
      }
    }
  }

  /// <summary>
  /// Grid row holding one size's radius increment, initialised from the given node.
  /// </summary>
  private class StabIsectSizeGridItem : SizeGridItem
  {
    private double m_radiusIncrement;

    public double RadiusIncrement
    {
      get => m_radiusIncrement;
      set => m_radiusIncrement = value;
    }

    public StabIsectSizeGridItem(SizeItem size, bool isSampleSize, int index, StabIntersectionNode node)
      : base(size, isSampleSize, index)
    {
      m_radiusIncrement = node.GetRadiusIncrement(size.Name);
    }
  }
}
