/*
 * Resets the name and colour of every normal, hidden and locked object in the document according
 * to the node attached to it. The node is looked up in NodeRegistry by object id, or else taken
 * from the object's multi-object user data. Base curve nodes set the node name and layer colour,
 * and other nodes set the node name and their default colour on the object. Objects without a node
 * lose any name they have.
 */
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using IxdeTo;

namespace FenreRio
{
  [Guid("00c24296-d936-437d-8666-46def4547b0f")]
#pragma warning disable CS0618 // Type or member is obsolete
  public class AssignDefaultColorsCmd : ExceptionSafeCommand
#pragma warning restore CS0618 // Type or member is obsolete
  {
    static AssignDefaultColorsCmd s_instance;
    public AssignDefaultColorsCmd()
    {
      s_instance = this;
    }

    ///<summary>The only instance of the AssignDefaultColorsCmd command.</summary>
    public static AssignDefaultColorsCmd Instance => s_instance;
    public override string EnglishName => "J_AssignDefaultColors";

    protected override string CommandContextHelpUrl => IxdeTo.Utility.DocPath + @"\Utility\assigncolors.html";

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      var settings = new ObjectEnumeratorSettings
      {
        HiddenObjects = true, LockedObjects = true, NormalObjects = true
      };
      var rhinoObjects = doc.Objects.GetObjectList(settings);
      foreach (var rhObj in rhinoObjects)
      {
        var node = NodeRegistry.Get(doc, rhObj.Id);
        if (node == null)
          node = MultiObjectUserData.GetMultiObjectNode(rhObj);

        if (node is BaseCurveNode)
        {
          rhObj.Attributes.Name = node.NodeName;
          rhObj.Attributes.ColorSource = ObjectColorSource.ColorFromLayer;
        }
        else if (node != null)
        {
          rhObj.Attributes.Name = node.NodeName;
          rhObj.Attributes.ObjectColor = node.GetDefaultNodeColor();
          rhObj.Attributes.ColorSource = ObjectColorSource.ColorFromObject;
        }
        else if (!string.IsNullOrEmpty(rhObj.Attributes.Name))
        {
          rhObj.Attributes.Name = "";
        }

        // Changes are committed for every object, including ones left unchanged.
        rhObj.CommitChanges();
      }

      doc.Views.Redraw();
      return Result.Success;
    }
  }
}
