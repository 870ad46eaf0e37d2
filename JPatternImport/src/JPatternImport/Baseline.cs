/*
 * Describes one line as an ordered list of BasePoint records, carried as a level entity with its
 * own index and level.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace JPatternImport
{
    public class BaseLine : LevelEntity
    {
        #region ctor
        public BaseLine()
        {
            Key = 0;
            Index = -1;
            LineStyle = new LineStyle();
            Points = new List<BasePoint>();
        }
        #endregion
        #region fields
        public int Index;
        public List<BasePoint> Points;
        public int Level = 1;
        /// <summary>
        /// Hides the inherited LevelEntity.LineRef, so code that holds this object through a
        /// LevelEntity reference reads the base field instead.
        /// </summary>
        public int LineRef = int.MaxValue; 
        #endregion
    }
}
