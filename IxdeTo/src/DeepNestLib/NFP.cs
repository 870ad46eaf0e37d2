/*
 * Nestable part shape: NFP extends NFPBase with a pre-rotation and child contours, and turns parts
 * into transformed float outlines for rendering and cutting. Clone makes plain or mirrored copies
 * including children, and Combine merges several placed shapes into one ring. GetPolygonPaths and
 * GetSecondCutPaths chain each rendering shape's own placement with the part's placement.
 * RenderingShapes travel through ToJSON and ReadFromJSON under a key of their own. Segment tests
 * from GeometryUtil support FindIntersections and IsPointOnPolygon, and RawDetail simply holds
 * outer and hole contours.
 */
using netDxf;
using netDxf.Entities;
using System;
using System.Security.Cryptography;
using System.Collections.Generic;
using Color = System.Drawing.Color;
using System.Drawing.Drawing2D;
using System.Drawing;
using System.Drawing.Text;
using PdfSharp.Pdf;
using WelroNor;
using SimpleJSON;

namespace DeepNestLib {
    public class NFP : NFPBase
	{
		/// <summary>
		/// Rotation in degrees that the path builders apply last, after Rotation and the X/Y
		/// translation.
		/// </summary>
		public float PreRotation;

		/// <summary>
		/// Nested contours; RotatePolygon, Clone and GetPolygonPaths carry them along with the
		/// outline.
		/// </summary>
		public List<NFP> Children = new List<NFP>();

		public NFP()
		{
		}

		/// <summary>
		/// Copies the point list and the placement fields from a base shape. RenderingShapes
		/// becomes a new list holding the same shape objects, so editing the list leaves the source
		/// alone but editing a shape does not.
		/// </summary>
		public NFP(NFPBase source)
        {
			Points = source.GetPoints();
			Id = source.Id;
			Source = source.Source;
			Offsetx = source.Offsetx;
			Offsety = source.Offsety;
			Rotation = source.Rotation;
			Sheet = source.Sheet;
			X = source.X;
			Y = source.Y;
			RenderingShapes = new List<NFPBase>(source.RenderingShapes);
		}
		/// <summary>
		/// Copies the points from index v to the end as new SvgPoint objects; a v at or past Length
		/// yields an empty polygon. No other property is copied.
		/// </summary>
		public NFP Slice(int v)
		{
			var list = new List<SvgPoint>();			
			for (int i = v; i < Length; i++) 
			{
				list.Add(new SvgPoint(this[i].X, this[i].Y));
			}

			NFP result = new NFP()
			{
				Points = list
			};
			return result;
		}

		/// <summary>
		/// Per-axis strict tolerance: a point matches when it lies inside a square of half-width
		/// eps around some vertex.
		/// </summary>
		public bool HasPoint(SvgPoint point, double eps)
		{
			foreach (var pt in GetPoints())
			{
				if (Math.Abs(pt.X - point.X) < eps && Math.Abs(pt.Y - point.Y) < eps)
				{
					return true;
				}
			}
			return false;
		}

		// Check if line segments (p1,q1) and (p2,q2) intersect.
		static bool DoLineSegmentsIntersect(
			SvgPoint p1, SvgPoint q1,
			SvgPoint p2, SvgPoint q2)
		{
			// Find orientations of four points
			int o1 = Orientation(p1, q1, p2);
			int o2 = Orientation(p1, q1, q2);
			int o3 = Orientation(p2, q2, p1);
			int o4 = Orientation(p2, q2, q1);

			// General case
			if (o1 != o2 && o3 != o4)
				return true;

			// Special cases (points are collinear)
			if (o1 == 0 && OnSegment(p1, p2, q1)) return true; // p1, q1 and p2 are collinear, and p2 lies on segment p1q1
			if (o2 == 0 && OnSegment(p1, q2, q1)) return true; // p1, q1 and q2 are collinear, and q2 lies on segment p1q1
			if (o3 == 0 && OnSegment(p2, p1, q2)) return true; // p2, q2 and p1 are collinear, and p1 lies on segment p2q2
			if (o4 == 0 && OnSegment(p2, q1, q2)) return true; // p2, q2 and q1 are collinear, and q1 lies on segment p2q2

			return false; // Doesn't intersect
		}

		// Find orientation of ordered triplet (p, q, r).
		// 0 -> p, q and r are collinear
		// 1 -> Clockwise
		// 2 -> Counterclockwise
		static int Orientation(SvgPoint p, SvgPoint q, SvgPoint r)
		{
			// The sign of this cross product gives the turn direction; the exact zero test treats
			// only exactly collinear points as collinear.
			double val = (q.Y - p.Y) * (r.X - q.X) -(q.X - p.X) * (r.Y - q.Y);
			if (val == 0) return 0;  // Collinear
			return (val > 0) ? 1 : 2; // Clockwise or Counterclockwise
		}

		// Check if point q lies on segment pr
		static bool OnSegment(SvgPoint p, SvgPoint q, SvgPoint r)
		{
			// Only a range check, which is enough because callers reach it only after Orientation
			// returned 0, so the three points are already collinear.
			return q.X <= Math.Max(p.X, r.X) && q.X >= Math.Min(p.X, r.X) &&
				   q.Y <= Math.Max(p.Y, r.Y) && q.Y >= Math.Min(p.Y, r.Y);
		}

		// Function to find intersection points of two polygons
		public static List<SvgPoint> FindIntersections(NFP A, NFP B, NFP C = null, double tol = 0.01)
		{
	        var intersections = new List<SvgPoint>();
	        // Working on copies means appending the closing point does not change A or B.
	        var poly1 = new List<SvgPoint>(A.GetPoints());
	        var poly2 = new List<SvgPoint>(B.GetPoints());

            // Loop through all pairs of edges
            if(poly1.Count == 0 || poly2.Count == 0) return intersections;
            // Repeating the first vertex lets index i + 1 reach the closing edge without a modulo.
            poly1.Add(poly1[0]);
            poly2.Add(poly2[0]);

	        // Every edge of A is paired with every edge of B, so the cost grows with A.Length
	        // times B.Length. No deduplication is done, so a crossing at a shared vertex may be
	        // reported by each adjacent edge pair.
	        for (int i = 0; i < A.Length; i++)
	        {
		        for (int j = 0; j < B.Length; j++)
		        {
			        // Segment from poly1[i] to poly1[(i + 1) % n]
			        PointF p1 = new PointF((float)poly1[i].X, (float)poly1[i].Y);
			        PointF p2 = new PointF((float)poly1[i + 1].X , (float)poly1[i + 1].Y);

			        // Segment from poly2[j] to poly2[(j + 1) % m]
					PointF q1 = new PointF((float)poly2[j].X, (float)poly2[j].Y);
			        PointF q2 = new PointF((float)poly2[j + 1].X , (float)poly2[j + 1].Y);

				    if (GeometryUtil.DoSegmentsIntersect(p1, p2, q1, q2, out var intPt, tol))
                    {
						var pt = new SvgPoint(intPt.X, intPt.Y);
						// When C is given, only points lying on C's border within tol are kept.
						if (C == null || IsPointOnPolygon(pt, C, tol))
						{
							intersections.Add(new SvgPoint(intPt.X, intPt.Y));
						}
                    }
		        }
	        }

	        return intersections;
        }

		/// <summary>
		/// Tests consecutive vertex pairs in stored order with the SvgPoint IsPointOnSegment and
		/// returns on the first match; an empty polygon returns false.
		/// </summary>
		public static bool IsPointOnPolygon(SvgPoint point, NFP poly, double tol = 0.1)
		{
			List<SvgPoint> vertices = new List<SvgPoint>(poly.GetPoints());

			if (vertices.Count == 0) return false;

			for (int i = 0; i < poly.Length-1; i++)
			{
				SvgPoint start = vertices[i];
				SvgPoint end = vertices[i + 1];

				if (GeometryUtil.IsPointOnSegment(point, start, end, tol))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Shifts every point by (x, y) through a translation matrix; the coordinates pass through
		/// float, and the result carries only the points.
		/// </summary>
		internal NFP GetTranslated(double x, double y)
		{
			var m = new System.Drawing.Drawing2D.Matrix();
			m.Translate((float)x, (float)y);

			var points = new List<PointF>();
			foreach (var p in GetPoints())
            {
				points.Add(new PointF((float)p.X, (float)p.Y));
			}

			var pts = points.ToArray();
			if (pts.Length != 0)
				m.TransformPoints(pts);

			var list = new List<SvgPoint>();
			foreach (var p in pts)
            {
				list.Add(new SvgPoint(p.X, p.Y));
			}

			NFP result = new NFP()
			{
				Points = list
			};
			return result;
		}

		/// <summary>
		/// Copies a part, optionally mirrored left-right. Mirroring reflects each X about the
		/// vertical line through bb[1].X (x becomes 2·bb[1].X − x), negates Rotation and adds 1000
		/// to Source. Reflection flips the winding direction, which is why the mirrored rendering
		/// shapes and the mirrored outline are passed to Reverse. Without mirroring, rendering
		/// shapes are shared by reference rather than copied.
		/// </summary>
		public static NFP Clone(NFP src, bool mirror)
		{
			NFP newPart = new NFP();
			newPart.Source = src.Source + (mirror
				? 1000
				: 0);
			newPart.AllowedRotations = src.AllowedRotations;
			newPart.Mirrored = mirror;
			newPart.Rotation =  mirror ? -src.Rotation : src.Rotation;
			
			var p = newPart;
			var bb = src.BoundingBox();
            for (int j = 0; j < src.Length; j++)
            {
				p.AddPoint(new SvgPoint(
					mirror ?   - src[j].X + 2 * bb[1].X : src[j].X,
					src[j].Y));
			}

			for (int i = 0; i < src.RenderingShapes.Count; i++)
            {
				var shp = src.RenderingShapes[i];
				if (mirror)
                {
					var po = new NFPBase() { Mirrored = true };
					var sbb = shp.BoundingBox();
					foreach (var item in shp)
                    {
						po.Add(new SvgPoint(- item.X + 2 * sbb[1].X, item.Y));
					}
					po.Reverse();
					p.RenderingShapes.Add(po);
                }
                else
                {
					p.RenderingShapes.Add(shp);
				}
            }

			// Clone children (holes)
			if (src.Children != null && src.Children.Count > 0)
			{
				newPart.Children = new List<NFP>();
				foreach (var child in src.Children)
				{
					// Each hole is mirrored about the parent's bounding box, like the outline.
					var childClone = Clone(child, mirror);
					if (mirror)
					{
						var cbb = child.BoundingBox();
						var dx = 2 * (bb[1].X - cbb[1].X);
						var moved = new List<SvgPoint>();
						foreach (var pt in childClone.GetPoints())
						{
							moved.Add(new SvgPoint(pt.X + dx, pt.Y));
						}
						childClone.Points = moved;
					}
					newPart.Children.Add(childClone);
				}
			}

			if (mirror)
				newPart.Reverse();

			return newPart;
		}

		/// <summary>
		/// Merges placed shapes into one ring. Each shape is rotated by its Rotation in degrees
		/// about the origin and then moved by (X, Y); the untransformed points and the placement
		/// are kept as a rendering shape. The first shape simply becomes the ring, because an empty
		/// ring skips the edge search.
		/// </summary>
		internal static NFP Combine(List<NFP> shapes, int resultSource)
		{
			NFP comb = new NFP() { Source = resultSource, X = 0, Y = 0 };

			foreach (var shape in shapes)
			{
				var m = new System.Drawing.Drawing2D.Matrix();
				m.Translate((float)shape.X, (float)shape.Y);
				m.Rotate(shape.Rotation);

				var points = new System.Drawing.PointF[shape.Length];
				for (int i = 0; i < shape.Length; i++)
				{
					points[i] = new PointF((float)shape[i].X, (float)shape[i].Y);
				}
				m.TransformPoints(points);

				var rotated = new List<SvgPoint>();
				foreach (var p in points)
				{
					rotated.Add(new SvgPoint(p.X, p.Y));
				}

				var newPoints = new NFPBase
				{
					Source = shape.Source,
					Mirrored = shape.Mirrored,
					X = shape.X,
					Y = shape.Y,
					Rotation = shape.Rotation,
					Points = new List<SvgPoint>(shape)
				};

				comb.RenderingShapes.Add(newPoints);

				var first = comb.GetPoints();
				var second = rotated;

				double smallestDist = Double.MaxValue;
				int combIdx = -1;
				int addIdx = -1;

                for (int i = 0; i < first.Count; i++)
                {
                    SvgPoint v0 = first[i];
                    SvgPoint v1 = first[(i + 1) % first.Count];

                    for (int j = 0; j < second.Count; j++)
                    {
                        SvgPoint d0 = second[j];
                        SvgPoint d1 = second[(j + 1) % second.Count];

                        // Pairing ring edge (v0,v1) with new edge (d0,d1) creates the bridges
                        // v0→d1 and d0→v1; the pair whose longer bridge is shortest wins.
                        double dist = Math.Max(
                            SvgPoint.SquaredDist(v0, d1), 
                            SvgPoint.SquaredDist(v1, d0));

                        if (dist < smallestDist)
                        {
                            smallestDist = dist;
                            addIdx = i;
                            combIdx = j;
                        }
                    }
                }

                if (addIdx != -1 && combIdx != -1)
                {
                    List<SvgPoint> orig = new List<SvgPoint>(first.Count * 2);
                    // The ring restarts at v1 and ends at v0, then the new shape restarts at d1
                    // and ends at d0, so closing back to v1 forms the second bridge. Example: with
                    // four ring points and a best i of 3, addIdx becomes 0 and the ring keeps its
                    // original order.
                    addIdx = (addIdx + 1) % first.Count;
                    orig.AddRange(first.GetRange(addIdx, first.Count - addIdx));
                    orig.AddRange(first.GetRange(0, addIdx));                    

                    combIdx = (combIdx + 1) % second.Count;
                    orig.AddRange(second.GetRange(combIdx, second.Count - combIdx));
                    orig.AddRange(second.GetRange(0, combIdx));

                    comb.Points = orig;
                }
				else
				{
                    first.AddRange(second);
                    comb.Points = first;
                }
            }

            return comb;
		}

		/// <summary>
		/// Builds world outlines for drawing or export: one per rendering shape plus one per child,
		/// each paired with its Mirrored flag. Each rendering shape is offset by allowance, placed
		/// by its own rotation and translation, then by the part's matrix; children skip the offset
		/// and the shape matrix. When there are no rendering shapes, or the first has zero area,
		/// they are replaced by the outline itself, which changes RenderingShapes permanently.
		/// </summary>
		internal List<Tuple<PointF[], bool>> GetPolygonPaths(float allowance = 0)
		{
			var res = new List<Tuple<PointF[], bool>>();

			var points = GetPoints();
			if(points == null || points.Count == 0) return res;

			var shape = new NFPBase
			{
				Points = points,
				Source = Source,
				Mirrored = Mirrored, 
			};

			if (shape != null && Length != 0)
			{
				// Matrix calls prepend, so points are rotated by Rotation first, then translated
				// by (X, Y), then rotated by PreRotation.
				var m = new System.Drawing.Drawing2D.Matrix();
				m.Rotate(PreRotation);
				m.Translate((float)X, (float)Y);
				m.Rotate(Rotation);

				if (RenderingShapes.Count == 0 || RenderingShapes[0].GetArea() == 0)
                {
					RenderingShapes.Clear();
					RenderingShapes.Add(shape);
				}

				foreach (var sp in RenderingShapes)
				{
					var ns = new NFP()
					{
						Points = new List<SvgPoint>(sp),
						Source = sp.Source,
						Mirrored = sp.Mirrored
					};
					var tr = new System.Drawing.Drawing2D.Matrix();
					tr.Translate((float)sp.X, (float)sp.Y);
					tr.Rotate(sp.Rotation);

					var aa = SvgNest.PolygonOffsetDeepNest(ns, allowance, 0.01, 100000m);
					// Only the first polygon returned by the offset is used.
					var first = aa[0];

					var p = new PointF[first.Length];
					for (int i = 0; i < first.Length; i++)
					{
						p[i] = new PointF((float)first[i].X, (float)first[i].Y);
					}

					tr.TransformPoints(p);
					m.TransformPoints(p);


					res.Add(Tuple.Create(p, sp.Mirrored));
				}

				if (Children != null)
				{
					foreach (var child in Children)
					{
						var np = new PointF[child.Length];
						for (int i = 0; i < child.Length; i++)
						{
							np[i] = new PointF((float)child[i].X, (float)child[i].Y);
						}
						m.TransformPoints(np);
						res.Add(Tuple.Create(np, child.Mirrored));
					}
				}
			}

			return res;
		}

		/// <summary>
		/// Like GetPolygonPaths, but every rendering shape is paired with sndcut's own points.
		/// Those points pass through the shape matrix, this part's placement, and then sndcut's
		/// placement matrix, which is built the same way. No offset is applied and children are not
		/// included. Returns empty when sndcut has no points, and also when this part has none.
		/// </summary>
		internal List<Tuple<PointF[], bool>> GetSecondCutPaths(NFP sndcut)
		{
			var res = new List<Tuple<PointF[], bool>>();

			var points = sndcut.GetPoints();
			if (points == null || points.Count == 0) return res;

			var shape = new NFPBase
			{
				Points = points,
				Source = Source,
				Mirrored = Mirrored,
			};

			if (shape != null && Length != 0)
			{
				var m = new System.Drawing.Drawing2D.Matrix();
				m.Rotate(sndcut.PreRotation);
				m.Translate((float)sndcut.X, (float)sndcut.Y);
				m.Rotate(sndcut.Rotation);

				var mProduct = new System.Drawing.Drawing2D.Matrix();
				mProduct.Rotate(PreRotation);
				mProduct.Translate((float)X, (float)Y);
				mProduct.Rotate(Rotation);

				if (RenderingShapes.Count == 0 || RenderingShapes[0].GetArea() == 0)
				{
					RenderingShapes.Clear();
					RenderingShapes.Add(shape);
				}

				foreach (var sp in RenderingShapes)
				{
					var ns = new NFP()
					{
						Points = new List<SvgPoint>(sndcut),
						Source = sp.Source,
						Mirrored = sp.Mirrored
					};
					var tr = new System.Drawing.Drawing2D.Matrix();
					tr.Translate((float)sp.X, (float)sp.Y);
					tr.Rotate(sp.Rotation);

					var p = new PointF[ns.Length];
					for (int i = 0; i < ns.Length; i++)
					{
						p[i] = new PointF((float)ns[i].X, (float)ns[i].Y);
					}

					tr.TransformPoints(p);
					mProduct.TransformPoints(p);
					m.TransformPoints(p);


					res.Add(Tuple.Create(p, sp.Mirrored));
				}
			}

			return res;
		}

		/// <summary>
		/// Adds the rendering shapes under ctxRenderingShapes; ReadFromJSON reads the same key, so
		/// the two names must stay equal.
		/// </summary>
		public override JSONNode ToJSON(List<NFPBase> storedSources = null)
		{
			var jNode = base.ToJSON(storedSources);
			var renderingShapesJson = new JSONArray();
			foreach(var child in RenderingShapes)
			{
				renderingShapesJson.Add(child.ToJSON(storedSources));
			}
			jNode["ctxRenderingShapes"] = renderingShapesJson;
			return jNode;
		}

		/// <summary>
		/// Entries read from JSON are appended to RenderingShapes without clearing it first.
		/// </summary>
		internal override void ReadFromJSON(JSONNode node, Dictionary<string, List<SvgPoint>> dictPoints = null, Dictionary<string,List<NFPBase>> dictPolygons = null)
		{
			base.ReadFromJSON(node, dictPoints, dictPolygons);

			// read children
			if (node.HasKey("ctxRenderingShapes"))
			{
				foreach (KeyValuePair<string, JSONNode> child in node["ctxRenderingShapes"])
				{
					var src2 = new NFPBase();
					src2.ReadFromJSON(child.Value, dictPoints, dictPolygons);
					RenderingShapes.Add(src2);
				}
			}

			
		}

		/// <summary>
		/// Returns the child with the largest positive GetArea, keeping the first one on ties.
		/// Returns null when there are no children or none has positive area.
		/// </summary>
		internal NFPBase GetMaxAreaChild()
        {
			var maxArea = 0f;
			NFP result = null;
            foreach (var nfp in Children)
            {
				var area = nfp.GetArea();
				if(maxArea < area)
                {
					result = nfp;
					maxArea = area;
                }
            }
			return result;
        }
	}

	/// <summary>
	/// Holds a named detail's raw contours, split into outer outlines and holes.
	/// </summary>
	public class RawDetail
	{
		public string Name { get; set; }
		public List<LocalContour> Outers = new List<LocalContour>();
		public List<LocalContour> Holes = new List<LocalContour>();

		public RawDetail()
        {
		}
	}
}
