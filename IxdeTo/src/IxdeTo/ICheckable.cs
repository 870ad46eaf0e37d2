/*
 * Extends property-change notification with Checked, Enabled and BlockEvents flags and a
 * CheckedChanged event that carries grid-item arguments.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using Rhino.Geometry;
using System.ComponentModel;

namespace IxdeTo
{
    public interface ICheckable:INotifyPropertyChanged
    {
        event EventHandler<ZalmedexGridItemCheckedChangedEventArgs> CheckedChanged;
        bool Checked { get; set; }
        bool BlockEvents { get; set; }
        bool Enabled { get; set; }
    }
}
