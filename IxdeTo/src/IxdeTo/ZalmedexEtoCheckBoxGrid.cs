using Eto.Drawing;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

#nullable enable

namespace IxdeTo
{
    /// <summary>
    /// Delegate to display a "check box" as a cell
    /// </summary>
    public class ZalmedexEnableCheckBoxCell : CustomCell
    {
        private GridView? m_owner;
        public ZalmedexEnableCheckBoxCell(GridView owner)
        {
            m_owner = owner;
        }

        protected override Control OnCreateCell(CellEventArgs args)
        {
            var check = new CheckBox();
            // The item may be null when the row does not hold an ICheckable; binding against a
            // null context is left to Eto.
            ICheckable? item = args.Item as ICheckable;

            // create our checkbox with default configuration
            check.DataContext = item;

            // bind the checkbox to the item's Enabled and Checked properties through the data context
            check.BindDataContext<bool>("Enabled", "Enabled", DualBindingMode.OneWay);

            // Both bindings are one way, so clicking the box never writes Checked back; the grid's
            // click handler changes the items instead.
            check.BindDataContext<bool>("Checked", "Checked", DualBindingMode.OneWay);

            return check;
        }

        protected override string? OnGetIdentifier(CellEventArgs args)
        {
            ICheckable? item = args.Item as ICheckable;

            if (null != item)
            {
                // The identifier comes from the item's hash code, so rows with different items get
                // different cached cells, while rows whose items hash alike may reuse one cell.
                return item.GetHashCode().ToString();
            }

            // With no item, every such row shares the empty identifier and its cell.
            return "";
        }
    }

    /// <summary>
    /// Modified version of the <see cref="GridCellMouseEventArgs"/> since we
    /// need to get info about the clicked row and the item reference inside
    /// also, it needs a reference to it's host grid
    /// </summary>
    public class ZalmedexGridItemCheckedChangedEventArgs : EventArgs
    {
        public ZalmedexCheckBoxGrid<ICheckable> Grid { get; }
        public int ClickedRow { get; }
        public ICheckable Item { get; }
        public ZalmedexGridItemCheckedChangedEventArgs(ZalmedexCheckBoxGrid<ICheckable> grid, int clickedRow, ICheckable item)
        {
            Grid = grid;
            ClickedRow = clickedRow;
            Item = item;
        }
    }

    public class ZalmedexCheckBoxGrid<T> : GridView<T> where T : class, ICheckable, INotifyPropertyChanged
    {
        private ZalmedexCheckBoxGridItemCollection<T> m_items;
        private CheckBox m_selectAllChk;
        private bool m_inhibitEvents;

        public event EventHandler<ZalmedexGridItemCheckedChangedEventArgs>? ItemChecked;

        /// <summary>
        /// A check box column and a column showing the items' property textProperty; the
        /// selectAll box (may be null) checks or unchecks every item.
        /// </summary>
        public ZalmedexCheckBoxGrid(string textProperty, CheckBox? selectAll)
        {
            m_items = new ZalmedexCheckBoxGridItemCollection<T>(this);
            DataStore = m_items;
            Columns.Add(new GridColumn { DataCell = new ZalmedexEnableCheckBoxCell(this), Editable = false, Sortable = false, Resizable = false, Width = 20 });
            Columns.Add(new GridColumn { DataCell = new TextBoxCell(textProperty), Editable = false, Sortable = false });
            CellClick += OnCellClick;
            m_selectAllChk = selectAll!;
            if (m_selectAllChk != null)
            {
                m_selectAllChk.CheckedChanged += OnSelectAllCheckedChanged;
            }
        }

        /// <summary>
        /// True when the grid has no items, because the loop never runs.
        /// </summary>
        public bool AllChecked
        { get
            {
                foreach (T item in m_items)
                {
                    if (!item.Checked)
                    {
                        return false;
                    }
                }

                return true;
        }
        }

        /// <summary>
        /// Returns null instead of throwing when the index is out of range.
        /// </summary>
        public T? ItemAt(int index)
        {
            if (index >= 0 && index < m_items.Count)
            {
                return m_items[index];
            }

            return null;
        }

        /// <summary>
        /// List of items that are checked
        /// </summary>
        public IEnumerable<T> CheckedItems
        {
            get
            {
                List<T> checkedItems = new List<T>();
                foreach (T item in m_items)
                {
                    if (item.Checked)
                    {
                        checkedItems.Add(item);
                    }
                }

                return checkedItems;
            }
        }

        /// <summary>
        /// Add an item to the list control
        /// </summary>
        /// <param name="item"></param>
        public void AddItem(T item)
        {
            m_items.Add(item);
            // The grid subscribes only to items added here; an item placed into m_items another
            // way never refreshes its row or raises ItemChecked.
            item.CheckedChanged += OnItemChecked;
        }

        /// <summary>
        /// Mouse was clicked on a cell
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnCellClick(object sender, GridCellMouseEventArgs e)
        {
            var items = SelectedItems;
            // A click on no row (row -1) has no item and is ignored.
            if (e.Column == 0 && e.Item is ICheckable wasClicked) //checked column
            {
                // When several rows are selected and the clicked one is among them, every selected
                // row takes the inverse of the clicked row's old state; a click on an unselected
                // row changes nothing here.
                bool newCheckStatus = !wasClicked.Checked;

                var wasClickedIsSelected = false;
                foreach (T item in items)
                {
                    if (item == wasClicked)
                    {
                        wasClickedIsSelected = true;
                        break;
                    }
                }

                if (wasClickedIsSelected)
                {
                    foreach (T item in items)
                    {
                        item.Checked = newCheckStatus;
                    }
                }
            }
        }

        /// <summary>
        /// Item has changed it's checked status
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnItemChecked(object sender, ZalmedexGridItemCheckedChangedEventArgs e)
        {
            // The row refresh and ItemChecked run even during a select-all pass; only the
            // select-all box update below is skipped.
            ReloadData(e.ClickedRow);
            ItemChecked?.Invoke(sender, e);

            // If this was from a programmed check change (select all button), 
            // we don't want to re-change the SelectAll button state
            if (m_inhibitEvents)
            {
                return;
            }

            // Update the "all" check status
            bool allChecked = true;
            foreach (T item in m_items)
            {
                allChecked &= item.Checked;
                if (!allChecked)
                {
                    break;
                }
            }

            // Are there any selected checkboxes for this?
            if (m_selectAllChk != null)
            {

                // The flag stops OnSelectAllCheckedChanged from pushing this computed state back
                // onto every item.
                m_inhibitEvents = true;
                m_selectAllChk.Checked = allChecked;
                m_inhibitEvents = false;
            }
        }

        /// <summary>
        /// User clicked the SelectAll check box, set all checkboxes to the same state
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnSelectAllCheckedChanged(object sender, EventArgs e)
        {
            // If this was from a programmed check change (item checked), 
            // we don't want to re-select all the items
            if (m_inhibitEvents)
            {
                return;
            }

            // Each item fires OnItemChecked while the loop runs; the flag keeps those calls from
            // changing the select-all box partway through.
            m_inhibitEvents = true;
            for(int i = 0; i < m_items.Count; i++)
            {
                // An indeterminate select-all box (null) counts as unchecked.
                m_items[i].Checked = m_selectAllChk.Checked ?? false;
            }

            m_inhibitEvents = false;
        }

        /// <summary>
        /// Call after changing items with BlockEvents set, because those changes never reach
        /// OnItemChecked.
        /// </summary>
        public void UpdateCheckedAll()
        {
            if (m_selectAllChk != null)
            {
                m_inhibitEvents = true;
                m_selectAllChk.Checked = AllChecked;
                m_inhibitEvents = false;
            }
        }
    }
}
