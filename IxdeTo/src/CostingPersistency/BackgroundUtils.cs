using System;
using System.Collections.Generic;
using System.Linq;

using Clipper2Lib;
using DeepNestLib;

namespace CostingPersistency
{
    /// <summary>
    /// Polygon work behind the assessment of parts: conversion between nest coordinates and the
    /// scaled integer coordinates of Clipper, the no-fit polygon of two parts and the metrics
    /// that rank the candidate positions of a part.
    /// </summary>
    public static class BackgroundUtils
    {
        private const double Eps = 1e-9;

        /// <summary>
        /// Bounding box of a placement together with the parts already placed. A default value,
        /// or BBArea at double.MaxValue, is the worst metrics.
        /// </summary>
        public struct PlacementMetrics
        {
            public double BBArea;
            public double DistanceFromOrigin;
            public double MinX;
            public double MinY;
            public double MaxX;
            public double MaxY;

            /// <summary>
            /// MinX/MinY prefer the smallest right/top edge of the whole, MaxX/MaxY the largest
            /// left/bottom edge; the other types the smallest bounding box area, then the
            /// position nearest the origin.
            /// </summary>
            public bool IsBetterThan(PlacementMetrics other, PlacementTypeEnum placementType)
            {
                if (other.BBArea == double.MaxValue)
                {
                    return BBArea != double.MaxValue;
                }
                double key, otherKey;
                switch (placementType)
                {
                    case PlacementTypeEnum.MinX:
                        key = MaxX; otherKey = other.MaxX;
                        break;
                    case PlacementTypeEnum.MinY:
                        key = MaxY; otherKey = other.MaxY;
                        break;
                    case PlacementTypeEnum.MaxX:
                        key = -MinX; otherKey = -other.MinX;
                        break;
                    case PlacementTypeEnum.MaxY:
                        key = -MinY; otherKey = -other.MinY;
                        break;
                    default:
                        key = BBArea; otherKey = other.BBArea;
                        break;
                }
                double tol = Eps * Math.Max(1.0, Math.Max(Math.Abs(key), Math.Abs(otherKey)));
                if (key < otherKey - tol)
                {
                    return true;
                }
                if (key > otherKey + tol)
                {
                    return false;
                }
                if (placementType != PlacementTypeEnum.MinBBoxArea && BBArea < other.BBArea - tol)
                {
                    return true;
                }
                return DistanceFromOrigin < other.DistanceFromOrigin - Eps;
            }
        }

        /// <summary>
        /// The outline of the polygon in Clipper coordinates (each coordinate times the scale,
        /// rounded), followed by its children (holes).
        /// </summary>
        public static Paths64 NfpToClipperCoordinates(NFP nfp, decimal clipperScale)
        {
            double scale = (double)clipperScale;
            var paths = new Paths64();
            paths.Add(ToClipperPath(nfp, scale));
            if (nfp.Children != null)
            {
                foreach (var child in nfp.Children)
                {
                    paths.Add(ToClipperPath(child, scale));
                }
            }
            return paths;
        }

        private static Path64 ToClipperPath(NFP nfp, double scale)
        {
            var path = new Path64(nfp.Length);
            foreach (SvgPoint pt in nfp)
            {
                path.Add(new Point64((long)Math.Round(pt.X * scale), (long)Math.Round(pt.Y * scale)));
            }
            return path;
        }

        /// <summary>
        /// The Clipper path back in nest coordinates (each coordinate divided by the scale).
        /// </summary>
        public static NFP ToNestCoordinates(Path64 path, decimal clipperScale)
        {
            double scale = (double)clipperScale;
            var points = new List<SvgPoint>(path.Count);
            foreach (Point64 pt in path)
            {
                points.Add(new SvgPoint(pt.X / scale, pt.Y / scale));
            }
            return new NFP() { Points = points };
        }

        /// <summary>
        /// Outer no-fit polygon of B around A: the positions of B's first point where B touches A
        /// without overlapping it, i.e. the outline of the Minkowski difference A - (B - B[0]).
        /// tol is the precision of the coordinates. The outer outline comes first, then any
        /// holes of the difference (pockets of A where B fits), largest first.
        /// </summary>
        public static NFP[] ComputeNFP(NFP A, NFP B, double tol)
        {
            if (A == null || B == null || A.Length < 3 || B.Length < 1)
            {
                return new NFP[0];
            }
            int decimals = Math.Max(0, Math.Min(8, (int)Math.Ceiling(-Math.Log10(Math.Max(tol, 1e-8)))));
            var pathA = new PathD(A.Length);
            foreach (SvgPoint pt in A)
            {
                pathA.Add(new PointD(pt.X, pt.Y));
            }
            var pattern = new PathD(B.Length);
            double refX = B[0].X;
            double refY = B[0].Y;
            foreach (SvgPoint pt in B)
            {
                pattern.Add(new PointD(pt.X - refX, pt.Y - refY));
            }

            PathsD diff = Minkowski.Diff(pattern, pathA, true, decimals);
            // The sweep of B along A's outline is a ring: its outer outline is the NFP, its inner
            // ones lie inside A. Largest first, so the outer outline comes first.
            var ordered = diff.Where(p => p.Count >= 3)
                              .OrderByDescending(p => Math.Abs(Clipper.Area(p)))
                              .ToList();
            var result = new List<NFP>();
            foreach (PathD p in ordered)
            {
                if (Math.Abs(Clipper.Area(p)) <= tol * tol)
                {
                    continue;
                }
                var points = new List<SvgPoint>(p.Count);
                foreach (PointD pt in p)
                {
                    points.Add(new SvgPoint(pt.x, pt.y));
                }
                result.Add(new NFP() { Points = points });
            }
            return result.ToArray();
        }

        /// <summary>
        /// Metrics of the part placed by the translation of the placement: partBounds (the part,
        /// and the other parts moving with it, before the translation) moved by the placement
        /// and joined with the bounds of the parts already placed.
        /// </summary>
        public static PlacementMetrics GetPositionMetrics(
            NFP part,
            PolygonBounds partBounds,
            PolygonBounds placedBounds,
            PlacementItem placement,
            PlacementTypeEnum placementType)
        {
            double minX = partBounds.x + placement.X;
            double minY = partBounds.y + placement.Y;
            double maxX = minX + partBounds.width;
            double maxY = minY + partBounds.height;
            double centerX = (minX + maxX) / 2;
            double centerY = (minY + maxY) / 2;
            if (placedBounds != null)
            {
                minX = Math.Min(minX, placedBounds.x);
                minY = Math.Min(minY, placedBounds.y);
                maxX = Math.Max(maxX, placedBounds.x + placedBounds.width);
                maxY = Math.Max(maxY, placedBounds.y + placedBounds.height);
            }

            PlacementMetrics metrics;
            metrics.MinX = minX;
            metrics.MinY = minY;
            metrics.MaxX = maxX;
            metrics.MaxY = maxY;
            metrics.BBArea = (maxX - minX) * (maxY - minY);
            metrics.DistanceFromOrigin = Math.Sqrt(centerX * centerX + centerY * centerY);
            return metrics;
        }
    }
}
