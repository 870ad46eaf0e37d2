/*
 * Moves the graded curves held by the pinning conduit by an offset the user gives as two picked
 * points, then passes that vector to LayoutWithOffset. The conduit and the vector form the undo
 * record: redo repeats the layout with the stored vector, and undo lays the curves out with a zero
 * vector. After a run, the conduit's GradeLayoutStackUsed flag is set.
 */
using System;
using System.IO;

using IxdeTo;

using FenreRio.UX;

using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Geometry.Intersect;

namespace FenreRio
{
  [System.Runtime.InteropServices.Guid ("e9d68ea3-0fb0-4da8-baaf-43798b69e502")]
  public class GradeLayoutStackCmd : GenericGradeCommand
  {
    static GradeLayoutStackCmd _instance;

    public GradeLayoutStackCmd()
    {
      _instance = this;
    }

    public static GradeLayoutStackCmd Instance => _instance;

    public override string EnglishName => "J_GradeLayoutStack";

    protected override string CommandContextHelpUrl => Path.Combine (Utility.DocPath, "Grade", "stackcenter.html#layout");

    protected internal override Result Exec(RhinoDoc doc, RunMode mode)
    {
      var canvas = GradedLinePinningConduit.Acquire(doc);

      // With no pinned curves the layout has nothing to move, so the command fails before any
      // point is asked for.
      if(!canvas.HasCurves)
      {
        RhinoApp.WriteLine( I18n.Tr("Nothing to stack"));
        return Result.Failure;
      }

      System.Drawing.Color foreColor =
        Utility.GetForeColorFromBack(Rhino.ApplicationSettings.AppearanceSettings.ViewportBackgroundColor);
      Vector3d translation = new Vector3d();

      using (GetPoint gp = new GetPoint ())
      {
        gp.SetCommandPrompt( I18n.Tr("Select reference point"));
        gp.EnableTransparentCommands(false);
        gp.AcceptPoint(true);

        var result = gp.Get();
        if(result == GetResult.Point)
        {
          Point3d referencePoint = gp.Point();

          // The first pick becomes the base point for the second. The DynamicDraw handler shows it
          // as a point and draws a preview line from it to the cursor.
          gp.SetBasePoint(referencePoint, false);
          gp.SetCommandPrompt( I18n.Tr("Select offset point"));
          gp.DynamicDraw += (sender, evt) =>
          {
            evt.Display.DrawPoint (referencePoint, NodeSettings.PreviewColor);
            Line movement = new Line (referencePoint, evt.CurrentPoint);
            evt.Display.DrawLine (movement, NodeSettings.PreviewColor);
          };

          result = gp.Get();
          if (result == GetResult.Point)
          {
            // Example: a reference at (0,0,0) and an offset point at (10,5,0) give a translation
            // of (10,5,0).
            translation = gp.Point () - referencePoint;
            canvas.LayoutWithOffset (doc, translation);
          }
        }
      }

      // If either pick is cancelled, translation stays the zero vector and no layout runs, but the
      // undo record and the flag below are still written.
      this.RegisterUndo(doc, "Layout Stack", Tuple.Create(canvas, translation));

      canvas.GradeLayoutStackUsed = true;
      doc.Views.Redraw();
      return Result.Success;
    }

    protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
    {
      base.UndoRedo(isRedo, doc, tag);

      var data = tag as Tuple<GradedLinePinningConduit, Vector3d>;
      var canvas = data.Item1;
      var translation = data.Item2;
      if (isRedo)
      {
        canvas.LayoutWithOffset (doc, translation);
      }
      else
      {
        // Undo lays the curves out with a zero offset rather than a stored earlier one.
        canvas.LayoutWithOffset(doc, new Vector3d());
      }
    }
  }
}
