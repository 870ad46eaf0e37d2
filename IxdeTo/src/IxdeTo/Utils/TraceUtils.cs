/*
 * Supplies geometry helpers for Rhino curves: a test of how thin the minimum-area bounding
 * rectangle of a curve's outline is, an even-length point sampler, and a least-squares B-spline
 * approximation on plain arrays. The approximation runs in order: ComputeEvalPar gives m+1 points
 * chord-length parameters, and ComputeKnots derives n+p+2 clamped knots from them.
 * ComputeSystemMatrix then forms NᵀN, and ApproxCntrlPnts, called once per coordinate with that
 * matrix, solves for the interior control values through GaussianSolve. All of these steps must
 * get the same p, n and m.
 */
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace IxdeTo.Utils
{
    public class TraceUtils
    {

        private static Point3d[] GetConvexHull(IEnumerable<Point3d> pts, Plane plane)
        {
            // The points are tessellated in the plane, and the result is the vertices of the
            // mesh's first naked-edge polyline, one per segment start, so the closing point is not
            // repeated.
            var mesh = Mesh.CreateFromTessellation(pts, null, plane, false);
            var nakedEdges = mesh.GetNakedEdges();
            var polyline = nakedEdges[0];
            Point3d[] ptsarr = new Point3d[polyline.SegmentCount];
            for (int i = 0; i < polyline.SegmentCount; i++)
                ptsarr[i] = polyline.SegmentAt(i).From;
            return ptsarr;
        }


        /// <summary>
        /// Determines whether a curve has loops or multiple curves should be treated as one
        /// </summary>
        public static bool NeedsToBeFitted(Curve crv, double tol)
        {
            var polyline = crv.ToPolyline(0.1, 0, 0, 0).ToPolyline();
            var pts = GetConvexHull(polyline, Plane.WorldXY);

            double min_minboxlength = double.MaxValue;
            double min_Boxexsize = double.MaxValue;
            int minid = -1;
            double min_bminwidth = double.MaxValue;
            double min_bmaxwidth = double.MaxValue;

            // Each outline edge is tried as one side of an enclosing rectangle: a frame is built
            // with x along the edge and y perpendicular to it in XY, and every point is mapped
            // into it to get the rectangle's extents.
            for (int i = 0; i < pts.Length; i++)
            {
                Point3d from = pts[i];
                Vector3d xaxis = pts[(i + 1) % pts.Length] - from;
                xaxis.Unitize();
                Vector3d yaxis = new Vector3d(-xaxis.Y, xaxis.X, 0);
                Plane plane = new Plane(from, xaxis, yaxis);

                var bbox = BoundingBox.Empty;
                foreach (var pt in pts)
                {
                    plane.RemapToPlaneSpace(pt, out var transformedpt);
                    bbox.Union(transformedpt);
                }
                //check min
                double width = bbox.Max.X - bbox.Min.X;
                double length = bbox.Max.Y - bbox.Min.Y;
                var minLength = Math.Min(width, length);
                var area = width * length;

                if (minLength < min_minboxlength)
                    min_minboxlength = minLength;

                // Keeps the smallest-area rectangle and its two side lengths; on ties the earlier
                // edge wins because the comparison is strict.
                if (area < min_Boxexsize)
                {
                    min_Boxexsize = area;
                    minid = i;
                    min_bminwidth = width;
                    min_bmaxwidth = length;
                }

            }
            // The shorter side is divided by the longer, so sides 10 and 2 give 0.2, which returns
            // true for tol 0.25; a zero side gives ratio 0 and so true for any positive tol.
            if (minid != -1 && Math.Min(min_bminwidth / min_bmaxwidth, min_bmaxwidth/min_bminwidth)<tol )
               return true;
            return false;
        }



        /// <summary>
        /// Calculates the new control points for fitting crvs
        /// </summary>
        public static bool ApproxCntrlPnts(int p, int n, int m, double[] u, List<double> t, List<double> coordPntlist, double[,] matrix, out double[] res)
        {
            // ComputeR removes what the two fixed end values contribute, and ComputeSystemRHS
            // projects the remainder onto the interior basis functions to form NᵀR.
            var coordRlist = ComputeR(p, n, m, coordPntlist, u, t);
            var rhs = ComputeSystemRHS(p, n, m, coordRlist, u, t);
            // matrix must come from ComputeSystemMatrix with the same p, n, m, u and t; res then
            // holds n−1 values for control indices 1 to n−1.
            return GaussianSolve(matrix, rhs, out res);

        }

        /// <summary>
        /// Samples points evenly along the length of a curve, removes duplicates and sorts them by X.
        /// </summary>
        public static List<Point3d> GetFittingPoints(Curve curve)
        {
            List<Point3d> pts = new List<Point3d>();
            var crv = curve.ToNurbsCurve();
            var crvlegth = crv.GetLength();
            int n = 25;
            // The 25 samples lie at arc lengths 0, L/25, …, 24L/25, so the curve's end point is
            // not sampled.
            double step = crvlegth / n;
            double currentStep = 0;

            for (int i = 0; i < n; i++)
            {
                crv.LengthParameter(currentStep, out var t);
                var deriv = crv.DerivativeAt(t, 2);
                pts.Add(crv.PointAt(t));
                currentStep += step;
            }
            // The HashSet drops exactly equal points, and the sort then orders by X rather than
            // along the curve; points with equal X end up in no guaranteed order.
            var newPts = new List<Point3d>(new HashSet<Point3d>(pts));
            newPts.Sort((a, b) => a.X.CompareTo(b.X));


            return newPts;
        }

        /// <summary>
        /// Cox–de Boor recursion for basis function i of degree p at t; u needs at least i+p+2
        /// entries.
        /// </summary>
        private static double BasisFunction(int p, int i, double[] u, double t)
        {
            // With u = {0, 0, 1, 1} and t = 1, degree 0 gives 1 only for i = 1, because the
            // end-knot rule closes the span [0, 1].
            if (p == 0)
            {
                // Spans are half-open, except the last non-empty span, which also includes the
                // end knot.
                return (u[i] <= t && (t < u[i + 1] || (t == u[u.Length - 1] && u[i] < u[i + 1] && u[i + 1] == t))) ? 1.0 : 0.0;
            }
            else
            {
                double term1, term2;

                // A zero-length knot span makes this term 0 instead of dividing by zero, which is
                // how repeated end knots are handled.
                if (u[i + p] == u[i])
                {
                    term1 = 0.0;
                }
                else
                {
                    term1 = ((t - u[i]) / (u[i + p] - u[i])) * BasisFunction(p - 1, i, u, t);
                }

                if (u[i + p + 1] == u[i + 1])
                {
                    term2 = 0.0;
                }
                else
                {
                    term2 = ((u[i + p + 1] - t) / (u[i + p + 1] - u[i + 1])) * BasisFunction(p - 1, i + 1, u, t);
                }

                return term1 + term2;
            }
        }

        public static double[,] ComputeSystemMatrix(int p, int n, int m, double[] u, List<double> t)
        {
            // Rows are the interior parameters t[1]..t[m−1] and columns are the basis functions
            // 1..n−1, so NᵀN comes out (n−1)×(n−1).
            double[,] matN = new double[m - 1, n - 1];
            for (int j = 0; j < n - 1; j++)
            {
                for (int i = 0; i < m - 1; i++)
                {
                    matN[i, j] = BasisFunction(p, j + 1, u, t[i + 1]);
                }
            }

            return MultiplyMatrix(Transpose(matN), matN);

        }


        private static double[] ComputeSystemRHS(int p, int n, int m, double[] coordRlist, double[] u, List<double> t)
        {
            double[] r0list = new double[n - 1];
            for (int j = 0; j < n - 1; j++)
            {
                double tempsum = 0.0;
                for (int i = 0; i < m - 1; i++)
                {
                    // Entry j is (NᵀR)[j]; the basis values are recomputed rather than read from
                    // the matrix.
                    tempsum += BasisFunction(p, j + 1, u, t[i + 1]) * coordRlist[i];
                }
                r0list[j] = tempsum;
            }

            return r0list;
        }

        public static List<double> ComputeEvalPar(int p, int n, int m, List<Point3d> pntlist)
        {
            List<double> t = new List<double> { 0.0 };
            double tempsum = 0.0;
            // tempsum is the total polygon length through pntlist[0..m], and each t[k] is the
            // share of it reached at point k; points at x = 0, 1, 3 give t = {0, 1/3, 1}.
            for (int k = 1; k < m + 1; ++k)
            {
                tempsum += pntlist[k].DistanceTo(pntlist[k - 1]);
            }
            for (int k = 1; k < m; ++k)
            {
                t.Add(t[k - 1] + pntlist[k].DistanceTo(pntlist[k - 1]) / tempsum);
            }
            t.Add(1.0);
            return t;
        }

        public static double[] ComputeKnots(int p, int n, int m, List<double> t)
        {
            double[] u = new double[n + p + 2];


            // The start gets p+1 zeros and the end gets ones from index n; the interior loop runs
            // afterwards and overwrites u[n].
            for (int j = 0; j < p + 1; ++j)
            {
                u[j] = 0.0;
            }

            for (int j = n; j < n + p + 2; ++j)
            {
                u[j] = 1.0;
            }

            double lambda;
            double i;
            // With p = 3, n = 5, m = 9, md is 10/3: j = 1 gives i = 3, lambda = 1/3 and u[4] =
            // 2/3·t[2] + 1/3·t[3]. md must be at least 1 (m ≥ n − p) for t[i − 1] to stay in
            // range.
            double md = (m + 1) / (double)(n - p + 1);
            for (int j = 1; j < n - p + 1; ++j)
            {
                i = Math.Floor(j * md);
                lambda = j * md - i;
                u[p + j] = (1.0 - lambda) * t[((int)i) - 1] + lambda * t[(int)i];
            }

            return u;
        }

        private static double[] ComputeR(int p, int n, int m, List<double> coordPntlist, double[] u, List<double> t)
        {
            double[] r0list = new double[m - 1];

            for (int i = 0; i < m - 1; i++)
            {
                // The value for data point i+1 is its coordinate minus the parts carried by basis
                // 0 and basis n, weighted by the fixed end values coordPntlist[0] and
                // coordPntlist[m].
                r0list[i] = coordPntlist[i + 1] - BasisFunction(p, 0, u, t[i + 1]) * coordPntlist[0] - BasisFunction(p, n, u, t[i + 1]) * coordPntlist[m];
            }

            return r0list;
        }

        public static bool GaussianSolve(double[,] matrix, double[] rhs, out double[] res)
        {
            // Here n is the augmented matrix's column count, one more than the number of unknowns;
            // matrix must be square and rhs as long as its row count.
            int n = matrix.GetLength(0) + 1;
            res = new double[n - 1];
            double[,] augmatrix = new double[n - 1, n];

            for (int i = 0; i < n - 1; ++i)
            {
                for (int j = 0; j < n; ++j)
                {
                    if (j < n - 1)
                    {
                        augmatrix[i, j] = matrix[i, j];
                    }
                    else
                    {
                        augmatrix[i, j] = rhs[i];
                    }
                }
            }
            int count = augmatrix.GetUpperBound(0) + 1;
            if (augmatrix == null || augmatrix.Length != count * (count + 1)) { throw new System.ArgumentException("The algorithm must be provided with a (n x n+1) matrix."); }
            if (count < 1) { throw new System.ArgumentException("The matrix must at least have one row."); }
            // pivot for column
            for (int i = 0; i + 1 < count; i++)
            {
                // The loop stops at the first row whose diagonal is non-zero; before that, a zero
                // diagonal is swapped with the first lower row that is non-zero in that column, or
                // false is returned.
                if (augmatrix[i, i] != 0)
                    break;
                int j;
                for (j = i + 1; j < count; j++)
                {
                    if (augmatrix[j, i] != 0)
                        break;
                }
                if (j < count && augmatrix[j, i] != 0)
                {
                    //swapMatrix[i] <--> Matrix[j]
                    var tmp = new double[count + 1];
                    for (int k = 0; k < count + 1; k++)
                    {
                        tmp[k] = augmatrix[j, k];
                        augmatrix[j, k] = augmatrix[i, k];
                        augmatrix[i, k] = tmp[k];
                    }
                }
                else
                {
                    return false;
                }
            }
            // disappear lower triangle
            for (int i = 0; i + 1 < count; i++)
            {
                for (int j = i + 1; j < count; j++)
                {
                    var a = augmatrix[i, i];
                    var b = augmatrix[j, i];
                    for (int k = 0; k < count + 1; k++)
                    {
                        // This subtracts b/a times row i from row j; with a = 2 and b = 4 it
                        // subtracts twice row i, which zeroes column i of row j.
                        augmatrix[j, k] = (augmatrix[j, k] * a - augmatrix[i, k] * b) / a;
                    }
                }
            }
            // devide by number
            for (int i = count - 1; i >= 0; i--)
            {
                // Working up from the last row, each row is scaled to a unit pivot and its solved
                // value is removed from the last column of every row above; a zero pivot returns
                // false.
                var a = augmatrix[i, i];
                if (a == 0)
                {
                    return false;
                }
                for (int j = 0; j < count + 1; j++)
                    augmatrix[i, j] = augmatrix[i, j] / a;
                // disappear upper triangle
                for (int j = 0; j < i; j++)
                {
                    augmatrix[j, count] -= (augmatrix[j, i] * augmatrix[i, count]);
                    augmatrix[j, i] = 0;
                }
            }
            // output the result
            for (int i = 0; i < n - 1; i++)
            {
                // res was allocated before any early return, so on a false result it holds zeros.
                res[i] = augmatrix[i, n - 1];
            }
            return true;
        }

        public static double[,] Transpose(double[,] matrix)
        {
            int w = matrix.GetLength(0);
            int h = matrix.GetLength(1);

            var result = new double[h, w];

            for (int i = 0; i < w; i++)
            {
                for (int j = 0; j < h; j++)
                {
                    result[j, i] = matrix[i, j];
                }
            }

            return result;
        }
        public static double[,] MultiplyMatrix(double[,] A, double[,] B)
        {

            int rA = A.GetLength(0);
            int cA = A.GetLength(1);
            int rB = B.GetLength(0);
            int cB = B.GetLength(1);
            double temp = 0;
            double[,] kHasil = new double[rA, cB];

            // Mismatched inner dimensions return null; ComputeSystemMatrix always passes Nᵀ and N,
            // whose inner dimensions agree.
            if (cA != rB)
            {
                return null;
            }
            else
            {
                for (int i = 0; i < rA; i++)
                {
                    for (int j = 0; j < cB; j++)
                    {
                        temp = 0;
                        for (int k = 0; k < cA; k++)
                        {
                            temp += A[i, k] * B[k, j];
                        }
                        kHasil[i, j] = temp;
                    }
                }
                return kHasil;
            }
        }



    }

}
