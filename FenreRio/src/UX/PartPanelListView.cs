/*
 * Keeps a left double-click from toggling an item's check box: OnMouseDown sets a flag on a
 * multi-click, OnItemCheck consumes it, and any key press clears it so keyboard toggles still
 * work.
 */
using System.Windows.Forms;
using IxdeTo;

namespace FenreRio.UX
{
  internal class PartPanelListView: ListView
  {
    private bool checkFromDoubleClick = false;

    protected override void OnItemCheck(ItemCheckEventArgs ice)
    {
      if(checkFromDoubleClick)
      {
        // Setting the new value back to the current one cancels the toggle, and resetting the flag
        // limits this to a single check change.
        ice.NewValue = ice.CurrentValue;
        checkFromDoubleClick = false;
        return;
      }
      base.OnItemCheck(ice);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
      if((e.Button == MouseButtons.Left) && (e.Clicks > 1))
      {
        checkFromDoubleClick = true;
      }
      base.OnMouseDown(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
      checkFromDoubleClick = false;
      base.OnKeyDown(e);
    }
  }
}
