/*
 * Keeps a group of markers that lie along one parent curve as parameter-span records, caches their
 * start, end and mid handle points on that curve, and lets callers add, remove, lay out evenly,
 * restyle, pick and drag them. Changes that end in UpdateHandlePoints keep the three point lists
 * in step with the marker list, and picking relies on that. Undo works by writing the group index
 * and all marker records into a MultiMarkerSnapshot before a change and reading them back in
 * OnUndo. The snapshot holds one queue per value type, so a read must request each type in the
 * order it was written. The parent curve must be set, through the node constructor, a first add or
 * ReferenceNode, before handle points or lengths are computed for a non-empty group.
 */
using IxdeTo;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using static IxdeTo.MarkerNode;

namespace FenreRio.UX
{
    public class MarkerGroupHelper
    {
        /// <summary>
        /// Starts an empty group with index -1 and no reference node or parent curve; the curve is
        /// set by the first AddMarker or AddMarkerData, or by ReferenceNode.
        /// </summary>
        public MarkerGroupHelper(RhinoDoc doc)
        {
            m_doc = doc;
            m_index = -1;
            m_referenceNode = null;
            m_parentNode = null;
            m_parentCurve = null;
        }

        /// <summary>
        /// Builds the group around an existing marker. That marker's data comes first, then the
        /// data of each sibling id the registry resolves, skipping the node's own id and ids with
        /// no node. The parent curve comes from the node's ParentObjectId, so the handle points can
        /// be computed straight away.
        /// </summary>
        public MarkerGroupHelper(RhinoDoc doc, MarkerNode node)
        {
            m_doc = doc;
            m_index = node.GroupIndex;
            m_referenceNode = node;

            MarkerNode.GeometryData m = new GeometryData(node);
            m_markersData.Add(m);

            foreach (var g in node.Siblings)
            {
                if (g == node.RhinoId) continue;
                MarkerNode siblingNode = NodeRegistry.Get<MarkerNode>(doc, g);
                if (siblingNode != null)
                {
                    MarkerNode.GeometryData data = new GeometryData(siblingNode);
                    m_markersData.Add(data);
                }
            }
            m_parentNode = (NodeRegistry.Get<PatternNode>(doc, node.ParentObjectId));
            m_parentCurve = m_parentNode.GetCachedCurve();
            UpdateHandlePoints();
        }

        #region Public Methods
        /// <summary>
        /// Appends the node's data without sorting, unlike AddMarkerData. The first marker of an
        /// empty group becomes the reference node, fixes the parent curve and gets group index -1;
        /// later ones take the group's current index.
        /// </summary>
        public void AddMarker(MarkerNode node)
        {
            if (m_markersData.Count == 0)
            {
                node.GroupIndex = -1;

                m_referenceNode = node;

                m_parentNode = (NodeRegistry.Get<PatternNode>(m_doc, node.ParentObjectId));
                m_parentCurve = m_parentNode.GetCachedCurve();
            }
            else
            {
                node.GroupIndex = m_index;
            }
            // The snapshot is taken before the add, so OnUndo removes this marker again.
            MultiMarkerSnapshot snapshot = CreateSnapshot();
            m_snapshotStack.Push(snapshot);
            GeometryData geometryData = new GeometryData(node);
            m_markersData.Add(geometryData);
            UpdateHandlePoints();
        }

        /// <summary>
        /// Adds ready-made data and re-sorts all markers by StartParam, so list order follows the
        /// curve parameter; IsEquallySpaced compares neighbours in this order. When the group is
        /// empty, the given reference and parent nodes are taken and the index is reset to -1.
        /// </summary>
        public void AddMarkerData(GeometryData data, MarkerNode referenceNode, PatternNode parentNode)
        {
            if (m_markersData.Count == 0)
            {
                m_index = -1;

                m_referenceNode = referenceNode;

                m_parentNode = parentNode;
                m_parentCurve = parentNode.GetCachedCurve();
            }

            MultiMarkerSnapshot snapshot = CreateSnapshot();
            m_snapshotStack.Push(snapshot);

            m_markersData.Add(data);
            m_markersData.Sort((m1, m2) => m1.StartParam.CompareTo(m2.StartParam));

            UpdateHandlePoints();
        }

        /// <summary>
        /// An index outside the list is ignored and pushes no snapshot.
        /// </summary>
        public void RemoveAt(int index)
        {
            if (index >= 0 && index < m_markersData.Count)
            {
                MultiMarkerSnapshot snapshot = CreateSnapshot();
                m_snapshotStack.Push(snapshot);

                m_markersData.RemoveAt(index);
                UpdateHandlePoints();
            }
        }

        /// <summary>
        /// Pushes a snapshot even when no marker has the id; every marker with that id is removed.
        /// </summary>
        public void RemoveById(Guid id)
        {
            MultiMarkerSnapshot snapshot = CreateSnapshot();
            m_snapshotStack.Push(snapshot);

            m_markersData.RemoveAll(m => m.Id == id);
            UpdateHandlePoints();
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Setting the reference node also replaces the parent node and curve with those the new
        /// node reports; the markers keep their parameters and the handle points are not recomputed
        /// here.
        /// </summary>
        public MarkerNode ReferenceNode
        {
            get { return m_referenceNode; }
            set
            {
                m_referenceNode = value;
                m_parentNode = value.GetParentNode();
                m_parentCurve = m_parentNode.GetCachedCurve();
            }
        }
        /// <summary>
        /// Returns the live list, not a copy, so changes made through it push no snapshot and do
        /// not refresh the handle points.
        /// </summary>
        public List<GeometryData> AllMarkersData
        {
            get { return m_markersData; }
        }
        public GeometryData GetMarkerById(Guid id)
        {
            return m_markersData.Find(m => m.Id == id);
        }
        /// <summary>
        /// Builds a fresh set of marker ids on each call; duplicate ids collapse into one entry.
        /// </summary>
        public HashSet<Guid> Siblings
        {
            get
            {
                HashSet<Guid> result = new HashSet<Guid>();
                foreach (GeometryData data in m_markersData)
                    result.Add(data.Id);
                return result;
            }
        }
        public int Count
        {
            get { return m_markersData.Count; }
        }
        public int GroupIndex
        {
            get { return m_index; }
        }

        public PatternNode ParentNode
        {
            get { return m_parentNode; }
        }
        public Curve ParentCurve
        {
            get { return m_parentCurve; }
        }

        /// <summary>
        /// Arc length from the curve's domain start to each marker's StartParam, in marker-list
        /// order.
        /// </summary>
        public List<double> AllDistancesFromStart
        {
            get
            {
                List<double> result = new List<double>();
                foreach (GeometryData m in m_markersData)
                    result.Add(m_parentCurve.GetLength(new Interval(m_parentCurve.Domain.Min, m.StartParam)));
                return result;
            }
        }
        /// <summary>
        /// Arc length from each marker's EndParam to the curve's domain end, in marker-list order.
        /// </summary>
        public List<double> AllDistancesFromEnd
        {
            get
            {
                List<double> result = new List<double>();
                foreach (GeometryData m in m_markersData)
                    result.Add(m_parentCurve.GetLength(new Interval(m.EndParam, m_parentCurve.Domain.Max)));
                return result;
            }
        }

        /// <summary>
        /// These lists are rebuilt by UpdateHandlePoints; start and end points line up with
        /// AllMarkersData by index, while mid points are added only for markers whose mid
        /// computation succeeds.
        /// </summary>
        public List<Point3d> StartPoints
        {
            get { return m_startPoints; }
        }
        public List<Point3d> MidPoints
        {
            get { return m_midPoints; }
        }
        public List<Point3d> EndPoints
        {
            get { return m_endPoints; }
        }

        /// <summary>
        /// True when each marker has the same arc length as its neighbour and each gap between
        /// consecutive start parameters matches the first gap, all within 0.01. Groups of zero or
        /// one marker count as equally spaced. Example: spans at lengths 0 to 2, 5 to 7 and 10 to
        /// 12 give lengths 2, 2, 2 and gaps 5, 5, so the result is true.
        /// </summary>
        public bool IsEquallySpaced
        {
            get
            {
                bool result = true;
                double spacing = double.NaN;
                for (int i = 0; i < m_markersData.Count - 1; i++)
                {
                    GeometryData markerA = m_markersData[i];
                    GeometryData markerB = m_markersData[i + 1];

                    double lengthA = m_parentCurve.GetLength(new Interval(markerA.StartParam, markerA.EndParam));
                    double lengthB = m_parentCurve.GetLength(new Interval(markerB.StartParam, markerB.EndParam));

                    result &= RhinoMath.EpsilonEquals(lengthA, lengthB, 0.01);
                    if (!result)
                        break;

                    //Spacing
                    double distance = m_parentCurve.GetLength(new Interval(markerA.StartParam, markerB.StartParam));
                    // The first pair only records the reference gap; later pairs are compared
                    // against it.
                    if (double.IsNaN(spacing))
                    {
                        spacing = distance;
                        continue;
                    }
                    else
                    {
                        result &= RhinoMath.EpsilonEquals(spacing, distance, 0.01);
                        if (!result)
                            break;
                    }
                }
                return result;
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Lays out count markers at equal steps of curve length divided by count. Surplus markers
        /// are trimmed from the end of the list, existing ones are moved and new ones are added for
        /// any shortfall. lengthPerc sets each marker's length as a percentage of the step.
        /// distancePerc sets where the marker starts within its step, as a percentage of the step
        /// on a closed curve or of the gap left after the marker on an open one.
        /// </summary>
        public void UpdateToEqualDistances(int count, double distancePerc, double lengthPerc)
        {
            double length = m_parentCurve.GetLength();
            double spacingAverage = length / count;

            double spaceFactor = distancePerc * 0.01;
            double lengthFactor = spacingAverage * lengthPerc * 0.01;

            // Trimming and repositioning push no snapshot; only the AddMarkerData calls below do.
            if (Count > count)
            {
                for (int i = Count - 1; i >= count; i--)
                    m_markersData.RemoveAt(i);
            }

            double lengthA;
            double lengthB;

            // lengthB is the arc length where a marker starts and lengthA where it ends, both
            // advanced by one step per marker. Example: a closed curve of length 100 with count 4,
            // distancePerc 10 and lengthPerc 50 gives a step of 25, a marker length of 12.5 and
            // spans 2.5 to 15, then 27.5 to 40 and so on. On an open curve the same input offsets
            // into the 12.5 gap, so the first span is 1.25 to 13.75.
            if (m_parentCurve.IsClosed)
            {
                lengthA = lengthFactor + spaceFactor * spacingAverage;
                lengthB = spaceFactor * spacingAverage;
            }
            else
            {
                lengthA = lengthFactor + spaceFactor * (spacingAverage - lengthFactor);
                lengthB = spaceFactor * (spacingAverage - lengthFactor);
            }
            for (int i = 0; i < count; i++)
            {
                // Normally length - lengthA2 equals lengthA. On a closed curve an end past the
                // curve length wraps over the seam: with length 100 and lengthA 107.5, lengthA2
                // becomes 92.5 and the end lands at length 7.5.
                double lengthA2 = (length - lengthA);
                if (lengthA > length)
                {
                    if (m_parentCurve.IsClosed)
                        lengthA2 = length - (lengthA - length);
                    else
                        lengthA = length;
                }
                double paraA = GeometryUtility.GetLengthParameter(m_parentCurve, lengthB, false);
                double paraB = GeometryUtility.GetLengthParameter(m_parentCurve, length - lengthA2, true);
                // Existing markers are moved in place; once i reaches Count, every later marker is
                // new, since each add raises Count by one.
                if (i < Count)
                {
                    m_markersData[i].StartParam = paraA;
                    m_markersData[i].EndParam = paraB;
                }
                else
                {
                    GeometryData newMarkerData = new GeometryData(Guid.NewGuid());
                    newMarkerData.StartParam = paraA;
                    newMarkerData.EndParam = paraB;

                    AddMarkerData(newMarkerData, m_referenceNode, m_parentNode);

                }
                lengthB += spacingAverage;
                lengthA += spacingAverage;
            }
            UpdateHandlePoints();
        }

        /// <summary>
        /// Builds a curve per marker from the parent curve and skips any that come back null, so
        /// the result can be shorter than the marker list and need not line up with it by index.
        /// </summary>
        public List<Curve> GetGeometries()
        {
            List<Curve> curves = new List<Curve>();
            foreach (GeometryData markerData in m_markersData)
            {
                Curve curve = MarkerNode.CreateGeometryFromData(m_parentCurve, markerData);
                if (curve != null)
                    curves.Add(curve);
            }
            return curves;
        }

        /// <summary>
        /// Copies the style values of data onto every marker. Positions are copied only when
        /// excludeDistances is false, and only then are handle points recomputed, since they depend
        /// on positions alone. No snapshot is pushed.
        /// </summary>
        public void ApplyProperties(GeometryData data, bool excludeDistances = true)
        {
            for (int i = 0; i < m_markersData.Count; i++)
            {
                GeometryData m = m_markersData[i];
                m.BaselineOffset = data.BaselineOffset;
                m.CapFlip = data.CapFlip;
                m.CapSize = data.CapSize;
                m.MarkerHeight = data.MarkerHeight;
                m.OffsetFlip = data.OffsetFlip;
                m.Shape = data.Shape;

                if (!excludeDistances)
                {
                    m.EndParam = data.EndParam;
                    m.StartParam = data.StartParam;
                }
            }

            if (!excludeDistances)
                UpdateHandlePoints();
        }
        /// <summary>
        /// Copies the style values onto a marker node. Unless excluded, it also converts the data's
        /// StartParam and EndParam into arc lengths from each end of the node's own parent
        /// geometry, not of this group's curve.
        /// </summary>
        public static void CopyProperties(MarkerNode.GeometryData fromData, MarkerNode to, bool excludeDistances = false)
        {
            to.BaselineOffset = fromData.BaselineOffset;
            to.CapFlip = fromData.CapFlip;
            to.CapSize = fromData.CapSize;
            to.MarkerHeight = fromData.MarkerHeight;
            to.OffsetFlip = fromData.OffsetFlip;
            to.Shape = fromData.Shape;

            if (!excludeDistances)
            {
                Curve parentCurve = to.GetParentGeometry("", true);
                to.DistanceFromStart = parentCurve.GetLength(new Interval(parentCurve.Domain.Min, fromData.StartParam));
                to.DistanceFromEnd = parentCurve.GetLength(new Interval(fromData.EndParam, parentCurve.Domain.Max));
            }
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Rebuilds the cached handle points from each marker's parameters on the parent curve; the
        /// lists are cleared first, so an empty group leaves them empty and needs no curve.
        /// </summary>
        private void UpdateHandlePoints()
        {
            m_startPoints.Clear();
            m_midPoints.Clear();
            m_endPoints.Clear();

            for (int i = 0; i < m_markersData.Count; i++)
            {
                m_startPoints.Add(m_parentCurve.PointAt(m_markersData[i].StartParam));
                m_endPoints.Add(m_parentCurve.PointAt(m_markersData[i].EndParam));

                //Compute Mid point
                Point3d midPoint = Point3d.Unset;
                double midParam = 0;
                if (m_markersData[i].ComputeMidParam(m_parentCurve, out midParam, out midPoint))
                    m_midPoints.Add(midPoint);
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Finds the first marker, in list order, with a start, end or mid handle within
        /// pickTolerance of pnt, checking start, then end, then mid, and fills markerHandle with
        /// its id and handle type. The search runs only when a closest point on the parent curve is
        /// found. With no hit it returns false and a handle of type None with an empty id. Start
        /// and end points are read by marker index, so the handle points must be current.
        /// </summary>
        public bool GetMarkerHandleByPickedPoint(Point3d pnt, out MarkerHandle markerHandle, double pickTolerance = 0.01)
        {
            markerHandle = new MarkerHandle(GroupIndex, Guid.Empty, MarkerHandle.MarkerHandleType.None);
            double param;
            if (m_parentCurve.ClosestPoint(pnt, out param))
            {
                for (int i = 0; i < m_markersData.Count; i++)
                {
                    if (m_startPoints[i].EpsilonEquals(pnt, pickTolerance))
                    {
                        markerHandle.HandleType = MarkerHandle.MarkerHandleType.StartPoint;
                        markerHandle.MarkerId = m_markersData[i].Id;
                        return true;
                    }
                    if (m_endPoints[i].EpsilonEquals(pnt, pickTolerance))
                    {
                        markerHandle.HandleType = MarkerHandle.MarkerHandleType.EndPoint;
                        markerHandle.MarkerId = m_markersData[i].Id;
                        return true;
                    }
                    // The mid point is computed per marker here, since the mid list can be shorter.
                    Point3d midPoint = Point3d.Unset;
                    double midParam = 0;
                    if (m_markersData[i].ComputeMidParam(m_parentCurve, out midParam, out midPoint) && midPoint.EpsilonEquals(pnt, pickTolerance))
                    {
                        markerHandle.HandleType = MarkerHandle.MarkerHandleType.MidPoint;
                        markerHandle.MarkerId = m_markersData[i].Id;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// With forPreview set, the edit works on a copy, so the stored marker does not change. A
        /// snapshot is pushed only when registerUndo is set and forPreview is not.
        /// </summary>
        public GeometryData EditMarkerPosition(Guid markerId, MarkerHandle.MarkerHandleType handleType, double newValue, bool registerUndo, bool forPreview = false)
        {
            // GetMarkerById returns the stored object, so without forPreview the edits change the
            // group's marker directly.
            GeometryData data = forPreview ? new GeometryData(GetMarkerById(markerId)) : GetMarkerById(markerId);
            bool changed = false;

            if (registerUndo && !forPreview)
            {
                MultiMarkerSnapshot snapshot = CreateSnapshot();
                m_snapshotStack.Push(snapshot);
            }

            switch (handleType)
            {
                // Slides the whole span along the curve: the arc length from the current mid
                // parameter to newValue, negative when moving toward the domain start, is added to
                // the lengths of both ends. Example: ends at lengths 10 and 20 with the mid at 15,
                // and newValue at length 18, give a move of 3 and new ends at 13 and 23. An end
                // for which LengthParameter fails keeps its old parameter.
                case MarkerHandle.MarkerHandleType.MidPoint:
                    {
                        double midParam = 0;
                        Point3d midPoint = Point3d.Unset;

                        if (data.ComputeMidParam(m_parentCurve, out midParam, out midPoint))
                        {
                            double startLength = m_parentCurve.GetLength(new Interval(m_parentCurve.Domain.Min, data.StartParam));
                            double endLength = m_parentCurve.GetLength(new Interval(m_parentCurve.Domain.Min, data.EndParam));

                            double moveLength = 0;
                            if (midParam > newValue)
                                moveLength = -m_parentCurve.GetLength(new Interval(newValue, midParam));
                            else
                                moveLength = m_parentCurve.GetLength(new Interval(midParam, newValue));


                            double newStart;
                            if (m_parentCurve.LengthParameter(startLength + moveLength, out newStart))
                                data.StartParam = newStart;

                            double newEnd;
                            if (m_parentCurve.LengthParameter(endLength + moveLength, out newEnd))
                                data.EndParam = newEnd;

                            changed = true;
                        }

                        break;
                    }
                // For start and end handles, newValue is taken as a curve parameter and stored as
                // it is.
                case MarkerHandle.MarkerHandleType.StartPoint:
                    {
                        data.StartParam = newValue;
                        changed = true;
                        break;
                    }
                case MarkerHandle.MarkerHandleType.EndPoint:
                    {
                        data.EndParam = newValue;
                        changed = true;
                        break;
                    }
                default:
                    break;
            }

            if (changed)
                UpdateHandlePoints();

            return data;
        }

        /// <summary>
        /// Restores the state from before the latest recorded change and does nothing when none is
        /// recorded. Only the index and marker records come back, not the reference node or parent
        /// curve.
        /// </summary>
        public void OnUndo()
        {
            if (m_snapshotStack.Count == 0)
                return;

            var snapshot = m_snapshotStack.Pop();
            RestoreSnapshot(snapshot);
            UpdateHandlePoints();
        }
        #endregion

        #region Persistence
        /// <summary>
        /// Writes the group index, the marker count, then nine values per marker in a fixed order;
        /// Read must consume them in exactly this order. The version argument is not used.
        /// </summary>
        public void Write(IOutputArchive archive, uint version)
        {
            archive.WriteInt(m_index);
            archive.WriteInt(m_markersData.Count);
            foreach (var g in m_markersData)
            {
                archive.WriteDouble(g.BaselineOffset);
                archive.WriteBool(g.CapFlip);
                archive.WriteDouble(g.CapSize);
                archive.WriteDouble(g.EndParam);
                archive.WriteGuid(g.Id);
                archive.WriteDouble(g.MarkerHeight);
                archive.WriteBool(g.OffsetFlip);
                archive.WriteInt((int)g.Shape);
                archive.WriteDouble(g.StartParam);
            }
        }

        /// <summary>
        /// Replaces the group index and all markers with what the archive holds, reading fields in
        /// Write's order. The reference node, parent node, curve and handle points are left as they
        /// are.
        /// </summary>
        public void Read(IInputArchive archive, uint version)
        {
            m_index = archive.ReadInt();
            int n = archive.ReadInt();
            m_markersData.Clear();
            for (int i = 0; i < n; i++)
            {
                double baseLineOffset = archive.ReadDouble();
                bool capFlip = archive.ReadBool();
                double capSize = archive.ReadDouble();
                double endParam = archive.ReadDouble();
                Guid id = archive.ReadGuid();
                double markerHeight = archive.ReadDouble();
                bool offsetFlip = archive.ReadBool();
                ShapeType shape = (ShapeType)archive.ReadInt();
                double startParam = archive.ReadDouble();

                GeometryData g = new GeometryData(id)
                {
                    BaselineOffset = baseLineOffset,
                    CapFlip = capFlip,
                    CapSize = capSize,
                    EndParam = endParam,
                    MarkerHeight = markerHeight,
                    OffsetFlip = offsetFlip,
                    Shape = shape,
                    StartParam = startParam
                };

                m_markersData.Add(g);
            }
        }
        /// <summary>
        /// Captures the group index and markers in a new queue-backed snapshot. Reading dequeues,
        /// so a snapshot can be restored once; a second restore would find its queues empty and
        /// throw.
        /// </summary>
        public MultiMarkerSnapshot CreateSnapshot()
        {
            MultiMarkerSnapshot snapShot = new MultiMarkerSnapshot();
            this.Write(snapShot, 1);
            return snapShot;
        }
        public void RestoreSnapshot(MultiMarkerSnapshot snapshot)
        {
            this.Read(snapshot, 1);
        }
        #endregion

        #region Fields
        private RhinoDoc m_doc;
        /// <summary>
        /// Group index; -1 for a group started empty or restarted by a first add.
        /// </summary>
        private int m_index;
        private MarkerNode m_referenceNode;
        private PatternNode m_parentNode;
        private Curve m_parentCurve;
        private List<GeometryData> m_markersData = new List<GeometryData>();
        private List<Point3d> m_startPoints = new List<Point3d>();
        private List<Point3d> m_midPoints = new List<Point3d>();
        private List<Point3d> m_endPoints = new List<Point3d>();
        /// <summary>
        /// Undo history with the newest snapshot on top; it grows by one entry per recorded change.
        /// </summary>
        private Stack<MultiMarkerSnapshot> m_snapshotStack = new Stack<MultiMarkerSnapshot>();
        #endregion
    }

    /// <summary>
    /// Snapshot for the multi marker implementation.
    /// It is an object which implements the input and output archive interfaces.
    /// </summary>
    public class MultiMarkerSnapshot : IOutputArchive, IInputArchive
    {
        #region Fields
        /// <summary>
        /// One queue per value type, so each type comes back in its own write order however the
        /// types were interleaved; a reader must still ask for each type in the same sequence.
        /// </summary>
        private Queue<Guid> m_guids = new Queue<Guid>();
        private Queue<Guid[]> m_guidArrays = new Queue<Guid[]>();
        private Queue<double> m_doubles = new Queue<double>();
        private Queue<double[]> m_doubleArrays = new Queue<double[]>();
        private Queue<bool> m_bools = new Queue<bool>();
        private Queue<bool[]> m_boolArrays = new Queue<bool[]>();
        private Queue<string> m_strings = new Queue<string>();
        private Queue<string[]> m_stringArrays = new Queue<string[]>();
        private Queue<int> m_ints = new Queue<int>();
        private Queue<int[]> m_intArrays = new Queue<int[]>();
        private Queue<uint> m_uints = new Queue<uint>();
        private Queue<Color> m_colors = new Queue<Color>();
        private Queue<Curve> m_curves = new Queue<Curve>();
        private Queue<GeometryBase> m_geos = new Queue<GeometryBase>();
        private Queue<Point2d> m_points2d = new Queue<Point2d>();
        private Queue<Point3d> m_points3d = new Queue<Point3d>();
        private Queue<Vector2d> m_vectors2d = new Queue<Vector2d>();
        private Queue<Vector3d> m_vectors3d = new Queue<Vector3d>();
        #endregion

        #region Reading
        public bool ReadBool()
        {
            return m_bools.Dequeue();
        }

        public bool[] ReadBoolArray()
        {
            return m_boolArrays.Dequeue();
        }

        public Color ReadColor()
        {
            return m_colors.Dequeue();
        }

        public double ReadDouble()
        {
            return m_doubles.Dequeue();
        }

        public double[] ReadDoubleArray()
        {
            return m_doubleArrays.Dequeue();
        }

        /// <summary>
        /// ReadGeometry pairs with WriteGeometry and ReadGeometryBase with WriteGeometryBase; they
        /// use separate queues.
        /// </summary>
        public Curve ReadGeometry()
        {
            return m_curves.Dequeue();
        }

        public GeometryBase ReadGeometryBase()
        {
            return m_geos.Dequeue();
        }

        public Guid ReadGuid()
        {
            return m_guids.Dequeue();
        }

        public Guid[] ReadGuidArray()
        {
            return m_guidArrays.Dequeue();
        }

        public int ReadInt()
        {
            return m_ints.Dequeue();
        }

        public int[] ReadIntArray()
        {
            return m_intArrays.Dequeue();
        }

        public Point2d ReadPoint2d()
        {
            return m_points2d.Dequeue();
        }

        public Point3d ReadPoint3d()
        {
            return m_points3d.Dequeue();
        }

        public string ReadString()
        {
            return m_strings.Dequeue();
        }

        public string[] ReadStringArray()
        {
            return m_stringArrays.Dequeue();
        }

        public uint ReadUInt()
        {
            return m_uints.Dequeue();
        }

        public Vector2d ReadVector2d()
        {
            return m_vectors2d.Dequeue();
        }

        public Vector3d ReadVector3d()
        {
            return m_vectors3d.Dequeue();
        }
        #endregion

        #region Writing
        public void WriteBool(bool val)
        {
            m_bools.Enqueue(val);
        }

        /// <summary>
        /// Array writers store a copy made by ToArray, so later changes to the source sequence do
        /// not reach the snapshot; single values are queued as given.
        /// </summary>
        public void WriteBoolArray(IEnumerable<bool> bools)
        {
            m_boolArrays.Enqueue(bools.ToArray());
        }

        public void WriteColor(Color color)
        {
            m_colors.Enqueue(color);
        }

        public void WriteDouble(double val)
        {
            m_doubles.Enqueue(val);
        }

        public void WriteDoubleArray(IEnumerable<double> doubles)
        {
            m_doubleArrays.Enqueue(doubles.ToArray());
        }

        public void WriteGeometry(Curve curve)
        {
            m_curves.Enqueue(curve);
        }

        public void WriteGeometryBase(GeometryBase geo)
        {
            m_geos.Enqueue(geo);
        }

        public void WriteGuid(Guid guid)
        {
            m_guids.Enqueue(guid);
        }

        public void WriteGuidArray(IEnumerable<Guid> guids)
        {
            m_guidArrays.Enqueue(guids.ToArray());
        }

        public void WriteInt(int val)
        {
            m_ints.Enqueue(val);
        }

        public void WriteIntArray(IEnumerable<int> integers)
        {
            m_intArrays.Enqueue(integers.ToArray());
        }

        public void WritePoint2d(Point2d point)
        {
            m_points2d.Enqueue(point);
        }

        public void WritePoint3d(Point3d point)
        {
            m_points3d.Enqueue(point);
        }

        public void WriteString(string val)
        {
            m_strings.Enqueue(val);
        }

        public void WriteStringArray(IEnumerable<string> strings)
        {
            m_stringArrays.Enqueue(strings.ToArray());
        }

        public void WriteUInt(uint val)
        {
            m_uints.Enqueue(val);
        }

        public void WriteVector2d(Vector2d vec)
        {
            m_vectors2d.Enqueue(vec);
        }

        public void WriteVector3d(Vector3d vec)
        {
            m_vectors3d.Enqueue(vec);
        }
        #endregion
    }
}
