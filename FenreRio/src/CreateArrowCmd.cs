/*
 * Draws an arrow from two picked points: an origin, then a target, with a yellow arrow previewed
 * from the origin to the cursor while the target is picked. The result is a line curve added with
 * an arrowhead decoration at its end, so it points at the target. Cancelling either pick returns
 * Cancel and adds nothing.
 */
using System;
using System.Drawing;
using IxdeTo;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace FenreRio
{
  [System.Runtime.InteropServices.Guid("c127719b-1b87-43a5-817c-7edf4236f119")]
  public class CreateArrowCmd : ExceptionSafeCommand
  {
    /// <summary>
    /// Each construction stores itself in _instance, which Instance returns.
    /// </summary>
    public CreateArrowCmd()
    {
      _instance = this;
    }

    ///<summary>The only instance of the PatternCreateArrow command.</summary>
    private static CreateArrowCmd _instance;

    public static CreateArrowCmd Instance
    {
      get { return _instance; }
    }

    protected override string CommandContextHelpUrl
    {
      get { return IxdeTo.Utility.DocPath + @"\Utility\createarrow.html"; }
    }

    ///<returns>The command name as it appears on the Rhino command line.</returns>
    public override string EnglishName
    {
      get { return "J_CreateArrow"; }
    }

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      Point3d startPoint;
      using (var gp = new GetPoint())
      {
        gp.SetCommandPrompt(I18n.Tr("Please select origin point of the arrow"));
        if (gp.Get() != GetResult.Point)
          return Result.Cancel;
        startPoint = gp.Point();
      }

      Point3d endPoint;
      using (var gp = new GetPoint())
      {
        gp.SetCommandPrompt(I18n.Tr("Please select target point of the arrow"));
        gp.DynamicDraw += (sender, evt) =>
        {
          // The preview line is rebuilt on every redraw from the fixed origin to the current
          // cursor position.
          Line l = new Line(startPoint, evt.CurrentPoint);
          evt.Display.DrawArrow(l, Color.Yellow);
        };

        if (gp.Get() != GetResult.Point)
          return Result.Cancel;

        endPoint = gp.Point();
      }

      LineCurve newArrow = new LineCurve(startPoint, endPoint);
      // Starts from the document's default attributes, so layer and color follow the current
      // defaults; only the decoration is changed.
      ObjectAttributes objAtt = doc.CreateDefaultAttributes();
      objAtt.ObjectDecoration = ObjectDecoration.EndArrowhead;
      doc.Objects.Add(newArrow, objAtt);
      doc.Views.Redraw();
      return Result.Success;
    }
  }
}
