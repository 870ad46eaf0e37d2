/*
 * For every active pattern node whose semantic has the base-curve flag and none of the excluded
 * flags, switches its Rhino object to layer colour, skipping multi-object nodes. After the change
 * is committed, the object is also passed back to Replace under its own id.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using IxdeTo;

namespace FenreRio
{
  public class AssignLayerColorCmd : ExceptionSafeCommand
  {
    private static AssignLayerColorCmd _instance;
    private readonly NodeSemantic m_includeSemantic = NodeSemantic.BaseCurve;

    private readonly NodeSemantic m_excludeSemantic = NodeSemantic.Invalid;

    public AssignLayerColorCmd()
    {
      _instance = this;
    }

    ///<summary>The only instance of the AssignLayerColorCmd command.</summary>
    public static AssignLayerColorCmd Instance => _instance;

    public override string EnglishName => "J_AssignLayerColor";

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      var nodes = NodeRegistry.GetAllActive<PatternNode>(doc);

      foreach (var node in nodes)
      {
        var semantic = node.GetNodeSemantic();
        // Exclusion is tested first, so a node that carries both flags is skipped.
        if ((semantic & m_excludeSemantic) != 0)
          continue;
        if ((semantic & m_includeSemantic) != 0 && node is not MultiObjectNode)
        {
          var rhObj = Utility.FindObject(doc, node.RhinoId);
          rhObj.Attributes.ColorSource = ObjectColorSource.ColorFromLayer;
          rhObj.CommitChanges();

          var objRef = new ObjRef(node.RhinoId);
          doc.Objects.Replace(objRef, rhObj);
        }
      }

      doc.Views.Redraw();
      return Result.Success;
    }
  }
}
