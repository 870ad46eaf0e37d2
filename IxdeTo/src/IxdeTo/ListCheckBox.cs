/*
 * Builds checkbox lists on GridView whose first column is an editable checkbox bound by name to
 * each item's Checked property. SizeCheckBoxListGrid adds a read-only size name column, 60 wide,
 * and collects the checked SizeCheckBoxListItem rows from its DataStore.
 */
using System.Collections.Generic;
using Eto.Forms;

namespace IxdeTo
{
    public class BaseCheckBoxListGrid : GridView
    {
        public BaseCheckBoxListGrid()
        {
            var checkedCheckBoxColumn = new GridColumn();
            checkedCheckBoxColumn.DataCell = new CheckBoxCell { Binding = Binding.Property<bool?>("Checked") };
            checkedCheckBoxColumn.Editable = true;
            Columns.Add(checkedCheckBoxColumn);
        }


        /// <summary>
        /// Nothing in the base assigns this getter-only property, so it reads null unless a
        /// subclass overrides it.
        /// </summary>
        public virtual List<GridItem> CheckedItems { get; }
    }
    
    public class SizeCheckBoxListGrid : BaseCheckBoxListGrid
    {
        public SizeCheckBoxListGrid() : base()
        {
            var sizeColumn = new GridColumn();
            sizeColumn.DataCell = new NonEditableSizeNameCell();
            sizeColumn.Editable = false;
            sizeColumn.Width = 60;
            this.Columns.Add(sizeColumn);
        }

        public override List<GridItem> CheckedItems
        {
            get
            {
                var checkedItems = new List<GridItem>();
                foreach (var item in DataStore)
                {
                    // Each DataStore entry is expected to be a SizeCheckBoxListItem, and the
                    // result keeps the DataStore order.
                    var curItem = item as SizeCheckBoxListItem;
                    if (curItem.Checked)
                        checkedItems.Add(curItem);
                }
                return checkedItems;
            }
        }
    }

    public class SizeCheckBoxListItem : SizeGridItem
    {
        public bool Checked { get; set; }
        public SizeCheckBoxListItem(SizeItem sizeItem, bool isSample, int index, bool check) : base(sizeItem, isSample, index)
        {
            Checked = check;
        }
    }
}
