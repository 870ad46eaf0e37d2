/*
 * Shows a headerless, borderless list in which each row is a checkbox plus text, and lets one
 * click on a checkbox change every enabled selected row at once. CheckBoxGrid keeps its Items list
 * as the view's DataStore. Each CheckBoxGridItem holds its state and text in a two-slot Values
 * array, and EnableCheckBoxCell binds a CheckBox for each row to the item. On mouse-up over the
 * checkbox column, the grid flips the rows and raises CheckedItemsChanged with the changed row
 * indices and their new values.
 */
using System;
using System.Collections.Generic;
using Eto.Forms;

namespace IxdeTo
{
    public class ItemsCheckedChangedEventArgs : EventArgs
    {
        private CheckBoxGrid m_checkBoxGrid;
        private readonly int m_clickedRow;
        public int ClickedRowIndex { get  { return m_clickedRow; } }
        /// <summary>
        /// Maps the changed row indices back to the grid's current Items and skips any index that
        /// is no longer below Items.Count; the order follows the dictionary's enumeration.
        /// </summary>
        public List<CheckBoxGridItem> Items
        {
            get
            {
                List<CheckBoxGridItem> items = new List<CheckBoxGridItem>();
                foreach (var item in m_newValues)
                {
                    if (item.Key < m_checkBoxGrid.Items.Count)
                            items.Add(m_checkBoxGrid.Items[item.Key]);
                }                
                return items;
            }
        }

        /// <summary>
        /// Gives the row's new checked state only if that row changed in this event; rows left
        /// alone, such as disabled selected rows, give null.
        /// </summary>
        public bool? GetNewValue(int i)
        {
            if (m_newValues.ContainsKey(i)) 
                return m_newValues[i];
            return null;
        }

        Dictionary<int, bool> m_newValues = new Dictionary<int, bool>(); // row index; new value
        public ItemsCheckedChangedEventArgs(CheckBoxGrid grid, int clickedRow, Dictionary<int,bool> newValues)
        {
            m_checkBoxGrid = grid;
            m_clickedRow = clickedRow;
            m_newValues = newValues;
        }
    }

    public class CheckBoxGrid : GridView
    {
        public event EventHandler<ItemsCheckedChangedEventArgs> CheckedItemsChanged;
        /// <summary>
        /// The same list serves as both the view's DataStore and the backing list, so item edits
        /// appear once their row is reloaded.
        /// </summary>
        public List<CheckBoxGridItem> Items
        {
            get => m_items;
            set 
            { 
                DataStore = value;
                m_items = value;
            }
        }

        public List<CheckBoxGridItem> CheckedItems
        { 
            get
            {
                var items = new List<CheckBoxGridItem>();
                foreach(var item in Items)
                {
                    if (item.Checked) 
                        items.Add(item);
                }
                return items;
            }
            set 
            {
                // Checks exactly the items contained in the given list and unchecks the rest,
                // reloading each row by its position so its checkbox redraws.
                int i = 0;
                foreach(var item in Items)
                {
                    if (value.Contains(item))
                        item.Checked = true;
                    else
                        item.Checked = false;
                    ReloadData(i);
                    ++i;
                }
            }
        }




        public List<CheckBoxGridItem> EnabledItems
        {
            get
            {
                var items = new List<CheckBoxGridItem>();
                foreach (var item in Items)
                {
                    if (item.Enabled)
                        items.Add(item);
                }
                return items;
            }
            set
            {
                // Same pattern as the CheckedItems setter: membership in the given list decides
                // Enabled, which the checkbox binding and OnMouseUp both honour.
                int i = 0;
                foreach (var item in Items)
                {
                    if (value.Contains(item))
                        item.Enabled = true;
                    else
                        item.Enabled = false;
                    ReloadData(i);
                    ++i;
                }
            }
        }
        public List<CheckBoxGridItem> m_items = new List<CheckBoxGridItem>();
        public CheckBoxGrid()
        {
            ShowHeader = false;
            Border = BorderType.None;
            AllowMultipleSelection = true;

            Height = -1;

            // Column 0 is the checkbox and column 1 shows Values[1], matching CheckBoxIndex and
            // TextIndex; OnMouseUp only reacts to column 0.
            Columns.Add(new GridColumn { DataCell = new EnableCheckBoxCell(), Editable = true });
            Columns.Add(new GridColumn { DataCell = new TextBoxCell(1)});
            
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // toggle selected items after clicking on a checkbox            
            var location = e.Location;            
            var c = this.GetCellAt(location);
            var changedItems = new Dictionary<int, bool>();
            if (c.ColumnIndex != 0 || c.RowIndex < 0 || c.RowIndex >= Items.Count || !Items[c.RowIndex].Enabled)
                return; // only click on checkboxes
            // Each row takes the opposite of the clicked row's old state rather than flipping its
            // own: click a checked row while rows A (unchecked) and B (checked) are selected, and
            // both end up unchecked.
            var newValue = Items[c.RowIndex].Checked;
            foreach (var i in SelectedRows)
            {
                // Disabled selected rows keep their state and are left out of the event.
                if (Items[i].Enabled)
                {
                    Items[i].Checked = !newValue;
                    changedItems.Add(i, Items[i].Checked);
                }
                
            }
            // The clicked row toggles too when it was not among the selected rows. The event
            // reports every changed row, whether the click landed inside the selection or not.
            if (!changedItems.ContainsKey(c.RowIndex))
            {
                Items[c.RowIndex].Checked = !newValue;
                changedItems.Add(c.RowIndex, Items[c.RowIndex].Checked);
                ReloadData(c.RowIndex);
            }
            CheckedItemsChanged?.Invoke(this, new ItemsCheckedChangedEventArgs(this, c.RowIndex, changedItems));
            // Redraws the selected rows changed above, then clears the selection, so a later click
            // affects only its own row until rows are selected again.
            ReloadData(SelectedRows);
            UnselectAll();
        }
    }


    public class CheckBoxGridItem : GridItem
    {
        public const int TextIndex = 1;
        public const int CheckBoxIndex = 0;
        /// <summary>
        /// Reads and writes slot 0 of Values, which the constructor fills with checkedState.
        /// </summary>
        public bool Checked
        {
            get { return Convert.ToBoolean(((object[])Values)[0]); }
            set { ((object[])Values)[0] = value; }
        }

        public string Text
        {
            get { return Convert.ToString(((object[])Values)[1]); }
        }
        public bool Enabled
        {
            get => m_enabled;
            set => m_enabled = value;
        }
        public string Key
        {
            get => m_key;
            set => m_key = value;
        }

        private bool m_enabled = true;
        private string m_key = "";
        public CheckBoxGridItem(bool checkedState, string text, string key = null)
        {           
            // The slot order must match CheckBoxIndex and TextIndex, because Checked and Text
            // index the array directly.
            Values = new object[] { checkedState, text };
            m_key = key ?? "";
        }
    }

    class EnableCheckBoxCell : CustomCell
    {
        Control m_control;

        /// <summary>
        /// Each call makes a new CheckBox bound two-way to its row's item, so clicks update the
        /// item and code changes to Enabled or Checked reach the box; m_control only keeps the
        /// latest one.
        /// </summary>
        protected override Control OnCreateCell(CellEventArgs args)
        {
            m_control = new CheckBox();
            var item = args.Item as CheckBoxGridItem;
            m_control.DataContext = item;

            m_control.BindDataContext<bool>("Enabled", "Enabled", DualBindingMode.TwoWay);
            m_control.BindDataContext<bool>("Checked", "Checked", DualBindingMode.TwoWay);

            return m_control;

        }
    }
}
