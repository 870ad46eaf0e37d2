using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Runtime;

namespace IxdeTo
{
  /// <summary>
  ///   Inherited class for all nodes that consist of multiple geometries
  /// </summary>
  public abstract class MultiObjectNode : DependantNode
  {
    /// <summary>
    /// Calculates and returns all geometries that are contained by this MultiObjectNode on parent's curve.
    /// </summary>
    /// <param name="targetCurve">
    /// If specified will use targetCurve as parent's curve. Otherwise will use parent as source for curve.
    /// </param>
    /// <param name="size">Desired size. If left empty will create geometries for base size.</param>
    /// <returns>List of created curves</returns>
    public abstract List<Curve> CreateGeometry(Curve targetCurve = null, string size = "");

    #region Members

    /// <summary>
    ///   Reference to the intersection node which defines placement of this node
    /// </summary>
    private AncestorRef m_intersectionRef = new AncestorRef(Guid.Empty);

    /// <summary>
    /// Backing field for Reverse; Read assigns it directly so that loading does not trigger the
    /// Flip toggle in the Reverse setter.
    /// </summary>
    private bool m_reverse;
    /// <summary>
    /// Extra object count per graded size, added to ObjectCount when centers are spread by number.
    /// Sizes without an entry add zero.
    /// </summary>
    private Dictionary<string, int> m_objCountIncrement = new Dictionary<string, int>();

    /// <summary>
    ///   Distance between this object and last one
    /// </summary>
    public double DistanceBetweenObj { get; set; } = 3.0;

    /// <summary>
    /// Never below 1 once set through ObjectCount, which clamps zero and negative values to 1.
    /// </summary>
    private int m_objCount = 5;
    // list of curves which are part of this multiobject
    private List<Curve> m_multiCachedCurve = new List<Curve>();
    /// <summary>
    /// Curves per graded size, before the stack offset is applied. Cleared whenever the base size
    /// curves are replaced.
    /// </summary>
    private Dictionary<string, List<Curve>> m_gradedMultiCache = new Dictionary<string, List<Curve>>();

    #endregion

    #region Properties

    /// <summary>
    ///   Ways of placing objects along the base curve
    /// </summary>
    public enum Sort
    {
      Distance = 1,
      Number = 2,
    }

    /// <summary>
    ///   Determines if objects are sorted by distance or count
    /// </summary>
    public Sort Kind { get; set; }

    /// <summary>
    ///   Index of a group in which all multiobjects are put on
    /// </summary>
    public int GroupIndex { get; private set; } = -1;

    /// <summary>
    ///   Represents minimal distance to first object
    /// </summary>
    public double DistanceFromStart { get; set; }

    /// <summary>
    ///   Represents minimal distance to last object
    /// </summary>
    public double DistanceFromEnd { get; set; }

    /// <summary>
    /// Flips objects to the opposite side of the base
    /// </summary>
    public bool Flip { get; set; }

    /// <summary>
    /// Indicates if object sequence should be reversed (last object becomes the first one)
    /// </summary>
    public bool Reverse
    {
      get => m_reverse;
      set
      {
        // Reversing the curve swaps its left and right sides, so Flip is toggled to keep objects
        // on the same physical side. Setting the same value again changes nothing.
        if (m_reverse != value)
        {
          Flip = !Flip;
        }

        m_reverse = value;
      }
    }

    /// <summary>
    /// If true, object stack is spread throughout entire Parent.Length/stack count
    /// </summary>
    public bool HalfStartEndDistance { get; set; }

    /// <summary>
    /// Recalculates count of created multiObject geometries
    /// </summary>
    public int ObjectCount
    {
      get => m_objCount;
      set
      {
        if (value > 0)
        {
          m_objCount = value;
        }
        else
        {
          m_objCount = 1;
        }
      }
    }

    /// <summary>
    ///   Offset value of object, which right now is positive value, and the direction is based on flip
    /// </summary>
    public double OffsetValue
    {
      get
      {
        if (Flip)
        {
          return -m_offsetValue;
        }

        return m_offsetValue;
      }
      // Only the magnitude is stored; the sign comes from Flip when the value is read. For
      // example, setting -2 with Flip true reads back as -2, and with Flip false it reads back as
      // 2.
      set => m_offsetValue = Math.Abs(value);
    }

    private double m_offsetValue;
    protected List<Guid> m_idFullGeometry = new List<Guid>();

    /// <summary>
    ///   ID of intervention, if the parent is not enough to determine the shape
    /// </summary>
    public Guid IntersectionId
    {
      get => m_intersectionRef.Get();
      set => m_intersectionRef.Set(value, this);
    }

    protected string MultiObjectGroupName => GenerateName() + " group";

    public List<Guid> ObjectIdList => m_idFullGeometry;
    #endregion

    #region Constructor

    protected internal MultiObjectNode(Rhino.RhinoDoc doc = null)
      : base(doc)
    {}

    #endregion

    public int GetObjCountIncrement(string gradedSize)
    {
      // The base size never has an increment.
      if (gradedSize == string.Empty)
      {
        return 0;
      }

      if (m_objCountIncrement.TryGetValue(gradedSize, out int index))
      {
        return index;
      }

      return 0;
    }

    public void SetObjCountIncrement(int increment, string targetSize)
    {
      // A null or empty size clears every per-size increment instead of storing one for the base
      // size.
      if (string.IsNullOrEmpty(targetSize))
      {
        m_objCountIncrement.Clear();
        return;
      }

      m_objCountIncrement[targetSize] = increment;
    }

    /// <summary>
    /// Extends standard curve functionality to find multiobject located curves
    /// </summary>
    /// <param name="targetSize">Target size</param>
    /// <returns>List of curves which belong to this node</returns>
    public List<Curve> GetMultiCachedCurve(string targetSize = "")
    {
      return GetPureMultiCacheCurve(targetSize, true);
    }

    protected internal List<Curve> GetPureMultiCacheCurve(string targetSize, bool translate = false)
    {
      // The base-size list is rebuilt lazily from the document objects. Undo and redo empty it,
      // which forces a rebuild here.
      if (m_multiCachedCurve.Count == 0)
      {
        var doc = GetDoc();
        foreach (var item in ObjectIdList)
        {
          var obj = Utility.FindObject(doc, item);
          if (obj != null && obj.ObjectType == ObjectType.Curve)
          {
            m_multiCachedCurve.Add(obj.Geometry as Curve);
          }
        }
      }

      // Base size: the cached list itself is returned, not copies, so callers must not modify
      // these curves.
      if (string.IsNullOrEmpty(targetSize))
      {
        return m_multiCachedCurve;
      }

      if (!IxdeTo.Grade.GradeProcessor.ExistsForDocId(DocId))
      {
        Logger.Error(
          "Trying to get a curve for size " + targetSize + " without any grading information");
        // Without grading data the method falls back to the base-size curves instead of failing.
        return m_multiCachedCurve;
      }

      var gradingInfo = IxdeTo.Grade.GradeProcessor.FromDocId(DocId);

      if (gradingInfo.Table == null)
      {
        Logger.Error(
          "Trying to get a curve for size " + targetSize + " with invalid grading table");
        return m_multiCachedCurve;
      }

      // create multiobject curves based on parent curve
      var actualTargetSize = targetSize;
      // A grade-like group maps the requested size onto another size, and both the cache and the
      // stack offset use the mapped size.
      if (!string.IsNullOrWhiteSpace(GradeLikeGroup))
      {
        actualTargetSize = gradingInfo.GetMappedSize(targetSize, GradeLikeGroup);
      }

      if (!m_gradedMultiCache.ContainsKey(actualTargetSize))
      {
        // regenerate shape to the target size if needed
        if (!EvaluateNode(actualTargetSize))
        {
          // Generation failed, so the base-size curves are returned as a fallback.
          return m_multiCachedCurve;
        }
      }

      // return cached curve
      var translatedCurves = new List<Curve>();
      foreach (var curve in m_gradedMultiCache[actualTargetSize])
      {
        // Copies are translated so the cached graded curves stay at their untranslated position
        // and are not shifted again on the next call.
        var dup = curve.DuplicateCurve();
        if (translate)
        {
          dup.Translate(gradingInfo.GetStackOffset(actualTargetSize));
        }
        translatedCurves.Add(dup);
      }

      return translatedCurves;
    }

    protected void SetMultiCacheCurve(List<Curve> crv, string targetSize)
    {
      // The first curve becomes the node's single cached curve; crv must hold at least one curve.
      CacheCurve(crv[0], targetSize);

      if (string.IsNullOrEmpty(targetSize))
      {
        // New base-size geometry makes every graded result stale, so the graded cache is cleared
        // along with it.
        m_multiCachedCurve = crv;
        m_gradedMultiCache.Clear();
      }
      else
      {
        m_gradedMultiCache[targetSize] = crv;
      }
    }

    public override void ClearGradedCache()
    {
      m_gradedMultiCache.Clear();
      base.ClearGradedCache();
    }

    protected override void OnUndo()
    {
      m_multiCachedCurve.Clear();
    }

    protected override void OnRedo()
    {
      m_multiCachedCurve.Clear();
    }

    /// <summary>
    ///   Create list of Points affected by settings for multiobjects. Points then serve as a basis for 
    ///   orientation of the object.
    /// </summary>
    /// <param name="parentCurve">Curve over which is evaluated</param>
    /// <param name="size">Desired grading size</param>
    /// <returns>List of all points on which objects will be created</returns>
    public List<Point3d> CreateOffsettedCenters(Curve parentCurve, string size = "")
    {
      var parentCrv = parentCurve;

      // Based on reverse, copy and reverse the curve
      if (Reverse)
      {
        // The curve is duplicated before reversing so the parent's cached curve is left untouched.
        parentCrv = parentCurve.DuplicateCurve();
        parentCrv.Reverse();
      }

      // Offset the object curve
      if (OffsetValue != 0.0)
      {
        var offset = parentCrv.Offset(Plane.WorldXY, OffsetValue, 0.01,
          CurveOffsetCornerStyle.Sharp);
        if (offset != null)
        {
          // Only the first offset piece is used; if the offset fails, the un-offset curve is used
          // instead.
          parentCrv = offset[0];
        }
        else
        {
          Logger.Error("Offset isn't possible");
        }
      }

      // An intersection anchor overrides Kind: exactly one point is produced, at the first
      // crossing. If there is no crossing, the point falls at the curve start.
      var intersectionNode = NodeRegistry.Get(DocId, IntersectionId);
      if (intersectionNode != null)
      {
        var intersectingCurve = intersectionNode.GetPureCachedCurve(size, false);
        var t = parentCrv.Domain.Min;
        if (FastIntersection.CurveCurve(parentCrv, intersectingCurve, out CurveIntersections events))
        {
          t = events[0].ParameterA;
        }
        // For non base (is there any other case than "" size?) size, the resulting curves very often fails.
        // So the curves are extended a bit and retested
        else if (!string.IsNullOrEmpty(size))
        {
          // Both curves are extended and fetched again before retesting, because graded curves
          // often stop just short of each other.
          GeometryUtility.ExtendToReach(this, parentCrv, ParentObjectId,
            intersectingCurve, IntersectionId, size);
          var parentCurveExtended = this.GetExtendedCurve(ParentObjectId, size);
          var decoYardageCurve = this.GetExtendedCurve(IntersectionId, size);
          if (parentCurveExtended != null)
          {
            parentCrv = parentCurveExtended;
          }

          if (decoYardageCurve != null)
          {
            intersectingCurve = decoYardageCurve;
          }

          if (!FastIntersection.CurveCurve(parentCrv, intersectingCurve, out var events2))
          {
            Logger.Error("Could not extend curves properly to generate decoration on intersection");
          }
          else
          {
            t = events2[0].ParameterA;
          }
        }

        return new List<Point3d> { parentCrv.PointAt(t) };
      }

      if (Kind == Sort.Distance)
      {
        return CreateDistanceBasedCenters(parentCrv);
      }

      return CreateNumberBasedCenters(parentCrv, size);
    }

    private List<Point3d> CreateDistanceBasedCenters(Curve target)
    {
      List<Point3d> points = new List<Point3d>();
      double distance = DistanceBetweenObj;

      var curveLength = target.GetLength();
      // look for how many objects fit inside minus their distances
      if (Math.Abs(DistanceBetweenObj) < 0.01)
      {
        distance = 0.01;
      }

      // Ceiling counts partial steps as well. For example, a 20-unit curve with start 2, end 3 and
      // gap 3 gives ceil(15/3) = 5 points, at 2, 5, 8, 11 and 14.
      double iter = Math
        .Ceiling((curveLength - DistanceFromStart - DistanceFromEnd) / distance);

      double distFromStart = DistanceFromStart;

      // When the margins exceed the curve, a single point is still placed, at the start margin
      // clamped to the curve length.
      if (iter <= 0)
      {
        iter = 1;
        distFromStart = Math.Min(DistanceFromStart, curveLength);
      }

      double t = distFromStart;

      // smooth out the rounding error
      for (int i = 0; i < iter; i++)
      {
        // Accumulated steps can overshoot the end, so they are clamped to the last point of the
        // curve.
        if (t > curveLength)
        {
          t = curveLength;
        }

        var p = target.PointAtLength(t);

        points.Add(p);
        t += distance;
      }

      return points;
    }

    private List<Point3d> CreateNumberBasedCenters(Curve target, string size = "")
    {
      // A snapshot struct is used so the HalfStartEndDistance margins written below do not change
      // the node.
      var data = new GeometryData(this);
      int increment = GetObjCountIncrement(size);
      return CreateNumberBasedCenters(target, data, increment);
    }

    internal static List<Point3d> CreateNumberBasedCenters(Curve target, GeometryData data,
      int increment = 0)
    {
      List<Point3d> points = new List<Point3d>();
      var curveLength = target.GetLength();

      // spreading objects over the length of the curve
      if (data.HalfStartEndDistance)
      {
        // half the distance between each object
        double gap = curveLength / data.ObjectCount;
        // The margins become half a slot. For example, length 10 with 5 objects gives a gap of 2
        // and margins of 1, so the points fall at 1, 3, 5, 7 and 9.
        data.DistanceFromStart = gap / 2;
        data.DistanceFromEnd = data.DistanceFromStart;
      }

      double realLength = curveLength - data.DistanceFromStart - data.DistanceFromEnd;

      double distFromStart = data.DistanceFromStart;
      // When the margins overlap, the usable span collapses to zero and all points sit at the
      // clamped start.
      if (realLength < 0)
      {
        realLength = 0;
        distFromStart = Math.Min(data.DistanceFromStart, curveLength);
      }

      // The per-size increment may be negative; the total is clamped to at least one object.
      double iter = data.ObjectCount + increment;
      if (iter < 1)
      {
        iter = 1.0;
      }

      // only one object, place it in the center
      if (iter == 1.0)
      {
        var p = target.PointAtLength(distFromStart + realLength * 0.5);
        points.Add(p);
        return points;
      }

      double currentDist = distFromStart;
      // The spacing divides by iter - 1 so the first and last points land exactly on the margins.
      // For example, 12 units and 4 objects give 0, 4, 8 and 12.
      double advance = realLength / (iter - 1.0);
      for (int i = 0; i < iter; i++)
      {
        if (currentDist > curveLength)
        {
          currentDist = curveLength;
        }

        var p = target.PointAtLength(currentDist);

        points.Add(p);
        currentDist += advance;
      }

      return points;
    }

    /// <summary>
    /// Recreates multiobject based on given size and updates, creates rhino objects and sets Orientation.
    /// </summary>
    /// <param name="size">Desired size</param>
    public override bool EvaluateNode(string size = "")
    {
      if (ParentObjectId == Guid.Empty)
      {
        Logger.Error("MultiObj has no parent");
        return false;
      }

      var doc = GetDoc();
      var parentRhObj = doc.Objects.FindId(ParentObjectId);
      if (parentRhObj == null)
      {
        Logger.Error("Cannot retrieve parent node for MultiObj");
        return false;
      }

      var parent = NodeRegistry.AcquireNode(doc, parentRhObj, false);
      PatternNode anchor = null;
      if (IntersectionId != Guid.Empty)
      {
        var anchorRhObj = doc.Objects.FindId(IntersectionId);
        if (anchorRhObj == null)
        {
          Logger.Error("Cannot retrieve intersecting object for MultiObj");
          return false;
        }

        anchor = NodeRegistry.AcquireNode(doc, anchorRhObj, false);
      }

      var parentCurve = parent.GetPureCachedCurve(size, false);
      List<Curve> crv = CreateGeometry(parentCurve, size);
      if (crv == null || crv.Count == 0)
      {
        Logger.Error("Cannot create geometry");
        return false;
      }

      SetMultiCacheCurve(crv, size);

      var obj = Utility.FindObject(doc, RhinoId);
      var members = doc.Groups.GroupMembers(GroupIndex);

      // For a graded size, only the cache and the children are updated; document objects exist
      // only for the base size.
      bool exists = RhinoId != Guid.Empty && obj != null;
      if (exists && !string.IsNullOrEmpty(size))
      {
        // if exists, put over into corresponding child and get done
        EvaluateChildren(doc, size);
        return true;
      }

      bool replacePossible = false;
      // Objects are replaced in place only when the new curve count equals the number of group
      // members; otherwise they are rebuilt.
      if (exists && crv.Count == members.Length)
      {
        replacePossible = true;

        // first object is the main one
        ReplaceCurve(doc, m_idFullGeometry[0], crv[0], size, true);
        for (int i = 1; i < m_idFullGeometry.Count; i++)
        {
          replacePossible &= ReplaceCurve(doc, m_idFullGeometry[i], crv[i], size);
        }
      }

      // if replace isn't possible, delete all cached objects and create new ones
      if (!replacePossible)
      {
        var attr = doc.CreateDefaultAttributes();
        var currentRhinoId = RhinoId;
        bool changeAncestorIds = false;

        attr.Visible = IsVisible;
        attr.ColorSource = ObjectColorSource.ColorFromObject;
        attr.ObjectColor = GetNodeColor();
        attr.Name = GenerateName();

        // delete if object doesn't exist, exchange if it does
        if (exists)
        {
          ReplaceCurve(doc, m_idFullGeometry[0], crv[0], size, true);
          // The main object keeps its id; only the extra objects and the group are deleted, then
          // the id list is rebuilt.
          DeleteAllObjects(true);
        }
        else
        {
          // A newly added main object gets a new RhinoId, so the parent and anchor must be told
          // the old id further down.
          RhinoId = AddCurve(doc, crv[0], attr, size);
          changeAncestorIds = true;
        }

        m_idFullGeometry.Add(RhinoId);

        // create additional curves which can't be replaced
        for (int i = 1; i < crv.Count; i++)
        {
          Guid id = AddCurve(doc, crv[i], attr, size);
          var obje = Utility.FindObject(doc, id);
          if (obje != null)
          {
            // The user data links each extra object back to the main id, which Filter uses to
            // resolve clicks on the extras.
            obje.Attributes.UserData.Add(MultiObjectUserData.Create(id, RhinoId));
            obje.CommitChanges();
          }

          m_idFullGeometry.Add(id);
        }

        // gather objects into the group
        GroupIndex = doc.Groups.Add(m_idFullGeometry);
        doc.Groups.ChangeGroupName(GroupIndex, MultiObjectGroupName);

        if (changeAncestorIds)
        {
          // currentRhinoId holds the id from before AddCurve, so links that used the old id are
          // updated to the new one.
          parent.ReplaceChild(this, currentRhinoId);
          if (anchor != null)
          {
            anchor.ReplaceDependent(this, currentRhinoId);
          }
        }
      }

      // evaluate all children
      EvaluateChildren(doc, size);

      return true;
    }

    #region Nested structures

    public struct GeometryData
    {
      public double DistanceFromStart;
      public double DistanceFromEnd;
      public bool HalfStartEndDistance;
      public double ObjectCount;
      public bool Flip;
      public bool Reverse;
      public double Offset;

      public GeometryData(MultiObjectNode node)
      {
        DistanceFromStart = node.DistanceFromStart;
        DistanceFromEnd = node.DistanceFromEnd;
        HalfStartEndDistance = node.HalfStartEndDistance;
        ObjectCount = node.ObjectCount;
        Flip = node.Flip;
        Reverse = node.Reverse;
        Offset = node.OffsetValue;
      }
    }

    #endregion

    #region Properties

    protected class MultiObjectNodeProperties : NodePropertyCollection
    {
      protected MultiObjectNodeProperties(string category)
      {
        CanFlip = true;
        TranslateProperty(nameof(Kind), I18n.Tr(nameof(Kind)), category);
        TranslateProperty(nameof(Count), I18n.Tr(nameof(Count)), category);
        TranslateProperty(nameof(Offset), I18n.Tr(nameof(Offset)), category);
        TranslateProperty(nameof(DistanceBetween), I18n.Tr(nameof(DistanceBetween)), category);
      }

      /// <summary>
      /// Flip is toggled for each node separately, so a mixed selection stays mixed.
      /// </summary>
      public override void Flip()
      {
        foreach (var item in Nodes)
        {
          var node = item as MultiObjectNode;
          node.Flip = !node.Flip;
        }
      }

      private MultiObjectNode GetMultiNode()
      {
        // Getters show only the first selected node's value.
        return Nodes[0] as MultiObjectNode;
      }

      [Category("MultiObject")]
      [DisplayName("Kind")]
      public MultiObjectNode.Sort Kind
      {
        get => GetMultiNode().Kind;
        set
        {
          StoreSnapshots();
          foreach (var item in Nodes)
          {
            (item as MultiObjectNode).Kind = value;
          }
        }
      }

      [Category("MultiObject")]
      [DisplayName("Count")]
      public int Count
      {
        get => GetMultiNode().ObjectCount;
        set
        {
          // Editing Count also switches Kind to Number, so the edit takes effect.
          StoreSnapshots();
          foreach (var item in Nodes)
          {
            (item as MultiObjectNode).ObjectCount = value;
            (item as MultiObjectNode).Kind = Sort.Number;
          }
        }
      }

      [Category("MultiObject")]
      [DisplayName("Offset")]
      public double Offset
      {
        get => GetMultiNode().OffsetValue;
        set
        {
          StoreSnapshots();
          foreach (var item in Nodes)
          {
            (item as MultiObjectNode).OffsetValue = value;
          }
        }
      }

      [Category("MultiObject")]
      [DisplayName("DistanceBetween")]
      public double DistanceBetween
      {
        get => GetMultiNode().DistanceBetweenObj;
        set
        {
          // Editing DistanceBetween also switches Kind to Distance.
          StoreSnapshots();
          foreach (var item in Nodes)
          {
            (item as MultiObjectNode).DistanceBetweenObj = value;
            (item as MultiObjectNode).Kind = Sort.Distance;
          }
        }
      }
    }

    #endregion

    /// <summary>
    ///   Returns true if object is contained within generated geometry
    /// </summary>
    internal bool ContainsObject(Guid id)
    {
      return m_idFullGeometry.FindIndex(x => x == id) != -1;
    }

    public override void SetVisibility(bool isVisible)
    {
      base.SetVisibility(isVisible);

      var doc = GetDoc();

      // skip replaced object
      for (int i = 1; i < m_idFullGeometry.Count; i++)
      {
        var obj = Utility.FindObject(doc, m_idFullGeometry[i]);
        if (obj != null)
        {
          obj.Attributes.Visible = isVisible;
          obj.CommitChanges();
        }
      }

      if (isVisible && m_requireReevaluation)
      {
        EnqueueForLateEvaluation();
      }
    }

    #region Write and read

    protected internal override void Write(IOutputArchive archive, uint version)
    {
      base.Write(archive, version);
      archive.WriteString(Kind.ToString());
      archive.WriteDouble(DistanceBetweenObj);
      archive.WriteInt(ObjectCount);
      archive.WriteDouble(DistanceFromStart);
      archive.WriteDouble(DistanceFromEnd);
      archive.WriteDouble(OffsetValue);
      archive.WriteBool(Flip);
      archive.WriteInt(GroupIndex);
      archive.WriteGuidArray(m_idFullGeometry);
      // Keys and values are written as two parallel arrays; Read pairs them again by index.
      archive.WriteStringArray(m_objCountIncrement.Keys);
      archive.WriteIntArray(m_objCountIncrement.Values);
      // Later fields depend on the version, and Read must check the same thresholds in the same
      // order.
      if (version >= Persistency.Version2018R4)
      {
        archive.WriteGuid(IntersectionId);
      }

      if (version >= Persistency.Version2019R2)
      {
        archive.WriteBool(HalfStartEndDistance);
      }

      if (version >= Persistency.Version2026R1)
      {
        archive.WriteBool(Reverse);
      }
    }

    protected internal override void Read(IInputArchive archive, uint version)
    {
      base.Read(archive, version);

      // An unrecognised string leaves sortOut at default(Sort), which is 0, a value that is
      // neither Distance nor Number.
      Enum.TryParse<Sort>(archive.ReadString(), out Sort sortOut);
      Kind = sortOut;

      DistanceBetweenObj = archive.ReadDouble();
      ObjectCount = archive.ReadInt();
      DistanceFromStart = archive.ReadDouble();
      DistanceFromEnd = archive.ReadDouble();
      OffsetValue = archive.ReadDouble();
      // Flip is restored before Reverse, and Reverse is written to its backing field so the stored
      // Flip is not toggled again.
      Flip = archive.ReadBool();
      GroupIndex = archive.ReadInt();
      var geometry = archive.ReadGuidArray();
      if (m_idFullGeometry.Count > 0)
      {
        // Ids already in the list are only forgotten here, not deleted from the document.
        DeleteAllObjects(false);
      }

      for (int i = 0; i < geometry.Length; i++)
      {
        m_idFullGeometry.Add(geometry[i]);
      }

      if (version >= 8)
      {
        var gradedKeys = archive.ReadStringArray();
        var gradedValues = archive.ReadIntArray();
        m_objCountIncrement.Clear();
        for (int i = 0; i < gradedKeys.Length; i++)
        {
          m_objCountIncrement.Add(gradedKeys[i], gradedValues[i]);
        }
      }

      if (version >= Persistency.Version2018R4)
      {
        IntersectionId = archive.ReadGuid();
      }

      if (version >= Persistency.Version2019R2)
      {
        HalfStartEndDistance = archive.ReadBool();
      }

      if (version >= Persistency.Version2026R1)
      {
        m_reverse = archive.ReadBool();
      }
    }

    /// <summary>
    ///   Deletes all objects and their children
    /// </summary>
    private void DeleteAllObjects(bool removeObjs = true)
    {
      if (removeObjs)
      {
        var doc = GetDoc();

        // also destroy the group
        if (GroupIndex != -1)
        {
          doc.Groups.Delete(GroupIndex);
        }

        // delete every object except the first one
        for (int i = 1; i < m_idFullGeometry.Count; i++)
        {
          DependantNode.DeleteCurve(doc, m_idFullGeometry[i]);
        }
      }

      // finally cleanup the whole list
      m_idFullGeometry.Clear();
    }

    protected internal override bool UpdateAncestors(Dictionary<Guid, Guid> idMap)
    {
      var res = true;
      if (ParentObjectId != Guid.Empty)
      {
        if (idMap.ContainsKey(ParentObjectId))
        {
          ParentObjectId = idMap[ParentObjectId];
        }
        // No mapping is possible, try to accepk the value unless it can't be included
        else if (!idMap.ContainsValue(ParentObjectId))
        {
          res = false;
        }
      }

      if (IntersectionId != Guid.Empty)
      {
        if (idMap.ContainsKey(IntersectionId))
        {
          IntersectionId = idMap[IntersectionId];
        }
        // No mapping is possible, try to accepk the value unless it can't be included
        else if (!idMap.ContainsValue(IntersectionId))
        {
          res = false;
        }
      }

      // The list is copied before iterating because items are removed and added during the loop.
      // Remapped ids move to the end of the list, which changes their order.
      var listCopy = new List<Guid>(ObjectIdList);
      foreach (var item in listCopy)
      {
        if (idMap.ContainsKey(item))
        {
          ObjectIdList.Remove(item);
          ObjectIdList.Add(idMap[item]);
        }
      }

      return res;
    }

    #endregion

    protected override bool ExecuteReplacement(PatternNode oldAncestor, PatternNode newAncestor,
      DependantNode.ReplacementType type)
    {
      // remove reference to old node
      oldAncestor.RemoveDependent(this);

      // No need to do anything with reparameterization, if the ancestor is just the intersection node
      if (oldAncestor.RhinoId == IntersectionId)
      {
        IntersectionId = newAncestor.RhinoId;
        return true;
      }

      // add reference to new one
      newAncestor.AddChild(this);

      // transform distances
      var oldCrv = oldAncestor.GetCachedCurve();
      if (oldCrv == null)
      {
        return false;
      }

      var newCurve = newAncestor.GetCachedCurve();
      if (newCurve == null)
      {
        return false;
      }

      // Use multi parents for determining parameterization between the objects, since there might be more than
      // one object in the stack, offsetted stack etc.
      if (OffsetValue != 0.0)
      {
        var offsetOld = oldCrv.Offset(Plane.WorldXY, OffsetValue, 0.01,
          CurveOffsetCornerStyle.Sharp);
        if (offsetOld != null)
        {
          oldCrv = offsetOld[0];
        }
        else
        {
          Logger.Warning("Offset isn't possible");
        }

        // OffsetValue propagates also to children. It must be flipped in normal direction, otherwise the chilren
        // single objects would be flipped in twice
        var offsetNew = newCurve.Offset(oldCrv.PointAtNormalizedLength(0.5), Vector3d.ZAxis,
          Math.Abs(OffsetValue), 0.01, CurveOffsetCornerStyle.Sharp);
        if (offsetNew != null)
        {
          newCurve = offsetNew[0];
        }
        else
        {
          Logger.Warning("Offset isn't possible");
        }
      }

      bool usedParent = type == DependantNode.ReplacementType.Join;
      DistanceFromStart = MathHelper.ReparametrizeDistance(DistanceFromStart, oldCrv,
        newCurve, usedParent);
      DistanceFromEnd = MathHelper.ReparametrizeDistance(DistanceFromEnd, oldCrv,
        newCurve, usedParent, false);

      var length = newCurve.GetLength();

      // When the remapped margins overlap, the new curve probably runs in the opposite direction.
      // The margins are mirrored and Flip is toggled. For example, with length 10, start 7 and end
      // 6, they become start 4 and end 3.
      if (length - DistanceFromStart - DistanceFromEnd < 0.0)
      {
        double temp = DistanceFromStart;
        DistanceFromStart = length - DistanceFromEnd;
        DistanceFromEnd = length - temp;
        Flip = !Flip;
      }

      return true;
    }

    public List<BaseCurveNode> CopyToBaseNodeList()
    {
      // No need to do anything if the multi object has no valid geometry
      var resultList = new List<BaseCurveNode>();
      if (!IsValid)
      {
        return resultList;
      }

      var doc = GetDoc();
      foreach (var curve in GetMultiCachedCurve())
      {
        var id = doc.Objects.AddCurve(curve);
        var target = new BaseCurveNode(doc, id);
        NodeRegistry.RegisterNode(target, true);
        resultList.Add(target);
      }

      return resultList;
    }

    public virtual List<DependantNode> GenerateForParentList(List<PatternNode> newParents)
    {
      return new List<DependantNode>();
    }

    public override Curve GetFullCurve()
    {
      Curve target = null;
      var parent = GetParentObject(GetDoc());
      if (parent != null)
      {
        target = parent.Geometry as Curve;

        if (OffsetValue != 0.0)
        {
          var offset = target.Offset(Plane.WorldXY, OffsetValue,
            0.01, CurveOffsetCornerStyle.Sharp);
          if (offset != null)
          {
            target = offset[0];
          }
          else
          {
            Logger.Error("Offset isn't possible");
          }
        }
      }

      return target;
    }

    /// <summary>
    /// Set part of the curve based on in interval of lengths
    /// </summary>
    public override bool SetPartialization(double startParam, double endParam)
    {
      // An unset end parameter is not swapped.
      if (startParam >= endParam && endParam != Rhino.RhinoMath.UnsetValue)
      {
        Utility.Swap(ref startParam, ref endParam);
      }

      Curve target = GetFullCurve();
      if (target == null)
      {
        return false;
      }

      double length = target.GetLength();

      // The margins are stored as lengths measured from the domain start of the possibly offset
      // full curve.
      DistanceFromStart = target.GetLength(new Interval(target.Domain.Min, startParam));
      DistanceFromEnd = length - target.GetLength(new Interval(target.Domain.Min, endParam));
      return true;
    }

    public override bool GetPartializationParams(out double startParam, out double endParam)
    {
      // just return the bounds of the parent node in case of the multi object is not set
      if (DistanceFromStart == 0.0 && DistanceFromEnd == 0.0)
      {
        return base.GetPartializationParams(out startParam, out endParam);
      }

      var srcCurve = GetFullCurve();

      srcCurve.LengthParameter(DistanceFromStart, out startParam);
      srcCurve.LengthParameter(srcCurve.GetLength() - DistanceFromEnd, out endParam);

      return true;
    }

    protected override void FillWithSpecificAncestors(List<PatternNode> ancestors)
    {
      if (IntersectionId != Guid.Empty)
      {
        // Intersection node might be located in another multiobject, refer to it instead if it is located there
        PatternNode node = NodeRegistry.Get(DocId, IntersectionId);
        if (node != null)
        {
          ancestors.Add(node);
        }
      }
    }

    /// <summary>
    /// Translates id from one in one of the located multiobjects, to the node id.
    /// </summary>
    public static Guid Filter(Rhino.RhinoDoc doc, Guid id, out int otherIndex)
    {
      // id located in the registry directly
      var node = NodeRegistry.Get(doc, id);
      if (node != null)
      {
        if (node is MultiObjectNode)
        {
          // 0 since it refers to geometry
          otherIndex = 0;

          // Same as in the case when node is not registered
          return id;
        }

        // No index in this case refers to node - possibly intersection ref
        otherIndex = -1;
        return id;
      }

      // id is located in one of the multiobject geometry which is not yet registered
      var rhObj = Utility.FindObject(doc, id);
      if (rhObj != null)
      {
        // try to get MultiObject userdata
        var userDataNode = MultiObjectUserData.GetMultiObjectNode(rhObj);
        var multi = userDataNode as MultiObjectNode;

        // check if MultiObject userdata exists and exchange it
        if (multi != null)
        {
          // find correct node within multi object
          for (int i = 1; i < multi.ObjectIdList.Count; i++)
          {
            if (multi.ObjectIdList[i] == id)
            {
              otherIndex = i;
              // Return control to the main ensuring probably generation valid node with id
              return multi.RhinoId;
            }
          }
        }
      }

      // Default - indicates nothing was changed or to be specific, no multiobject fitting the id was found
      otherIndex = -1;
      return id;
    }
  }
}
