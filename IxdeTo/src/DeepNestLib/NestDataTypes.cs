/*
 * Plain data holders for nesting: configuration, sheets, polygon trees, cache and pair keys,
 * population members and placement results. Only the rectangle rebuild and the key-to-string
 * method hold logic.
 */
using System.Collections.Generic;

namespace DeepNestLib
{
    internal class DataInfo
    {
        public int index;
        public List<NFP> sheets;
        public int[] sheetids;
        public int[] sheetsources;
        public List<List<NFP>> sheetchildren;
        internal PopulationItem individual;
        public SvgNestConfig config;
        public int[] ids;
        public int[] sources;
        public List<List<NFP>> children;
    }

    /// <summary>
    /// Links a polygon to its parent and children to form a tree; Childs starts empty, so children
    /// can be appended without a null check.
    /// </summary>
    public class PolygonTreeItem
    {
        public NFP Polygon;
        public PolygonTreeItem Parent;
        public List<PolygonTreeItem> Childs = new List<PolygonTreeItem>();
    }

    /// <summary>
    /// These defaults apply unless changed: couple packing, 15 population members, spacing 1.0, and
    /// both holes and concave exploration enabled.
    /// </summary>
    public class SvgNestConfig
    {
        public bool Simplify;
        public PlacementTypeEnum PlacementType = PlacementTypeEnum.PackCouples;
        public decimal ClipperScale = 10000000m;
        public int MutationRate = 90;
        public int PopulationSize = 15;
        public double Spacing = 1.0;
        public bool ExploreConcave = true;
        public bool UseHoles = true;
    }

    /// <summary>
    /// A and B are nullable ints, so either side may be absent from a key.
    /// </summary>
    public class DbCacheKey
    {
        public int? A;
        public int? B;
        public float ARotation;
        public float BRotation;
        public NFP[] nfp;
        public int Type;
    }

    public class NfpPair
    {
        public NFP A;
        public NFP B;
        public NfpKey Key;
        public NFP nfp;
        public float ARotation;
        public float BRotation;

        public int Asource { get; internal set; }
        public int Bsource { get; internal set; }
    }

    public class NonameReturn
    {
        public NfpKey key;
        public NFP[] nfp;

        /// <summary>
        /// A read-only alias of nfp, so both always return the same array.
        /// </summary>
        public NFP[] value
        {
            get { return nfp; }
        }

        public NonameReturn(NfpKey key, NFP[] nfp)
        {
            this.key = key;
            this.nfp = nfp;
        }
    }

    public class NfpKey : IStringify
    {
        public NFP A;
        public NFP B;
        public object Asource;
        public object Bsource;

        public float ARotation { get; set; }
        public float BRotation { get; set; }
        public bool Inside { get; set; }
        public int AIndex { get; set; }
        public int BIndex { get; set; }

        /// <summary>
        /// Builds text from the indices, inside flag and rotations, leaving out A, B and the
        /// sources; AIndex 2, BIndex 5, Inside false and rotations 0 and 180 give "A:2 B:5
        /// inside:False Arotation:0 Brotation:180".
        /// </summary>
        public string stringify()
        {
            return $"A:{AIndex} B:{BIndex} inside:{Inside} Arotation:{ARotation} Brotation:{BRotation}";
        }
    }

    internal class PopulationItem
    {
        public object processing;
        public double? fitness;
        public float[] Rotation;
        public List<NFP> placements;
    }

    public class SheetPlacementItem
    {
        public int sheetId;
        public List<PlacementItem> sheetplacements = new List<PlacementItem>();
    }

    public class SheetPlacement
    {
        public double? fitness;
        public float[] Rotation;
        public List<SheetPlacementItem>[] placements;
        public NFP[] paths;
        public double area;
        public double mergedLength;
        internal int index;
    }

    public class Sheet : NFP
    {
        public double Width;
        public double Height;
    }

    internal class RectangleSheet : Sheet
    {
        /// <summary>
        /// Replaces Points with the four corners, and must be called again after X, Y, Width or
        /// Height change; X=0, Y=0, Width=10, Height=5 gives (0,0), (10,0), (10,5), (0,5).
        /// </summary>
        public void Rebuild()
        {
            Points = new List<SvgPoint>
            {
                new SvgPoint(X, Y),
                new SvgPoint(X + Width, Y),
                new SvgPoint(X + Width, Y + Height),
                new SvgPoint(X, Y + Height)
            };
        }
    }

    internal class NestItem
    {
        public NFP Polygon;
        public int Quantity;
        public bool IsSheet;
    }
}
