/*
 * Models a grading center covering a rectangle in the world XY plane, which separator centers cut
 * into strips along Y when vertical or along X otherwise. Separators are kept in a SortedList,
 * keyed by center and ordered by a single-axis comparer, with each value a scaling amount. Because
 * of that comparer, two separators at the same coordinate count as the same key. Adding or
 * removing a separator recomputes the rectangle from the curves assigned to this center plus the
 * separator positions. GetSubAreas turns the sorted separators into bounding-box strips,
 * optionally keeping only those a curve touches. ReadAoE and WriteAoE persist the area,
 * orientation, separator names with scalings, and the influence flag, in that order.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;

namespace IxdeTo.Grade
{
    public class AoEGradeCenter : GradeCenter
    {
        /// <summary>
        /// Bounding rectangle of the area; RecomputeArea and ReadAoE replace it as a whole.
        /// </summary>
        Rectangle3d m_area;

        public Rectangle3d Area => m_area;
        public bool IsVertical { get; private set; }
        public bool CenterPositionInfluence { get; set; }

        /// <summary>
        /// Separator centers mapped to their scaling amounts. Keys compare by one coordinate only,
        /// so ContainsKey finds any separator at the same Y (vertical) or X, not just the same
        /// object.
        /// </summary>
        SortedList<GradeCenter, double> m_separatorCenters;

        /// <summary>
        /// Passes a null point object to the base, so PointId and Position stay unset until a
        /// factory fills them.
        /// </summary>
        AoEGradeCenter(string name, Rectangle3d area, bool vertical)
          : base(name, null)
        {
            m_area = area;
            IsVertical = vertical;
            IComparer<GradeCenter> comparer;
            if (vertical)
                comparer = new VerticalComparer();
            else
                comparer = new HorizontalComparer();
            m_separatorCenters = new SortedList<GradeCenter, double>(comparer);
        }

        public static AoEGradeCenter Create(string name, Rectangle3d area, bool vertical)
        {
            var center = new AoEGradeCenter(name, area, vertical);
            // The position sits on corner 0, the rectangle's starting corner; the Position setter
            // flattens Z to zero.
            center.Position = area.Corner(0);
            return center;
        }

        internal static AoEGradeCenter CreateFromBase(GradeCenter center)
        {
            // The area starts Unset and the orientation vertical until RecomputeArea or ReadAoE
            // fill them in; only the name, position and point id are taken from the source center.
            var newCenter = new AoEGradeCenter(center.Name, Rectangle3d.Unset, true);
            newCenter.Position = center.Position;
            newCenter.PointId = center.PointId;
            return newCenter;
        }

        public void SetIsVertical(bool vertical)
        {
            // Nothing is rebuilt when the orientation is unchanged.
            if (vertical == IsVertical)
                return;

            IComparer<GradeCenter> comparer;
            if (vertical)
                comparer = new VerticalComparer();
            else
                comparer = new HorizontalComparer();
            // A SortedList cannot change its comparer, so the entries are copied into a new list
            // ordered along the other axis. If two separators share the new coordinate, the
            // orientation is kept, as AddSeparator refuses such a separator.
            SortedList<GradeCenter, double> newList = new SortedList<GradeCenter, double>(m_separatorCenters.Count, comparer);
            foreach (var kv in m_separatorCenters)
            {
                if (newList.ContainsKey(kv.Key))
                    return;
                newList.Add(kv.Key, kv.Value);
            }
            m_separatorCenters = newList;

            // The flag flips only after the rebuilt list is in place, so the early return above
            // leaves both list and flag unchanged.
            IsVertical = vertical;
        }

        public void RecomputeArea(GradeProcessor proc)
        {
            // Combines the curves the processor assigns to this center's name with the current
            // separators.
            List<BaseCurveNode> nodes = proc.GetAssignedCurve(Name, false);
            List<GradeCenter> separators = GetSeparatorCenters();
            m_area = RecomputeArea(nodes, separators);
        }

        /// <summary>
        /// Unions the bounding box of each node's cached curve with every separator position, pads
        /// it by 5 units on every side, and uses its min and max as opposite corners of a WorldXY
        /// rectangle. Example: curves spanning (0,0) to (10,20) give a rectangle from (-5,-5) to
        /// (15,25).
        /// </summary>
        public static Rectangle3d RecomputeArea(List<BaseCurveNode> nodes, List<GradeCenter> separators)
        {
            BoundingBox box = BoundingBox.Empty;
            foreach (BaseCurveNode n in nodes)
            {
                Curve nc = n.GetCachedCurve("");
                var b = nc.GetBoundingBox(false);
                box.Union(b);
            }
            foreach (var sep in separators)
            {
                box.Union(sep.Position);
            }            
            box.Inflate(5);
            return new Rectangle3d(Plane.WorldXY, box.Min, box.Max);
        }

        /// <summary>
        /// Linear search by name that returns null when no separator has it; names are not keys, so
        /// the first match in axis order wins.
        /// </summary>
        public GradeCenter GetSeparatorFromName(string name)
        {
            var centers = m_separatorCenters.Keys;
            foreach (var c in centers)
            {
                if (c.Name == name)
                    return c;
            }
            return null;
        }

        /// <summary>
        /// Returns a copy in axis order, so callers can sort or change it without touching the
        /// stored list.
        /// </summary>
        public List<GradeCenter> GetSeparatorCenters()
        {
            return new List<GradeCenter>(m_separatorCenters.Keys);
        }

        /// <summary>
        /// True when either endpoint lies in the box or the curve crosses its outline within 0.01.
        /// The outline joins the box's corners in GetCorners order; for these flat boxes the upper
        /// corners coincide with the lower ones.
        /// </summary>
        bool TouchesBoundingBox(Curve curve, BoundingBox box)
        {
            if (box.Contains(curve.PointAtStart))
                return true;
            if (box.Contains(curve.PointAtEnd))
                return true;
            var corners = box.GetCorners();
            Polyline poly = new Polyline(corners);
            PolylineCurve boxCurve = new PolylineCurve(poly);
            return FastIntersection.CurveCurve(curve, boxCurve, out _, 0.01);
        }

        /// <summary>
        /// Builds strips between consecutive separators across the area's full width (vertical) or
        /// height, keyed by box, with the bordering separators as values. Returns null with no
        /// separators. Example: vertical, area Y 0 to 100, separators at 30 and 70 give strips 0–30
        /// {s1}, 30–70 {s1,s2} and 70–100 {s2}.
        /// </summary>
        public Dictionary<BoundingBox, HashSet<GradeCenter>> GetSubAreas(Curve curve = null)
        {
            var separators = GetSeparatorCenters();
            if (separators.Count == 0)
                return null;
            separators.Sort((GradeCenter c1, GradeCenter c2) =>
            {
                if (IsVertical)
                    return c1.Position.Y.CompareTo(c2.Position.Y);
                return c1.Position.X.CompareTo(c2.Position.X);
            });
            var dictionary = new Dictionary<BoundingBox, HashSet<GradeCenter>>();
            bool addLastBox = false;
            for (int i = 0; i < separators.Count; i++)
            {
                BoundingBox box = BoundingBox.Empty;
                if (i == 0)
                {
                    if (IsVertical)
                    {
                        // A first separator exactly on the min edge would give a zero-height
                        // strip, so it is skipped.
                        if (separators[i].Position.Y == Area.BoundingBox.Min.Y)
                            continue;
                    }
                    if (!IsVertical)
                    {
                        if (separators[i].Position.X == Area.BoundingBox.Min.X)
                            continue;
                    }
                    // The first strip runs from the area's min corner to the first separator's
                    // line and spans the full other axis.
                    box.Union(Area.BoundingBox.Min);

                    if (IsVertical)
                        box.Union(new Point3d(Area.BoundingBox.Max.X, separators[i].Position.Y, 0));

                    else
                        box.Union(new Point3d(separators[i].Position.X, Area.BoundingBox.Max.Y, 0));

                    // Without a curve, every strip is kept.
                    if (curve == null || TouchesBoundingBox(curve, box))
                        dictionary.Add(box, new HashSet<GradeCenter>() { separators[i] });
                }
                else
                {
                    // On the last separator, unless it lies on the max edge, the strip from the
                    // last separator to the max edge is added after the loop.
                    if (i == (separators.Count - 1))
                    {
                        if (!(IsVertical && separators[i].Position.Y == Area.BoundingBox.Max.Y) &&
                            !(!IsVertical && separators[i].Position.X == Area.BoundingBox.Max.X))
                        {
                            addLastBox = true;
                        }
                    }
                    
                    // A middle strip runs from the previous separator's coordinate to this one's.
                    if (IsVertical)
                    {
                        box.Union(new Point3d(Area.BoundingBox.Min.X, separators[i - 1].Position.Y, 0));
                        box.Union(new Point3d(Area.BoundingBox.Max.X, separators[i].Position.Y, 0));
                    }
                    else
                    {
                        box.Union(new Point3d(separators[i - 1].Position.X, Area.BoundingBox.Min.Y, 0));
                        box.Union(new Point3d(separators[i].Position.X, Area.BoundingBox.Max.Y, 0));
                    }

                    if (curve == null || TouchesBoundingBox(curve, box))
                        dictionary.Add(box, new HashSet<GradeCenter>() { separators[i - 1], separators[i] });
                }
              
            }
            // The closing strip runs from the last separator to the area's max corner and is
            // bordered by that separator alone.
            if (addLastBox)
            {
                BoundingBox box = BoundingBox.Empty;
                box.Union(Area.BoundingBox.Max);
                if (IsVertical)
                    box.Union(new Point3d(Area.BoundingBox.Min.X, separators[separators.Count - 1].Position.Y, 0));
                else
                    box.Union(new Point3d(separators[separators.Count - 1].Position.X, Area.BoundingBox.Min.Y, 0));

                if (curve == null || TouchesBoundingBox(curve, box))
                    dictionary.Add(box, new HashSet<GradeCenter>() { separators[separators.Count - 1] });
            }
            return dictionary;
        }

        public LineCurve GetSeparatorLine(GradeCenter c)
        {
            return GetSeparatorLine(c, m_area, IsVertical);
        }

        /// <summary>
        /// Spans the area at the separator's coordinate. When vertical, the line runs along its Y
        /// from corner 0's X to corner 1's X; otherwise it runs along its X from corner 0's Y to
        /// corner 2's Y. Z is fixed at 0.
        /// </summary>
        public static LineCurve GetSeparatorLine(GradeCenter c, Rectangle3d area, bool isVertical)
        {
            Point3d start, end;
            if (isVertical)
            {
                start = new Point3d(area.Corner(0).X, c.Position.Y, 0);
                end = new Point3d(area.Corner(1).X, c.Position.Y, 0);
            }
            else
            {
                start = new Point3d(c.Position.X, area.Corner(0).Y, 0);
                end = new Point3d(c.Position.X, area.Corner(2).Y, 0);
            }
            return new LineCurve(start, end);
        }

        public double GetSeparatorScaling(GradeCenter c)
        {
            // The lookup goes through the axis comparer, and an absent key throws
            // KeyNotFoundException.
            return m_separatorCenters[c];
        }

        public void SetSeparatorScaling(GradeCenter c, double val)
        {
            // Setting an absent key inserts it as a new separator without recomputing the area.
            m_separatorCenters[c] = val;
        }

        /// <summary>
        /// Returns -1 when a separator already sits at the same axis coordinate. Otherwise it
        /// inserts the separator, recomputes the area through the document's processor, and returns
        /// the separator's sorted index.
        /// </summary>
        public int AddSeparator(RhinoDoc doc, GradeCenter pt, double amount)
        {
            if (m_separatorCenters.ContainsKey(pt))
                return -1;
            m_separatorCenters.Add(pt, amount);
            GradeProcessor proc = GradeProcessor.FromDoc(doc);
            RecomputeArea(proc);
            return m_separatorCenters.IndexOfKey(pt);
        }

        public bool RemoveSeparator(RhinoDoc doc, int idx)
        {
            // An index at or past the count is rejected; after removal the area is recomputed.
            if (idx >= m_separatorCenters.Count)
                return false;
            m_separatorCenters.RemoveAt(idx);

            GradeProcessor proc = GradeProcessor.FromDoc(doc);
            RecomputeArea(proc);
            return true;
        }

        #region Import/Export
        /// <summary>
        /// Reads in WriteAoE's order: min and max corners, orientation, separator count, name and
        /// scaling pairs, then the influence flag. A name the processor cannot resolve is skipped,
        /// but its scaling is still read, which keeps the stream aligned.
        /// </summary>
        internal void ReadAoE(IInputArchive archive, int version, GradeProcessor proc)
        {
            Point3d min = archive.ReadPoint3d();
            Point3d max = archive.ReadPoint3d();
            m_area = new Rectangle3d(Plane.WorldXY, min, max);

            // Orientation is set before separators are added, so they are ordered by the final
            // comparer.
            SetIsVertical(archive.ReadBool());
            int numSep = archive.ReadInt();
            for (int i = 0; i < numSep; i++)
            {
                string centerName = archive.ReadString();
                double val = archive.ReadDouble();
                var center = proc.GetCenter(centerName);
                if (center != null)
                    m_separatorCenters.Add(center, val);
            }
            CenterPositionInfluence = archive.ReadBool();
        }

        internal void WriteAoE(IOutputArchive archive, int version)
        {
            // Corners 0 and 2 are opposite corners, which ReadAoE reads back as min and max.
            archive.WritePoint3d(m_area.Corner(0));
            archive.WritePoint3d(m_area.Corner(2));
            archive.WriteBool(IsVertical);
            archive.WriteInt(m_separatorCenters.Count);
            foreach (var kv in m_separatorCenters)
            {
                archive.WriteString(kv.Key.Name);
                archive.WriteDouble(kv.Value);
            }
            archive.WriteBool(CenterPositionInfluence);
        }
        #endregion

        /// <summary>
        /// Orders by Y only, so different centers with equal Y compare as the same key.
        /// </summary>
        class VerticalComparer : IComparer<GradeCenter>
        {
            public int Compare(GradeCenter a, GradeCenter b)
            {
                return a.Position.Y.CompareTo(b.Position.Y);
            }
        }

        /// <summary>
        /// Orders by X only, the horizontal counterpart of VerticalComparer.
        /// </summary>
        class HorizontalComparer : IComparer<GradeCenter>
        {
            public int Compare(GradeCenter a, GradeCenter b)
            {
                return a.Position.X.CompareTo(b.Position.X);
            }
        }
    }
}
