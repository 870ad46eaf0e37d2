/*
 * Places two copies of one size of a pattern part as a tight pair, the second either rotated or
 * mirrored. It returns their transformed curves plus a single outline around the pair. CombinePart
 * runs the base pipeline: Initialize, compute no-fit polygons, densify the rotated no-fit polygon,
 * place the couple by smallest bounding-box area, then turn placements into transforms. In
 * mirrored mode GetOtherPieceToNest supplies a reflected copy and sets the second transform to a
 * mirror.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DeepNestLib;
using Eto.Forms;
using WelroNor;
using Rhino;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Math = System.Math;

namespace IxdeTo.Parts
{
    public class PartCombiner : BasePartAssesser
    {
        private bool m_mirrored;
        private double m_externalAllowance;
        private const double BooleanTol = 0.1;
        public PartCombiner(RhinoDoc doc, PatternPart part, string size, bool mirrored, double externalAllowance, double internalAllowance) : base(doc, part, size)
        {
            m_numberOfParts = 2;
            m_mirrored = mirrored;
            m_externalAllowance = externalAllowance;
            m_internalAllowance = internalAllowance;
            m_mode = mirrored ? CostingPersistency.PlacementMode.Mirrored : CostingPersistency.PlacementMode.Rotated;
            // The curve is loaded in the constructor, so CombinePart can be called straight away.
            LoadCurve(doc);
        }

        public List<Curve> CombinePart(CancellationTokenSource tokenSource = null)
        {
            Initialize();
            m_NFPmanager.ComputeNFPs(tokenSource, true);
            if (tokenSource != null && tokenSource.IsCancellationRequested)
                return null;
            // Adds vertices to the rotated no-fit polygon before PlaceFirstCouple samples it, up
            // to 0.3 points per unit perimeter or 500 points.
            PopulateNFP(m_NFPmanager.NFPPartRotated, .3, 500);
            var bestPlacements = CostingPersistency.AssessmentUtils.PlaceFirstCouple(m_NFPmanager, out var placements, m_mode, PlacementTypeEnum.MinBBoxArea);
            if (tokenSource != null && tokenSource.IsCancellationRequested)
                return null;
            m_curveTrafos = GetTransformsFromPlacements(bestPlacements, m_curveTrafos);
            var retrieved = RetrieveTransformedCurves(out var allowances);
            // The outer outline must end at the external allowance. For example, external 1 and
            // internal 1.5 give -0.5, so the union of the 1.5 allowance curves is offset by a
            // further 0.5. When external is at least internal, each bare curve is offset by the
            // external value and then unioned.
            var allowanceDifference = m_externalAllowance - m_internalAllowance;
            if (allowanceDifference >= 0)
            {
                List<Curve> modifiedCurves = new List<Curve>();
                foreach (var curve in retrieved)
                    modifiedCurves.Add(NestingUtils.ApplyAllowance(curve, m_externalAllowance, Point3d.Unset, m_correctCurveLength, AssessmentTolerance));
                var union = Curve.CreateBooleanUnion(modifiedCurves, BooleanTol);
                if (union == null || union.Length == 0)
                    return retrieved;
                retrieved.Add(union[0]);
            }
            else
            {
                var union = Curve.CreateBooleanUnion(allowances, BooleanTol);
                if (union == null || union.Length == 0)
                    return retrieved;
                // The end of the first curve is passed as the point for the offset.
                retrieved.Add(NestingUtils.ApplyAllowance(union[0], -allowanceDifference, retrieved[0].PointAtEnd, m_correctCurveLength, AssessmentTolerance));
            }
            return retrieved;
        }

        protected override Curve ApplyAllowance(PartManager partManager, Curve curve)
        {
            return NestingUtils.ApplyAllowance(curve, m_internalAllowance, Point3d.Unset, m_correctCurveLength, AssessmentTolerance);
        }

        protected override NFP GetOtherPieceToNest()
        {
            if (m_mirrored)
            {
                //yields the same result as Mirror translation but take less time since the no fit polygon is already calculated
                var mirrorTrans = Transform.Mirror(Point3d.Origin, new Vector3d(1, 0, 0));
                //trafo is simply a mirror (x => -x), which will be applied on export
                var mirrored = GetMirrored(m_NFPmanager.PartToAssess);
                m_curveTrafos[1] = mirrorTrans;
                return mirrored;
            }
            return base.GetOtherPieceToNest();
        }

        private NFP GetMirrored(NFP nfp)
        {
            nfp.BoundingBox();
            var res = new NFP();
            foreach (var point in nfp)
            {
                res.Add(new SvgPoint(-point.X, point.Y));
            }
            // Negating X reverses the polygon's winding, so the point order is reversed to restore
            // the original direction.
            res.Reverse();
            return res;
        }

        /// <summary>
        /// Density is points per unit of perimeter. For example, 20 points on a perimeter of 100
        /// give 0.2. Each inserted midpoint adds 0.01, so ten insertions reach 0.3.
        /// </summary>
        private void PopulateNFP(NFP nfp, double maxVertexDensity = .3, int maxNumberVertices = 500)
        {
            //increase density of points by adding new points between each pair of two points
            var perim = nfp.Perimeter;
            var inversePerim = 1 / perim;
            var density = nfp.GetPoints().Count * inversePerim;
            var points = nfp.GetPoints();
            while (density < maxVertexDensity && points.Count < maxNumberVertices)
            {
                // Stepping by two skips the midpoint just inserted at i+1 and lands on the next
                // original point. At the last point the midpoint between it and the first point is
                // inserted at index 0.
                for (int i = 0; i < points.Count; i += 2)
                {
                    var current = points[i];
                    bool atEnd = i == points.Count - 1;
                    var n = atEnd ? 0 : i + 1;
                    var nextp = points[n];
                    var pt = new SvgPoint(
                        (current.X + nextp.X) * .5,
                        (current.Y + nextp.Y) * .5);

                    points.Insert(n, pt);

                    density += inversePerim;
                    if (density >= maxVertexDensity || points.Count >= maxNumberVertices)
                        break;
                }
            }
            nfp.Points = points;
        }
    }
}
