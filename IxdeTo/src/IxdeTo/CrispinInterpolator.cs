using System;
using Rhino;
using Rhino.DocObjects;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Geometry;
using Rhino.Collections;
using Rhino.Geometry.Intersect;

namespace IxdeTo
{
	public static class CrispinInterpolator
	{
		/// <summary>
		///
		/// The algorithm is documented in "Mathematical Methods for Curve and Surface
		/// Generation", Second edition, by Dr. Malcolm A. Sabin, Published by Oxford
		/// University Press, 1997. The book is a collection of 49 articles written by the
		/// author which is a mathematician and BT's chief technical specialist.
		/// The algorithms are from Appendix A, page 361.
		/// Employs the TDMA algorithm for solving the tridiagonal matrices
		/// </summary>
		public static Rhino.Geometry.Curve ConvertToBSpline(Point3dList points)
		{
			//The algorithms are from Appendix A, page 361

			//-------------------------------------------------
			int pointCnt = points.Count ;

			Rhino.Geometry.Point2d[] xy = new Rhino.Geometry.Point2d[pointCnt];

			for (int i=0; i<pointCnt; i++) {
				// Z is dropped here, so the control points built from p1 and p2 take their Z from
				// the nearby input points.
				xy[i] = new Rhino.Geometry.Point2d(points[i].X, points[i].Y);
			}

			Rhino.Geometry.Point2d[] p1 = null, p2 = null;
			// Fewer than two points throws here. Two points give a straight segment with four
			// control points.
			BezierSpline.GetCurveControlPointsChords(xy, out p1, out p2);

			// The control points are the two end points, one handle at each end and one shared
			// point for each of the pointCnt-2 interior joins. Four points give six.
			Point3dList cvs = new Point3dList(pointCnt+2);
			cvs.Add(points[0]);
			cvs.Add(new Rhino.Geometry.Point3d(p1[0].X, p1[0].Y, (2 * points[0].Z + points[1].Z) / 3));

			// Each interior control point is where the handle lines of two neighbouring segments
			// cross. When no crossing is found, the midpoint of the facing handles is used
			// instead.
			for (int i=0; i<pointCnt-2; i++)
			{
				Rhino.Geometry.Line l0 = new Rhino.Geometry.Line(p1[i].X, p1[i].Y, 0, p2[i].X, p2[i].Y, 0);
				Rhino.Geometry.Line l1 = new Rhino.Geometry.Line(p1[i+1].X, p1[i+1].Y, 0, p2[i+1].X, p2[i+1].Y, 0);
				double a,b;
				bool isint = Intersection.LineLine(l0,l1, out a, out b);

				if(isint){
					Rhino.Geometry.Point3d pt = l0.PointAt(a);
					pt.Z = points[i+1].Z;
					cvs.Add(pt);
				}else{
					Rhino.Geometry.Point2d pt2d = 0.5*(p2[i] + p1[i+1]);
					cvs.Add(new Rhino.Geometry.Point3d(pt2d.X, pt2d.Y, points[i+1].Z));
				}
			}

			cvs.Add(new Rhino.Geometry.Point3d(p2[pointCnt-2].X, p2[pointCnt-2].Y, (points[pointCnt-2].Z + 2 * points[pointCnt-1].Z) / 3));
			cvs.Add(points[pointCnt-1]);

			//-------------------------------------------------
			//create NURBS curve
			NurbsCurve nurbs = NurbsCurve.Create(false,3, cvs);

			//adjust knot values to reflect character of original points such
			//that knot distribution is chord-length-based
			if (nurbs != null) {
				// Create leaves a clamped knot vector of pointCnt+4 values. This loop replaces it
				// with cumulative chord lengths. For 3 points 1 and 2 apart, the knots become
				// 0,0,0,1,3,3,3.
				double dist = 0;
				for (int i=0; i<points.Count-1; i++) {
					double t2 = (points[i+1] - points[i]).Length;
					dist +=t2;
					nurbs.Knots[i+3] = dist;

					//the end of the knot value needs padded with repeats from the end
					if (i==points.Count-2) {
						// The padding starts at index pointCnt+2 and makes the last three knots
						// equal, which clamps the curve at its final point.
						for (int j=i+4; j<nurbs.Knots.Count; j++) {
							nurbs.Knots[j] = dist;
						}
					}
				}
			}

			// This is null when NurbsCurve.Create fails.
			return (nurbs as Curve);
		}

		private static class BezierSpline
		{
			/// <summary>
			/// For background information, this algorithm is covered in the book Mathematical
			/// Methods for Curves and Surfaces, Second Edition By Dr. Malcolm A. Sabin,
			/// Published by Oxford University Press in 1997. The book is a collection of 49
			/// articles written by the author which is a mathematician and BT's chief
			///	technical specialist.
			/// </summary>
			public static void GetCurveControlPoints(Point2d[] knots, out Point2d[] firstControlPoints, out Point2d[] secondControlPoints)
			{
				if (knots == null)
					throw (new ArgumentNullException("knots"));
				int n = knots.Length - 1;
				if (n < 1)
					throw (new ArgumentException("At least two knot points required", "knots"));
				// The handles fall at one third and two thirds of the segment. With knots 0 and 3,
				// they are 1 and 2.
				if (n == 1) { // Special case: Bezier curve should be a straight line.
					firstControlPoints = new Point2d[1];
					firstControlPoints[0].X = (2 * knots[0].X + knots[1].X) / 3;
					firstControlPoints[0].Y = (2 * knots[0].Y + knots[1].Y) / 3;

					secondControlPoints = new Point2d[1];
					secondControlPoints[0].X = 2 * firstControlPoints[0].X - knots[0].X;
					secondControlPoints[0].Y = 2 * firstControlPoints[0].Y - knots[0].Y;
					return;
				}

				// Calculate first Bezier control points.
				var rhsArray = new double[n];
				for (var i = 1; i < n - 1; ++i)
					rhsArray[i] = 4 * knots[i].X + 2 * knots[i + 1].X;
				rhsArray[0] = knots[0].X + 2 * knots[1].X;
				rhsArray[n - 1] = (8 * knots[n - 1].X + knots[n].X) / 2.0;
				double[] x = GetFirstControlPoints(rhsArray);

				for (var i = 1; i < n - 1; ++i)
					rhsArray[i] = 4 * knots[i].Y + 2 * knots[i + 1].Y;
				rhsArray[0] = knots[0].Y + 2 * knots[1].Y;
				rhsArray[n - 1] = (8 * knots[n - 1].Y + knots[n].Y) / 2.0;
				double[] y = GetFirstControlPoints(rhsArray);

				firstControlPoints = new Point2d[n];
				secondControlPoints = new Point2d[n];
				for (var i = 0; i < n; ++i) {
					firstControlPoints[i] = new Point2d(x[i], y[i]);
					if (i < n - 1)
						secondControlPoints[i] = new Point2d(2 * knots[i + 1].X - x[i + 1], 2 * knots[i + 1].Y - y[i + 1]);
					else
						secondControlPoints[i] = new Point2d((knots[n].X + x[n - 1]) / 2, (knots[n].Y + y[n - 1]) / 2);
				}
			}

			/// <summary>
			/// Solves a tridiagonal system for one of coordinates (x or y) of first Bezier control points.
			/// </summary>
			/// <param name="rhs">Right hand side vector.</param>
			private static double[] GetFirstControlPoints(double[] rhs)
			{
				int n = rhs.Length;
				var x = new double[n]; // Solution vector.
				var tmp = new double[n]; // Temp workspace.

				// The diagonal is 2 in the first row, 4 in interior rows and 3.5 in the last row,
				// with 1 on both off-diagonals.
				double b = 2.0;
				x[0] = rhs[0] / b;
				for (int i = 1; i < n; i++) // Decomposition and forward substitution.
				{
					tmp[i] = 1 / b;
					b = (i < n - 1 ? 4.0 : 3.5) - tmp[i];
					x[i] = (rhs[i] - x[i - 1]) / b;
				}
				for (int i = 1; i < n; i++)
					x[n - i - 1] -= tmp[n - i] * x[n - i]; // Backsubstitution.

				return x;
			}

			/// <summary>
			/// This algorithm is documented in "Mathematical Methods for Curve and Surface
			/// Generation", Second edition, by Dr. Malcolm A. Sabin, Published by Oxford
			/// University Press, 1997. The book is a collection of 49 articles written by the
			/// author which is a mathematician and BT's chief technical specialist.
			/// The algorithms are from Appendix A, page 361.
			///
			/// Employs the TDMA algorithm for solving the tridiagonal matrices
			/// </summary>
			public static void GetCurveControlPointsChords(Point2d[] knots, out Point2d[] firstControlPoints, out Point2d[] secondControlPoints)
			{
				if (knots == null)
					throw (new ArgumentNullException("knots"));
				int n = knots.Length - 1;

				if (n < 1)
					throw (new ArgumentException("At least two knot points required", "knots"));
				if (n == 1) { // Special case: Bezier curve should be a straight line.
					GetCurveControlPoints(knots, out firstControlPoints, out secondControlPoints);
					return;
				}

				// Repeated consecutive points make a chord zero, and chords are used as divisors
				// below.
				var d = new double[n];//chord lengths between control points

				for (var i = 0; i < n; ++i)
					d[i] = (knots[i + 1] - knots[i]).Length;//distance between knots[i] and knots[i+1]

				var rhsArray = new double[n];
				rhsArray[0] = knots[0].X + (d[1] + d[0]) / d[1] * knots[1].X;
				var rhsArray2 = new double[n];
				rhsArray2[0] = knots[0].Y + (d[1] + d[0]) / d[1] * knots[1].Y;

				for (var i = 1; i < n - 1; ++i) {
					rhsArray[i] = (d[i] + d[i - 1]) * (d[i] + d[i - 1]) * knots[i].X +
					d[i - 1] * d[i - 1] * (d[i + 1] + d[i]) / d[i + 1] * knots[i + 1].X;

					rhsArray2[i] = (d[i] + d[i - 1]) * (d[i] + d[i - 1]) * knots[i].Y +
					d[i - 1] * d[i - 1] * (d[i + 1] + d[i]) / d[i + 1] * knots[i + 1].Y;

				}

				rhsArray[n - 1] = knots[n].X + 2 * (d[n - 1] + d[n - 2]) * (d[n - 1] + d[n - 2]) / (d[n - 2] * d[n - 2]) * knots[n - 1].X;
				rhsArray2[n - 1] = knots[n].Y + 2 * (d[n - 1] + d[n - 2]) * (d[n - 1] + d[n - 2]) / (d[n - 2] * d[n - 2]) * knots[n - 1].Y;

				// x
				var x = new double[n];
				SolveTridiagonal(d, n, rhsArray, x);

				// y
				var y = new double[n];
				SolveTridiagonal(d, n, rhsArray2, y);

				firstControlPoints = new Point2d[n];
				secondControlPoints = new Point2d[n];
				for(int i=0;i<n;++i){

					firstControlPoints[i] = new Point2d(x[i], y[i]);

				}
				for(int i=0; i<n; ++i){
					if (i==0) {
						// The first handle pair is mirrored about the first control point, so the
						// curve bends freely at the start.
						Vector2d v0 = 2*firstControlPoints[0] - knots[0];
						secondControlPoints[i] = new Point2d(v0.X, v0.Y);
					} else if(i==n-1){
						secondControlPoints[i] = 0.5*(knots[n] + firstControlPoints[n-1]);
					} else {
						// Keeps the curve smooth at knots[i+1] by setting knots[i+1] =
						// (d[i+1]*p2[i] + d[i]*p1[i+1]) / (d[i] + d[i+1]). With d[i]=1 and
						// d[i+1]=2, the knot lies a third of the way from p2[i] to p1[i+1].
						Vector2d vi = (d[i+1] + d[i]) / d[i+1]*knots[i+1] - d[i] / d[i+1]*firstControlPoints[i+1];
						secondControlPoints[i] = new Point2d(vi.X, vi.Y);
					}
				}
			}

		    /// <summary>
		    /// This is the Thomas algorithm with no pivoting. It reads d[1] and d[n-2], so n must
		    /// be at least 2.
		    /// </summary>
		    private static void SolveTridiagonal(double[] d, int n, double[]r, double[] x)
		    {

				// lhs diagonal A
				// main diagonal B
				// rhs diagonal C


				var A = new double[n,3];
				A[0,0] = 0;
				A[0,1] = 2;
				A[0,2] = d[0] / d[1];
				for (int i=1; i<n-1; ++i) {
					A[i,0] = d[i] * d[i];
					A[i,1] = 2 * d[i-1]*(d[i]+d[i-1]);
					A[i,2] = d[i-1] * d[i-1] * d[i] /d[i+1];
				}
				A[n-1,0] = 2 * (d[n-1] * d[n-1]) / (d[n-2] * d[n-2]);
				A[n-1,1] = 3 + 4 * d[n-1] / d[n-2];
				A[n-1,2] = 0;

				var cp = new double[n];
				var dp = new double[n];
				cp[0] = A[0,2]/A[0,1];
				dp[0] = r[0]/A[0,1];
				for (int i=1; i<n; ++i) {
					cp[i] = A[i,2]/(A[i,1] - A[i,0]*cp[i-1]);
					dp[i] = (r[i] - A[i,0]*dp[i-1])/(A[i,1] - A[i,0]*cp[i-1]);
				}

				x[n-1] = dp[n-1];
				for (int i=n-2; i>=0; --i) {
					x[i] = dp[i] - cp[i] * x[i+1];
				}
		    }
		}
	}
}
