// Stand-in of DeepNestLib's SvgNest (the DeepNest port's nesting engine, missing from the project): a plain
// bottom-left placement of the parts on the sheets (no genetic algorithm) and the Clipper2 polygon offset.
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace DeepNestLib
{
    public class SvgNest
    {
        private const double Eps = 1e-7;

        public SvgNestConfig Config { get; set; } = new SvgNestConfig();

        /// <summary>
        /// The results of every run, best (lowest fitness) first.
        /// </summary>
        public List<SheetPlacement> Placements = new List<SheetPlacement>();

        // The last run's input and result: the placement is deterministic, so the same input
        // (the callers run it once per iteration) gives the same result without placing again.
        private string m_lastInput;
        private SheetPlacement m_lastResult;

        public SvgNest()
        {
        }

        /// <summary>
        /// Grows (offset &gt; 0) or shrinks (offset &lt; 0) the outline by offset with mitred
        /// corners. tol is the arc tolerance in nest units. A zero offset returns the polygon
        /// itself. The outline's winding is kept.
        /// </summary>
        public static NFP[] PolygonOffsetDeepNest(NFP polygon, double offset, double tol, decimal clipperScale)
        {
            if (offset == 0 || polygon == null || polygon.Length < 3)
            {
                return new[] { polygon };
            }

            double scale = (double)clipperScale;
            var path = new Path64(polygon.Length);
            for (int i = 0; i < polygon.Length; i++)
            {
                path.Add(new Point64((long)Math.Round(polygon[i].X * scale), (long)Math.Round(polygon[i].Y * scale)));
            }
            bool inputPositive = Clipper.Area(path) >= 0;

            var clipperOffset = new ClipperOffset(4.0, Math.Max(tol, 0.0) * scale);
            clipperOffset.AddPath(path, JoinType.Miter, EndType.Polygon);
            var solution = new Paths64();
            clipperOffset.Execute(offset * scale, solution);

            // The largest outline first, so callers that take [0] get the outer one.
            var ordered = solution.OrderByDescending(p => Math.Abs(Clipper.Area(p))).ToList();
            var result = new List<NFP>();
            foreach (Path64 p in ordered)
            {
                var points = new List<SvgPoint>(p.Count);
                foreach (Point64 pt in p)
                {
                    points.Add(new SvgPoint(pt.X / scale, pt.Y / scale));
                }
                if ((Clipper.Area(p) >= 0) != inputPositive)
                {
                    points.Reverse();
                }
                result.Add(new NFP() { Points = points });
            }
            return result.ToArray();
        }

        /// <summary>
        /// Places every part (quantity times) on the sheets, biggest first, each at the lowest
        /// bottom-left candidate position of the allowed rotations where its bounding box overlaps
        /// no part already placed and its outline stays inside the sheet. The result is added to
        /// <see cref="Placements"/>.
        /// </summary>
        internal void LaunchWorkers(NestItem[] items)
        {
            string input = Describe(items);
            if (m_lastResult != null && input == m_lastInput)
            {
                Placements.Add(m_lastResult);
                Placements = Placements.OrderBy(p => p.fitness ?? double.MaxValue).ToList();
                return;
            }

            var sheets = new List<NFP>();
            var parts = new List<NFP>();
            foreach (NestItem item in items)
            {
                if (item == null || item.Polygon == null)
                {
                    continue;
                }
                int quantity = Math.Max(1, item.Quantity);
                for (int q = 0; q < quantity; q++)
                {
                    if (item.IsSheet)
                    {
                        sheets.Add(item.Polygon);
                    }
                    else
                    {
                        parts.Add(item.Polygon);
                    }
                }
            }

            // Biggest parts first; the sort is stable so equal areas keep their order.
            var order = parts
                .Select((p, i) => new { Part = p, Index = i, Area = Math.Abs(GeometryUtil.PolygonArea(p)) })
                .OrderByDescending(a => a.Area)
                .ThenBy(a => a.Index)
                .Select(a => a.Part)
                .ToList();

            var placedBySheet = new List<List<Box>>();
            var itemsBySheet = new List<SheetPlacementItem>();
            foreach (NFP sheet in sheets)
            {
                placedBySheet.Add(new List<Box>());
                itemsBySheet.Add(new SheetPlacementItem() { sheetId = sheet.Id });
            }

            var rotations = new List<float>();
            var placedPaths = new List<NFP>();
            double unplacedArea = 0;
            foreach (NFP part in order)
            {
                bool placed = false;
                for (int s = 0; s < sheets.Count && !placed; s++)
                {
                    Candidate best = null;
                    foreach (float angle in AllowedAngles(part))
                    {
                        NFP turned = GeometryUtil.RotatePolygon(part, angle);
                        Candidate c = FindPosition(sheets[s], turned, placedBySheet[s]);
                        if (c != null && (best == null || IsBetter(c, best)))
                        {
                            c.Angle = angle;
                            c.Turned = turned;
                            best = c;
                        }
                    }
                    if (best == null)
                    {
                        continue;
                    }

                    placedBySheet[s].Add(best.Box);
                    itemsBySheet[s].sheetplacements.Add(new PlacementItem()
                    {
                        id = part.Id,
                        X = best.X,
                        Y = best.Y,
                        rotation = best.Angle
                    });
                    rotations.Add(best.Angle);
                    var path = new NFP() { Points = best.Turned.GetPoints(), Id = part.Id, Source = part.Source, X = best.X, Y = best.Y, Rotation = best.Angle };
                    placedPaths.Add(path);
                    placed = true;
                }
                if (!placed)
                {
                    unplacedArea += Math.Abs(GeometryUtil.PolygonArea(part));
                }
            }

            var placement = new SheetPlacement()
            {
                Rotation = rotations.ToArray(),
                paths = placedPaths.ToArray(),
                placements = new[] { new List<SheetPlacementItem>() },
                index = Placements.Count
            };

            // Fitness (lower is better): the area of every sheet used, plus the extent the parts
            // take on each sheet along the placement direction, plus a heavy charge for each part
            // left out.
            double fitness = 0;
            double usedArea = 0;
            double totalSheetArea = 0;
            for (int s = 0; s < sheets.Count; s++)
            {
                Box sheetBox = Box.Of(sheets[s]);
                double sheetArea = Math.Abs(GeometryUtil.PolygonArea(sheets[s]));
                totalSheetArea += sheetArea;
                if (placedBySheet[s].Count == 0)
                {
                    continue;
                }
                placement.placements[0].Add(itemsBySheet[s]);
                usedArea += sheetArea;
                fitness += sheetArea;
                Box union = Box.Union(placedBySheet[s]);
                switch (Config.PlacementType)
                {
                    case PlacementTypeEnum.MinX:
                    case PlacementTypeEnum.MaxX:
                        fitness += union.Width / Math.Max(sheetBox.Width, Eps);
                        break;
                    case PlacementTypeEnum.MinY:
                    case PlacementTypeEnum.MaxY:
                        fitness += union.Height / Math.Max(sheetBox.Height, Eps);
                        break;
                    default:
                        fitness += union.Width * union.Height / Math.Max(sheetBox.Width * sheetBox.Height, Eps);
                        break;
                }
            }
            fitness += 100000000.0 * unplacedArea / Math.Max(totalSheetArea, Eps);
            placement.fitness = fitness;
            placement.area = usedArea;
            // Always 0 in this stub, which does not measure the edges that placed parts share,
            // unlike DeepNest, which measures them when line merging is turned on.
            placement.mergedLength = 0;

            Placements.Add(placement);
            Placements = Placements.OrderBy(p => p.fitness ?? double.MaxValue).ToList();
            m_lastInput = input;
            m_lastResult = placement;
        }

        private string Describe(NestItem[] items)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append((int)Config.PlacementType).Append('|');
            foreach (NestItem item in items)
            {
                if (item == null || item.Polygon == null)
                {
                    sb.Append("null|");
                    continue;
                }
                NFP p = item.Polygon;
                sb.Append(item.IsSheet ? 'S' : 'P').Append(item.Quantity).Append(':').Append(p.Id).Append(':').Append(p.Source)
                  .Append(':').Append(p.AllowedRotations).Append(':');
                foreach (SvgPoint pt in p)
                {
                    sb.Append(pt.X.ToString("R", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
                      .Append(pt.Y.ToString("R", System.Globalization.CultureInfo.InvariantCulture)).Append(';');
                }
                sb.Append('|');
            }
            return sb.ToString();
        }

        private static IEnumerable<float> AllowedAngles(NFP part)
        {
            int count = part.AllowedRotations > 0 ? part.AllowedRotations : 1;
            for (int i = 0; i < count; i++)
            {
                yield return i * 360f / count;
            }
        }

        private bool IsBetter(Candidate a, Candidate b)
        {
            double[] ka = Key(a);
            double[] kb = Key(b);
            for (int i = 0; i < ka.Length; i++)
            {
                if (ka[i] < kb[i] - Eps)
                {
                    return true;
                }
                if (ka[i] > kb[i] + Eps)
                {
                    return false;
                }
            }
            return false;
        }

        // Ordering of candidate positions for the configured placement type.
        private double[] Key(Candidate c)
        {
            Box b = c.Box;
            switch (Config.PlacementType)
            {
                case PlacementTypeEnum.MinX:
                    return new[] { c.UnionAfter.MaxX, b.MaxX, b.MinY };
                case PlacementTypeEnum.MinY:
                    return new[] { c.UnionAfter.MaxY, b.MaxY, b.MinX };
                case PlacementTypeEnum.MaxX:
                    return new[] { -c.UnionAfter.MinX, -b.MinX, b.MinY };
                case PlacementTypeEnum.MaxY:
                    return new[] { -c.UnionAfter.MinY, -b.MinY, b.MinX };
                default:
                    return new[] { c.UnionAfter.Width * c.UnionAfter.Height, b.MinY, b.MinX };
            }
        }

        // The best free spot on the sheet for the turned part: candidate corners are built from
        // the sheet's edges and the placed boxes' edges.
        private Candidate FindPosition(NFP sheet, NFP turned, List<Box> placed)
        {
            if (turned.Length == 0)
            {
                return null;
            }
            Box sheetBox = Box.Of(sheet);
            Box partBox = Box.Of(turned);
            if (partBox.Width > sheetBox.Width + Eps || partBox.Height > sheetBox.Height + Eps)
            {
                return null;
            }

            bool fromRight = Config.PlacementType == PlacementTypeEnum.MaxX;
            bool fromTop = Config.PlacementType == PlacementTypeEnum.MaxY;

            var xs = new List<double> { fromRight ? sheetBox.MaxX - partBox.Width : sheetBox.MinX };
            var ys = new List<double> { fromTop ? sheetBox.MaxY - partBox.Height : sheetBox.MinY };
            foreach (Box b in placed)
            {
                xs.Add(fromRight ? b.MinX - partBox.Width : b.MaxX);
                xs.Add(b.MinX);
                ys.Add(fromTop ? b.MinY - partBox.Height : b.MaxY);
                ys.Add(b.MinY);
            }

            Box union = placed.Count > 0 ? Box.Union(placed) : null;
            Candidate best = null;
            foreach (double x in xs.Distinct())
            {
                foreach (double y in ys.Distinct())
                {
                    var box = new Box(x, y, x + partBox.Width, y + partBox.Height);
                    if (box.MinX < sheetBox.MinX - Eps || box.MinY < sheetBox.MinY - Eps ||
                        box.MaxX > sheetBox.MaxX + Eps || box.MaxY > sheetBox.MaxY + Eps)
                    {
                        continue;
                    }
                    // Collision is tested on bounding boxes only, so a part is never set into a
                    // hollow or a concave notch of another part; DeepNest itself places parts
                    // along no-fit polygons, which follow the real outlines.
                    if (placed.Any(p => p.Overlaps(box)))
                    {
                        continue;
                    }
                    double dx = x - partBox.MinX;
                    double dy = y - partBox.MinY;
                    if (!InsideSheet(sheet, turned, dx, dy))
                    {
                        continue;
                    }
                    var c = new Candidate()
                    {
                        X = dx,
                        Y = dy,
                        Box = box,
                        UnionAfter = union == null ? box : Box.Union(new List<Box> { union, box })
                    };
                    if (best == null || IsBetter(c, best))
                    {
                        best = c;
                    }
                }
            }
            return best;
        }

        // Every vertex of the moved part lies inside the sheet outline or on its edge.
        private static bool InsideSheet(NFP sheet, NFP turned, double dx, double dy)
        {
            if (sheet.Length < 3)
            {
                return false;
            }
            Box sheetBox = Box.Of(sheet);
            double tol = Math.Max(sheetBox.Width, sheetBox.Height) * 1e-9 + Eps;
            foreach (SvgPoint p in turned)
            {
                if (!PointInOrOnPolygon(sheet, p.X + dx, p.Y + dy, tol))
                {
                    return false;
                }
            }
            return true;
        }

        private static bool PointInOrOnPolygon(NFP poly, double x, double y, double tol)
        {
            bool inside = false;
            int n = poly.Length;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                double xi = poly[i].X, yi = poly[i].Y, xj = poly[j].X, yj = poly[j].Y;
                // On the edge counts as inside.
                double ex = xi - xj, ey = yi - yj;
                double len2 = ex * ex + ey * ey;
                if (len2 > 0)
                {
                    double t = ((x - xj) * ex + (y - yj) * ey) / len2;
                    if (t >= -1e-12 && t <= 1 + 1e-12)
                    {
                        double px = xj + t * ex - x, py = yj + t * ey - y;
                        if (px * px + py * py <= tol * tol)
                        {
                            return true;
                        }
                    }
                }
                if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi)
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        private sealed class Candidate
        {
            public double X;
            public double Y;
            public float Angle;
            public NFP Turned;
            public Box Box;
            public Box UnionAfter;
        }

        private sealed class Box
        {
            public readonly double MinX, MinY, MaxX, MaxY;

            public Box(double minX, double minY, double maxX, double maxY)
            {
                MinX = minX;
                MinY = minY;
                MaxX = maxX;
                MaxY = maxY;
            }

            public double Width { get { return MaxX - MinX; } }
            public double Height { get { return MaxY - MinY; } }

            public static Box Of(NFP polygon)
            {
                SvgPoint[] bb = polygon.BoundingBox();
                return new Box(bb[0].X, bb[0].Y, bb[2].X, bb[2].Y);
            }

            public static Box Union(List<Box> boxes)
            {
                return new Box(boxes.Min(b => b.MinX), boxes.Min(b => b.MinY), boxes.Max(b => b.MaxX), boxes.Max(b => b.MaxY));
            }

            // Touching edges do not count as overlapping.
            public bool Overlaps(Box other)
            {
                return MinX < other.MaxX - Eps && other.MinX < MaxX - Eps &&
                       MinY < other.MaxY - Eps && other.MinY < MaxY - Eps;
            }
        }
    }
}
