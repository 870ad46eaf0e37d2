using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace IxdeTo
{
  /// <summary>
  /// Stab that is centered into an intersection
  /// </summary>
  public class StabIntersectionNode : DependantNode
  {
    /// <summary>
    /// The intersecting object
    /// </summary>
    private AncestorRef m_intersectingObject = new AncestorRef(Guid.Empty);

    /// <summary>
    /// Dictionary containing the radius increment for each graded size. Key is the size name, value is the actual increment.
    /// </summary>
    private Dictionary<string, double> m_radiusIncrement = new Dictionary<string, double>();

    /// <summary>
    /// The intersection index, in case of multiple intersections
    /// </summary>
    public int IsectIndex { get; set; }

    /// <summary>
    /// The radius
    /// </summary>
    public double Radius { get; set; } = 1;

    /// <summary>
    /// Get the radius increment for the given size.
    /// </summary>
    /// <param name="gradedSize"></param>
    /// <returns></returns>
    public double GetRadiusIncrement(string gradedSize)
    {
      // Only the exact empty string short-circuits here; a null size would reach TryGetValue,
      // which throws on a null key.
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
      // A null or empty size acts as "reset all": every per-size increment is dropped instead of
      // one being stored for the base size.
      if (string.IsNullOrEmpty(targetSize))
      {
        m_radiusIncrement.Clear();
      }
      else
      {
        m_radiusIncrement[targetSize] = increment;
      }
    }

    public OffsetDirection OffsetDir { get; set; }
    public double Offset { get; set; }

    /// <summary>
    /// The A/B names follow the intersection event: A is the parent curve (ParameterA) and B is the
    /// intersecting curve (ParameterB). Positive moves toward the curve end, negative toward its
    /// start.
    /// </summary>
    public enum OffsetDirection
    {
      CurveAPositive,
      CurveBPositive,
      CurveANegative,
      CurveBNegative
    }

    public StabIntersectionNode()
      : base()
    { }

    internal StabIntersectionNode(RhinoDoc doc)
    : base(doc)
    { }

    /// <summary>
    /// Gets or sets the id of the intersecting ancestor object.
    /// </summary>
    public Guid IntersectingObject
    {
      get { return m_intersectingObject.Get(); }

      set
      {
        // The intersecting object is stored only when it is not among this node's descendants, so
        // the stab never depends on its own output. Otherwise the old reference is kept and only
        // an error is logged.
        if (FindDescendant(value) == null)
        {
          m_intersectingObject.Set(value, this);
        }
        else
        {
          Logger.Error("Intersecting object is dependant of this stab!");
        }
      }
    }

    /// <summary>
    /// Creates a new stab with the specified args.
    /// </summary>
    /// <param name="parent">the passed parent node (usually a ParentableBaseNode or a curve node)</param>
    /// <param name="intersecting">the passed intersecting node ("null" for a free stab)</param>
    /// <returns>the created node</returns>
    public static StabIntersectionNode Create(PatternNode parent, Guid intersecting)
    {
      var pNode = new StabIntersectionNode(parent.GetDoc());
      parent.AddChild(pNode);
      // The child link is added before the intersecting link is set, so the setter's descendant
      // check runs on a node that is already in the tree.
      pNode.IntersectingObject = intersecting;

      return pNode;
    }

    /// <summary>
    /// Creates a free stab with the specified args.
    /// </summary>
    /// <param name="doc">the passed rhino doc</param>
    /// <param name="center">the passed center point</param>
    /// <param name="radius">the passed radius</param>
    /// <returns>the created node</returns>
    public static StabIntersectionNode CreateFreeStab(Rhino.RhinoDoc doc, Rhino.Geometry.Point3d center, double radius)
    {
      // Creates an intersectable polyline that will be the parent of the stab and will "replace" the curve into intersections
      double radiusConversion = 0.025 * RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
      // The four points form a small cross, 0.025 mm each side of the centre and converted to
      // model units, at z = 0. The degree-1 interpolated curve through them gives a tiny parent
      // curve that crosses itself at the centre.
      var parentPoints = new List<Rhino.Geometry.Point3d>()
      {
        new Rhino.Geometry.Point3d(center.X - radiusConversion, center.Y, 0),
        new Rhino.Geometry.Point3d(center.X + radiusConversion, center.Y, 0),
        new Rhino.Geometry.Point3d(center.X, center.Y + radiusConversion, 0),
        new Rhino.Geometry.Point3d(center.X, center.Y - radiusConversion, 0)
      };
      var parentId = doc.Objects.AddCurve(MathHelper.CreateInterpolatedCurve(parentPoints, 1, CurveKnotStyle.Uniform));

      // Get PatternNode of the new curve
      PatternNode pNode = NodeRegistry.AcquireNode(doc, Utility.FindObject(doc, parentId));

      // Create the actual stab node
      var stabNode = new StabIntersectionNode(doc);
      pNode.AddChild(stabNode);
      // The parent and the intersecting object are the same curve, so the circle is computed from
      // the curve's self-intersection at the cross centre.
      stabNode.IntersectingObject = parentId;
      stabNode.Radius = radius;
      stabNode.IsectIndex = 0;
      return stabNode;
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

      return I18n.Tr("stab") + " (" + ProgressiveId + ")";
    }

    /// <summary>
    /// WRITE
    /// method for persistency management
    /// </summary>
    protected internal override void Write(IOutputArchive archive, uint version)
    {
      base.Write(archive, version);

      // Field order must match Read exactly. The size increments are written only from
      // Version2021R1, so older archives carry no per-size data.
      archive.WriteGuid(m_intersectingObject.Get());
      archive.WriteInt(IsectIndex);
      archive.WriteDouble(Radius);
      archive.WriteDouble(Offset);
      archive.WriteString(OffsetDir.ToString());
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

      m_intersectingObject.Set(archive.ReadGuid(), this);
      IsectIndex = archive.ReadInt();
      Radius = archive.ReadDouble();
      // Archives older than Version2018R1 hold no offset fields, and Offset and OffsetDir keep
      // their current values. An unparsable direction string falls back to CurveAPositive, because
      // TryParse leaves the default value on failure.
      if (version >= Persistency.Version2018R1)
      {
        Offset = archive.ReadDouble();
        OffsetDirection dir = OffsetDirection.CurveAPositive;
        Enum.TryParse(archive.ReadString(), out dir);
        OffsetDir = dir;
      }
      if (version >= Persistency.Version2021R1)
      {
        // Keys and values are written from the same dictionary, so both arrays have the same
        // length and the same order. The loop relies on this, and a duplicate key would throw in
        // Add.
        m_radiusIncrement.Clear();

        string[] keys = archive.ReadStringArray();
        double[] vals = archive.ReadDoubleArray();

        for (int i = 0; i < keys.Length; ++i)
        {
          m_radiusIncrement.Add(keys[i], vals[i]);
        }
      }
    }

    /// <summary>
    /// Creates the circle used as a stab. Will return a circle at the start of the parent curve if no valid intersection was found.
    /// </summary>
    public Circle CreateCircleGeometry(string size = "", bool applyStacking = false)
    {
      PatternNode parentNode = NodeRegistry.Get(DocId, ParentObjectId);
      Curve targetCurve = parentNode.GetPureCachedCurve(size, applyStacking);
      double radius = Radius + GetRadiusIncrement(size);

      // This fallback circle at the parent curve's start is returned whenever no intersection can
      // be resolved, so callers always receive a circle.
      Circle emptyStab = new Circle(targetCurve.PointAtStart, radius);

      PatternNode intersectingNode = NodeRegistry.Get(DocId, m_intersectingObject.Get());

      if (intersectingNode == null)
      {
        Logger.Error("Couldn't find intersecting object for stab");
        // Marks the extended-curve cache for this size as unusable, so the extension path is not
        // attempted for it.
        IIntersectableExtensions.UpdateExtendedCurvesCacheValidity(this, size, false);
        return emptyStab;
      }

      Curve intersectCurve = intersectingNode.GetPureCachedCurve(size, applyStacking);

      if (intersectCurve == null)
      {
        IIntersectableExtensions.UpdateExtendedCurvesCacheValidity(this, size, false);
        return emptyStab;
      }

      return CreateCircleGeometry(targetCurve, intersectCurve, size);
    }

    //Creates the curve given two another curves as curve used to define geometry.
    //Used for preview purposes.
    public Circle CreateCircleGeometry(Curve target, Curve intersecting, string size = "")
    {
      double radius = Radius + GetRadiusIncrement(size);
      Circle emptyStab = new Circle(target.PointAtStart, radius);

      CurveIntersections intersections;

      // If stab is created on an objects with self intersection we need to handle that scenario
      if (ParentObjectId == IntersectingObject)
      {
        // The self-intersection tolerance is an absolute 0.01 in model units.
        intersections = Intersection.CurveSelf(target, 0.01);
        if (intersections == null || intersections.Count == 0)
        {
          IIntersectableExtensions.UpdateExtendedCurvesCacheValidity(this, size, false);
          return emptyStab;
        }
      }
      // otherwise proceed with normal intersection
      else
      {
        if (!FastIntersection.CurveCurve(target, intersecting, out intersections))
        {
          // Extending curves to force a crossing is tried only for a named graded size, and only
          // while the extended-curve cache is still valid. The base size simply falls back to the
          // start-point circle.
          if (!String.IsNullOrEmpty(size) && IIntersectableExtensions.IsExtendedCurvesCacheValid(this))
          {
            // Extend one of the curves to allow for an actual intersection
            GeometryUtility.ExtendToReach(this, target, ParentObjectId, intersecting, IntersectingObject, size);
            var extendedParent = IIntersectableExtensions.GetExtendedCurve(this, ParentObjectId, size);
            var extendedIntersecting = IIntersectableExtensions.GetExtendedCurve(this, IntersectingObject, size);
            if (extendedParent != null) target = extendedParent;
            if (extendedIntersecting != null) intersecting = extendedIntersecting;

            //Try intersecting again
            if (!FastIntersection.CurveCurve(target, intersecting, out intersections))
            {
              //still not intersecting, something went wrong
              Logger.Error("Could not extend curves properly to generate intersection stab");
              return emptyStab;
            }
          }
          else
          {
            IIntersectableExtensions.UpdateExtendedCurvesCacheValidity(this, size, false);
            return emptyStab;
          }
        }
        else
        {
          // A direct hit marks the cache as valid again. The check below then stops a named size
          // whose cache another path has already marked invalid.
          IIntersectableExtensions.UpdateExtendedCurvesCacheValidity(this, size, true);

          // If the extended curves cache is still not valid for this size, no stab can be placed.
          if (!String.IsNullOrEmpty(size) && !IIntersectableExtensions.IsExtendedCurvesCacheValid(this))
          {
            return emptyStab;
          }
        }
      }

      // Clamp index to valid interesections
      int index = Math.Min(intersections.Count - 1, IsectIndex);

      var intersectEvent = intersections[index];
      Point3d center = new Point3d();

      // if offset is 0, no need to compute circle position using an offset
      if (Offset != 0.0)
      {
        // Each domain is cut at the hit parameter, so the measured lengths are the arc distances
        // from each curve's start to the intersection.
        Interval targetInterval = target.Domain;
        Interval intersectingInterval = intersecting.Domain;
        targetInterval.T1 = intersectEvent.ParameterA;
        intersectingInterval.T1 = intersectEvent.ParameterB;
        double depthTarget = target.GetLength(targetInterval);
        double depthIntersect = intersecting.GetLength(intersectingInterval);
        double offset = Offset;

        switch(OffsetDir)
        {
          case OffsetDirection.CurveAPositive:
          {
            double targetLength = target.GetLength();
            // The clamp limits a local copy, so the stored Offset is kept. Example: length 100,
            // depth 95, Offset 10 clamps the offset to 5 and puts the centre on the curve end.
            if (depthTarget + offset > targetLength)
            {
              offset = targetLength - depthTarget;
            }
            center = target.PointAtLength(depthTarget + offset);
            break;
          }
          case OffsetDirection.CurveBPositive:
          {
            double intersectingLength = intersecting.GetLength();
            if (depthIntersect + offset > intersectingLength)
            {
              offset = intersectingLength - depthIntersect;
            }
            center = intersecting.PointAtLength(depthIntersect + offset);
            break;
          }
          case OffsetDirection.CurveANegative:
          {
            // The same clamp applies toward the start. Example: depth 3 with Offset 5 clamps the
            // offset to 3 and places the centre at the curve start.
            if (depthTarget - offset < 0)
            {
              offset = depthTarget;
            }
            center = target.PointAtLength(depthTarget - offset);
            break;
          }
          case OffsetDirection.CurveBNegative:
          {
            if (depthIntersect - offset < 0)
            {
              offset = depthIntersect;
            }
            center = intersecting.PointAtLength(depthIntersect - offset);
            break;
          }
        }
      }
      else
      {
        // With zero offset the centre is the hit point on the parent curve; ParameterB is not
        // used.
        center = target.PointAt(intersectEvent.ParameterA);
      }

      return new Circle(center, radius);
    }

    /// <inheritdoc/>
    public Curve CreateGeometry(string size = "", bool applyStatcking = false)
    {
      return NurbsCurve.CreateFromCircle(CreateCircleGeometry(size,applyStatcking));
    }

    private Curve CreateGeometry(Curve target, Curve intersecting)
    {
      return NurbsCurve.CreateFromCircle(CreateCircleGeometry(target, intersecting));
    }

    /// <inheritdoc/>
    public override bool EvaluateNode(string size = "")
    {
      RhinoDoc doc = GetDoc();

      // get this and parent rhobject
      RhinoObject parentObj = Utility.FindObject(doc, ParentObjectId);
      if (parentObj == null) return false;

      // get parent node
      PatternNode parentNode = NodeRegistry.AcquireNode(doc, parentObj);
      if (parentNode == null)
      {
        Logger.Error("Cannot retrieve parent node for stab");
        return false;
      }

      // get intersecting obj
      RhinoObject intersgObj = Utility.FindObject(doc, m_intersectingObject.Get());
      if (intersgObj == null) return false;
      PatternNode intersectingNode = NodeRegistry.AcquireNode(doc, intersgObj);
      if (intersectingNode == null)
      {
        Logger.Error("Cannot retrieve intersecting node for stab");
        return false;
      }

      Curve newCurve = CreateGeometry(size);
      if (newCurve != null)
      {
        RhinoObject thisObj = Utility.FindObject(doc, RhinoId);
        // An existing Rhino object is replaced in place. Otherwise a new object is added, and both
        // the parent and the intersecting node are relinked from the old id to the new one.
        if (RhinoId != Guid.Empty && thisObj != null)
        {
          ReplaceCurve(doc, RhinoId, newCurve, size);
        }
        else
        {
          System.Guid oldId = RhinoId;

          var attribs = doc.CreateDefaultAttributes();
          attribs.ColorSource = ObjectColorSource.ColorFromObject;
          attribs.ObjectColor = GetDefaultNodeColor();

          attribs.Name = GenerateName();
          RhinoId = AddCurve(doc, newCurve, attribs, size);

          parentNode.ReplaceChild(this, oldId);
          intersectingNode.ReplaceDependent(this, oldId);
        }
      }
      else return false;

      EvaluateChildren(GetDoc(), size);

      return true;
    }

    protected override DependantNode CloneNode()
    {
      // Only the index, the radius and the per-size increments are copied; Offset and OffsetDir
      // start fresh on the clone.
      StabIntersectionNode newStab = Create(NodeRegistry.Get(DocId, ParentObjectId), m_intersectingObject.Get());
      newStab.IsectIndex = IsectIndex;
      newStab.Radius = Radius;
      newStab.m_radiusIncrement = new Dictionary<string, double>(m_radiusIncrement);
      return newStab;
    }

    protected internal override bool UpdateAncestors(Dictionary<Guid, Guid> substitutedIds)
    {
      bool updated = false;
      if (substitutedIds.ContainsKey(ParentObjectId))
      {
        ParentObjectId = substitutedIds[ParentObjectId];
        updated = true;
      }
      if (substitutedIds.ContainsKey(IntersectingObject))
      {
        IntersectingObject = substitutedIds[IntersectingObject];
        updated = true;
      }
      return updated;
    }

    protected override bool ExecuteReplacement(PatternNode oldAncestor, PatternNode newAncestor, ReplacementType type)
    {
      // For a self-intersecting stab both references follow the replacement together, whichever
      // ancestor was replaced.
      if (ParentObjectId == IntersectingObject)
      {
        ParentObjectId = newAncestor.RhinoId;
        IntersectingObject = newAncestor.RhinoId;
        return true;
      }
      else if (oldAncestor.RhinoId == IntersectingObject)
      {
        if (newAncestor.RhinoId == ParentObjectId) return true; // Don't replace parent if it has already been done
        IntersectingObject = newAncestor.RhinoId;
        return true;
      }
      else if (oldAncestor.RhinoId == ParentObjectId)
      {
        if (newAncestor.RhinoId == IntersectingObject) return true; // Don't replace intersecting if it has already been done
        // Moves this node under the new parent by detaching it from the old one and adding it as a
        // child of the new one.
        oldAncestor.RemoveDependent(this);
        newAncestor.AddChild(this);
        return true;
      }
      return false;
    }

    /// <summary>
    /// StabIsectNode can't spawn a full curve since it's just a tiny circle
    /// </summary>
    public override Curve GetFullCurve()
    {
      return null;
    }

    protected override void FillWithSpecificAncestors(List<PatternNode> ancestors)
    {
      PatternNode ptn = NodeRegistry.Get(DocId, IntersectingObject);
      if (ptn != null)
      {
        ancestors.Add(ptn);
      }
    }

    protected internal override bool FillWithPreview(ref Dictionary<System.Guid, Curve> previewDict)
    {
      Curve parentCurve;
      if (previewDict.ContainsKey(ParentObjectId))
      {
        parentCurve = previewDict[ParentObjectId];
      }
      else
      {
        var ptn = NodeRegistry.Get(DocId, ParentObjectId);
        if (ptn == null)
        {
          return false;
        }
        parentCurve = ptn.GetCachedCurve();
      }

      Curve intersectingCurve;
      if (previewDict.ContainsKey(IntersectingObject))
      {
        intersectingCurve = previewDict[IntersectingObject];
      }
      else
      {
        var ptn = NodeRegistry.Get(DocId, IntersectingObject);
        if (ptn == null)
        {
          return false;
        }
        intersectingCurve = ptn.GetCachedCurve();
      }

      // The preview uses pending curves from the dictionary when present and falls back to the
      // cached curves, so the stab follows ancestors that are being edited.
      previewDict[RhinoId] = CreateGeometry(parentCurve, intersectingCurve);

      return true;
    }

    public override NodeSemantic GetNodeSemantic()
    {
      return NodeSemantic.Stab;
    }

    public override GeometryUnion CreateGeometryForSemantic(GeometrySemantic semantic, string size)
    {
      if (semantic == GeometrySemantic.Stab)
      {
        return new GeometryUnion(CreateCircleGeometry(size, true));
      }
      else if (semantic == GeometrySemantic.Generic)
      {
        var curve = CreateGeometry(size, true);
        if (curve == null)
        {
          return GeometryUnion.Invalid;
        }
        return new GeometryUnion(curve);
      }
      else
      {
        return GeometryUnion.Invalid;
      }
    }

    public override NodePropertyCollection GetNodeProperties()
    {
      return new StabIsectNodeProperties();
    }

    private class StabIsectNodeProperties : NodePropertyCollection
    {
      internal StabIsectNodeProperties()
      {
        CanFlip = true;
        string originalCat = I18n.Tr("Stab");
        TranslateProperty("Diameter", I18n.Tr("Diameter"), originalCat);
        TranslateProperty("Offset", I18n.Tr("Offset"), originalCat);
      }

      private StabIntersectionNode GetStabNode()
      {
        foreach (var node in Nodes)
        {
          if (node is StabIntersectionNode stabIsectNode) return stabIsectNode;
        }
        return null;
      }

      [Category("Stab")]
      [DisplayName("Diameter")]
      public double Diameter
      {
        get
        {
          // The property panel shows diameter while nodes store radius. Only the first
          // stab-intersection node is read; the setter writes to every selected stab of either
          // kind.
          return GetStabNode().Radius * 2;
        }
        set
        {
          StoreSnapshots();
          foreach (var node in Nodes)
          {
            if (node is StabIntersectionNode stabIsectNode)
            {
              stabIsectNode.Radius = value * 0.5;
            }
            else if (node is StabNode stabSetNode)
            {
              stabSetNode.Radius = value * 0.5;
            }
          }
        }
      }

      [Category("Stab")]
      [DisplayName("Offset")]
      public double Offset
      {
        get
        {
          return GetStabNode().Offset;
        }
        set
        {
          StoreSnapshots();
          foreach (var node in Nodes)
          {
            if (node is StabIntersectionNode stabIsectNode)
            {
              stabIsectNode.Offset = value;
            }
            else if (node is StabNode stabSetNode)
            {
              stabSetNode.OffsetValue = value;
            }
          }
        }
      }

      /// <summary>
      /// Flip cycles the direction through A+, B+, A-, B- and back to A+, so four flips restore the
      /// original direction.
      /// </summary>
      public override void Flip()
      {
        StoreSnapshots();
        foreach (var node in Nodes)
        {
          if (node is StabIntersectionNode stabIsectNode)
          {
            switch (stabIsectNode.OffsetDir)
            {
              case OffsetDirection.CurveAPositive:
                stabIsectNode.OffsetDir = OffsetDirection.CurveBPositive;
                break;
              case OffsetDirection.CurveBPositive:
                stabIsectNode.OffsetDir = OffsetDirection.CurveANegative;
                break;
              case OffsetDirection.CurveANegative:
                stabIsectNode.OffsetDir = OffsetDirection.CurveBNegative;
                break;
              case OffsetDirection.CurveBNegative:
                stabIsectNode.OffsetDir = OffsetDirection.CurveAPositive;
                break;
            }
          }
          else if (node is StabNode stabSetNode)
          {
            stabSetNode.Flip = !stabSetNode.Flip;
          }
        }
      }
    }
  }
}
