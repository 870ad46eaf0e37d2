/*
 * Draws highlights for the chain-analysis panel in the document views. The panel sets
 * CurrentDependant to the selected broken node and fills ParentNodes with that node's ancestors.
 * Before objects are drawn, the selected curve is drawn in the preview color and the ancestors in
 * red. After objects are drawn, a selected chain curve node's creation errors are drawn.
 */
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using System.Collections.Generic;
using System.Drawing;

using IxdeTo;

namespace FenreRio.UX
{
  public class BrokenChainConduit : ZalmedexDisplayConduit
  {
    internal DependantNode CurrentDependant;
    /// <summary>
    /// The panel wires its OnRefresh handler here, so the conduit can ask the panel to rebuild its
    /// list.
    /// </summary>
    public ChainAnalysisPanel.RefreshPanelDelegate RefreshPanel;
    internal List<PatternNode> ParentNodes = new List<PatternNode>();
    public BrokenChainConduit(RhinoDoc doc) : base(doc)
    {

    }

    protected override void PreDrawObjects(DrawEventArgs e)
    {
      if (!IsValidDoc(e))
      {
        return;
      }

      base.PreDrawObjects(e);

      if (CurrentDependant != null)
      {
        // The object is looked up in the active document, not in the document passed to the
        // constructor.
        var obj = Utility.FindObject(RhinoDoc.ActiveDoc,CurrentDependant.RhinoId);

        if (CurrentDependant.IsVisible && obj != null)
        {
          e.Display.DrawCurve(CurrentDependant.GetCachedCurve(""), NodeSettings.PreviewColor, 
            Utility.ScalePixels(4));
        }
        else
        {
          // If the selected node is hidden or its object is gone, the panel is asked to refresh.
          // The panel's OnRefresh recomputes the broken-node list and resets CurrentDependant from
          // the grid's current cell.
          RefreshPanel?.Invoke(this, null);
        }
      }
      
      // Ancestors are drawn on every pass regardless of whether a dependant is selected.
      foreach (var node in ParentNodes)
      {
        e.Display.DrawCurve(node.GetCachedCurve(""), Color.Red, Utility.ScalePixels(4));
      }
    }

    protected override void PostDrawObjects(DrawEventArgs e)
    {
      if (!IsValidDoc(e))
        return;

      base.PostDrawObjects(e);
      // Error markers are drawn only for chain curve nodes, and only while they are visible.
      var node = CurrentDependant as ChainCurveNode;
      if (node != null && node.IsVisible)
      {
        node.DrawAllErrors(e.Display);
      }
    }
  }
}
