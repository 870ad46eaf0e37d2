/*
 * Builds a new boundary node interactively. It creates an empty BoundaryNode and lets the user
 * pick chain items to add or remove while a preview conduit draws them. It then cleans up and
 * evaluates the node. If evaluation succeeds, the node is registered, brought to front and
 * selected; a cancelled pick or a failed evaluation deletes the node and reports failure. Other
 * boundary nodes stay locked for the run, and the preview and the lock are disposed on every exit
 * from the try block.
 */
using IxdeTo;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.UI;
using Command = Rhino.Commands.Command;

namespace FenreRio
{
  [Rhino.Commands.CommandStyle(Style.ScriptRunner)]
  [System.Runtime.InteropServices.Guid("17e728c2-c5a4-4e06-82db-39ad1d850eb3")]
  public class BoundaryCreateCmd : ExceptionSafeCommand
  {
    private static BoundaryCreateCmd _instance;
    public BoundaryCreateCmd()
    {
      _instance = this;
    }

    public static BoundaryCreateCmd Instance => _instance;

    public override string EnglishName => "J_BoundaryCreate";

    protected override string CommandContextHelpUrl => Utility.DocPath + @"\Pattern\chain.html";

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      var boundaryNode = BoundaryNode.Create(doc);

      var previewer = new PreviewConduit(doc) { CurveThickness = 3 };
      RegisterConduit(previewer);

      var nodeLocker = NodeLocker.ThisType(doc, typeof(BoundaryNode));

      try
      {
        using (var go = new CustomGetObject(doc, mode))
        {
          go.SetCommandPrompt(I18n.Tr("Please select the item to add/remove to the boundary"));
          var rc = go.GetChainHints(boundaryNode, previewer);

          // Only Cancel deletes the node here; any other result from the pick still goes on to
          // clean-up and evaluation.
          if (rc == GetResult.Cancel)
          {
            previewer.Enabled = false;
            return Utility.DeleteNodeAndReturnFailure(boundaryNode, doc);
          }
        }

        boundaryNode.CleanUp();

        // evaluate the node
        if (boundaryNode.EvaluateNode(""))
        {
          // The node is registered only after a successful evaluation; a node that fails goes
          // straight to deletion.
          NodeRegistry.RegisterNode(boundaryNode);

          Utility.BringToFront(doc, boundaryNode);
          doc.Objects.Select(boundaryNode.RhinoId);

          doc.Views.Redraw();

          return Result.Success;
        }

        return Utility.DeleteNodeAndReturnFailure(boundaryNode, doc);
      }
      finally
      {
        previewer.Dispose();
        nodeLocker.Dispose();
      }
    }
  }
}
