/*
 * Edit-point grips are made at the joints between cubic Bezier spans of each segment. On rebuild,
 * the grips are grouped into runs that start and end at Split grips, and each run becomes one
 * curve. On delete, the selected grips are dropped and the curve is rebuilt, or the object is
 * removed when fewer than two grips remain.
 */
using System;
using System.Collections.Generic;
using IxdeTo;
using Rhino;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.Display;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace FenreRio
{
	public class EditPointsGripContainer : BaseCurveGripContainer
	{
		const double DomainClashTolerance = 0.001;

		internal EditPointsGripContainer(BaseCurveNode node) : base(node) { }

		protected override void AddSegmentGrips(NurbsCurve nurbs, int segIdx)
		{
			if (nurbs.Degree != 3 || nurbs.Degree != 1)
				nurbs.IncreaseDegree(3);
			// With cubic Bezier spans, the span joints fall on every third control point. For
			// example, 10 points give grips at 3 and 6, and the two ends are covered by the grips
			// the base constructor adds.
			nurbs.MakePiecewiseBezier(true);

			if (nurbs.Points.Count > 3)
				for (int i = 3; i < nurbs.Points.Count - 3; i += 3)
				{
					var cp = nurbs.Points[i];
					if (nurbs.ClosestPoint(cp.Location, out double t))
						AddGrip(new BaseCurveGrip() { Style = GripStyle.Interpolate, OriginalLocation = cp.Location,
							CurveIndex = segIdx, T = t
						});
				}
		}

		protected override List<Curve> RebuildFromEdit()
		{
			var segments = new List<Curve>();

			// Each grip generates a single segment
			var activeGrips = ActiveGrips;
			// Each pass starts at a grip and gathers the Interpolate grips after it, ending on the
			// next Split grip. For example, S I I S gives one interpolated curve through four
			// points, with a domain from the first T to the last T. Setting i = j - 1 makes the
			// next pass start on that Split grip.
			for (int g = activeGrips.Count - 1, i = 0; i < g; i++)
			{
				var points = new List<Point3d> { activeGrips[i].CurrentLocation };
				var ts = new List<double> { activeGrips[i].T };

				int j = i + 1;
				while (j < activeGrips.Count && activeGrips[j].Style == GripStyle.Interpolate)
					points.Add(activeGrips[j++].CurrentLocation);

				if (j < activeGrips.Count)
				{
					points.Add(activeGrips[j].CurrentLocation);
					ts.Add(activeGrips[j].T);
				}
				else if (m_isClosed)
				{
					points.Add(activeGrips[0].CurrentLocation);
					ts.Add(activeGrips[0].T);
				}
				else
				{
					Logger.Error("Trying to wrap around an open curve");
				}

				// Skip the points that are part of this segment
				i = j - 1;

				var dom = new Interval(ts[0], ts[ts.Count - 1]);
				
				Curve newCurve;
				if (points.Count == 2)
					newCurve = new LineCurve(points[0], points[1]);
				else
					newCurve = CrispinInterpolator.ConvertToBSpline(new Point3dList(points));

				if (newCurve != null)
				{
					newCurve.Domain = dom;
					segments.Add(newCurve);
				}
				else
				{
					Logger.Error("Null segment rebuilt from grip points");
				}
			}

			// Close the curve
			if (m_isClosed)
			{
				// Adds a line across any gap larger than 0.01 between the last end and the first
				// start.
				var pt1 = segments[0].PointAtStart;
				var pt2 = segments[segments.Count - 1].PointAtEnd;
				if (!pt1.EpsilonEquals(pt2, 0.01))
				{
					segments.Add(new LineCurve(pt2, pt1));
				}
			}
			
			return segments;
		}

		protected override void OnDelete(RhinoDoc doc, Guid ownerId)
		{
			int nActiveGrips = 0;
			foreach (var grip in m_grips)
			{
				if (grip.IsSelected(false) > 0)
					grip.Deleted = true;
				if (!grip.Deleted)
					nActiveGrips += 1;
			}

			// Fewer than two remaining grips cannot define a curve, so the whole object is
			// deleted.
			if (nActiveGrips < 2)
			{
				doc.Objects.Delete(ownerId, true);
			}
			else
			{
				doc.Objects.Replace(ownerId, NewCurve());
			}
		}
	}
}
