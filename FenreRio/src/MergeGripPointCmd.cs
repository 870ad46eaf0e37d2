/*
 * Moves two or more selected grips onto one point. The grips' average position is computed and
 * offered, together with the grips themselves, as snap points for a final pick. Every selected
 * grip is moved to the picked point, and then each owning object is updated once from its edited
 * grips.
 */
using System.Runtime.InteropServices;
using System.Collections.Generic;
using IxdeTo;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using p = System.Drawing;

namespace FenreRio {
  [System.Runtime.InteropServices.Guid("770a255e-2946-4f55-b5e7-1e4cd23388b7")]
  public class MergeGripPointCmd : ExceptionSafeCommand
  {
    public MergeGripPointCmd()
    {
      Instance = this;
    }

    ///<summary>The only instance of the MergeGripPointCmd command.</summary>
    public static MergeGripPointCmd Instance { get; private set; }

    public override string EnglishName
    {
      get { return "J_MergeGripPoint"; }
    }
    
    protected override string CommandContextHelpUrl { get { return Utility.DocPath + @"\Utility\mergegrippoints.html"; } }

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      List<ObjRef> gripPointsRefList = new List<ObjRef>();
      using(GetObject go = new GetObject())
      {
        go.SetCommandPrompt(I18n.Tr("Please select at least two grip points to merge"));
        go.GeometryFilter = ObjectType.Grip;
        // User has to select at least two grip points
        if(go.GetMultiple(2, -1) != GetResult.Object)
          return Result.Failure;
        
        for(int i = 0; i < go.ObjectCount; i++)
          gripPointsRefList.Add(go.Object(i));
      }
      // Center point
      List<Point3d> pointList = new List<Point3d>();
      Point3d centerPoint = Point3d.Origin;
      // Calculate central point
      foreach(var refObj in gripPointsRefList)
      {
        Point pnt = (refObj.Geometry() as Point);
        if (pnt != null)
        {
          pointList.Add(pnt.Location);
          centerPoint += pnt.Location;
        }
      }
      // Average of the grip positions. For grips at (0,0,0), (2,0,0) and (4,3,0) it gives (2,1,0),
      // which is added to the snap list as an extra target.
      centerPoint /= gripPointsRefList.Count;
      pointList.Add(centerPoint);
      
      // The dot colour is derived from the viewport background so the markers stay visible against
      // it.
      p.Color dotColor = Utility.GetForeColorFromBack(Rhino.ApplicationSettings.AppearanceSettings.ViewportBackgroundColor);
      using(GetPoint gp = new GetPoint())
      {
        gp.AddSnapPoints(pointList.ToArray());
        gp.DynamicDraw += (sender, atr) =>
        {
          foreach (var pnt in pointList)
            atr.Display.DrawPoint(pnt, dotColor);
        };
        if (gp.Get() != GetResult.Point)
          return Result.Cancel;

        // The picked point replaces the average, so the user may merge onto any point, not only
        // one of the snaps.
        centerPoint = gp.Point();
      }

	    // A set, so an object with several selected grips is updated only once.
	    var ids = new HashSet<System.Guid>();
      foreach(var refObj in gripPointsRefList)
      {
        var gripPnt = (refObj.Object() as GripObject);
        if (gripPnt == null)
          continue;
        gripPnt.CurrentLocation = centerPoint;
        ids.Add(gripPnt.OwnerId);
      }
      foreach(var id in ids)
      {
        var rObj = IxdeTo.Utility.FindObject(doc, id);
        if (rObj != null)
          doc.Objects.GripUpdate(rObj, true);
      }
      return Result.Success;
    }
  }
}
