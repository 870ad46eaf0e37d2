/*
 * Builds an allowance curve that sits a fixed distance from a parent boundary's curve, and keeps
 * it in sync as a Rhino document object. CreateGeometry asks the parent boundary for its curve and
 * first offsets it toward the outside in OffsetOnExternalSide. If that fails, it falls back to a
 * constant-width MarginNode offset. EvaluateNode adds or replaces the document curve and then
 * re-evaluates children, while the replacement, preview and semantic overrides let the node move
 * to a new parent, join previews and act as a cut boundary. Offset, SmoothCorners and
 * PickedNormalizedLength are persisted in that order.
 */
using System;
using System.IO;
using System.Drawing;
using System.Linq;
using System.Collections.Generic;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.DocObjects;
using Rhino.Collections;

namespace IxdeTo
{
    public class AllowanceNode : DependantNode
    {
        public double Offset { get; set; }
        public bool SmoothCorners { get; set; }
        /// <summary>
        /// Fraction of the parent curve's arc length where OffsetOnExternalSide samples its
        /// side-test point; archives older than Version2021R0 do not store it, so Read leaves it at
        /// 0.5.
        /// </summary>
        public double PickedNormalizedLength { get; set; } = 0.5; // allowance on the middle of the entity by default

        public AllowanceNode() : base (null)
        {}

        public AllowanceNode(RhinoDoc doc) : base (doc)
        { }

        /// <summary>
        /// Links the new node to the boundary both ways: it becomes a child of the boundary, and
        /// its ParentObjectId records the boundary's RhinoId, which later NodeRegistry lookups rely
        /// on. Corners default to smooth.
        /// </summary>
        public static AllowanceNode Create (BoundaryNode boundary, double offset)
        {
            var ent = new AllowanceNode (boundary.GetDoc());
            boundary.AddChild (ent);
            ent.ParentObjectId = boundary.RhinoId;
            ent.Offset = offset;
            ent.SmoothCorners = true;
            return ent;
        }

        /// <summary>
        /// Returns the allowance curve for a size, or null with an error logged when the parent
        /// cannot be resolved or neither offset strategy succeeds; GetFullCurve and previews use
        /// the empty size.
        /// </summary>
        public Curve CreateGeometry (BoundaryNode parentBdry = null, string size = "")
        {
            if (parentBdry == null)
            {
                parentBdry = NodeRegistry.Get(GetDoc(), ParentObjectId) as BoundaryNode;
                if (parentBdry == null)
                {
                    Logger.Error ("Allowance entity has no valid parent boundary");
                    return null;
                }
            }

            // The parent curve is built here with smooth segments included, and both offset
            // strategies work on this curve rather than on the stored document object.
            var parentCurve = parentBdry.CreateGeometry (null, size, true, ChainCurveNode.Include.Smooth);
            Curve offsetCurve = null;

            offsetCurve = OffsetOnExternalSide (parentCurve);
            // A null here covers both a failed Offset call and an offset that produced nothing, so
            // the constant-width margin path gets a second try.
            if (offsetCurve == null)
            {
                // Two offset points at the start and end of the domain, both equal to Offset, give
                // the margin the same width along the whole curve.
                var geoData = new MarginNode.GeometryData
                    {
                        Flip = false,
                        OffsetPts = new List<MarginNode.OffsetPoint>
                            {
                                new MarginNode.OffsetPoint (parentCurve.Domain.Min, this.Offset),
                                new MarginNode.OffsetPoint (parentCurve.Domain.Max, this.Offset),
                            },
                        Smooth = SmoothCorners
                    };

                offsetCurve = MarginNode.CreateGeometryFromData(parentCurve, geoData, 0.0, true);
                if (offsetCurve == null)
                {
                    Logger.Error ("Cannot create allowance for the given boundary");
                }
            }

            return offsetCurve;
        }

        Curve OffsetOnExternalSide (Curve sourceCurve)
        {
            // A zero offset returns the parent curve object itself, not a new curve.
            if (this.Offset == 0)
                return sourceCurve;

            var style = SmoothCorners ? CurveOffsetCornerStyle.Smooth : CurveOffsetCornerStyle.Sharp;
            // This holds a curve parameter, not a length: NormalizedLengthParameter overwrites it
            // with the parameter at PickedNormalizedLength of the arc length, so 0.5 gives the
            // point halfway along the curve.
            double length = sourceCurve.Domain.Mid;
            sourceCurve.NormalizedLengthParameter(PickedNormalizedLength, out length);
            var offsetv = MathHelper.GetOffsetVector(sourceCurve, length, false);
            var ptOnBdry = sourceCurve.PointAt (length);
            var ptOffset = ptOnBdry + offsetv;
            double offsetDist = Offset;

            // If the trial point is inside or on the curve (0.01 tolerance), a segment from the
            // boundary point to it is intersected with the curve, and an odd number of crossings
            // flips the sign of the distance. With one crossing, for example, offsetDist becomes
            // -Offset.
            if (sourceCurve.Contains(ptOffset, Plane.WorldXY, 0.01) != PointContainment.Outside)
            {
                Curve curveLine = new PolylineCurve(new List<Point3d>() {ptOnBdry, ptOffset});
                CurveIntersections curveInteresctions;
                if (FastIntersection.CurveCurve (sourceCurve, curveLine, out curveInteresctions, 0.01))
                {
                   if (curveInteresctions.Count % 2 == 1)
                        offsetDist = -Offset;
                }
            }

            // Offset may return several pieces. These are joined with a 0.012 tolerance, slightly
            // looser than the 0.01 used for the offset, and only the first result is kept. A null
            // result is passed on so CreateGeometry can try the margin fallback.
            var offsets = sourceCurve.Offset (ptOffset, Vector3d.ZAxis, offsetDist, 0.01, style);
            Curve offsetCrv = null;
            if (offsets != null)
            {
                if (offsets.Length > 1)
                    offsets = GeometryUtility.JoinCurves (new List<Curve>(offsets), 0.012, true);

                offsetCrv = offsets[0];
            }

            return offsetCrv;
        }

        public override bool EvaluateNode (string targetSize = "")
        {
            var doc = GetDoc();
            var parentBdry = NodeRegistry.Get(doc, ParentObjectId) as BoundaryNode;
            if (parentBdry == null)
            {
                Logger.Error ("Allowance entity has no valid parent boundary");
                return false;
            }

            var allowanceCurve = CreateGeometry (parentBdry, targetSize);
            if (allowanceCurve == null)
                return false;

            // An empty RhinoId means the curve has never been added, so it is added with its own
            // color and a generated name, and the parent is told about this child's change from
            // the empty id. Later evaluations replace the existing object, which keeps the id
            // stable.
            if (RhinoId == Guid.Empty)
            {
                var attr = doc.CreateDefaultAttributes();
                attr.ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromObject;
                attr.ObjectColor = GetDefaultNodeColor();
                attr.Name = GenerateName();
                RhinoId = AddCurve (doc, allowanceCurve, attr, targetSize);
                parentBdry.ReplaceChild (this, Guid.Empty);
            }
            else
                ReplaceCurve (doc, RhinoId, allowanceCurve, targetSize, true, false);

            // Children are evaluated only after this node's curve is current, since their geometry
            // is derived from it.
            EvaluateChildren (doc, targetSize);
            return true;
        }

        public override Curve GetFullCurve()
        {
            var parentBdry = NodeRegistry.Get(GetDoc(), ParentObjectId) as BoundaryNode;
            if (parentBdry == null)
            {
                Logger.Error ("Allowance entity has no valid parent boundary");
                return null;
            }

            return CreateGeometry(parentBdry);
        }

        protected override DependantNode CloneNode()
        {
            // The clone is built through Create on the same parent boundary, so it is registered
            // as that boundary's child; Offset and SmoothCorners are then copied over.
            var newEnt = AllowanceNode.Create (NodeRegistry.Get(DocId, ParentObjectId) as BoundaryNode, Offset);
            newEnt.SmoothCorners = SmoothCorners;
            return newEnt;
        }

        protected override bool ExecuteReplacement (PatternNode oldAncestor, PatternNode newAncestor, DependantNode.ReplacementType type)
        {
            // Both ancestors must be boundaries. The node leaves the old boundary first, and if
            // that fails it is not attached to the new one; ParentObjectId switches only after
            // AddChild.
            var oldBdryEnt = oldAncestor as BoundaryNode;
            var newBdryEnt = newAncestor as BoundaryNode;
            if (oldBdryEnt == null || newBdryEnt == null)
            {
                Logger.Error ("Cannot replace ancestor with non-boundary node");
                return false;
            }

            if (!oldBdryEnt.RemoveDependent (this))
            {
                Logger.Error("Cannot remove allowance node from parent boundary node");
                return false;
            }

            newBdryEnt.AddChild (this);
            ParentObjectId = newBdryEnt.RhinoId;
            return true;
        }

        protected override void FillWithSpecificAncestors (List<PatternNode> ancestors)
        {
            // there is no specific ancestor for this node, we just keep the boundary as ancestor
            return;
        }

        #region Pattern Node Semantics
        protected override Color ExtractNodeColor()
        {
            return NodeSettings.AllowanceColor;
        }

        public override NodeSemantic GetNodeSemantic()
        {
            return NodeSemantic.Allowance | NodeSemantic.CutBoundary;
        }

        public override GeometryUnion CreateGeometryForSemantic (GeometrySemantic semantic, string size)
        {
            // Any requested semantic that includes the CutBoundary flag gets the cached curve for
            // that size, or Invalid when none is cached; all other semantics go to the base class.
            if ((semantic & GeometrySemantic.CutBoundary) != 0)
            {
                var curve = GetCachedCurve (size);
                if (curve == null)
                    return GeometryUnion.Invalid;
                return new GeometryUnion (curve);
            }

            return base.CreateGeometryForSemantic (semantic, size);
        }

        protected internal override bool FillWithPreview (ref Dictionary<Guid, Curve> previewDict)
        {
            var parentBdry = NodeRegistry.Get(GetDoc(), ParentObjectId) as BoundaryNode;
            if (parentBdry == null)
            {
                Logger.Error ("Allowance entity has no valid parent boundary");
                return false;
            }

            // A preview is produced only when the parent already has an entry, so parents must be
            // filled before this node; the new entry is keyed by this node's RhinoId.
            if (previewDict.ContainsKey (ParentObjectId))
            {
                previewDict[RhinoId] = CreateGeometry(parentBdry);
                return true;
            }

            return false;
        }

        protected internal override string GenerateName()
        {
            // The progressive id is assigned lazily on first use; with id 3 the name is the
            // translated word followed by (3).
            if (ProgressiveId == -1)
                this.SetProgressiveId ();
            return I18n.Tr ("allowance") + " (" + (ProgressiveId).ToString() + ")";
        }
        #endregion

        #region PatternStorage Interface Implementation
        protected internal override void Read (IInputArchive archive, uint version)
        {
            base.Read (archive, version);
            Offset = archive.ReadDouble();
            SmoothCorners = archive.ReadBool();
            // Fields are read after the base fields, in the order Write writes them; the version
            // check lets older archives that lack the last value still load.
            if (version >= Persistency.Version2021R0)
                PickedNormalizedLength = archive.ReadDouble ();
        }


        protected internal override void Write (IOutputArchive archive, uint version)
        {
            base.Write (archive, version);
            archive.WriteDouble (Offset);
            archive.WriteBool (SmoothCorners);
            archive.WriteDouble (PickedNormalizedLength);
        }

        #endregion
    }
}
