/*
 * Grid view that skips its built-in Ctrl+A handling and, on each mouse press, records which rows
 * were selected before the base class updates the selection.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace FenreRio.UX;

public class EnhancedDataGridView : DataGridView
{
    public HashSet<int> PrevSelectedRowIndices { get; set; } = new HashSet<int>();

    protected override bool ProcessDataGridViewKey(KeyEventArgs e)
    {
        // Returning false reports the key as unhandled, so the grid's own select-all never runs.
        if (e.Control && e.KeyCode == Keys.A)
        {
            return false;
        }
        return base.ProcessDataGridViewKey(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        PrevSelectedRowIndices.Clear();
        foreach (DataGridViewRow selectedRow in base.SelectedRows)
        {
            PrevSelectedRowIndices.Add(selectedRow.Index);
        }
        // The snapshot is taken before the base handler processes the click.
        base.OnMouseDown(e);
    }
}
