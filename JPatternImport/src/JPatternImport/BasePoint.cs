/*
 * Holds one 2D point of a base line, with its coordinates in millimetres, two flags marking it as
 * a corner or a short edge, and integer grade and level values.
 */
using Rhino.Geometry;

namespace JPatternImport
{

    public class BasePoint
    {
        #region ctor
        public BasePoint()
        {
            Corner = false;
            ShortEdge = false;
            Point = new Point2d();
        }
        #endregion
        #region methods
        /// <summary>
        /// Returns true if either flag is set, so a short-edge point counts as a corner here.
        /// </summary>
        public bool HasCorner()
        {
            return (Corner || ShortEdge);
        }
        #endregion
        #region fields
        public Point2d Point; //units are mm
        public bool Corner;
        public bool ShortEdge;
        public int Grade;
        public int Level;
        #endregion
    }
}
