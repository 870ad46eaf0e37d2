using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

using Clipper2Lib;

#if MONO_MAC || MONO_UNIX
using SvgNest;
using Point = DeepNestLib.SvgPoint;
#endif
using DeepNestLib;

namespace CostingPersistency
{
    public static class AssessmentUtils
    {
        private const double Tol = 0.2;

        public static List<PlacementItem> FindPlacements56CoupleAs24Near13(
            NoFitPolygonManager data,
            List<PlacementItem> placementList,
            decimal clipperScale,
            double tol = Tol)
        {
            // Offset between the second and the fourth placement
            var otherPart = new PlacementItem
            {
                X = -placementList[3].X + placementList[1].X,
                Y = -placementList[3].Y + placementList[1].Y
            };

            // One couple NFP per placement: A=0, B=1, C=2, D=3.
            var nfpA = data.GetCoupleNFP(placementList[0], true, otherPart, clipperScale);
            var nfpB = data.GetCoupleNFP(placementList[1], true, otherPart, clipperScale);
            var nfpC = data.GetCoupleNFP(placementList[2], true, otherPart, clipperScale);
            var nfpD = data.GetCoupleNFP(placementList[3], true, otherPart, clipperScale);

            UnifyPolygons(new List<NFP> { nfpA, nfpB, nfpC, nfpD }, clipperScale, out NFP backgroundNFP);
            
            data.RetrieveFormerNFPs(placementList, true, out var formerNFPs);

            var formerA = formerNFPs[0];
            var formerB = formerNFPs[2];

            var intersections = NFP.FindIntersections(formerA, formerB, backgroundNFP, tol);
            var intersectionsT = NFP.FindIntersections(AssessmentUtils.Translate(formerA, otherPart), AssessmentUtils.Translate(formerB, otherPart), backgroundNFP, tol);
            intersections.AddRange(intersectionsT);
            if (intersections.Count == 0)
            {
                return null;
            }

            var tracingPlacements = GetAllPossiblePlacements(new NFP(data.RotatedPartToAssess), true, intersections);
            if (tracingPlacements.Count == 0)
            {
                return null;
            }

            return tracingPlacements;
        }

        public static List<NFP> RetrieveNonInflatedPolys(
            NoFitPolygonManager data,
            List<PlacementItem> placements)
        {
            var polys = new List<NFP>();

            foreach (var placement in placements)
            {
                var duplicated = new NFP(data.NonInflatedPart.Duplicate());
                duplicated = GeometryUtil.RotatePolygon(duplicated, placement.rotation);
                duplicated = Translate(duplicated, placement);

                polys.Add(duplicated);
            }

            return polys;
        }

        public static List<PlacementItem> GetAllPossiblePlacements(
            NFP currentPart,
            bool isCurrentRotated,
            List<SvgPoint> pointsToExplore)
        {
            var placements = new List<PlacementItem>();

            for (int i = 0; i < pointsToExplore.Count; i++)
            {
                var placement = new PlacementItem
                {
                    id = currentPart.Id,
                    X = pointsToExplore[i].X - currentPart[0].X,
                    Y = pointsToExplore[i].Y - currentPart[0].Y,
                    rotation = isCurrentRotated ? 180 : 0
                };

                placements.Add(placement);
            }

            return placements;
        }

        public static bool UnifyPolygons(List<NFP> nfps, decimal clipperScale, out NFP result)
        {
            result = new NFP();
            var paths = new Paths64();

            foreach (var nfp in nfps)
            {
                if (nfp == null)
                {
                    return false;
                }

                var nfpCl = BackgroundUtils.NfpToClipperCoordinates(nfp, clipperScale);
                paths.AddRange(nfpCl);
            }

            var polygon = Clipper.Union(paths, FillRule.NonZero);

            if (polygon.Count == 0 || polygon[0].Count == 0)
            {
                return false;
            }

            result = BackgroundUtils.ToNestCoordinates(polygon[0], clipperScale);
            return true;
        }

        public static NFP GetParallelogram(List<NFP> placedParts, int[] partsIndeces, out double scaleArea)
        {
            var points = new List<SvgPoint>();
            var elongatedParallelogram = new NFP();

            points.Add(placedParts[partsIndeces[0]][0]);
            points.Add(placedParts[partsIndeces[1]][0]);
            points.Add(placedParts[partsIndeces[2]][0]);
            points.Add(placedParts[partsIndeces[3]][0]);

            elongatedParallelogram.Points = points;
            scaleArea = Math.Abs(GeometryUtil.PolygonArea(elongatedParallelogram));

            return elongatedParallelogram;
        }

        public static NFP Translate(NFP shape, PlacementItem vector)
        {
            return new NFP(shape.GetTranslated(vector.X, vector.Y));
        }

        public static double GetInterlockingArea(NoFitPolygonManager data, double scaleArea)
        {
            return scaleArea - 2 * data.Area;
        }

        public static List<PlacementItem> PlaceFirstCouple(
            NoFitPolygonManager data,
            out List<NFP> placedParts,
            PlacementMode mode,
            PlacementTypeEnum placementType = PlacementTypeEnum.CustomSheet)
        {
            // 0. Prepare list of placements
            var placementList = new List<PlacementItem>();

            // A: reference part – no rotation, x=0,y=0
            var placeA = new PlacementItem();   // X=0, Y=0, rotation=0 by default
            placementList.Add(placeA);

            // 1. Prepare placedParts with the reference part.
            placedParts = new List<NFP>();
            placedParts.Add(data.PartToAssess);

            // 2. Explore points from the NFP's polygon.
            var pointsToExplore = mode.HasFlag(PlacementMode.NoTransform) ?

                new NFP(data.NFPPartPart).GetPoints() :
                new NFP(data.NFPPartRotated).GetPoints();
            // 3. Find the best position for the next part
            var second = LocatePart(data, placedParts, mode, pointsToExplore, null, placementType);

            // 4. Register the placement
            placementList.Add(second);

            return placementList;
        }

        public static PlacementItem LocatePart(
            NoFitPolygonManager data,
            List<NFP> placedParts,
            PlacementMode mode,
            List<SvgPoint> pointsToExplore,
            List<PlacementItem> otherPlacements = null,
            PlacementTypeEnum placementType = PlacementTypeEnum.CustomSheet)
        {
            // Create the temporary part
            var currentPart = mode.HasFlag(PlacementMode.NoTransform) ?

                new NFP(data.PartToAssess.Duplicate()) :
                new NFP(data.RotatedPartToAssess.Duplicate());

            List<NFP> otherPartsToPlace = null; //default
            if (otherPlacements != null)
            {
                otherPartsToPlace = new List<NFP>();
                foreach (var otherPlacement in otherPlacements)
                {
                    otherPartsToPlace.Add(Translate(currentPart, otherPlacement));
                }
            }

            var placement = FindBestPlacement(currentPart, placedParts, mode, pointsToExplore, otherPartsToPlace, placementType);

            // Apply translation to the new part
            var newPlacedPart = Translate(currentPart, placement);

            placedParts.Add(newPlacedPart);

            return placement;
        }

        private static PlacementItem FindBestPlacement(
            NFP currentPart,
            List<NFP> placedParts,
            PlacementMode mode,
            List<SvgPoint> pointsToExplore,
            List<NFP> otherPartsToPlace = null,
            PlacementTypeEnum placementType = PlacementTypeEnum.CustomSheet)
                              
        {
            BackgroundUtils.PlacementMetrics bestMetrics;

            // Worst initial metrics
            bestMetrics = default;
            bestMetrics.BBArea = double.MaxValue;
            bestMetrics.DistanceFromOrigin = double.MaxValue;

            PlacementItem bestPlacement = null;
            PlacementItem placement = new PlacementItem();

            // Bounding box of points to place
            var placePoints = currentPart.GetPoints();
            if (otherPartsToPlace != null)
            {
                // Include points of other parts in bounding box calculation
                foreach (var part in otherPartsToPlace)
                {
                    placePoints.AddRange(part.GetPoints());
                }
            }
            var bounds = GeometryUtil.getPolygonBounds(placePoints);

            var placedPoints = new List<SvgPoint>();
            foreach (var placedPart in placedParts)
            {
                placedPoints.AddRange(placedPart);
            }
            var allPlacedBounds = GeometryUtil.getPolygonBounds(placedPoints);

            for (int i = 0; i < pointsToExplore.Count; i++)
            {
                // Translation from the first point of the part to the point of pointsToExplore[i], with possible rotation
                bestPlacement = new PlacementItem
                {
                    id = currentPart.Id,
                    X = pointsToExplore[i].X - currentPart[0].X,
                    Y = pointsToExplore[i].Y - currentPart[0].Y,
                    rotation = mode.HasFlag(PlacementMode.Rotated) ? 180 : 0
                };

                // Metrics of the current placement
                var positionMetrics = BackgroundUtils.GetPositionMetrics(
                    currentPart,
                    bounds,
                    allPlacedBounds,
                    bestPlacement,
                    placementType);

                if (positionMetrics.IsBetterThan(bestMetrics, placementType ))
                {
                    bestMetrics = positionMetrics;
                    placement = bestPlacement;
                }
            }

            return placement;
        }
    }
}
