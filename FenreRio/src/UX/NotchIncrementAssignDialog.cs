/*
 * Shows one grid row per size of the grade table, each holding a notch's width, height and radius
 * increments for that size. SetDataStore builds the rows, taking their starting values from the
 * first node only. OnCellEdited copies an edited value to every other selected row, so a multi-row
 * selection can be set in one edit. UpdateNodes then writes every row's values back into every
 * node, keyed by size name.
 */
using Eto.Forms;
using IxdeTo;
using IxdeTo.Grade;
using System.Collections.Generic;

namespace FenreRio.UX
{
    internal class NotchIncrementAssignDialog : GradeNodeIncrementDialog
    {
        /// <summary>
        /// Filled by the constructor from the passed nodes; SetDataStore reads entry 0, so an empty
        /// node list makes it throw.
        /// </summary>
        List<NotchNode> m_nodes = new List<NotchNode>();
        /// <summary>
        /// Row objects in table order; a grid row index is also the index into this list, which
        /// OnCellEdited relies on.
        /// </summary>
        List<NotchSizeGridItem> m_dataStore = new List<NotchSizeGridItem>();
        public NotchIncrementAssignDialog(List<PatternNode> nodes) : base(nodes)
        {
            Title = I18n.Tr("Notch increment assignment");
            MinimumSize = new Eto.Drawing.Size(400, 300);
            foreach (var node in nodes)
            {
                m_nodes.Add(node as NotchNode);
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
            m_incDataView.Columns.Add(new GridColumn { HeaderText = I18n.Tr("Width increment"), DataCell = new IncrementCell(nameof(NotchSizeGridItem.WidthIncrement)) });
            m_incDataView.Columns.Add(new GridColumn { HeaderText = I18n.Tr("Height increment"), DataCell = new IncrementCell(nameof(NotchSizeGridItem.HeightIncrement)) });
            m_incDataView.Columns.Add(new GridColumn { HeaderText = I18n.Tr("Radius increment"), DataCell = new IncrementCell(nameof(NotchSizeGridItem.SmoothRadius)) });

        }
        /// <summary>
        /// Propagates the value just edited in one row to all selected rows. For example, editing
        /// the height in row 2 while rows 0, 2 and 4 are selected sets rows 0, 2 and 4 to row 2's
        /// height and reloads each of them.
        /// </summary>
        protected void OnCellEdited(object s, GridViewCellEventArgs e)
        {
            int index = e.Row;
            // A row of -1 has no item in the list, so there is nothing to read or copy.
            if (index == -1) return;
            var data = m_dataStore[index];

            var selectedRows = new List<int>(m_incDataView.SelectedRows);
            // With one row or none selected there is no other row to copy to.
            if (selectedRows.Count <= 1) return;
            if (e.Column == 1)
            {
                foreach (var id in selectedRows)
                {
                    m_dataStore[id].WidthIncrement = data.WidthIncrement;
                    m_incDataView.ReloadData(id);
                }
            }
            if (e.Column == 2)
            {
                foreach (var id in selectedRows)
                {
                    m_dataStore[id].HeightIncrement = data.HeightIncrement;
                    m_incDataView.ReloadData(id);
                }
            }
            // Column 3 is the radius column, bound by name to SmoothRadius, which the copy
            // here also goes through.
            if (e.Column == 3)
            {
                foreach (var id in selectedRows)
                {
                    m_dataStore[id].SmoothRadius = data.SmoothRadius;
                    m_incDataView.ReloadData(id);
                }
            }

        }
        /// <summary>
        /// Each size's index in the table becomes its row index, and a row is marked as the sample
        /// when its size name equals the table's sample size name.
        /// </summary>
        protected override void SetDataStore()
        {
            var node = m_nodes[0];
            for (var ctr = 0; ctr < m_table.Sizes.Count; ctr++)
            {
                var size = m_table.Sizes[ctr];
                var sample = m_table.SampleSizeName == size.Name;
                var item = new NotchSizeGridItem(size, sample, ctr, node);
                m_dataStore.Add(item);
            }

            // The list is fully built before being handed to the grid.
            m_incDataView.DataStore = m_dataStore; 
        }
        /// <summary>
        /// All nodes get the same values for every size, so increments that differed between nodes
        /// are replaced by the grid's values, which started from the first node.
        /// </summary>
        protected override void UpdateNodes()
        {
            foreach (var node in m_nodes)
            {
                foreach (var data in m_dataStore)
                {
                    node.SetRadiusIncrement(data.SmoothRadius, data.SizeName);
                    node.SetWidthIncrement(data.WidthIncrement, data.SizeName);
                    node.SetHeightIncrement(data.HeightIncrement, data.SizeName);
                }
            }
        }

        /// <summary>
        /// One grid row: the base size data plus the three increments, which the grid columns bind
        /// to by property name.
        /// </summary>
        class NotchSizeGridItem : SizeGridItem
        {
            private double m_heightIncrement;
            private double m_widthIncrement;
            private double m_radius;
            public double WidthIncrement
            {
                get
                {
                    return m_widthIncrement;
                }
                set
                {
                    m_widthIncrement = value;
                }
            }
            public double HeightIncrement
            {
                get
                {
                    return m_heightIncrement;
                }
                set
                {
                    m_heightIncrement = value;
                }
            }
            public double SmoothRadius
            {
                get
                {
                    return m_radius;
                }
                set
                {
                    m_radius = value;
                }
            }
            /// <summary>
            /// Starting values are the given node's increments for this size, looked up by size
            /// name.
            /// </summary>
            public NotchSizeGridItem(SizeItem size, bool isSampleSize, int index, NotchNode node) : base(size, isSampleSize, index)
            {
                m_radius = node.GetSmoothRadiusIncrement(size.Name);
                m_widthIncrement = node.GetWidthIncrement(size.Name);
                m_heightIncrement = node.GetHeightIncrement(size.Name);
            }
        }

    }
}
