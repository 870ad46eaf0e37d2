using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace IxdeTo
{
  /// <summary>
  ///  This class is a collection of stabs.
  /// </summary>
  public class StabNode : MultiObjectNode
  {
    /// <summary>
    /// radius of the stabs
    /// </summary>
    private double m_radius = 1;

    /// <summary>
    /// Dictionary containing the radius increment for each graded size. Key is the size name, value is the actual increment.
    /// </summary>
    private Dictionary<string, double> m_radiusIncrement = new Dictionary<string, double>();

    public double Radius
    {
      get
      {
        return m_radius;
      }

      set
      {
        // It's useless to have a negative radius, and a null one is a bit pointless too.
        if (value > 0)
        {
          m_radius = value;
        }
      }
    }

    /// <summary>
    /// Get the radius increment for the given size.
    /// </summary>
    /// <param name="gradedSize"></param>
    /// <returns></returns>
    public double GetRadiusIncrement(string gradedSize)
    {
      // Only the exact empty string short-circuits; a null size would throw in TryGetValue.
      if (gradedSize == string.Empty)
      {
        return 0;
      }
      // Check dictionary for a custom increment.
      if (m_radiusIncrement.TryGetValue(gradedSize, out var increment))
      {
        return increment;
      }

      // Otherwise there is no increment.
      return 0;
    }

    /// <summary>
    /// Set the radius increment for a specific graded size.
    /// </summary>
    /// <param name="increment">The radius increment in model units.</param>
    /// <param name="targetSize">The name of the graded size.</param>
    public void SetRadiusIncrement(double increment, string targetSize)
    {
      // A null or empty size clears every per-size increment.
      if (string.IsNullOrEmpty(targetSize))
      {
        m_radiusIncrement.Clear();
      }
      else
      {
        m_radiusIncrement[targetSize] = increment;
      }
    }

    public StabNode()
      : base()
    { }

    public StabNode(Rhino.RhinoDoc docid, Sort stabSort)
      : base(docid)
    {
      Kind = stabSort;
    }

    /// <summary>
    /// Creates a new stab set with the specified args.
    /// </summary>
    /// <param name="parent">the passed parent node (usually a ParentableBaseNode or a curve node)</param>
    /// <param name="stabSort">the passed stab sort</param>
    /// <returns>the created node</returns>
    public static StabNode Create(PatternNode parent, Sort stabSort)
    {
      var pNode = new StabNode(parent.GetDoc(), stabSort);
      parent.AddChild(pNode);
      return pNode;
    }

    /// <summary>
    /// Creates a collection of curves using the given geometry data and radius
    /// </summary>
    public static List<Curve> CreateGeometryFromData(Curve targetCurve, GeometryData data, double radius)
    {
      // Offsetting before computing the stabs to avoid as much as possible self intersections inside the offsetted curve
      double signedOffset = data.Flip ? -data.Offset : data.Offset;
      var offsetCurve = targetCurve.Offset(Plane.WorldXY, signedOffset, 0.01, CurveOffsetCornerStyle.Sharp);
      if (offsetCurve != null && offsetCurve.Length > 0)
      {
        targetCurve = offsetCurve[0];
      }

      // Each stab is a circle around every single of those points, that are computed based on the curve. For this specific node, no offset is applied.
      List<Point3d> pts = CreateNumberBasedCenters(targetCurve, data, 0);

      // Generate the actual circles.
      List<Curve> res = new List<Curve>();
      foreach (var pt in pts)
      {
        var nurbs = NurbsCurve.CreateFromCircle(new Circle(pt, radius));
        if (nurbs == null)
        {
          Logger.Error("Error while generating stabs, no curve created");
          continue;
        }
        res.Add(nurbs);
      }
      return res;
    }

    /// <inheritdoc/>
    public override List<Curve> CreateGeometry(Curve targetCurve = null, string size = "")
    {
      if (targetCurve == null)
      {
        PatternNode parentNode = NodeRegistry.Get(DocId, ParentObjectId);
        if (parentNode == null)
        {
          Logger.Error("Cannot retrieve parent node for stab");
          return new List<Curve>();
        }
        targetCurve = parentNode.GetPureCachedCurve(size);
      }

      var centers = CreateOffsettedCenters(targetCurve, size);

      // A negative per-size increment could shrink the radius to zero or below, so it is floored
      // at 0.01 model units. Example: radius 1 with increment -1.5 gives 0.01.
      var radius = Math.Max(Radius + GetRadiusIncrement(size), 0.01);

      List<Curve> res = new List<Curve>();
      foreach (var pt in centers)
      {
        var nurbs = NurbsCurve.CreateFromCircle(new Circle(pt, radius));
        if (nurbs == null)
        {
          Logger.Error("Error while generating stabs, no curve created");
          continue;
        }
        res.Add(nurbs);
      }
      return res;
    }

    /// <inheritdoc/>
    public List<Circle> CreateCircles(Curve targetCurve = null, string size = "", bool applyStacking = false)
    {
      if (targetCurve == null)
      {
        PatternNode parentNode = NodeRegistry.Get(DocId, ParentObjectId);
        if (parentNode == null)
        {
          Logger.Error("Cannot retrieve parent node for stab");
          return new List<Circle>();
        }
        targetCurve = parentNode.GetPureCachedCurve(size, applyStacking);
      }
      var centers = CreateOffsettedCenters(targetCurve, size);
      var radius = Math.Max(Radius + GetRadiusIncrement(size), 0.01);

      List<Circle> circles = new List<Circle>();
      foreach (var pt in centers)
      {
        circles.Add(new Circle(pt, radius));
      }

      return circles;
    }

    /// <summary>
    /// Extract the color basing on node genre
    /// </summary>
    protected override System.Drawing.Color ExtractNodeColor()
    {
      return NodeSettings.StabColor;
    }

    /// <summary>
    /// Generate the name with the right progressive.
    /// </summary>
    protected internal override string GenerateName()
    {
      if (ProgressiveId == -1)
      {
        SetProgressiveId();
      }

      return I18n.Tr("stab set") + " (" + ProgressiveId + ")";
    }

    /// <summary>
    /// WRITE
    /// method for persistency management
    /// </summary>
    protected internal override void Write(IOutputArchive archive, uint version)
    {
      base.Write(archive, version);
      archive.WriteDouble(Radius);
      // The increments are written only for Version2021R1 and later, and Read follows the same
      // gate.
      if (version >= Persistency.Version2021R1)
      {
        archive.WriteStringArray(m_radiusIncrement.Keys);
        archive.WriteDoubleArray(m_radiusIncrement.Values);
      }
    }

    /// <summary>
    /// READ
    /// method for persistency management
    /// </summary>
    protected internal override void Read(IInputArchive archive, uint version)
    {
      base.Read(archive, version);
      // The value passes through the Radius setter, so a stored non-positive radius is ignored and
      // the current radius is kept.
      Radius = archive.ReadDouble();
      if (version >= Persistency.Version2021R1)
      {
        m_radiusIncrement.Clear();

        string[] keys = archive.ReadStringArray();
        double[] vals = archive.ReadDoubleArray();

        // The keys and values come from one dictionary, so the arrays line up; a duplicate key
        // would throw in Add.
        for (int i = 0; i < keys.Length; ++i)
        {
          m_radiusIncrement.Add(keys[i], vals[i]);
        }
      }
    }

    /// <inheritdoc/>
    protected override void FillWithSpecificAncestors(List<PatternNode> ancestors)
    { }

    protected override DependantNode CloneNode()
    {
      // The clone copies the spacing, count, flip, offset, radius and the per-size
      // increments.
      var newStabSet = Create(NodeRegistry.Get(DocId, ParentObjectId), Kind);
      newStabSet.DistanceBetweenObj = DistanceBetweenObj;
      newStabSet.DistanceFromEnd = DistanceFromEnd;
      newStabSet.DistanceFromStart = DistanceFromStart;
      newStabSet.ObjectCount = ObjectCount;
      newStabSet.Flip = Flip;
      newStabSet.OffsetValue = OffsetValue;
      newStabSet.Radius = Radius;
      newStabSet.m_radiusIncrement = new Dictionary<string, double>(m_radiusIncrement);
      return newStabSet;
    }

    protected internal override bool FillWithPreview(ref Dictionary<System.Guid, Curve> previewDict)
    {
      if (previewDict.ContainsKey(ParentObjectId))
      {
        var curves = CreateGeometry(previewDict[ParentObjectId]);
        for (int i = 0; i < curves.Count; ++i)
        {
          // When there are more circles than existing object ids, the extra circles get no preview
          // entry.
          if (i >= ObjectIdList.Count) continue;
          previewDict[ObjectIdList[i]] = curves[i];
        }
        return true;
      }
      return false;
    }

    public override NodePropertyCollection GetNodeProperties()
    {
      return new StabNodeProperties();
    }

    public override NodeSemantic GetNodeSemantic()
    {
      return NodeSemantic.Stab;
    }

    public override GeometryUnion CreateGeometryForSemantic(GeometrySemantic semantic, string size)
    {
      if (semantic == GeometrySemantic.Stab)
      {
        return new GeometryUnion(CreateCircles(null, size, true));
      }
      else if (semantic == GeometrySemantic.Generic)
      {
        return new GeometryUnion(GetMultiCachedCurve(size));
      }
      else
      {
        return GeometryUnion.Invalid;
      }
    }

    private class StabNodeProperties : MultiObjectNodeProperties
    {
      internal StabNodeProperties() : base(I18n.Tr("Multi stab"))
      {
        TranslateProperty("Diameter", I18n.Tr("Diameter"), I18n.Tr("Multi stab"));
      }

      private StabNode GetStabNode()
      {
        // The displayed value comes from the first selected node and assumes it is a StabNode.
        return (Nodes[0] as StabNode);
      }

      [System.ComponentModel.Category("Multi stab")]
      [System.ComponentModel.DisplayName("Diameter")]
      public double Diameter
      {
        get
        {
          return GetStabNode().Radius * 2;
        }
        set
        {
          StoreSnapshots();
          foreach (var node in Nodes)
          {
            (node as StabNode).Radius = value * 0.5;
          }
        }
      }
    }
  }
}
