/*
 * A list of curves that can be moved and collision-tested as one unit.
 */
using Rhino.Geometry;
using System.Collections.Generic;

namespace IxdeTo
{
    class JCurveGroup : List<Curve>
    {
        public JCurveGroup()
        {
        }

        /// <summary>
        /// Each curve is duplicated, so translating the group leaves the source curves untouched.
        /// </summary>
        public JCurveGroup(List<Curve> list)
            : base()
        {
            foreach(Curve curve in list)
            {
                this.Add(curve.DuplicateCurve());
            }
        }

        public void Translate(double xMov, double yMov, double zMov)
        {
            foreach (Curve bit in this)
            {
                bit.Translate(new Vector3d(xMov, yMov, zMov));
            }
        }

        /// <summary>
        /// Tests every pair and returns at the first pair that collides on world XY within 0.05.
        /// Empty groups give false.
        /// </summary>
        public static bool IsGroupIntersection(JCurveGroup first, JCurveGroup second)
        {
            foreach (Curve item1 in first)
            {
                foreach (Curve item2 in second)
                {
                    if (FastIntersection.PlanarCurveCollision(item1, item2, Plane.WorldXY, 0.05))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Appends the same curve instances without copying, so later translations also move them
        /// in the source group.
        /// </summary>
        public void Add(JCurveGroup toAdd)
        {
            foreach (Curve bit in toAdd)
            {
                this.Add(bit);
            }
        }
    }
}
