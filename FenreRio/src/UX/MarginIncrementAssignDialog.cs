/*
 * Lets the user set a margin-offset increment per size for a group of margin nodes. Rows are built
 * once from the first node's per-size increments. Editing one cell copies the value to every other
 * selected row, and UpdateNodes writes every row's increment to every node, so all nodes end up
 * with identical per-size values.
 */
using Eto.Drawing;
using Eto.Forms;
using System.Collections.Generic;
using IxdeTo;
using IxdeTo.Grade;
using System;

namespace FenreRio.UX
{
  class MarginIncrementAssignDialog : GradeNodeIncrementDialog
  {
    private List<MarginNode> m_nodes = new List<MarginNode>();

    private class MarginSizeGridItem : SizeGridItem
    {
      private double m_increment;
      public double Increment { get => m_increment; set => m_increment = value; }

      public MarginSizeGridItem(SizeItem size, bool isSampleSize, int index, MarginNode node)
        : base(size, isSampleSize, index)
      {
        // Each row starts from the node's stored increment for that size name.
        m_increment = node.GetOffsetIncrement(size.Name);
      }
    }

    List<MarginSizeGridItem> m_dataStore = new List<MarginSizeGridItem>();
    public MarginIncrementAssignDialog(List<PatternNode> nodes) : base(nodes)
    {
      Title = I18n.Tr("Margin-offset increment assignment");
      ID = "MarginIncrementAssignDialog";
      MinimumSize = new Size(200, 300);

      foreach (PatternNode node in nodes)
      {
        m_nodes.Add(node as MarginNode);
      }
      FillForm();
      m_incDataView.CellEdited += OnCellEdited;
    }

    public override void SetDefaultButton()
    {
      DefaultButton = m_okBtn;
    }

    protected override void AddSpecificColumns()
    {
      m_incDataView.Columns.Add(new GridColumn()
      {
        HeaderText = I18n.Tr("Increment"),
        DataCell = new IncrementCell("Increment")
      });
    }

    private void EditFromTest(int row, int col, double value)
    {
      // Column 1 is taken as the increment column; edits to any other column are ignored.
      if (col != 1)
        return;
      m_dataStore[row].Increment = value;
    }

    private void OnCellEdit(int editedRow, int column)
    {
      if (editedRow == -1)
        return;
      MarginSizeGridItem editItem = m_dataStore[editedRow];
      List<int> rows = new List<int>(m_incDataView.SelectedRows);

      // A single-row edit needs no copying; with several rows selected the edited value goes to
      // all of them, e.g. editing row 2 to 0.5 with rows 2, 3 and 4 selected sets rows 3 and 4 to
      // 0.5 and reloads each.
      if (rows.Count <= 1)
        return;
      if (column == 1)
      {
        foreach (int row in rows)
        {
          m_dataStore[row].Increment = editItem.Increment;
          m_incDataView.ReloadData(row);
        }
      }
    }

    protected void OnCellEdited(object s, GridViewCellEventArgs e)
    {
      OnCellEdit(e.Row, e.Column);
    }

    protected override void SetDataStore()
    {
      // Only the first node supplies starting values; the sample size row is flagged by matching
      // its name to the table's sample size name.
      MarginNode node = m_nodes[0];

      for (int i = 0; i < m_table.Sizes.Count; i++)
      {
        SizeItem size = m_table.Sizes[i];
        MarginSizeGridItem item = new MarginSizeGridItem(size, (m_table.SampleSizeName == size.Name), i, node);
        m_dataStore.Add(item);
      }
      m_incDataView.DataStore = m_dataStore;
    }

    protected override void UpdateNodes()
    {
      foreach(var node in m_nodes)
      {
        foreach(var item in m_dataStore)
        {
          node.SetOffsetIncrement(item.Increment, item.SizeName);
        }
      }
    }
  }
}
