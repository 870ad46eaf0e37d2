/*
 * Runs a Rhino command that extends one end of a picked curve until it reaches a second picked
 * curve. Both picks become pattern nodes through NodeRegistry, and an EndExtenderNode built from
 * them is evaluated once. On success it is registered and the views are redrawn; otherwise its
 * connection is released and the command fails.
 */
using System;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.Input;
using Rhino.DocObjects;
using IxdeTo;

namespace FenreRio.Commands
{
  [System.Runtime.InteropServices.Guid("588c1c00-bebf-4f4c-95e5-650211492eb3")]
  public class EndExtenderCmd : Command
  {
    static EndExtenderCmd _instance;

    public EndExtenderCmd()
    {
      _instance = this;
    }

    ///<summary>The only instance of the EndExtenderCmd command.</summary>
    public static EndExtenderCmd Instance
    {
      get { return _instance; }
    }

    public override string EnglishName
    {
      get { return "J_EndExtender"; }
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      CurveObject crv1 = null, crv2 = null;
            double t1 = 0, t2 = 0;
      using (var go = new CustomGetObject(doc, mode))
      {
        go.SetCommandPrompt(I18n.Tr("Please select the curve to add the end extension to"));
        // Exactly two objects must be picked; cancelling or any other result aborts the command.
        if (go.GetMultiple(2, 2) != Rhino.Input.GetResult.Object)
        {
          return Result.Failure;
        }
        crv1 = go.Obj as CurveObject;
        go.ObjectAt(0).CurveParameter(out t1);

        crv2 = go.ObjectAt(1).Object() as CurveObject;
        go.ObjectAt(1).CurveParameter(out t2);
      }
      if (crv1 == null)
      {
        RhinoApp.WriteLine(I18n.Tr("First line is not a curve"));
        return Result.Failure;
      }
      if (crv2 == null)
      {
        RhinoApp.WriteLine(I18n.Tr("Second line is not a curve"));
        return Result.Failure;
      }

      PatternNode pn1 = NodeRegistry.AcquireNode(doc, crv1, false);
      PatternNode pn2 = NodeRegistry.AcquireNode(doc, crv2, false);

      EndExtenderNode.EExtremity ext = EndExtenderNode.EExtremity.Invalid;

      if (crv1 != null)
      {
        Rhino.Geometry.Curve crv = crv1.Geometry as Rhino.Geometry.Curve;
        if (crv != null)
        {
          // t1 is the parameter where the first curve was clicked, and it chooses the end to
          // extend: with domain [0, 10], t1 = 7 gives End and t1 = 3 gives Start.
          if (t1 > crv.Domain.Mid)
          {
            ext = EndExtenderNode.EExtremity.End;
          }
          else
          {
            ext = EndExtenderNode.EExtremity.Start;
          }
        }
      }

      // If the geometry isn't a Curve, ext stays Invalid, CreateGeometry returns null and
      // evaluation fails. Create has already added the node as a child of the first curve's node.
      EndExtenderNode end1 = EndExtenderNode.Create(pn1, ext, pn2);

      if (end1.EvaluateNode())
      {
        NodeRegistry.RegisterNode(end1, true);
        doc.Views.Redraw();
        return Result.Success;
      }
      else
      {
        end1.LostObjectConnection(doc);
        doc.Views.Redraw();
        return Result.Failure;
      }
    }
  }
}
