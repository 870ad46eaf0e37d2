/*
 * Specialises the check box grid for size entries. The grid swaps its plain text column for a
 * NonEditableSizeNameCell, and the size item adds, on top of SizeGridItem, the checked state and
 * notifications that the grid listens to.
 */
using Eto.Forms;
using IxdeTo.Grade;
using System;
using System.ComponentModel;
using static IxdeTo.EtoUtils;

namespace IxdeTo
{
    public class ZalmedexCheckBoxSizeGrid<T> : ZalmedexCheckBoxGrid<T> where T : class, ICheckable, INotifyPropertyChanged
    {
        public ZalmedexCheckBoxSizeGrid(CheckBox selectAllChk = null) : base("SizeName", selectAllChk)
        {
            // The base constructor added the check column at 0 and a text column at 1. Only column
            // 1 is replaced, because OnCellClick treats column 0 as the check column.
            Columns.RemoveAt(1);
            Columns.Add(new GridColumn { AutoSize = true, DataCell = new NonEditableSizeNameCell() });
        }
    }

    public class ZalmedexCheckBoxGridSizeItem : SizeGridItem, ICheckable, INotifyPropertyChanged
    {
        private bool m_checked;

        public event PropertyChangedEventHandler PropertyChanged;

        public ZalmedexCheckBoxGrid<ICheckable> Grid { get; }

        public bool Checked
        {
            get => m_checked;
            set
            {
                // As in ZalmedexCheckBoxGridItem, the value is stored first and the events are
                // raised even when the value has not changed.
                m_checked = value;
                if (!BlockEvents)
                {
                    CheckedChanged?.Invoke(this, new ZalmedexGridItemCheckedChangedEventArgs(Grid, m_index, this));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Checked)));
                }
            }
        }

        public event EventHandler<ZalmedexGridItemCheckedChangedEventArgs> CheckedChanged;

        public bool BlockEvents { get; set;  }

        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Checked is not set here, so a new item starts unchecked without raising events. The row
        /// index goes to the base and is read back as m_index for the event arguments.
        /// </summary>
        public ZalmedexCheckBoxGridSizeItem(ZalmedexCheckBoxGrid<ICheckable> grid, SizeItem size, bool isSampleSize, int index = 0) : base(size, isSampleSize, index)
        {
            Grid = grid;
        }
    }
}
