// Replacement of the netDxf library: the NURBS curve entity (netDxf.Entities.Spline), the members the project calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace netDxf.Entities
{
    /// <summary>
    /// A NURBS curve: degree, control points with their weights, and a knot vector of
    /// control points + degree + 1 values.
    /// </summary>
    public class Spline : EntityObject
    {
        private const short MaxDegree = 10;

        /// <summary>
        /// A spline from its control points, their weights, its knot vector and degree.
        /// </summary>
        public Spline(IEnumerable<Vector3> controlPoints, IEnumerable<double> weights, IEnumerable<double> knots, short degree)
            : base(EntityType.Spline)
        {
            if (controlPoints == null)
            {
                throw new ArgumentNullException(nameof(controlPoints));
            }
            if (knots == null)
            {
                throw new ArgumentNullException(nameof(knots));
            }
            if (degree < 1 || degree > MaxDegree)
            {
                throw new ArgumentOutOfRangeException(nameof(degree), degree, "The spline degree must be between 1 and 10.");
            }

            Vector3[] points = controlPoints.ToArray();
            if (points.Length < degree + 1)
            {
                throw new ArgumentException("A spline of degree " + degree + " needs at least " + (degree + 1) + " control points.", nameof(controlPoints));
            }

            double[] w = weights == null ? new double[0] : weights.ToArray();
            if (w.Length == 0)
            {
                w = Enumerable.Repeat(1.0, points.Length).ToArray();
            }
            if (w.Length != points.Length)
            {
                throw new ArgumentException("There must be one weight per control point.", nameof(weights));
            }
            if (w.Any(value => value <= 0))
            {
                throw new ArgumentOutOfRangeException(nameof(weights), "The weights must be greater than zero.");
            }

            double[] k = knots.ToArray();
            if (k.Length != points.Length + degree + 1)
            {
                throw new ArgumentException("The knot vector must have control points + degree + 1 = " + (points.Length + degree + 1) + " values, not " + k.Length + ".", nameof(knots));
            }
            for (int i = 1; i < k.Length; i++)
            {
                if (k[i] < k[i - 1])
                {
                    throw new ArgumentException("The knot values must not decrease.", nameof(knots));
                }
            }

            this.ControlPoints = points;
            this.Weights = w;
            this.Knots = k;
            this.Degree = degree;
        }

        public Vector3[] ControlPoints { get; }

        public double[] Weights { get; }

        public double[] Knots { get; }

        public short Degree { get; }

        /// <summary>
        /// True when the spline is flagged closed, is periodic closed, or its first and last
        /// control points coincide.
        /// </summary>
        public bool IsClosed
        {
            get
            {
                if (this.IsClosedPeriodic || this.ClosedFlag)
                {
                    return true;
                }
                Vector3 first = this.ControlPoints[0];
                Vector3 last = this.ControlPoints[this.ControlPoints.Length - 1];
                return Vector3.Subtract(first, last).Length <= 1e-12;
            }
        }

        /// <summary>Whether the spline closes smoothly on itself (DXF flags closed and periodic).</summary>
        public bool IsClosedPeriodic { get; set; }

        /// <summary>The closed flag (bit 1 of group 70) as read from a file.</summary>
        internal bool ClosedFlag { get; set; }

        /// <summary>True when a weight differs from 1.</summary>
        internal bool IsRational
        {
            get { return this.Weights.Any(w => Math.Abs(w - 1.0) > 1e-12); }
        }

        /// <summary>
        /// A spline as read from a file: missing weights become 1, and a knot vector of the wrong
        /// length is replaced by a clamped uniform one.
        /// </summary>
        internal static Spline FromFile(List<Vector3> points, List<double> weights, List<double> knots, short degree)
        {
            if (degree < 1)
            {
                degree = 1;
            }
            if (degree > MaxDegree)
            {
                degree = MaxDegree;
            }
            if (points.Count < degree + 1)
            {
                degree = (short)(points.Count - 1);
                if (degree < 1)
                {
                    return null;
                }
            }
            if (weights.Count != points.Count || weights.Any(w => w <= 0))
            {
                weights = Enumerable.Repeat(1.0, points.Count).ToList();
            }
            bool knotsValid = knots.Count == points.Count + degree + 1;
            for (int i = 1; knotsValid && i < knots.Count; i++)
            {
                knotsValid = knots[i] >= knots[i - 1];
            }
            if (!knotsValid)
            {
                knots = ClampedUniformKnots(points.Count, degree);
            }
            return new Spline(points, weights, knots, degree);
        }

        private static List<double> ClampedUniformKnots(int count, short degree)
        {
            var knots = new List<double>();
            int spans = count - degree;
            for (int i = 0; i <= degree; i++)
            {
                knots.Add(0);
            }
            for (int i = 1; i < spans; i++)
            {
                knots.Add((double)i / spans);
            }
            for (int i = 0; i <= degree; i++)
            {
                knots.Add(1);
            }
            return knots;
        }
    }
}
