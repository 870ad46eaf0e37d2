/*
 * Stores a polygon as an ordered point list plus placement data (position, rotation, mirroring,
 * owning sheet), and derives width, height, perimeter, area and winding from the points. Width,
 * height and perimeter come from one shared pass and stay cached until a point edit through the
 * Points setter, the indexer, AddPoint, RemovePointAt or ApplyTransformation clears them. ToJSON
 * writes point data only for the first of equal shapes in a shared list and tags the others with
 * its shapeGuid. ReadFromJSON files point lists, and nodes without points, under that guid in the
 * dictionaries it is given.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using DeepNestLib;
using Rhino.Geometry.Intersect;

using SimpleJSON;

namespace WelroNor;

public class NFPBase : IEnumerable<SvgPoint>, IEquatable<NFPBase>
{
    public bool IsFitted => Sheet != null;

    public string Name { get; set; }

    public NFPBase Sheet;

    /// <summary>
    /// This property is write-only, so reads go through the indexer, the enumerator or GetPoints.
    /// The given list itself is stored, not a copy, and the cached sizes are cleared.
    /// </summary>
    public List<SvgPoint> Points
    {
        set
        {
            m_cachedWidth  = null;
            m_cachedHeigth = null;
            m_perimeter    = null;
            m_points       = value;
        }
    }

    private List<SvgPoint> m_points = new List<SvgPoint>();

    public List<NFPBase> RenderingShapes = new List<NFPBase>();
    public double? Offsetx;
    public double? Offsety;
    public double X { get; set; }
    public double Y { get; set; }
    public float Rotation;
    public string Guid;
    public int Id;
    public int? Source;
    public int AllowedRotations = -1;
    public int PlacedIndex      = -1;

    public bool Mirrored;
    /// <summary>
    /// Null means the value is not computed yet. CacheSize fills all three together, so calling one
    /// getter makes the other two free.
    /// </summary>
    double? m_cachedWidth;
    double? m_cachedHeigth;
    double? m_perimeter;
    
    public NFPBase() { Points = new(); } 

    /// <summary>
    /// Replacing a point can change the extent and the perimeter, so the setter clears the caches.
    /// An index outside 0..Length-1 throws from the underlying list.
    /// </summary>
    public SvgPoint this[int idx]
    {
        get => m_points[idx];
        set
        {
            m_cachedWidth = null;
            m_cachedHeigth = null;
            m_perimeter = null;
            m_points[idx] = value;
        }
    }

    /// <summary>
    /// For an empty polygon the loop never runs, so width is double.MinValue minus double.MaxValue,
    /// which is negative infinity.
    /// </summary>
    public double WidthCalculated { get {
            if (!m_cachedWidth.HasValue)
            {
                CacheSize();
            }

            return m_cachedWidth.Value;
        } }

    public double HeightCalculated { get {
            if (!m_cachedHeigth.HasValue)
            {
                CacheSize();
            }

            return m_cachedHeigth.Value;
        } }

    public double Perimeter
    {
        get
        {
            if (!m_perimeter.HasValue)
            {
                CacheSize();
            }
            return m_perimeter.Value;
        }
    }

    public int Length => m_points.Count;

    public NFPBase Duplicate()
    {
        return new NFPBase()
        {
            Points = new(m_points),
        };
    }

    /// <summary>
    /// One pass gathers the extent and the closed perimeter. For (0,0), (2,0), (2,1), (0,1) it
    /// stores width 2, height 1 and perimeter 6.
    /// </summary>
    void CacheSize()
    {
        double maxX = double.MinValue;
        double minX = double.MaxValue;
        double maxY = double.MinValue;
        double minY = double.MaxValue;
        double perimeter = 0;

        for (int i = 0; i < m_points.Count; i++)
        {
            var p = m_points[i];
            if (p.X > maxX)
            {
                maxX = p.X;
            }

            if (p.X < minX)
            {
                minX = p.X;
            }

            if (p.Y > maxY)
            {
                maxY = p.Y;
            }

            if (p.Y < minY)
            {
                minY = p.Y;
            }

            // Sums consecutive segments and the closing edge from last back to first point,
            // e.g. a unit square gives 4.
            {
                var step = SvgPoint.Distance(m_points[(i + 1) % m_points.Count], m_points[i]); 
                perimeter += step;
            }
        }

        m_perimeter = perimeter;        
        m_cachedWidth = maxX - minX;
        m_cachedHeigth = maxY - minY;
    }

    /// <summary>
    /// Applies the shoelace formula to RenderingShapes when there are any, otherwise to this
    /// polygon. Signed terms from all shapes go into one sum before the absolute value is taken, so
    /// shapes wound opposite ways subtract. For (0,0), (4,0), (0,3) the terms are 0, 12 and 0,
    /// giving 6.
    /// </summary>
    public float GetArea()
    {
        float area = 0f;
        // This check uses this polygon's own points even when RenderingShapes supply the outline.
        if (Length < 3)
        {
            return 0f;
        }

        List<NFPBase> shapes = new List<NFPBase>();
        if (RenderingShapes.Count == 0) {
            shapes.Add(this);
        }
        else
        {
            shapes.AddRange(RenderingShapes);
        }

        foreach (var shape in shapes)
        {
            // One rendering shape with fewer than 3 points makes the whole result 0, even after
            // earlier shapes were summed.
            if (shape.Length < 3)
            {
                return 0f;
            }

            // The copy is closed by repeating the first point, so the loop also covers the edge
            // from the last point back to the first.
            var tmpPoints = new NFPBase
            {
                Points = new List<SvgPoint>(shape)
            };

            tmpPoints.AddPoint(shape[0]);
            for (int i = 1; i < tmpPoints.Length; i++)
            {
                var p0 = tmpPoints[i - 1];
                var p1 = tmpPoints[i];
                area += (float)(p0.X * p1.Y - p0.Y * p1.X);
            }
        }

        return Math.Abs(area) / 2f;
    }

    /// <summary>
    /// Each point is paired with the one before it, and the first with the last. For (0,0), (1,0),
    /// (1,1) the terms are -1, 0 and 0, which gives true.
    /// </summary>
    public bool IsCounterClockWise()
    { 
        double sum = 0;
        for (int i = 0; i < Length; i++)
        {
            var p0 = this[i];
            var p1 = this[(i + Length - 1) % Length];
            // Trapezoid edge sum including the closing edge; a negative total means
            // counter-clockwise in a Y-up frame.
            sum += (p0.X - p1.X) * (p0.Y + p1.Y);
        }

        return sum < 0;
    }

    /// <summary>
    /// Writes this object ot a JSON Node.
    /// </summary>
    /// <param name="storedShapes"></param>
    /// <returns></returns>
    public virtual JSONNode ToJSON(List<NFPBase> storedShapes = null)
    {
        var nfpJson = new JSONObject();
        nfpJson["nfpId"]        = Id;
        nfpJson["nfpOffsetx"]   = Offsetx;
        nfpJson["nfpOffsety"]   = Offsety;
        nfpJson["nfpSource"]    = Source;
        nfpJson["nfpRotation"]  = Rotation;
        nfpJson["nfpMirrored"]  = Mirrored;
        if (Sheet != null)
        {
            // The sheet is written before this shape is looked up, using the same list. When that
            // list is null, the sheet gets a fresh list of its own.
            nfpJson["nfpSheet"] = Sheet.ToJSON(storedShapes);
        }

        nfpJson["nfpPositionX"] = X;
        nfpJson["nfpPositionY"] = Y;

        if (storedShapes == null)
        {
            storedShapes = new List<NFPBase>();
        }

        // Matching uses Equals, which means the same coordinates in the same order; placement is
        // ignored.
        var existing = storedShapes.Find(x => Equals(x));
        if (existing == null)
        {
            var nfpPoints = new JSONArray();
            foreach (var point in m_points)
            {
                nfpPoints.Add(point.ToJSON());
            }

            nfpJson["nfpPoints"] = nfpPoints;

            // Each first write gives the shape a new guid and overwrites its Guid field.
            var g = System.Guid.NewGuid().ToString();
            Guid = g;
            storedShapes.Add(this);
        }
        else
        {
            // A duplicate leaves out nfpPoints and carries the guid of the stored shape that has
            // them.
            Guid = existing.Guid;
        }

        nfpJson["shapeGuid"] = Guid;
        return nfpJson;
    }

    /// <summary>
    /// Reads this object from JSON node.
    /// </summary>
    /// <param name="node"></param>
    /// <param name="dictPoints"></param>
    /// <param name="dictPolygons"></param>
    internal virtual void ReadFromJSON(JSONNode node, Dictionary<string, List<SvgPoint>> dictPoints = null, Dictionary<string, List<NFPBase>> dictPolygons = null)
    {
        Id        = node["nfpId"];
        Offsetx   = node["nfpOffsetx"];
        Offsety   = node["nfpOffsety"];
        Source    = node["nfpSource"];
        Rotation  = node["nfpRotation"];
        Mirrored  = node["nfpMirrored"];

        if (node.HasKey("shapeGuid"))
        {
            Guid = node["shapeGuid"];
        }
        else
        {
            // Without a guid the empty-guid string is kept, and neither dictionary gets an entry
            // for this node.
            Guid = System.Guid.Empty.ToString();
        }

        if (node.HasKey("nfpSheet"))
        {
            var sheetNode = node["nfpSheet"];
            if (sheetNode.IsObject)
            {
                // The sheet is read without the dictionaries, so its points are not registered.
                Sheet = new NFPBase();
                Sheet.ReadFromJSON(sheetNode);
            }
        }
        
        X       = node["nfpPositionX"];
        Y       = node["nfpPositionY"];
        var nfpPoint = node["nfpPoints"];
        if (nfpPoint != null && nfpPoint.Count > 0)
        {
            var thisPointList = new List<SvgPoint>();
            foreach (JSONNode point in nfpPoint.Values)
            {
                thisPointList.Add(SvgPoint.FromJSON(point));
            }

            // The dictPoints entry is this same list object, so later edits to the shape's points
            // show through it.
            Points = thisPointList; 

            if (dictPoints != null && Guid != System.Guid.Empty.ToString())
            {
                dictPoints[Guid] = thisPointList;
            }
        } 
        else if (dictPolygons != null && Guid != System.Guid.Empty.ToString())
        {
            if (!dictPolygons.TryGetValue(Guid, out var polys))
            {
                polys             = new(); 
                dictPolygons[Guid] = polys;
            }
            polys.Add(this);
        }
    }
    
    /// <summary>
    /// Moves all points to their position.
    /// </summary>
    internal void ApplyTransformation()
    {
        if (m_points.Count == 0)
        {
            return;
        }

        // Translate then Rotate, in the default prepend order, rotates first (about the origin, in
        // degrees) and then moves by (X, Y). For example, (1,0) with Rotation 90 and X 10 ends
        // near (10,1).
        var mat = new System.Drawing.Drawing2D.Matrix();
        mat.Translate((float)X, (float)Y);
        mat.Rotate(Rotation);
        var pts = new PointF[m_points.Count];
        for (int i = 0; i < m_points.Count; i++)
        {
            var p = m_points[i];
            pts[i] = new PointF((float)p.X, (float)p.Y);
        }
        mat.TransformPoints(pts);
        // Points are edited in place, so the cached width, height and perimeter are cleared.
        m_cachedWidth  = null;
        m_cachedHeigth = null;
        m_perimeter    = null;
        // X, Y and Rotation are left unchanged, so a second call moves and rotates the points
        // again.
        m_points.Clear();
        foreach (var p in pts)
        {
            m_points.Add(new SvgPoint(p.X, p.Y));
        }
    }

    public void Reverse()
    {
        m_points.Reverse();
    }

    /// <summary>
    /// Returns the lower corner, the center and the upper corner. An empty shape gives corners at
    /// double.MaxValue and double.MinValue.
    /// </summary>
    public SvgPoint[] BoundingBox()
    {
        double minX = double.MaxValue;
        double minY = double.MaxValue;
        double maxX = double.MinValue;
        double maxY = double.MinValue;
        
        foreach(var p in m_points)
        {
            if(p.X < minX)
            {
                minX = p.X;
            }
            
            if(p.Y < minY)
            {
                minY = p.Y;
            }
            
            if(p.X > maxX)
            {
                maxX = p.X;
            }
            
            if(p.Y > maxY)
            {
                maxY = p.Y;
            }
        }

        
        return new SvgPoint[]
        {
            new SvgPoint(minX, minY),
            new SvgPoint((minX + maxX) * 0.5, (minY + maxY) * 0.5),
            new SvgPoint(maxX, maxY),
        };
    }

    /// <summary>
    /// Rotates a copy about the origin, with X and Y at 0, and returns the area of its axis-aligned
    /// box; this shape is not changed. A 2 by 1 rectangle at 90 degrees gives area 2, up to float
    /// rounding.
    /// </summary>
    public double RotatedBoxArea(float rotation)
    {
        var tmp = new NFPBase()
        {
            Points = new(m_points),
            Rotation = rotation
        };

        tmp.ApplyTransformation();

        var check = tmp.BoundingBox();
        return (check[2].X - check[0].X) * (check[2].Y - check[0].Y);
    }


    internal void RemovePointAt(int i)
    {
        m_cachedHeigth = null;
        m_cachedWidth = null;
        m_perimeter = null;
        m_points.RemoveAt(i);
    }

    public void Add(SvgPoint point)
    {
        AddPoint(point);
    }

    internal void AddPoint(SvgPoint svgPoint)
    {
        m_cachedHeigth = null;
        m_cachedWidth  = null;
        m_perimeter    = null;
        m_points.Add(svgPoint);
    }

    /// <summary>
    /// Returns a new list, so adding to or removing from it leaves this shape's points as they
    /// were.
    /// </summary>
    public List<SvgPoint> GetPoints()
    {
        return new List<SvgPoint>(m_points);
    }

    #region IEnumerable<SvgPoint> Members

    public IEnumerator<SvgPoint> GetEnumerator()
    {
        return m_points.GetEnumerator();
    }

    #endregion

    #region IEnumerable Members

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return m_points.GetEnumerator();
    }

    #endregion
    
    
    #region IEquatable<NFPBase> Members

    /// <summary>
    /// Compares exact coordinates in order, so the same outline started at another point or wound
    /// the other way is not equal.
    /// </summary>
    public bool Equals(NFPBase other)
    {
        var otherList = other.GetPoints();
        if (m_points.Count != otherList.Count)
        {
            return false;
        }

        for(int i = 0; i < m_points.Count; i++)
        {
            if (m_points[i].X != otherList[i].X)
            {
                return false;
            }
            
            if (m_points[i].Y != otherList[i].Y)
            {
                return false;
            }
        }
  
        return true;
    }

    #endregion
}
