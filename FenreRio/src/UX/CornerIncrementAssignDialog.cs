/*
 * Dialog for assigning per-size A and B increments to one or more smooth-corner nodes.
 * SetDataStore builds one grid row per size of the dialog's table, seeded from the first node's
 * increments. Grid edits change only these rows, and UpdateNodes later writes every row's two
 * values to every node. When several rows are selected, editing one increment cell copies the
 * edited value into the same column of all selected rows.
 */
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using IxdeTo.Grade;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenreRio.UX
{
    internal class CornerIncrementAssignDialog: GradeNodeIncrementDialog
    {
        /// <summary>
        /// Filled in the constructor by casting each passed PatternNode, before FillForm runs;
        /// SetDataStore reads element 0 of it.
        /// </summary>
        List<SmoothCornerNode> m_nodes = new List<SmoothCornerNode>();
        List<CornerSizeGridItem> m_dataStore = new List<CornerSizeGridItem>();

        public CornerIncrementAssignDialog(List<PatternNode> nodes) : base(nodes)
        {
            Title = I18n.Tr("Smooth corner-increment assignment");
            ID = "CornerIncrementAssignDialog";
            MinimumSize = new Size(300, 300);
            foreach (PatternNode node in nodes)
            {
                m_nodes.Add(node as SmoothCornerNode);
            }

            FillForm();
            // Routes grid edits to OnCellEdit for the multi-row copy.
            m_incDataView.CellEdited += OnCellEdited;
        }

        public override void SetDefaultButton()
        {
            DefaultButton = m_okBtn;
        }

        void EditFromTest(int row, int col, double value)
        {
            if(col == 1)
            {
                m_dataStore[row].IncrementA = value;
            }
            if(col == 2)
            {
                m_dataStore[row].IncrementB = value;
            }
        }

        protected override void AddSpecificColumns()
        {
            m_incDataView.Columns.Add(new GridColumn
            {
                HeaderText = I18n.Tr("A increment"),
                DataCell = new IncrementCell(nameof(CornerSizeGridItem.IncrementA))
            });
            m_incDataView.Columns.Add(new GridColumn
            {
                HeaderText = I18n.Tr("B increment"),
                DataCell = new IncrementCell(nameof(CornerSizeGridItem.IncrementB))
            });
        }

        /// <summary>
        /// Every node gets the same values: for each node, each size row's A and B increments are
        /// set under that row's size name.
        /// </summary>
        protected override void UpdateNodes()
        {
            foreach (SmoothCornerNode node in m_nodes)
            {
                foreach (var item in m_dataStore)
                {
                    node.SetIncrementA(item.IncrementA, item.SizeName);
                    node.SetIncrementB(item.IncrementB, item.SizeName);
                }
            }
        }

        #region Grid Functions

        /// <summary>
        /// Column 1 is the A increment and column 2 the B increment. Returns early for no row (-1)
        /// or when at most one row is selected, since the edit has already landed in the edited
        /// row. Otherwise, editing row 2's A to 0.5 with rows 1 to 3 selected sets A = 0.5 in rows
        /// 1, 2 and 3 and reloads each of them.
        /// </summary>
        void OnCellEdit(int editedRow, int column)
        {
            if (editedRow == -1)
                return;

            CornerSizeGridItem dataRow = m_dataStore[editedRow] as CornerSizeGridItem;
            // 선택된 row들 모두 obj 값을 바꿔준다.
            List<int> selected = new List<int>(m_incDataView.SelectedRows);
            if (selected.Count <= 1)
                return;

            if (column == 1) //A
            {
                foreach (int index in selected)
                {
                    m_dataStore[index].IncrementA = dataRow.IncrementA;
                    m_incDataView.ReloadData(index);
                }
            }
            if (column == 2) //B
            {
                foreach (int index in selected)
                {
                    m_dataStore[index].IncrementB = dataRow.IncrementB;
                    m_incDataView.ReloadData(index);
                }
            }
        }

        EventHandler<GridCellMouseEventArgs> MyCellClick;
        protected void OnCellEdited(object s, GridViewCellEventArgs e)
        {
            OnCellEdit(e.Row, e.Column);
        }

        #endregion

        #region Basic Functions

        /// <summary>
        /// Rows follow the order of m_table.Sizes, each gets its index, and the sample-size row is
        /// flagged by a name match. Values come from the first node only.
        /// </summary>
        protected override void SetDataStore()
        {
            // 모두 동일 정보일 것이다
            SmoothCornerNode first = m_nodes[0];
            // node의 gradetable에서 알아오는 것이 아니라, m_table 에서 알아온다
            for (int i = 0; i < m_table.Sizes.Count; i++)
            {
                SizeItem size = m_table.Sizes[i];
                CornerSizeGridItem item = new CornerSizeGridItem(size, m_table.SampleSizeName == size.Name, i, first);
                m_dataStore.Add(item);
            }
            m_incDataView.DataStore = m_dataStore;
        }

        #endregion

        /// <summary>
        /// Row holding one size's A and B increments, read from the given node at construction and
        /// then edited in place by the grid.
        /// </summary>
        private class CornerSizeGridItem : SizeGridItem
        {
            double m_incrementA;
            public double IncrementB
            {
                get { return m_incrementB; }
                set { m_incrementB = value; }
            }
            double m_incrementB;

            public double IncrementA
            {
                get { return m_incrementA; }
                set { m_incrementA = value; }
            }

            public CornerSizeGridItem(SizeItem size, bool isSampleSize, int index, SmoothCornerNode node) : base(size, isSampleSize, index)
            {
                m_incrementA = node.GetIncrementA(size.Name);
                m_incrementB = node.GetIncrementB(size.Name);
            }
        }
    }
}
