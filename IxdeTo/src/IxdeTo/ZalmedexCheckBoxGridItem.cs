/*
 * Holds one grid row's checked state along with its host grid and row index. Every assignment to
 * Checked notifies the grid through CheckedChanged, carrying Grid, Index and the item itself, and
 * notifies data bindings through PropertyChanged.
 */
using Eto.Forms;
using System;
using System.ComponentModel;

namespace IxdeTo
{
    /// <summary>
    /// A checkable row for ZalmedexCheckBoxGrid that raises CheckedChanged and PropertyChanged each
    /// time Checked is assigned, unless BlockEvents is set.
    /// </summary>
    public class ZalmedexCheckBoxGridItem : ICheckable, INotifyPropertyChanged
    {
        private bool m_checked;

        public event PropertyChangedEventHandler PropertyChanged;

        public ZalmedexCheckBoxGrid<ICheckable> Grid { get; }

        public int Index { get; }

        public bool Checked
        {
            get => m_checked;
            set
            {
                m_checked = value;
                if (!BlockEvents)
                {
                    CheckedChanged?.Invoke(this, new ZalmedexGridItemCheckedChangedEventArgs(Grid, Index, this));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Checked)));
                }
            }
        }

        public event EventHandler<ZalmedexGridItemCheckedChangedEventArgs> CheckedChanged;

        public string Text { get; set; }

        public bool BlockEvents { get; set; }

        public bool Enabled { get; set; } = true;

        public ZalmedexCheckBoxGridItem(ZalmedexCheckBoxGrid<ICheckable> zalmedexCheckBoxGrid, int index, string text, bool check = false)
        {
            Grid = zalmedexCheckBoxGrid;
            Index = index;
            Text = text;
            // Checked is assigned last, so Grid and Index are already set for the event arguments.
            // No handler can be attached yet, so the initial value raises nothing.
            Checked = check;
        }
    }
}
