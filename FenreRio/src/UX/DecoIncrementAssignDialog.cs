/*
 * Dialog for assigning a per-size decoration count increment to one or more decoration nodes.
 * SetDataStore creates one DecoSizeGridItem per size of the dialog's table, seeded from the first
 * node. The grid's only specific column uses DropDownCell, whose button opens a menu of -5 to 5 or
 * steps the value with the Add and Subtract keys. UpdateNodes then writes every row's value to
 * every node under that row's size name.
 */
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using IxdeTo.Grade;
using System;
using System.Collections.Generic;

namespace FenreRio.UX
{
    /// <summary>
    /// Grid row carrying one size's count increment; the value is only held here until UpdateNodes
    /// copies it to the nodes.
    /// </summary>
    internal class DecoSizeGridItem : SizeGridItem
    {
        private int m_objCountIncrement;

        public int ObjCountIncrement 
        { 
            get => m_objCountIncrement;
            set => m_objCountIncrement = value;
        }

        public DecoSizeGridItem(SizeItem size, bool isSampleSize, int index, int increment) : base(size, isSampleSize, index)
        {
            m_objCountIncrement = increment;
        }
    }

    /// <summary>
    /// Custom cell that shows the row's increment on a button; the owner grid is kept so menu picks
    /// can reach its selected items and reload rows.
    /// </summary>
    internal class DropDownCell : CustomCell
    {
        GridView m_owner;
        /// <summary>
        /// Menu choices from -5 to 5 in steps of 1; the key handler clamps to the same bounds.
        /// </summary>
        readonly List<int> m_increments = new List<int> { -5, -4, -3, -2, -1, 0, 1, 2, 3, 4, 5 };

        public DropDownCell(GridView owner)
        {
            m_owner = owner;
        }

        /// <summary>
        /// The button text is bound to ObjCountIncrement with the row item as data context;
        /// OnConfigureCell also sets the text whenever the cell is shown.
        /// </summary>
        protected override Control OnCreateCell(CellEventArgs e)
        {
            var box = new Button();

            DecoSizeGridItem sizeItem = e.Item as DecoSizeGridItem;
            box.TextBinding.BindDataContext(nameof(DecoSizeGridItem.ObjCountIncrement));
            box.DataContext = sizeItem;
            

            box.Click += (object s, EventArgs evt) =>
            {
                var menu = new ContextMenu();
                foreach (var increment in m_increments)
                {
                    // Each menu item captures its own increment. A pick applies to every selected
                    // DecoSizeGridItem, not only the clicked row, so choosing 2 with three rows
                    // selected sets all three to 2.
                    var item = new ButtonMenuItem((sen, ev) =>
                    {
                        // 복수 선택이면 모두에 적용시킨다
                        foreach (var itemItem in m_owner.SelectedItems)
                        {
                            if (itemItem is DecoSizeGridItem decoItem)
                            {
                                decoItem.ObjCountIncrement = increment;
                                box.Invalidate();
                                m_owner.ReloadData(e.Row);
                            }
                        }
                    });
                    item.Text = increment.ToString();
                    menu.Items.Add(item);
                }
                menu.Show();
            };

            box.KeyDown += (object s, KeyEventArgs evt) =>
            {
                // Steps only this cell's item by one and stops at the ends: at 5 a plus press is
                // ignored, and at -5 a minus press is ignored. So 4 becomes 5, and a further press
                // leaves it at 5.
                if (evt.Key == Keys.Add || evt.Key == Keys.Subtract)
                {
                    int objCountIncrement = sizeItem.ObjCountIncrement;

                    if (evt.Key == Keys.Add && objCountIncrement == 5)
                        return;
                    if (evt.Key == Keys.Subtract && objCountIncrement == -5)
                        return;

                    int increased = evt.Key == Keys.Add ? objCountIncrement + 1 : objCountIncrement - 1;
                    sizeItem.ObjCountIncrement = increased;
                    box.Invalidate();
                    m_owner.ReloadData(m_owner.SelectedRow);
                }
            };

            return box;
        }

        /// <summary>
        /// Runs each time the cell is shown. Sample-size rows get bold text and selected rows use
        /// the system highlight colors. Other rows are filled with the size color for the sample
        /// row or the row color otherwise, and the text color is derived from that fill.
        /// </summary>
        protected override void OnConfigureCell(CellEventArgs e, Control control)
        {
            base.OnConfigureCell(e, control);

            DecoSizeGridItem item = e.Item as DecoSizeGridItem;
            if (item == null)
                return;

            var box = control as Button;
            if (box == null)
                return;

            box.Text = item.ObjCountIncrement.ToString();
            if(item.IsSampleSize)
            {
                box.Font = new Font(box.Font.FamilyName, box.Font.Size, FontStyle.Bold, FontDecoration.None);
            }

            if (e.CellState == CellStates.Selected)
            {
                box.BackgroundColor = SystemColors.Highlight;
                box.TextColor = SystemColors.HighlightText;
            }
            else
            {
                Color fill = item.IsSampleSize ? item.SizeColor : item.RowColor;
                box.BackgroundColor = fill;
                box.TextColor = Utility.GetForeEtoColorFromBack(fill);
            }
            box.Invalidate();
        }

        /// <summary>
        /// Eto reuses cell controls only among cells with the same identifier; here that is the
        /// size name, or an empty string when the item is not a DecoSizeGridItem.
        /// </summary>
        protected override string OnGetIdentifier(CellEventArgs args)
        {
            DecoSizeGridItem item = args.Item as DecoSizeGridItem;
            return item?.SizeName ?? "";
        }
    }

    internal class DecoIncrementAssignDialog : GradeNodeIncrementDialog
    {
        List<DecorationNode> m_nodes = new List<DecorationNode>();
        List<DecoSizeGridItem> m_dataStore = new List<DecoSizeGridItem>();

        public DecoIncrementAssignDialog(List<PatternNode> nodes) : base(nodes)
        {
            Title = I18n.Tr("Decoration count increment assignment");
            MinimumSize = new Size(400, 300);
            foreach (PatternNode node in nodes)
            {
                m_nodes.Add(node as DecorationNode);
            }

            FillForm();
        }

        public override void SetDefaultButton()
        {
            DefaultButton = m_okBtn;
        }

        protected override void AddSpecificColumns()
        {
            m_incDataView.Columns.Add(new GridColumn
            {
                HeaderText = I18n.Tr("Count increment"),
                DataCell = new DropDownCell(m_incDataView)
            });
        }

        protected override void SetDataStore()
        {
            // 모두 동일 정보일 것이다
            DecorationNode first = m_nodes[0];
            // node의 gradetable에서 알아오는 것이 아니라, m_table 에서 알아온다
            for (int i = 0; i < m_table.Sizes.Count; i++)
            {
                SizeItem size = m_table.Sizes[i];
                DecoSizeGridItem item = new DecoSizeGridItem(size, m_table.SampleSizeName == size.Name, i, first.GetObjCountIncrement(size.Name));
                m_dataStore.Add(item);
            }
            m_incDataView.DataStore = m_dataStore;
        }

        /// <summary>
        /// For each node, writes each row's count increment under that row's size name, so all
        /// nodes end with identical values.
        /// </summary>
        protected override void UpdateNodes()
        {
            foreach (DecorationNode node in m_nodes)
            {
                foreach (var item in m_dataStore)
                {
                    node.SetObjCountIncrement(item.ObjCountIncrement, item.SizeName);
                }
            }

        }
    }
}
