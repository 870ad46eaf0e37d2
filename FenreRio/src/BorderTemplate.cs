/*
 * Holds the settings of a border template (margin, markers, stabs, two notch kinds and corner
 * smoothing), saves and loads them as JSON, and applies them to one segment of a boundary.
 * Applier.Apply finds the picked segment's node, any mirror partner and the neighbouring nodes
 * before and after it, then works out which side the offsets should go to. FinalizeNodes then
 * builds a constrained chain along that segment and adds margins, markers, stabs, intersection
 * notches, distance notches and smoothed corners, in that order. The Applier keeps its per-call
 * state in fields that the later steps read, so the order of these calls matters. Nodes that
 * evaluate are registered and snapshotted into the list Apply returns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Diagnostics;
using Eto;
using IxdeTo;
using IxdeTo.Parts;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using SimpleJSON;

namespace FenreRio
{
    /// <summary>
    /// Plain settings object: the Applier reads these fields when it builds pattern nodes, and
    /// ToJson/FromJson move them to and from a flat JSON object.
    /// </summary>
    public class BorderTemplate : IJSONSerializable
    {
        #region Save/Load-ready members
        private const string TemplateNameKey = "Name";
        private const string TemplateCategoryKey = "Category";
        private const string MarginValueKey = "MarginValue";
        private const string MarginFlipKey = "MarginFlip";
        private const string BoundaryToMarginKey = "BoundaryToMargin";
        private const string MarkerNumKey = "MarkerNumber";
        private const string MarkerHeightKey = "MarkerHeight";
        private const string MarkerOffsetKey = "MarkerOffset";
        private const string MarkerFlipKey = "MarkerFlip";
        private const string StabNumKey = "StabNumber";
        private const string StabRadiusKey = "StabRadius";
        private const string StabOffsetKey = "StabOffset";
        private const string StabFlipKey = "StabFlip";
        private const string IsectNotchShapeKey = "IsectNotchShape";
        /// <summary>
        /// The stored key strings for notch height and width end in "Radius" and "Offset", and the
        /// smooth distance keys say "Prev" and "Next", so they differ from the field names. Saved
        /// files depend on the strings, not on the field names.
        /// </summary>
        private const string IsectNotchHeightKey = "IsectNotchRadius";
        private const string IsectNotchWidthKey = "IsectNotchOffset";
        private const string IsectNotchFlipKey = "IsectNotchFlip";
        private const string DistNotchShapeKey = "DistNotchShape";
        private const string DistNotchHeightKey = "DistNotchRadius";
        private const string DistNotchWidthKey = "DistNotchOffset";
        private const string DistNotchFlipKey = "DistNotchFlip";
        private const string SmoothShapeKey = "SmoothShape";
        private const string SmoothDistPrevKey = "SmoothDistPrev";
        private const string SmoothDistNextKey = "SmoothDistNext";
        #endregion Save/Load-ready members

        public string Name { get; internal set; }
        public string Category { get; internal set; }

        #region User-set fields
        /// <summary>
        /// Zero means no margin: CreateMargin returns null, SetUpMargins leaves both margin slots
        /// empty, and SetUpSmoothes trims the target node instead of a margin.
        /// </summary>
        internal double MarginOffset;
        internal bool MarginFlip;
        /// <summary>
        /// When set, CleanOrPushMargin pushes each margin into the boundary's hints, so the
        /// boundary is re-evaluated through the margin.
        /// </summary>
        internal bool BoundaryToMargin;

        /// <summary>
        /// Markers are built only when this is above zero. The count goes to
        /// MarkerNode.CreateEqualGeometries, which spaces them along the chain curve.
        /// </summary>
        internal int MarkerNum;
        internal double MarkerHeight;
        internal double MarkerOffset;
        internal bool MarkerFlip;

        /// <summary>
        /// Stabs are built only when this is above zero. All of them live in one StabNode, whose
        /// ObjectCount is set to this value.
        /// </summary>
        internal int StabNum;
        internal double StabRadius;
        internal double StabOffset;
        internal bool StabFlip;

        /// <summary>
        /// A null or empty value, or NotchUndefined, turns intersection notches off in
        /// SetUpIsectNotches. Any other string unknown to NotchNameToShape gives a V notch.
        /// </summary>
        internal string IsectNotchShape = string.Empty;
        internal double IsectNotchHeight;
        internal double IsectNotchWidth;
        internal bool IsectNotchFlip;

        /// <summary>
        /// A null or empty value, or NotchUndefined, turns distance notches off in SetUpDistNotch.
        /// </summary>
        internal string DistNotchShape = string.Empty;
        internal double DistNotchHeight;
        internal double DistNotchWidth;
        internal bool DistNotchFlip;


        /// <summary>
        /// Only the exact string SmoothRadius selects radius smoothing. Any other value, including
        /// empty, gives a chamfer in CreateSmooth.
        /// </summary>
        internal string SmoothShape = string.Empty;
        /// <summary>
        /// Distance along the trimmed chain or margin curve (curve A), while SmoothDistOther is
        /// used on the neighbouring node (curve B). Smoothing is skipped when neither distance is
        /// above zero.
        /// </summary>
        internal double SmoothDistBase;
        internal double SmoothDistOther;

        /// <summary>
        /// One-letter codes stored in IsectNotchShape and DistNotchShape and mapped to NotchNode
        /// shapes by NotchNameToShape.
        /// </summary>
        public const string NotchVShape = "V";
        public const string NotchUShape = "U";
        public const string NotchSquareShape = "S";
        public const string NotchArcShape = "A";
        public const string NotchUndefined = "-";

        public const string SmoothRadius = "Radius";
        public const string SmoothChamfer = "Chamfer";

        /// <summary>
        /// Maps a stored shape code to a NotchNode shape. The arc code maps to Arc1, and anything
        /// unmatched, such as empty, null or NotchUndefined, falls back to V.
        /// </summary>
        public static NotchNode.ShapeType NotchNameToShape(string name)
        {
            switch (name)
            {
                case NotchVShape:
                    return NotchNode.ShapeType.V;
                case NotchUShape:
                    return NotchNode.ShapeType.U;
                case NotchSquareShape:
                    return NotchNode.ShapeType.Square;
                case NotchArcShape:
                    return NotchNode.ShapeType.Arc1;
                default:
                    return NotchNode.ShapeType.V;
            }
        }
        #endregion User-set fields

        /// <summary>
        /// Only the name is set here. All numeric fields start at zero and all flags at false, so a
        /// new template adds no margin, markers, stabs or smoothing until values are set.
        /// </summary>
        public BorderTemplate(string name)
        {
            this.Name = name;
        }

        /// <summary>
        /// Compares two template files by content: they are equal only if their lengths match and
        /// every byte matches in order. A missing file throws from FileInfo.Length rather than
        /// returning false.
        /// </summary>
        internal static bool TemplateEquals(string file1, string file2)
        {
            FileInfo fi1 = new FileInfo(file1);
            FileInfo fi2 = new FileInfo(file2);

            // Checking the length first saves reading both files when they cannot match, and it
            // lets the loop below run on one length for both streams.
            if (fi1.Length != fi2.Length )
                return false;

            using (FileStream fs1 = fi1.OpenRead())
            {
                using (FileStream fs2 = fi2.OpenRead())
                {
                    using (BufferedStream bs1 = new BufferedStream(fs1))
                    {
                        using (BufferedStream bs2 = new BufferedStream(fs2))
                        {
                            // The loop is bounded by the shared length, so ReadByte never runs
                            // past the end of either stream.
                            for (long i = 0; i < fi1.Length; ++i)
                            {
                                if (bs1.ReadByte() != bs2.ReadByte())
                                    return false;
                            }
                        }
                    }
                }
            }


            return true;
        }

        /// <summary>
        /// Loads a template from a JSON file. It returns null when the root is not a JSON object,
        /// and it logs and returns null on any exception instead of throwing.
        /// </summary>
        internal static BorderTemplate Read(string fullPath)
        {
            FileStream fileStream = null;
            try
            {
                // The JSON is cast with "as", so a valid document whose root is an array or a
                // value yields null here and the method returns null.
                var json = JSON.Parse(File.ReadAllText(fullPath)) as JSONObject;
                if (json == null)
                    return null;
                // The placeholder name is overwritten by FromJson, which reads "name" from the
                // file.
                var template = new BorderTemplate("new template");
                template.FromJson(json);
                return template;
            }
            catch (FileNotFoundException)
            {
                RhinoApp.WriteLine("Cannot find template with name: " + fullPath);
            }
            catch (DirectoryNotFoundException)
            {
                RhinoApp.WriteLine(I18n.Tr("Error reading template ") + fullPath);
                Logger.Error("Cannot find Template directory");
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine(I18n.Tr("Error reading template ") + fullPath);
                Logger.Error(e.Message);
            }
            finally
            {
                if (fileStream != null)
                    fileStream.Close();
            }
            return null;
        }

        /// <summary>
        /// Serialises through ToJson and overwrites the file. Failures are only printed and logged,
        /// so callers get no signal that the write failed.
        /// </summary>
        public void Write(string fullPath)
        {
            try
            {
                File.WriteAllText(fullPath, ToJson().ToString());
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine(I18n.Tr("Error writing template " + Name));
                Logger.Error(e.Message);
                Logger.Error(e.StackTrace);
            }
        }

        /// <summary>
        /// The viewer must run UpdateAll before GetCurrentImage so the preview reflects the current
        /// field values.
        /// </summary>
        internal Image GetPreviewImage(Size imgSize)
        {
            BorderTemplateViewer viewer = new BorderTemplateViewer(this);
            viewer.UpdateAll();
            return viewer.GetCurrentImage(imgSize);
        }

        /// <summary>
        /// Copies every setting, Category included, into a new instance. All fields are value types
        /// or strings, so changing the clone leaves this template unchanged.
        /// </summary>
        public BorderTemplate Clone()
        {
            return new BorderTemplate(Name)
            {
                Category = Category,

                MarginOffset = MarginOffset,
                MarginFlip = MarginFlip,
                BoundaryToMargin = BoundaryToMargin,

                MarkerNum = MarkerNum,
                MarkerHeight = MarkerHeight,
                MarkerOffset = MarkerOffset,
                MarkerFlip = MarkerFlip,

                StabNum = StabNum,
                StabRadius = StabRadius,
                StabOffset = StabOffset,
                StabFlip = StabFlip,

                IsectNotchShape = IsectNotchShape,
                IsectNotchHeight = IsectNotchHeight,
                IsectNotchWidth = IsectNotchWidth,
                IsectNotchFlip = IsectNotchFlip,

                DistNotchShape = DistNotchShape,
                DistNotchHeight = DistNotchHeight,
                DistNotchWidth = DistNotchWidth,
                DistNotchFlip = DistNotchFlip,

                SmoothShape = SmoothShape,
                SmoothDistBase = SmoothDistBase,
                SmoothDistOther = SmoothDistOther
            };
        }

        /// <summary>
        /// Writes the name under the literal key "name" and each setting under its key constant.
        /// FromJson reads the same keys back.
        /// </summary>
        public JSONObject ToJson()
        {
            JSONObject json = new JSONObject();

            // The name is stored under the lowercase literal "name", which FromJson also reads.
            json.Add("name", Name);

            json.Add(MarginValueKey, MarginOffset);
            json.Add(MarginFlipKey, MarginFlip);

            json.Add(BoundaryToMarginKey, BoundaryToMargin);

            json.Add(MarkerNumKey, MarkerNum);
            json.Add(MarkerHeightKey, MarkerHeight);
            json.Add(MarkerOffsetKey, MarkerOffset);
            json.Add(MarkerFlipKey, MarkerFlip);

            json.Add(StabNumKey, StabNum);
            json.Add(StabRadiusKey, StabRadius);
            json.Add(StabOffsetKey, StabOffset);
            json.Add(StabFlipKey, StabFlip);

            json.Add(IsectNotchShapeKey, IsectNotchShape);
            json.Add(IsectNotchHeightKey, IsectNotchHeight);
            json.Add(IsectNotchWidthKey, IsectNotchWidth);
            json.Add(IsectNotchFlipKey, IsectNotchFlip);

            json.Add(DistNotchShapeKey, DistNotchShape);
            json.Add(DistNotchHeightKey, DistNotchHeight);
            json.Add(DistNotchWidthKey, DistNotchWidth);
            json.Add(DistNotchFlipKey, DistNotchFlip);

            json.Add(SmoothShapeKey, SmoothShape);
            json.Add(SmoothDistPrevKey, SmoothDistBase);
            json.Add(SmoothDistNextKey, SmoothDistOther); 

            return json;
        }

        /// <summary>
        /// Reads back every key ToJson writes, using SimpleJSON's implicit conversions from the
        /// node to double, int, bool and string. Name is taken from the node's Value string.
        /// </summary>
        public void FromJson(JSONObject jObj)
        {
            Name = jObj["name"].Value;

            MarginOffset = jObj[MarginValueKey];
            MarginFlip = jObj[MarginFlipKey];

            BoundaryToMargin = jObj[BoundaryToMarginKey];

            MarkerNum = jObj[MarkerNumKey];
            MarkerHeight = jObj[MarkerHeightKey];
            MarkerOffset = jObj[MarkerOffsetKey];
            MarkerFlip = jObj[MarkerFlipKey];

            StabNum = jObj[StabNumKey];
            StabRadius = jObj[StabRadiusKey];
            StabOffset = jObj[StabOffsetKey];
            StabFlip = jObj[StabFlipKey];

            IsectNotchShape = jObj[IsectNotchShapeKey];
            IsectNotchHeight = jObj[IsectNotchHeightKey];
            IsectNotchWidth = jObj[IsectNotchWidthKey];
            IsectNotchFlip = jObj[IsectNotchFlipKey];

            DistNotchShape = jObj[DistNotchShapeKey];
            DistNotchHeight = jObj[DistNotchHeightKey];
            DistNotchWidth = jObj[DistNotchWidthKey];
            DistNotchFlip = jObj[DistNotchFlipKey];

            SmoothShape = jObj[SmoothShapeKey];
            SmoothDistBase = jObj[SmoothDistPrevKey];
            SmoothDistOther = jObj[SmoothDistNextKey];
        }

        /// <summary>
        /// Applies one template to a boundary: Apply fills the target, prev and next sets, and
        /// FinalizeNodes builds every node from them. Its fields carry that state from step to
        /// step.
        /// </summary>
        public class Applier
        {
            private RhinoDoc m_doc;
            private BorderTemplate m_template;

            /// <summary>
            /// Snapshots of each node kept during application, in creation order. Apply returns
            /// this list.
            /// </summary>
            private List<Snapshot> m_addedObjects = new List<Snapshot>();

            /// <summary>
            /// The neighbouring node before the chain and the hint parameter on it. It becomes the
            /// chain's start constraint, the prev notch's parent and the first smoothing partner.
            /// </summary>
            private Tuple<PatternNode, double> m_prevSet;
            private Tuple<PatternNode, double> m_nextSet;

            /// <summary>
            /// Up to two nodes the chain runs along, each with a hint parameter. Slot 0 is the
            /// earlier piece and slot 1 the later one. After Apply, slot 0 is always filled, and
            /// slot 1 holds the second piece of a mirrored pair.
            /// </summary>
            private Tuple<PatternNode, double>[] m_targetSet;

            /// <summary>
            /// The boundary being decorated. New nodes push hints into it, and it is re-evaluated
            /// after margins, notches and smoothes are added.
            /// </summary>
            private BoundaryNode m_boundary;
            private ConstrainedChainNode m_cChainNode;
            /// <summary>
            /// Parallel to m_targetSet: slot i is the margin built on target i, or null when there
            /// is no margin or its evaluation failed.
            /// </summary>
            private MarginNode[] m_marginNodes;

            public Applier(RhinoDoc doc, BorderTemplate template)
            {
                m_doc = doc;
                m_template = template;
            }

            /// <summary>
            /// Returns null when the template has no margin. Otherwise the margin is created at the
            /// template offset with its flip flag; the caller evaluates it.
            /// </summary>
            private MarginNode CreateMargin(PatternNode parentNode)
            {
                if (m_template.MarginOffset == 0)
                    return null;
                var margin = MarginNode.Create(parentNode, m_template.MarginOffset);
                margin.Flip = m_template.MarginFlip;

                return margin;
            }

            /// <summary>
            /// Sets only the shape values. The caller sets the start and end distances, the extra
            /// flip and the evaluation.
            /// </summary>
            private MarkerNode CreateMarker(PatternNode parentNode)
            {
                MarkerNode marker = MarkerNode.Create(parentNode);
                marker.MarkerHeight = m_template.MarkerHeight;
                marker.OffsetFlip = m_template.MarkerFlip;
                marker.BaselineOffset = m_template.MarkerOffset;

                return marker;
            }

            /// <summary>
            /// One StabNode of sort Number carries all stabs. ObjectCount sets how many it places.
            /// </summary>
            private StabNode CreateStabs(PatternNode parentNode)
            {
                StabNode stab = StabNode.Create(parentNode, MultiObjectNode.Sort.Number);
                stab.ObjectCount = m_template.StabNum;
                stab.Flip = m_template.StabFlip;
                stab.OffsetValue = m_template.StabOffset;
                stab.Radius = m_template.StabRadius;

                return stab;
            }

            /// <summary>
            /// Intersection notch on parentNode. The caller still sets the intersecting object and
            /// the hint.
            /// </summary>
            private NotchNode CreateIsectNotch(PatternNode parentNode)
            {
                NotchNode notch = NotchNode.Create(parentNode, NotchNode.Sort.Intersection);
                notch.Shape = NotchNameToShape(m_template.IsectNotchShape);
                notch.Flip = m_template.IsectNotchFlip;
                notch.Height = m_template.IsectNotchHeight;
                notch.Width = m_template.IsectNotchWidth;

                return notch;
            }

            /// <summary>
            /// Distance notch placed halfway along the parent's cached curve. For example, a curve
            /// 80 long gives ActualDistance 40.
            /// </summary>
            private NotchNode CreateDistNotch(PatternNode parentNode)
            {
                NotchNode notch = NotchNode.Create(parentNode, NotchNode.Sort.Distance);
                notch.Shape = NotchNameToShape(m_template.DistNotchShape);
                notch.Flip = m_template.DistNotchFlip;
                notch.Height = m_template.DistNotchHeight;
                notch.Width = m_template.DistNotchWidth;
                notch.ActualDistance = parentNode.GetCachedCurve().GetLength() * 0.5;

                return notch;
            }

            /// <summary>
            /// SmoothType is Radius only when SmoothShape equals SmoothRadius; SmoothDistBase goes
            /// to curve A and SmoothDistOther to curve B.
            /// </summary>
            private SmoothCornerNode CreateSmooth(PatternNode nodeA, PatternNode nodeB)
            {
                SmoothCornerNode smooth = SmoothCornerNode.Create(nodeA, nodeB);
                smooth.SmoothType = (m_template.SmoothShape == SmoothRadius) ? SmoothCornerNode.Sort.Radius : SmoothCornerNode.Sort.Chamfer;
                smooth.CurveADistance = m_template.SmoothDistBase;
                smooth.CurveBDistance = m_template.SmoothDistOther;

                return smooth;
            }

            /// <summary>
            /// Walks the boundary segments backwards from the selected one, cyclically, to find the
            /// node before it. Segments that resolve to no node, to chain-up types, or to the
            /// target itself are skipped, but chain-up types are counted. A mirror piece next to
            /// the target is stored in m_targetSet[0] and the walk goes on. The walk stops at the
            /// first other node, leaving it in prevNode. The return value is true only when a
            /// mirror piece was passed before that stop.
            /// </summary>
            private bool FindPrevNode(
                List<Curve> segments,
                int selSegmentIndex,
                PatternNode targetNode,
                PatternNode mirrorParent,
                out PatternNode prevNode,
                out double prevHintT)
            {
                prevNode = null;
                prevHintT = double.MaxValue;

                bool hasPrev = false;
                int upCounter = 0;
                for (int i = 1; i <= segments.Count; ++i)
                {
                    // Adding segments.Count before subtracting keeps the index non-negative. For
                    // example, with 4 segments, selected index 0 and i = 1, this gives (0 + 4 - 1)
                    // % 4 = 3.
                    int prevSgtNum = (selSegmentIndex + segments.Count - i) % segments.Count;
                    var curve = segments[prevSgtNum];
                    var dom = curve.Domain;
                    // Samples 10% of the domain past its middle, toward the segment's end, rather
                    // than at the exact middle.
                    var hintParam = dom.Mid + dom.Length * 0.1;

                    prevNode = m_boundary.GetNodeForPoint(curve.PointAt(hintParam), out prevHintT);
                    if (prevNode == null)
                        continue;

                    // Chain-up nodes and the target itself are passed over here; only other nodes
                    // can end the walk or be taken as a mirror piece.
                    if (!prevNode.IsChainUpNodeType && !prevNode.Equals(targetNode))
                    {
                        if (mirrorParent != null)
                        {
                            // With a known mirror parent, only that node may be absorbed; the
                            // first different node ends the walk.
                            if (prevNode != mirrorParent)
                            {
                                // 4 or 6 edges with up nodes here
                                return hasPrev;
                            }
                            else
                            {
                                m_targetSet[0] = Tuple.Create(prevNode, prevHintT);
                                hasPrev = true;
                            }
                        }
                        else
                        {
                            // Cyclic distance between the two segment indices. For example, with 6
                            // segments, indices 5 and 0 give dist 5 and realDist min(1, 5) = 1.
                            int dist = Math.Abs(prevSgtNum - selSegmentIndex);
                            int realDist = Math.Min(segments.Count - dist, dist);
                            // The candidate counts as adjacent when its distance equals one plus
                            // the chain-up segments skipped so far. With one chain-up segment in
                            // between, it must be 2 segments away.
                            bool isNext = realDist == 1 + upCounter;
                            // A mirror copy of the target is absorbed only on boundaries with more
                            // than three segments, and only when it sits directly next to the
                            // target.
                            if (segments.Count > 3 && prevNode is MirrorNode && prevNode.ParentObjectId == targetNode.RhinoId && isNext)
                            {
                                m_targetSet[0] = Tuple.Create(prevNode, prevHintT);
                                hasPrev = true;
                            }
                            else
                            {
                                // 4 or 6 edges with up nodes here
                                return hasPrev;
                            }
                        }
                    }

                    // Counted after the adjacency test, so it widens the allowed distance for
                    // segments further along.
                    if (prevNode.IsChainUpNodeType)
                        ++upCounter;
                }

                // Reached when the loop runs out without meeting a different node. The result is
                // then false even if a mirror piece was stored, and prevNode holds whatever the
                // last lookup returned, which may be null.
                return false;
            }

            /// <summary>
            /// Mirror of FindPrevNode that walks forward. A mirror piece goes into m_targetSet[1],
            /// and the node that ends the walk is left in nextNode.
            /// </summary>
            public bool FindNextNode(
                List<Curve> segments,
                int selSegmentIndex,
                PatternNode targetNode,
                PatternNode mirrorParent,
                out PatternNode nextNode,
                out double nextHintT)
            {
                nextNode = null;
                nextHintT = double.MaxValue;

                bool hasNext = false;
                int upCounter = 0;

                for (int i = 1; i <= segments.Count; ++i)
                {
                    // Forward cyclic index. For example, with 4 segments, selected index 3 and i =
                    // 1, this gives (3 + 1) % 4 = 0.
                    int nextSgtNum = (selSegmentIndex + i) % segments.Count;
                    var curve = segments[nextSgtNum];
                    var dom = curve.Domain;
                    // Samples 10% of the domain before its middle, toward the segment's start.
                    var hintParam = dom.Mid - dom.Length * 0.1;

                    nextNode = m_boundary.GetNodeForPoint(curve.PointAt(hintParam), out nextHintT);
                    if (nextNode == null)
                        continue;
                    if (nextNode != null && !nextNode.IsChainUpNodeType && !nextNode.Equals(targetNode))
                    {
                        if (mirrorParent != null)
                        {
                            if (nextNode != mirrorParent)
                            {
                                // 4 or 6 edges with up nodes here
                                return hasNext;
                            }
                            else
                            {
                                m_targetSet[1] = Tuple.Create(nextNode, nextHintT);
                                hasNext = true;
                            }
                        }
                        else
                        {
                            int dist = Math.Abs(nextSgtNum - selSegmentIndex);
                            int realDist = Math.Min(segments.Count - dist, dist);
                            bool isNext = realDist == 1 + upCounter;
                            if (segments.Count > 3 && nextNode is MirrorNode && nextNode.ParentObjectId == targetNode.RhinoId && isNext)
                            {
                                m_targetSet[1] = Tuple.Create(nextNode, nextHintT);
                                hasNext = true;
                            }
                            else
                            {
                                // 4 or 6 edges with up nodes here
                                return hasNext;
                            }
                        }
                    }

                    if (nextNode != null && nextNode.IsChainUpNodeType)
                        ++upCounter;
                }

                return false;
            }

            /// <summary>
            /// Entry point. It resolves the picked segment to its node and to the nodes before and
            /// after it, decides the offset side, then runs FinalizeNodes. It returns the snapshots
            /// of created nodes, or null when any lookup or the chain evaluation fails.
            /// </summary>
            public List<Snapshot> Apply(BoundaryNode boundary, double param, bool isExternal)
            {
                m_boundary = boundary;

                // A fresh two-slot set for each call. The Find methods and the lines below fill
                // it.
                m_targetSet = new Tuple<PatternNode, double>[2];

                // Get base segment index
                List<Curve> segments;
                // Splits the boundary curve into segments and finds which one contains param. A
                // negative result means no segment matched.
                int selSegmentIndex = GeometryUtility.SegmentIndex(boundary.GetCachedCurve(), param, out segments);
                if (selSegmentIndex < 0)
                {
                    Logger.Error("Can't find boundary segment");
                    return null;
                }

                // Retrieve base node
                double hintParam = double.MaxValue;
                double domMid = segments[selSegmentIndex].Domain.Mid;
                // The selected segment's node is looked up from its domain midpoint. Chain-up node
                // types cannot serve as the base.
                var selNode = boundary.GetNodeForPoint(segments[selSegmentIndex].PointAt(domMid), out hintParam);
                if (selNode == null || selNode.IsChainUpNodeType)
                {
                    Logger.Error("Couldn't find base node for hint");
                    return null;
                }

                PatternNode mirrorParent = null;
                // A mirror node on a boundary with more than three segments uses its parent as the
                // only node the Find methods may absorb.
                if (segments.Count > 3 && selNode is MirrorNode)
                    mirrorParent = selNode.GetParentNode();

                // Get prev and next nodes
                double prevHintParam = double.MaxValue;
                double nextHintParam = double.MaxValue;
                PatternNode prevNode = null;
                PatternNode nextNode = null;
                // When a mirror piece came before the selected node, it already sits in slot 0, so
                // the selected node takes slot 1. The next-side case below does the reverse.
                if(FindPrevNode(segments, selSegmentIndex, selNode, mirrorParent, out prevNode, out prevHintParam))
                    m_targetSet[1] = Tuple.Create(selNode, hintParam);
                if(FindNextNode(segments, selSegmentIndex, selNode, mirrorParent, out nextNode, out nextHintParam))
                    m_targetSet[0] = Tuple.Create(selNode, hintParam);

                // Both neighbours must exist. For example, when every other segment resolves to no
                // node, prevNode ends null and the whole apply is abandoned.
                if (prevNode == null || nextNode == null)
                {
                    Logger.Error("Couldn't find base node for hint");
                    return null;
                }

                // Without a mirror partner on either side, the selected node alone fills slot 0.
                if (m_targetSet[0] == null)
                    m_targetSet[0] = Tuple.Create(selNode, hintParam);

                // Create constrains sets

                if (prevNode != nextNode || prevNode != selNode)
                {
                    // Set unless the previous, next and selected nodes are all one node. In that
                    // case m_prevSet and m_nextSet are not set here, and the steps that read them
                    // skip their prev/next-dependent work.
                    m_prevSet = new Tuple<PatternNode, double>(prevNode, prevHintParam);
                    m_nextSet = new Tuple<PatternNode, double>(nextNode, nextHintParam);
                }

                // Determine side

                var targetCurve = m_targetSet[0].Item1.GetCachedCurve();
                // The offset direction at the hint on the first target node decides the side: the
                // test point lies one offset vector away from the curve.
                var targetParam = m_targetSet[0].Item2;
                Vector3d offsetVector = MathHelper.GetOffsetVector(targetCurve, targetParam);
                Point3d offsetPoint = targetCurve.PointAt(targetParam) + offsetVector;
                bool isInside = false;

                // Parsed as (containment == Inside) == isExternal. isInside becomes true when the
                // test point is inside and isExternal is true, or when it is not inside and
                // isExternal is false. It is passed on as the insideOut flag.
                if (boundary.GetCachedCurve().Contains(offsetPoint, Plane.WorldXY, 0.01) == PointContainment.Inside == isExternal)
                    isInside = true;

                // Create nodes

                if (!FinalizeNodes(isInside))
                    return null;

                return m_addedObjects;
            }

            /// <summary>
            /// Builds margins on the target nodes. With a mirror pair, both margins are evaluated
            /// and kept or dropped together. With one target, the margin is trimmed to the span
            /// between the prev and next nodes. It returns false only when a single margin fails
            /// its first evaluation, which aborts FinalizeNodes.
            /// </summary>
            private bool SetUpMargins(bool insideOut)
            {
                // Allocated before the zero-offset early return, because SetUpDistNotch indexes
                // this array even when there is no margin.
                m_marginNodes = new MarginNode[2];

                // Margin
                if (m_template.MarginOffset == 0)
                    return true; // no margin

                // Entries are filled only for the target slots that are present.
                for (int i = 0; i < m_targetSet.Length; ++i)
                {
                    if (m_targetSet[i] != null)
                        m_marginNodes[i] = CreateMargin(m_targetSet[i].Item1);
                }

                bool success = true;

                // Exactly one margin gets its flip inverted: margin 0 when insideOut is true,
                // otherwise margin 1 if it exists.
                if (insideOut)
                    (m_marginNodes[0].Flip) = !(m_marginNodes[0].Flip);
                else
                {
                    if (m_marginNodes[1] != null)
                        (m_marginNodes[1].Flip) = !(m_marginNodes[1].Flip);
                }

                // Two margins mean a mirrored pair. If either fails, CleanOrPushMargin(false)
                // deletes both margins and the chain, but this method still returns true.
                if (m_marginNodes[1] != null)
                {
                    success = true;
                    for (int i = 0; i < m_marginNodes.Length; ++i)
                    {
                        var node = m_marginNodes[i];

                        if (node.EvaluateNode())
                            NodeRegistry.RegisterNode(node);
                        else
                            success = false;
                    }
                    CleanOrPushMargin(success);
                }
                else
                {
                    // Single-margin path: a failed evaluation here removes the margin and the
                    // chain and aborts the apply.
                    var node = m_marginNodes[0];
                    success = true;
                    if (!node.EvaluateNode())
                    {
                        Logger.Error("Evaluate margin failed");
                        success = false;
                        CleanOrPushMargin(success);
                        return false;
                    }
                    NodeRegistry.RegisterNode(node);

                    //Partialize
                    var curve = (node as PatternNode).GetCachedCurve();
                    double lowerTrim = curve.Domain.Min;
                    double upperTrim = curve.Domain.Max;

                    // Trimming happens only when both neighbours exist. Otherwise the margin keeps
                    // its full domain.
                    if(m_prevSet != null && m_nextSet != null)
                    {
                        // Determine partialization
                        var intEvent =
                            FastIntersection.GetClosestIntersection(
                                m_prevSet.Item1.GetCachedCurve(),
                                curve,
                                m_prevSet.Item2);
                        // Each trim end is where the neighbour's curve crosses the margin nearest
                        // the neighbour's hint. Without a crossing, it is the margin parameter
                        // closest to the neighbour's hint point.
                        if (intEvent == null)
                            curve.ClosestPoint(m_prevSet.Item1.GetCachedCurve().PointAt(m_prevSet.Item2), out lowerTrim);
                        else
                            lowerTrim = intEvent.ParameterB;

                        intEvent =
                            FastIntersection.GetClosestIntersection(
                                m_nextSet.Item1.GetCachedCurve(),
                                curve,
                                m_nextSet.Item2);
                        if (intEvent == null)
                            curve.ClosestPoint(m_nextSet.Item1.GetCachedCurve().PointAt(m_nextSet.Item2), out upperTrim);
                        else
                            upperTrim = intEvent.ParameterB;

                        // Widens the trimmed span by 10% of the margin domain at each end, in
                        // whichever order the ends came out. For example, with domain length 10
                        // and trims 2 and 7, the span becomes 1 to 8. With trims 7 and 2, it
                        // becomes 8 and 1.
                        double taper = m_marginNodes[0].GetCachedCurve().Domain.Length * 0.1;
                        if(lowerTrim < upperTrim)
                        {
                            lowerTrim -= taper;
                            upperTrim += taper;
                        }
                        else
                        {
                            lowerTrim += taper;
                            upperTrim -= taper;
                        }

                        // Partialize
                        success = false;
                        // The margin must be evaluated again after SetPartialization for the
                        // trimmed curve to take effect.
                        if ((m_marginNodes[0] as PatternNode).SetPartialization(lowerTrim, upperTrim) &&
                            (m_marginNodes[0] as PatternNode).EvaluateNode())
                            success = true;
                        else
                        {
                            success = false;
                            Logger.Error("Partialize margin failed");
                        }
                    }
                    CleanOrPushMargin(success);
                }

                // Failed margins were set to null by CleanOrPushMargin, so only kept margins are
                // recorded.
                if (m_marginNodes[0] != null)
                    m_addedObjects.Add(Snapshot.Create(m_marginNodes[0]));
                if (m_marginNodes[1] != null)
                    m_addedObjects.Add(Snapshot.Create(m_marginNodes[1]));

                return true;
            }

            /// <summary>
            /// Finishes the margins as a batch. On failure it deletes each margin together with the
            /// chain node and clears the slot. On success, when BoundaryToMargin is set, it feeds
            /// the target hint and the margin midpoint into the boundary. The boundary is
            /// re-evaluated in either case.
            /// </summary>
            private void CleanOrPushMargin(bool success)
            {
                for (int i = 0; i < m_marginNodes.Length; ++i)
                {
                    var node = m_marginNodes[i];
                    if (node == null)
                        continue;

                    // Removing the chain node as well leaves no half-built border behind when a
                    // margin cannot be made.
                    if (!success)
                    {
                        Utility.DeleteRhinoObject(m_doc, node.RhinoId);
                        node.LostObjectConnection(m_doc);
                        Utility.DeleteRhinoObject(m_doc, m_cChainNode.RhinoId);
                        m_cChainNode.LostObjectConnection(m_doc);
                        RhinoApp.WriteLine(I18n.Tr("Couldn't create margin, please check its parameters"));
                        m_marginNodes[i] = null;
                        continue;
                    }

                    // Without BoundaryToMargin the margins are kept but do not become part of the
                    // boundary.
                    if (!m_template.BoundaryToMargin)
                        continue;

                    // Uses the same slot index as the margin, so each margin is paired with the
                    // target it was built on.
                    m_boundary.PushHint(m_targetSet[i].Item1.RhinoId, m_targetSet[i].Item2);
                    var mCurve = node.GetCachedCurve();
                    m_boundary.PushHint(node.RhinoId, mCurve.Domain.Mid);
                }
                m_boundary.EvaluateNode();
            }

            /// <summary>
            /// Spreads MarkerNum markers along the chain curve. Each marker that evaluates is
            /// registered and snapshotted; the kept markers are then grouped, and each one records
            /// every kept marker's id and the group index.
            /// </summary>
            internal void SetUpMarkers(bool insideOut)
            {
                List<Guid> markerIds = new List<Guid>();

                if (m_template.MarkerNum > 0)
                {
                    List<double> markerDistances = new List<double>();
                    List<double> markerDistEnds = new List<double>();
                    // The offset flip for the spacing geometry is the template flip XOR insideOut.
                    // This matches the flip each marker gets below.
                    MarkerNode.GeometryData markerGeometry = new MarkerNode.GeometryData
                    {
                        MarkerHeight = m_template.MarkerHeight,
                        OffsetFlip = m_template.MarkerFlip ^ insideOut,
                        BaselineOffset = m_template.MarkerOffset,
                    };
                    // Fills the start and end distance lists that position each marker. The loop
                    // below creates one marker for each distance returned.
                    MarkerNode.CreateEqualGeometries(
                        m_cChainNode.GetCachedCurve(),
                        m_template.MarkerNum,
                        markerGeometry,
                        50,
                        50,
                        ref markerDistances,
                        ref markerDistEnds,
                        out List<double> startParams,
                        out List<double> endParams);

                    for (int i = 0; i < markerDistances.Count; ++i)
                    {
                        var curMarker = CreateMarker(m_cChainNode);

                        // Inverting the template flip when insideOut is true gives MarkerFlip XOR
                        // insideOut, the same value used for the spacing geometry.
                        if (insideOut)
                            curMarker.OffsetFlip = !curMarker.OffsetFlip;

                        curMarker.DistanceFromStart = markerDistances[i];
                        curMarker.DistanceFromEnd = markerDistEnds[i];

                        // A failed marker is deleted and skipped; the remaining markers are still
                        // created.
                        if (curMarker.EvaluateNode())
                        {
                            NodeRegistry.RegisterNode(curMarker);
                            markerIds.Add(curMarker.RhinoId);
                            m_addedObjects.Add(Snapshot.Create(curMarker));
                        }
                        else
                        {
                            Utility.DeleteRhinoObject(m_doc, curMarker.RhinoId);
                            curMarker.LostObjectConnection(m_doc);
                            Logger.Error("Evaluate marker failed");
                            RhinoApp.WriteLine(I18n.Tr("Couldn't create some marker, please check its parameters"));
                        }
                    }

                    // Make group
                    int gid = m_doc.Groups.Add();
                    // The group is created whenever MarkerNum is above zero, even if no marker
                    // evaluated.
                    m_doc.Groups.ChangeGroupName(gid, "Markers group");
                    foreach (var id in markerIds)
                    {
                        m_doc.Groups.AddToGroup(gid, id);
                        MarkerNode mNode = NodeRegistry.Get<MarkerNode>(m_doc, id);
                        // Each marker's sibling list includes its own id, because the whole
                        // markerIds list is added.
                        mNode.Siblings.AddRange(markerIds);
                        mNode.GroupIndex = gid;
                    }
                }
            }

            /// <summary>
            /// Builds a single stab node on the chain. Its flip is the template flip, inverted when
            /// insideOut is true.
            /// </summary>
            private void SetUpStabs(bool insideOut)
            {
                if (m_template.StabNum > 0)
                {
                    StabNode curStabs = CreateStabs(m_cChainNode);

                    if (insideOut)
                        curStabs.Flip = !curStabs.Flip;

                    // A failed stab node loses its object connection and is not recorded; the
                    // apply continues.
                    if (curStabs.EvaluateNode())
                    {
                        NodeRegistry.RegisterNode(curStabs);
                        m_addedObjects.Add(Snapshot.Create(curStabs));
                    }
                    else
                    {
                        curStabs.LostObjectConnection(m_doc);
                        Logger.Error("Evaluate stab failed");
                        RhinoApp.WriteLine(I18n.Tr("Couldn't create stabs, please check its parameters"));
                    }
                }
            }

            /// <summary>
            /// Adds one intersection notch on each neighbouring node where it meets the chain's
            /// ends. This needs both neighbours and a defined shape. Each notch that evaluates is
            /// pushed into the boundary, and the boundary is re-evaluated once at the end.
            /// </summary>
            private void SetUpIsectNotches()
            {
                if (m_prevSet == null || m_nextSet == null)
                    return;

                // Empty or "-" disables these notches. Other values are mapped by
                // NotchNameToShape.
                if (string.IsNullOrEmpty(m_template.IsectNotchShape) || m_template.IsectNotchShape == NotchUndefined)
                    return;

                // prev notch
                var node = CreateIsectNotch(m_prevSet.Item1);
                // The prev-side notch cuts where the prev node meets the first target piece.
                node.IntersectingObject = m_targetSet[0].Item1.RhinoId;
                var curve = m_targetSet[0].Item1.GetCachedCurve();

                // The hint param of the notch must be before the actual segment taperization.
                node.IntersectionHint = m_targetSet[0].Item2 -
                                        curve.Domain.Length * 0.1;
                if (!node.EvaluateNode())
                {
                    Logger.Error("Evaluate notch failed");
                    RhinoApp.WriteLine(I18n.Tr("Couldn't create extremal notches, please check their parameters"));
                }
                else
                {
                    NodeRegistry.RegisterNode(node);
                    m_boundary.PushHint(node.RhinoId, 0);
                    m_addedObjects.Add(Snapshot.Create(node));
                }

                // next notch
                var node2 = CreateIsectNotch(m_nextSet.Item1);
                // The next-side notch meets the later piece of a mirrored pair when there is one,
                // otherwise the same single target.
                var otherSet = m_targetSet[0];
                if (m_targetSet[1] != null)
                    otherSet = m_targetSet[1];
                node2.IntersectingObject = otherSet.Item1.RhinoId;
                curve = otherSet.Item1.GetCachedCurve();

                // The hint param of the notch must be after the actual segment taperization.
                node2.IntersectionHint = otherSet.Item2 +
                                         curve.Domain.Length * 0.1;
                // Opposite to the prev notch's flip, so the two end notches mirror each other.
                node2.Flip = !node.Flip;
                if (!node2.EvaluateNode())
                {
                    Logger.Error("Evaluate notch failed");
                    RhinoApp.WriteLine(I18n.Tr("Couldn't create extremal notches, please check their parameters"));
                }
                else
                {
                    NodeRegistry.RegisterNode(node2);
                    m_boundary.PushHint(node2.RhinoId, 0);
                    m_addedObjects.Add(Snapshot.Create(node2));
                }

                // A single re-evaluation picks up both pushed notch hints.
                m_boundary.EvaluateNode();
            }

            /// <summary>
            /// Places one distance notch at the middle of each target piece. The notch goes on the
            /// piece's margin when one exists, otherwise on the piece itself. Each notch that
            /// evaluates is pushed into the boundary, which is then re-evaluated.
            /// </summary>
            private void SetUpDistNotch()
            {
                if (string.IsNullOrEmpty(m_template.DistNotchShape) || m_template.DistNotchShape == NotchUndefined)
                    return;

                for (int i = 0; i < m_targetSet.Length; ++i)
                {
                    // Slot 0 is always filled by Apply, so this stops only before an empty slot 1.
                    if (m_targetSet[i] == null)
                        break;

                    // Relies on SetUpMargins having allocated m_marginNodes. A failed or absent
                    // margin leaves null here, and the target node is used instead.
                    PatternNode parent = m_marginNodes[i];
                    if (parent == null)
                        parent = m_targetSet[i].Item1;

                    var node = CreateDistNotch(parent);

                    // Keeps the notch on the same side as a flipped margin.
                    if (m_marginNodes[i] != null && m_marginNodes[i].Flip)
                        node.Flip = !node.Flip;

                    if (node.EvaluateNode())
                    {
                        NodeRegistry.RegisterNode(node);
                        m_boundary.PushHint(node.RhinoId, 0);
                        m_boundary.EvaluateNode();
                        m_addedObjects.Add(Snapshot.Create(node));
                    }
                    else
                    {
                        Utility.DeleteRhinoObject(m_doc, node.RhinoId);
                        node.LostObjectConnection(m_doc);
                        Logger.Error("Evaluate notch failed");
                        RhinoApp.WriteLine(I18n.Tr("Couldn't create free notch, please check its parameters"));
                    }
                }
            }

            /// <summary>
            /// Rounds the two corners where the chain meets the prev and next nodes. Both corner
            /// nodes are kept only if both evaluate; otherwise both are removed.
            /// </summary>
            private void SetUpSmoothes()
            {
                if (m_prevSet == null || m_nextSet == null)
                    return;

                Tuple<PatternNode, double> trim_0, trim_1;

                // Without a margin, the corners trim the target piece (the later mirror piece if
                // present) 5% of its domain on each side of its hint. For example, with domain
                // length 40 and hint 12, the trims are at 10 and 14.
                if (m_template.MarginOffset == 0)
                {
                    var targetSet = m_targetSet[0];
                    if (m_targetSet[1] != null)
                        targetSet = m_targetSet[1];
                    var trimNode = targetSet.Item1;
                    // Use only the extremal content of the original node part at smaller scale
                    var length = trimNode.GetCachedCurve().Domain.Length;
                    double trim_par = length * 0.05;
                    trim_0 = new Tuple<PatternNode, double>(trimNode, targetSet.Item2 - trim_par);
                    trim_1 = new Tuple<PatternNode, double>(trimNode, targetSet.Item2 + trim_par);
                }
                else
                {
                    // With a margin, the margin of the later mirror piece is preferred. The trims
                    // sit 10% of its domain on each side of its middle; for example, a domain of 0
                    // to 20 gives 8 and 12.
                    var trimNode = m_marginNodes[0];
                    if (m_marginNodes[1] != null)
                        trimNode = m_marginNodes[1];

                    // Use only the central content of the margin node at smaller scale
                    var curve = (trimNode as PatternNode).GetCachedCurve();
                    var length = curve.Domain.Length;
                    double trim_par = length * 0.1;
                    trim_0 = new Tuple<PatternNode, double>(
                        trimNode, curve.Domain.Mid - trim_par);
                    trim_1 = new Tuple<PatternNode, double>(
                        trimNode, curve.Domain.Mid + trim_par);
                }

                // Smoothing is skipped entirely when both distances are zero or below.
                if (m_template.SmoothDistBase > 0 || m_template.SmoothDistOther > 0)
                {
                    var node0 = CreateSmooth(trim_0.Item1, m_prevSet.Item1); // CurveB:=margin CurveA:=prev
                    node0.CurveAId = trim_0.Item1.RhinoId;
                    node0.CurveBId = m_prevSet.Item1.RhinoId;
                    node0.CurveAParam = trim_0.Item2;
                    node0.CurveBParam = m_prevSet.Item2;

                    if (!node0.EvaluateNode())
                    {
                        Utility.DeleteRhinoObject(m_doc, node0.RhinoId);
                        node0.LostObjectConnection(m_doc);
                        Logger.Error("Evaluate smooth failed");
                        RhinoApp.WriteLine(I18n.Tr("Couldn't create smoothes, please check their parameters"));
                        return;
                    }

                    var node1 = CreateSmooth(trim_1.Item1, m_nextSet.Item1); // CurveA:=margin CurveB:=next
                    node1.CurveAId = trim_1.Item1.RhinoId;
                    node1.CurveBId = m_nextSet.Item1.RhinoId;
                    node1.CurveAParam = trim_1.Item2;
                    node1.CurveBParam = m_nextSet.Item2;

                    // If the second corner fails, the first, which already evaluated, is deleted
                    // too, so corners are never left half-made.
                    if (!node1.EvaluateNode())
                    {
                        Utility.DeleteRhinoObject(m_doc, node0.RhinoId);
                        node0.LostObjectConnection(m_doc);
                        Utility.DeleteRhinoObject(m_doc, node1.RhinoId);
                        node1.LostObjectConnection(m_doc);
                        Logger.Error("Evaluate smooth failed");
                        RhinoApp.WriteLine(I18n.Tr("Couldn't create smoothes, please check their parameters"));
                        return;
                    }

                    // Registration and boundary hints happen only after both corners have
                    // evaluated.
                    NodeRegistry.RegisterNode(node0);
                    NodeRegistry.RegisterNode(node1);
                    m_boundary.PushHint(node0.RhinoId, 0);
                    m_boundary.PushHint(node1.RhinoId, 0);
                    m_boundary.EvaluateNode();
                    m_addedObjects.Add(Snapshot.Create(node0));
                    m_addedObjects.Add(Snapshot.Create(node1));
                }
            }

            /// <summary>
            /// Builds the constrained chain along the target pieces, bounded by the prev and next
            /// constraints. Then it runs the setup steps in an order they depend on: margins
            /// allocate m_marginNodes for distance notches and smoothes, and markers and stabs hang
            /// off the chain. It returns false if the chain or a single margin fails.
            /// </summary>
            internal bool FinalizeNodes(bool insideOut)
            {
                // Every later step uses this chain, and CleanOrPushMargin deletes it when margins
                // fail, so it must exist before SetUpMargins runs.
                m_cChainNode = ConstrainedChainNode.Create(m_doc);

                // Hints are pushed in slot order, so the chain follows the earlier piece and then
                // the later one.
                for (int i = 0; i < m_targetSet.Length; ++i)
                {
                    if (m_targetSet[i] != null)
                        m_cChainNode.PushHint(m_targetSet[i].Item1.RhinoId, m_targetSet[i].Item2);
                }
                // Constraints are set only when the neighbour sets exist. Without them, the chain
                // is constrained only by its hints.
                if (m_prevSet != null)
                    m_cChainNode.SetStartConstraint(m_prevSet.Item1.RhinoId, m_prevSet.Item2);
                if (m_nextSet != null)
                    m_cChainNode.SetEndConstraint(m_nextSet.Item1.RhinoId, m_nextSet.Item2);

                // If the chain fails, nothing else is attempted and Apply returns null.
                if (!m_cChainNode.EvaluateNode())
                {
                    m_cChainNode.LostObjectConnection(m_doc);
                    RhinoApp.WriteLine(I18n.Tr("Cannot create base chain for nodes. Aborting."));
                    return false;
                }

                NodeRegistry.RegisterNode(m_cChainNode);
                m_addedObjects.Add(Snapshot.Create(m_cChainNode));

                // Only a failure here aborts the apply. Failed markers, stabs, notches and
                // smoothes are reported but do not stop the remaining steps.
                if (!SetUpMargins(insideOut))
                {
                    return false;
                }
                // Markers and stabs take insideOut so their offsets land on the same side as the
                // margin.
                SetUpMarkers(insideOut);
                SetUpStabs(insideOut);

                // Notches run after margins. Intersection notches need the prev and next sets, and
                // distance notches read m_marginNodes.
                SetUpIsectNotches();
                SetUpDistNotch();

                // Smoothing runs last and trims either the margin or the target, depending on
                // MarginOffset.
                SetUpSmoothes();

                return true;
            }
        }

    }
}
