/*
 * Flattens every active base curve node and grade point node onto the world XY plane, replacing
 * the geometry of each object in place. Point objects get a Z of zero. Curves are projected from
 * their transformed cached curve. Locked or hidden objects are briefly unlocked and shown so the
 * replace can run, then put back as they were. A progress meter follows the loop, and any failed
 * replace makes the command report failure.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.IO;
using IxdeTo;

namespace FenreRio
{
  public class ProjectToXYCmd : ExceptionSafeCommand
  {
    public ProjectToXYCmd()
    {
      Instance = this;
    }

    public static ProjectToXYCmd Instance
    {
      get; private set;
    }

    public override string EnglishName => "J_ProjectToXY";

    protected override string CommandContextHelpUrl
    {
      get { return Path.Combine(Utility.DocPath, "Utility", "project.html"); }
    }

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      var selBrand = IxdeTo.NodeRegistry.GetAllActive<IxdeTo.BaseCurveNode>(doc);
      selBrand.AddRange(IxdeTo.NodeRegistry.GetAllActive<IxdeTo.GradePointNode>(doc));
      var errors = 0;

      StatusBar.ShowProgressMeter(0, selBrand.Count, I18n.Tr("Projecting objects"), true, true);
      foreach (var node in selBrand)
      {
        var id = node.RhinoId;
        var obj = doc.Objects.FindId(id);

        Curve bakeToCurve = null;
        Point3d bakeToPoint = Point3d.Unset;

        // Point objects keep their X and Y. For example, (3, 4, 7) becomes (3, 4, 0).
        if (obj is PointObject pObj)
        {
          var oPt = pObj.PointGeometry.Location;
          //No reason to project Z on xy
          bakeToPoint = new Point3d(oPt.X, oPt.Y, 0);
        }
        else
        {
          // Getting the transformed curve, which will always be the curve we need to project to work
          bakeToCurve = Curve.ProjectToPlane(node.GetCachedCurve(Constants.TransformedCacheKey), Plane.WorldXY);
        }

        // The original lock and visibility are saved so the cleanup below can restore them after
        // the replace.
        var locked = obj.IsLocked;
        var hidden = obj.IsHidden;

        if (locked) doc.Objects.Unlock(id, true);
        if (hidden) doc.Objects.Show(id, true);

        if (bakeToCurve != null)
        {
          if (!doc.Objects.Replace(id, bakeToCurve))
          {
            errors++;
          }
        }
        else if(bakeToPoint != Point3d.Unset)
        {
          if (!doc.Objects.Replace(id, bakeToPoint))
          {
            errors++;
          }
        }

        // Cleanup
        if (hidden) doc.Objects.Hide(id, true);
        if (locked) doc.Objects.Lock(id, true);
        // The meter moves one step per node, whether or not its replace worked.
        StatusBar.UpdateProgressMeter(1, false);
      }
      StatusBar.HideProgressMeter();

      // Every node is still processed when some fail; a failure is only reported after the loop
      // ends.
      if (errors > 0)
      {
        RhinoApp.WriteLine(I18n.Tr("Some curve couldn't be projected"));
        return Result.Failure;
      }
      return Result.Success;
    }
  }
}
