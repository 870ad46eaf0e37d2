/*
 * Builds a fillet arc or a chamfer line at the corner between two ancestor curves, or between two
 * points of a single curve, and keeps it as a dependent object in the Rhino document. EvaluateNode
 * gets each parent's cached curve for the requested size and passes them to CreateGeometry.
 * CreateGeometry resolves the stored parameters through the position caches and grades the
 * distances. It then finds the closest intersection and signs each distance by the side of the
 * intersection its parameter lies on, before building the shape. After a base-size evaluation,
 * CleanUp moves the stored parameters onto the new geometry and re-caches them, so graded sizes
 * can map them later. Write and Read persist the fields in one fixed order, gated by archive
 * version, and the nested property class applies edits to every selected node.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using IxdeTo.Grade;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace IxdeTo
{
  /// <summary>
  /// Node that adds a radius or a chamfer corner between two curves.
  /// The corner has a radius or a distance that is expressed by a scalar Domain number (similar to a DivideLength)
  /// </summary>
  public class SmoothCornerNode : DependantNode
  {
    #region Enums

    /// <summary>
    /// Write stores the member name through ToString and Read parses it back, so renaming a member
    /// changes what saved files contain.
    /// </summary>
    public enum Sort
    {
      Chamfer = 1,
      Radius = 2
    };

    #endregion

    /// <summary>
    /// Per-size caches of where the corner sits on each curve; each is replaced by a fresh cache
    /// whenever its parameter is assigned through the property.
    /// </summary>
    private NodePositionCache m_cacheA = new NodePositionCache(true);
    private NodePositionCache m_cacheB = new NodePositionCache(true);

    #region Constructors and properties

    private AncestorRef m_curveA = new AncestorRef(Guid.Empty, null);
    /// <summary>
    /// Parameter on curve A that picks the side of the intersection the corner is cut on;
    /// CreateGeometry compares it with the intersection parameter to set the sign of the distance.
    /// </summary>
    private double m_curveAParam;
    /// <summary>
    /// Unsigned distance; the setter accepts only positive values, so it stays above zero, and the
    /// sign is applied only during geometry creation.
    /// </summary>
    private double m_distA = 1.0;

    private AncestorRef m_curveB = new AncestorRef(Guid.Empty, null);
    private double m_curveBParam;
    private double m_distB = 1.0;

    public Sort SmoothType { get; set; } = Sort.Radius;

    /// <summary>
    /// Additive distance increments keyed by size name, used only when proportional grading is off
    /// or the grade table is not valid.
    /// </summary>
    private Dictionary<string, double> m_aIncrement = new Dictionary<string, double>();
    private Dictionary<string, double> m_bIncrement = new Dictionary<string, double>();

    public SmoothCornerNode() : base(null)
    {
    }

    internal SmoothCornerNode(RhinoDoc doc) : base(doc)
    {
    }


    public Guid CurveAId
    {
      get { return m_curveA.Get(); }
      set { m_curveA.Set(value, this); }
    }

    /// <summary>
    /// Replacing the cache means positions cached for the old parameter are never reused; CleanUp
    /// writes the field directly so that its own freshly cached position is kept.
    /// </summary>
    public double CurveAParam
    {
      get { return m_curveAParam; }
      set
      {
        m_curveAParam = value;
        m_cacheA = new NodePositionCache(true);
      }
    }

    /// <summary>
    /// The value of the radius, chamfer or any kind of smooth distance from curve A
    /// </summary>
    public double CurveADistance
    {
      get { return m_distA; }
      set
      {
        // Zero or negative input is ignored and the previous distance stays, so Read and the
        // property editor cannot store a non-positive value.
        if (value > 0.0)
          m_distA = value;
      }
    }



    public Guid CurveBId
    {
      get { return m_curveB.Get(); }
      set { m_curveB.Set(value, this); }
    }

    public double CurveBParam
    {
      get { return m_curveBParam; }
      set
      {
        m_curveBParam = value;
        m_cacheB = new NodePositionCache(true);
      }
    }

    /// <summary>
    /// The value of the radius, chamfer or any kind of smooth distance from curve B
    /// </summary>
    public double CurveBDistance
    {
      get { return m_distB; }
      set
      {
        if (value > 0.0)
          m_distB = value;
      }
    }

    /// <summary>
    /// When true and the grade table is valid, distances are multiplied by the mean of the X and Y
    /// scale factors instead of receiving the stored increments.
    /// </summary>
    public bool GradeProportionally { get; set; }

    /// <summary>
    /// An empty size is the base size and gets no increment; a size with no stored entry also gets
    /// 0.
    /// </summary>
    public double GetIncrementA(string gradedSize)
    {
      if (gradedSize == string.Empty)
        return 0.0;

      return m_aIncrement.TryGetValue(gradedSize, out double increment) ? increment : 0.0;
    }

    /// <summary>
    /// A null or empty target size clears every increment for curve A rather than one entry; any
    /// other size adds or overwrites its entry.
    /// </summary>
    public void SetIncrementA(double increment, string targetSize)
    {
      if (string.IsNullOrEmpty(targetSize))
      {
        m_aIncrement.Clear();
        return;
      }

      m_aIncrement[targetSize] = increment;
    }

    public double GetIncrementB(string gradedSize)
    {
      if (gradedSize == string.Empty)
        return 0.0;

      return m_bIncrement.TryGetValue(gradedSize, out double increment) ? increment : 0.0;
    }

    /// <summary>
    /// Same rules as SetIncrementA, applied to curve B's increments.
    /// </summary>
    public void SetIncrementB(double increment, string targetSize)
    {
      if (string.IsNullOrEmpty(targetSize))
      {
        m_bIncrement.Clear();
        return;
      }

      m_bIncrement[targetSize] = increment;
    }

    #endregion

    #region Creation

    /// <summary>
    /// The node is created in parent A's document; both parents are referenced by their Rhino ids.
    /// </summary>
    public static SmoothCornerNode Create(PatternNode parentA, PatternNode parentB)
    {
      return Create(parentA.GetDoc(), parentA.RhinoId, parentB.RhinoId);
    }

    public static SmoothCornerNode Create(RhinoDoc doc, Guid idA, Guid idB)
    {
      // Ids are assigned through the properties so each AncestorRef.Set receives this node.
      return new SmoothCornerNode(doc) { CurveAId = idA, CurveBId = idB };
    }

    #endregion

    #region Evaluation

    /// <summary>
    /// Returns false without touching the Rhino object when an id is unset, a document object or
    /// ancestor node is missing, or no geometry can be built; on success, children are evaluated
    /// after this node's curve is stored.
    /// </summary>
    public override bool EvaluateNode(string size = "")
    {
      if (CurveAId == Guid.Empty || CurveBId == Guid.Empty)
      {
        Logger.Error("SmoothCornerNode has at least one of the curves not set");
        return false;
      }

      var doc = GetDoc();
      var curveAObj = Utility.FindObject(doc, CurveAId);
      var curveBObj = Utility.FindObject(doc, CurveBId);

      if (curveAObj == null || curveBObj == null)
      {
        Logger.Error("SmoothCornerNode has at least one of the curves null");
        return false;
      }

      var curveA = curveAObj.Geometry as Curve;
      curveA.GetLength();

      var dependantParentA = NodeRegistry.Get(DocId, CurveAId);
      var dependantParentB = NodeRegistry.Get(DocId, CurveBId);
      if (dependantParentA == null || dependantParentB == null)
      {
        Logger.Error("Couldn't retrieve ancestor nodes");
        return false;
      }

      // The pure cached curve for the size is the one actually smoothed; the unsized cached curve
      // serves as the reference for mapping stored parameters onto graded shapes.
      Curve srcCrvA = dependantParentA.GetPureCachedCurve(size);
      Curve srcCrvB = dependantParentB.GetPureCachedCurve(size);
      Curve sampleCrvA = dependantParentA.GetCachedCurve();
      Curve sampleCrvB = dependantParentB.GetCachedCurve();

      Curve filletCrv = CreateGeometry(SmoothType, srcCrvA, sampleCrvA, srcCrvB, sampleCrvB, CurveADistance, CurveBDistance, size);
      if (filletCrv == null)
        return false;

      // CleanUp acts only for the base size, moving the stored parameters onto the new fillet or
      // chamfer.
      CleanUp(srcCrvA, srcCrvB, filletCrv, size);

      // An existing object is replaced in place; otherwise a new object is added, and each parent
      // swaps the old id for this node.
      var existingLine = Utility.FindObject(doc, RhinoId);
      if (RhinoId != Guid.Empty && existingLine != null)
        ReplaceCurve(doc, RhinoId, filletCrv, size);
      else
      {
        var oldId = RhinoId;
        var attributes = doc.CreateDefaultAttributes();
        attributes.ColorSource = ObjectColorSource.ColorFromObject;
        attributes.ObjectColor = GetDefaultNodeColor();
        attributes.Name = GenerateName();

        RhinoId = AddCurve(doc, filletCrv, attributes, size);

        dependantParentA.ReplaceDependent(this, oldId);
        // When both ids are the same curve the parent is updated once, not twice.
        if (CurveAId != CurveBId)
          dependantParentB.ReplaceDependent(this, oldId);
      }

      IsValid = true;
      EvaluateChildren(doc, size);
      return true;
    }

    /// <summary>
    /// Create the intersection geometry.
    /// </summary>
    /// <param name="kind">Kind of smoothing.</param>
    /// <param name="distA">Value of the distance A.</param>
    /// <param name="distB">Value of the distance B.</param>
    /// <param name="size"></param>
    /// <returns></returns>
    public Curve CreateGeometry(Sort kind, double distA = RhinoMath.UnsetValue, double distB = RhinoMath.UnsetValue,
      string size = "")
    {
      // Public entry that gathers the ancestors' curves itself; distances left unset fall back to
      // the stored ones in the private overload.
      var doc = GetDoc();
      var curveAObj = Utility.FindObject(doc, CurveAId);
      var curveBObj = Utility.FindObject(doc, CurveBId);

      // Create tmp objects
      var dependantCurveA = NodeRegistry.AcquireNode(doc, curveAObj, false);
      var dependantCurveB = NodeRegistry.AcquireNode(doc, curveBObj, false);

      Curve crv1 = dependantCurveA.GetPureCachedCurve(size);
      Curve crv2 = dependantCurveB.GetPureCachedCurve(size);
      Curve sampleCrv1 = dependantCurveA.GetCachedCurve();
      Curve sampleCrv2 = dependantCurveB.GetCachedCurve();

      return CreateGeometry(kind, crv1, sampleCrv1, crv2, sampleCrv2, distA, distB, size);
    }

    /// <summary>
    /// Resolves parameters and distances for the size, finds the corner and picks the single-curve
    /// or two-curve builder; returns null when no intersection can be found.
    /// </summary>
    private Curve CreateGeometry(Sort kind, Curve curveA, Curve sampleCrvA, Curve curveB, Curve sampleCrvB, double distA, double distB, string size = "")
    {
      // The cache may hold a parameter that suits this size's curve; if not, the stored parameter
      // is used unchanged.
      if (!m_cacheA.RetrieveCorrectParam(curveA, size, out double paramA))
        paramA = m_curveAParam;
      if (!m_cacheB.RetrieveCorrectParam(curveB, size, out double paramB))
        paramB = m_curveBParam;

      if (distA == RhinoMath.UnsetValue)
        distA = CurveADistance;
      if (distB == RhinoMath.UnsetValue)
        distB = CurveBDistance;

      // Evaluate distance scaling
      if (!string.IsNullOrEmpty(size))
      {
        GradeProcessor gradingProcessor = GradeProcessor.FromDocId(DocId);
        // Proportional example: scale factors X 1.2 and Y 1.0 give 1.1, so a distance of 2 becomes
        // 2.2.
        if (GradeProportionally && gradingProcessor?.IsTableValid() == true)
        {
          var center = gradingProcessor.UpperCenter;
          // The scaling center is UpperCenter, unless the node is not upper and a sole center
          // exists.
          if (!IsUpper && gradingProcessor.SoleCenter != null)
            center = gradingProcessor.SoleCenter;

          var scaleFactor = gradingProcessor.GetScaleFactor(IsUpper, size, center,
            AnchorMode.AnchorXY);

          var increment = (scaleFactor.X + scaleFactor.Y) * 0.5;
          distA *= increment;
          distB *= increment;
        }
        else
        {
          // Additive example: an increment of 0.5 stored for the size turns a distance of 1 into
          // 1.5.
          if (m_aIncrement.ContainsKey(size))
            distA += m_aIncrement[size];
          if (m_bIncrement.ContainsKey(size))
            distB += m_bIncrement[size];
        }
      }

      // Optimise chamfer creation, otherwise grading steps might into single lines
      if (kind == Sort.Chamfer)
      {
        if (distA > curveA.GetLength())
          distA = curveA.GetLength();
        if (distB > curveB.GetLength())
          distB = curveB.GetLength();
      }

      // Identical ids mean the corner lies between two parts of one curve.
      if (CurveAId == CurveBId)
        return CreateSelfIntersectionGeometry(kind, curveA, distA, distB, paramA, paramB);

      // Takes the intersection nearest paramA on curve A, within a 0.01 tolerance.
      IntersectionEvent isect = FastIntersection.GetClosestIntersection(curveA, curveB, paramA, 0.01);

      // Optimisation if curves are already distant
      if (isect == null)
      {
        // For a graded size the curves are extended until they meet and the search is repeated;
        // for the base size the missing corner is reported and null returned.
        if (!string.IsNullOrEmpty(size))
        {
          // Find minimum curve extension to reach each other
          GeometryUtility.ExtendToReach(this, curveA, CurveAId, curveB, CurveBId, size);

          var extendedA = this.GetExtendedCurve(CurveAId, size);
          var extendedB = this.GetExtendedCurve(CurveBId, size);

          if (extendedA != null)
            curveA = extendedA;
          if (extendedB != null)
            curveB = extendedB;

          isect = FastIntersection.GetClosestIntersection(curveA, curveB, CurveAParam, 0.01);
          if (isect == null)
          {
            RhinoApp.WriteLine(I18n.Tr("Radius or chamfer intersection not found"));
            Logger.Error("No corner to smooth");
            return null;
          }
        }
        else
        {
          RhinoApp.WriteLine(I18n.Tr("Radius or chamfer intersection not found"));
          return null;
        }
      }

      // Match param from source curve to graded curve (noded geometry)
      if (!string.IsNullOrEmpty(size))
      {
        // Keeps the offset between parameter and corner. Example: reference corner at 5.0, stored
        // parameter 3.0, graded corner at 5.4, so paramA becomes 3.4.
        IntersectionEvent refIsect = FastIntersection.GetClosestIntersection(sampleCrvA, sampleCrvB, m_curveAParam, 0.01);
        paramA = isect.ParameterA + m_curveAParam - refIsect.ParameterA;
        paramB = isect.ParameterB + m_curveBParam - refIsect.ParameterB;
      }

      // A parameter below the intersection gives -1, so the distance runs backward along the
      // curve; 3.4 against 5.4 turns 1.5 into -1.5. A parameter exactly at the intersection gives
      // 0.
      int signA = Math.Sign(paramA - isect.ParameterA);
      int signB = Math.Sign(paramB - isect.ParameterB);

      distA *= signA;
      distB *= signB;

      // The constructor copies the node's values, and each one is then overwritten with the
      // resolved value.
      GeometryData data = new GeometryData(this);
      data.SmoothType = kind;
      data.SignedDistA = distA;
      data.SignedDistB = distB;
      data.CurveAParam = paramA;
      data.CurveBParam = paramB;
      return CreateTwoCurvesGeometry(curveA, curveB, data);
    }

    /// <summary>
    /// Bundles the kind, signed distances and parameters so CreateTwoCurvesGeometry can stay static
    /// and be called with values that differ from the node's.
    /// </summary>
    public struct GeometryData
    {
      public Sort SmoothType;
      public double SignedDistA;
      public double SignedDistB;
      public double CurveAParam;
      public double CurveBParam;

      public GeometryData(SmoothCornerNode node)
      {
        SmoothType = node.SmoothType;
        SignedDistA = node.CurveADistance;
        SignedDistB = node.CurveBDistance;
        CurveAParam = node.CurveAParam;
        CurveBParam = node.CurveBParam;
      }
    }

    private struct Extremes
    {
      public double LowerA;
      public double LowerB;
      public double UpperA;
      public double UpperB;
    }


    /// <summary>
    /// Looks up the corner again near CurveAParam, then builds either an arc or a line; returns
    /// null when there is no corner, no valid arc, or a zero-length chamfer.
    /// </summary>
    public static Curve CreateTwoCurvesGeometry(Curve curveA, Curve curveB, GeometryData data)
    {
      IntersectionEvent isect = FastIntersection.GetClosestIntersection(curveA, curveB, data.CurveAParam, 0.01);
      if (isect == null)
      {
        Logger.Error("No corner to smooth");
        return null;
      }

      if (data.SmoothType == Sort.Radius)
      {
        // Radius is applied on the middle to get the original fillet shape
        Arc arc = Curve.CreateFillet(curveA, curveB, Math.Abs(data.SignedDistA), data.CurveAParam, data.CurveBParam);

        // Some cases must be resolved with CreateFilletCurves method
        if (!arc.IsValid)
        {
          // Fallback with join and trim off, arc extension on and 0.1 tolerances; the first result
          // is returned as an ArcCurve, which is null if it is not an arc.
          Curve[] curves = Curve.CreateFilletCurves(curveA, curveA.PointAt(data.CurveAParam), curveB, curveB.PointAt(data.CurveBParam), Math.Abs(data.SignedDistA), false, false, true, 0.1, 0.1);

          if (curves.Length != 0)
            return curves[0] as ArcCurve;

          if (!arc.IsValid)
          {
            Logger.Error("Couldn't create the fillet");
            return null;
          }
        }

        return new ArcCurve(arc);
      }
      else if (data.SmoothType == Sort.Chamfer)
      {
        // the length ratio now takes the scroll distance into account

        Point3d p1 = GetStartPoint(curveA, isect.ParameterA, data.SignedDistA);
        Point3d p2 = GetStartPoint(curveB, isect.ParameterB, data.SignedDistB);

        var l = new Line(p1, p2);
        if (p1.DistanceTo(p2) != 0)
          return new LineCurve(l);
      }

      return null;
    }

    /// <summary>
    /// Single-curve case. A radius is filleted directly between the two parameters using distA. A
    /// chamfer first locates the segment under each parameter.
    /// </summary>
    private Curve CreateSelfIntersectionGeometry(Sort kind, Curve curve, double distA, double distB, double paramA, double paramB)
    {
      if (kind == Sort.Radius)
      {
        // Create a fillet when distance does not matter
        Arc arc = Curve.CreateFillet(curve, curve, distA, paramA, paramB);
        if (!arc.IsValid)
        {
          Logger.Error("Couldn't create the fillet");
          return null;
        }

        return new ArcCurve(arc);
      }

      // Find the right segment to cut
      var crv = curve;
      double crvTa = paramA;
      double crvTb = paramB;
      // Both calls fill pieces with the same segment list of the curve, so one index set covers
      // both parameters.
      int iA = GeometryUtility.SegmentIndex(curve, paramA, out List<Curve> pieces);
      int iB = GeometryUtility.SegmentIndex(curve, paramB, out pieces);
      if (iA == -1 || iB == -1)
        return null;

      // Parameters on different segments are handled as a two-curve corner, with signs taken from
      // each segment's own intersection parameters.
      if (iA != iB)
      {
        // Corner between two consecutive segments
        crv = pieces[iA];
        var crvB = pieces[iB];

        // Project parameters on new curves
        crv.ClosestPoint(curve.PointAt(paramA), out crvTa, 0.1);
        crvB.ClosestPoint(curve.PointAt(paramB), out crvTb, 0.1);

        // Evaluate new effective params for new curves
        IntersectionEvent crvIsect = FastIntersection.GetClosestIntersection(crv, crvB, crvTa, 0.01);
        if (crvIsect == null)
        {
          RhinoApp.WriteLine(I18n.Tr("Radius or chamfer intersection not found"));
          return null;
        }
        distA *= Math.Sign(crvTa - crvIsect.ParameterA);
        distB *= Math.Sign(crvTb - crvIsect.ParameterB);

        GeometryData dataSeg = new GeometryData(this);
        dataSeg.SmoothType = kind;
        dataSeg.SignedDistA = distA;
        dataSeg.SignedDistB = distB;
        dataSeg.CurveAParam = paramA;
        dataSeg.CurveBParam = paramB;
        return CreateTwoCurvesGeometry(crv, crvB, dataSeg);
      }

      crv = pieces[iA];

      // Adjust params given those params might have been inverted in the filleting process
      if (crvTa > crvTb)
      {
        // Invert params
        Utility.Swap(ref crvTa, ref crvTb);
        Utility.Swap(ref distA, ref distB);
      }

      // Looks for the segment's intersection with itself nearest the first parameter.
      IntersectionEvent isect = FastIntersection.GetClosestIntersection(crv, crv, crvTa, 0.01);
      if (isect == null)
      {
        RhinoApp.WriteLine(I18n.Tr("Radius or chamfer intersection not found"));
        return null;
      }

      // the length ratio now takes the scroll distance into account
      distA = Math.Sign(crvTa - isect.ParameterA) * distA;
      distB = Math.Sign(crvTb - isect.ParameterB) * distB;

      Point3d p1 = GetStartPoint(crv, isect.ParameterA, distA);
      Point3d p2 = GetStartPoint(crv, isect.ParameterB, distB);

      var l = new Line(p1, p2);
      if (p1.DistanceTo(p2) != 0)
        return new LineCurve(l);

      return null;
    }

    /// <summary>
    /// Clamps the target length to [0, total length]. Example: corner at length 10 with distance -2
    /// gives length 8; on a 12-long curve, +5 gives 15, clamped to the end at 12.
    /// </summary>
    private static Point3d GetStartPoint(Curve crv, double isectParam, double signedDist)
    {
      double targetLength = crv.GetLength(new Interval(crv.Domain.T0, isectParam));
      targetLength += signedDist;

      var totalLength = crv.GetLength();
      if (targetLength > totalLength)
        targetLength = totalLength;
      if (targetLength < 0.0)
        targetLength = 0.0;

      return crv.PointAtLength(targetLength);
    }

    /// <summary>
    /// Extracts the color associated to the node
    /// </summary>
    /// <returns>The default color</returns>
    protected override Color ExtractNodeColor()
    {
      return NodeSettings.SmoothColor;
    }
    #endregion

    /// <summary>
    /// Generates a name for the node
    /// </summary>
    /// <returns>The generated name</returns>
    protected internal override string GenerateName()
    {
      // A progressive id is assigned on first use, so repeated names keep the same number.
      if (ProgressiveId == -1)
        SetProgressiveId();

      return I18n.Tr("smoothed corner") + " (" + ProgressiveId + ")";
    }

    #region Persistency methods

    public override Curve GetFullCurve()
    {
      return null;
    }

    /// <summary>
    /// Field order must match Read exactly. Increments are written only after Version2018R2, as key
    /// and value arrays from the same dictionary, and GradeProportionally only from Version2021R0.
    /// </summary>
    protected internal override void Write(IOutputArchive archive, uint version)
    {
      base.Write(archive, version);
      archive.WriteString(SmoothType.ToString());
      archive.WriteGuid(CurveAId);
      archive.WriteDouble(CurveAParam);
      archive.WriteDouble(CurveADistance);
      archive.WriteGuid(CurveBId);
      archive.WriteDouble(CurveBParam);
      archive.WriteDouble(CurveBDistance);

      if (version > Persistency.Version2018R2)
      {
        // SmoothChamfer grading
        archive.WriteStringArray(m_aIncrement.Keys);
        archive.WriteDoubleArray(m_aIncrement.Values);
        archive.WriteStringArray(m_bIncrement.Keys);
        archive.WriteDoubleArray(m_bIncrement.Values);
      }

      if (version >= Persistency.Version2021R0)
      {
        archive.WriteBool(GradeProportionally);
      }
    }

    /// <summary>
    /// Values are assigned through the properties, so parameter caches are reset and non-positive
    /// stored distances leave the 1.0 defaults.
    /// </summary>
    protected internal override void Read(IInputArchive archive, uint version)
    {
      base.Read(archive, version);
      Sort kind = Sort.Radius;
      Enum.TryParse(archive.ReadString(), out kind);
      SmoothType = kind;
      CurveAId = archive.ReadGuid();
      CurveAParam = archive.ReadDouble();
      CurveADistance = archive.ReadDouble();
      CurveBId = archive.ReadGuid();
      CurveBParam = archive.ReadDouble();
      CurveBDistance = archive.ReadDouble();

      if (version > Persistency.Version2018R2)
      {
        // SmoothChamfer grading
        string[] keys = archive.ReadStringArray();
        double[] values = archive.ReadDoubleArray();
        // Increments are cleared before refilling, so the dictionary holds exactly the pairs that
        // were read.
        m_aIncrement.Clear();
        for (int i = 0; i < keys.Length; i++)
          m_aIncrement.Add(keys[i], values[i]);

        keys = archive.ReadStringArray();
        values = archive.ReadDoubleArray();
        m_bIncrement.Clear();
        for (int i = 0; i < keys.Length; i++)
          m_bIncrement.Add(keys[i], values[i]);
      }

      if (version >= Persistency.Version2021R0)
      {
        GradeProportionally = archive.ReadBool();
      }
    }

    protected override void OnUndo()
    {
    }

    #endregion

    /// <summary>
    /// Both ancestors are added only when both nodes are found; a single-curve corner adds the same
    /// node twice.
    /// </summary>
    protected override void FillWithSpecificAncestors(List<PatternNode> ancestors)
    {
      PatternNode a = NodeRegistry.Get(DocId, CurveAId);
      PatternNode b = NodeRegistry.Get(DocId, CurveBId);
      if (a != null && b != null)
      {
        ancestors.Add(a);
        ancestors.Add(b);
      }
    }

    #region Duplication methods

    /// <summary>
    /// Remaps each id through the map; an id already among the map's values counts as found.
    /// Returns false if either id is in neither keys nor values.
    /// </summary>
    protected internal override bool UpdateAncestors(Dictionary<Guid, Guid> idMap)
    {
      bool found = true;
      if (idMap.ContainsKey(CurveAId))
        CurveAId = idMap[CurveAId];
      else if (!idMap.ContainsValue(CurveAId))
        found = false;
      if (idMap.ContainsKey(CurveBId))
        CurveBId = idMap[CurveBId];
      else if (!idMap.ContainsValue(CurveBId))
        found = false;

      return found;
    }

    #endregion

    #region Ancestor replacement loosing-free

    /// <summary>
    /// Replace an ancestor with another
    /// </summary>
    /// <param name="oldAncestor">Old ancestor</param>
    /// <param name="newAncestor">New ancestor</param>
    /// <returns>True if the ancestor has been replaced</returns>
    protected override bool ExecuteReplacement(PatternNode oldAncestor, PatternNode newAncestor, ReplacementType type)
    {
      // Proportional reparametrization is turned off only for mirror-axis changes.
      var fitProportions = type != ReplacementType.MirrorAxisChange;

      // A is checked first, so when both ids refer to the old ancestor only A is replaced in this
      // call.
      if (oldAncestor.RhinoId == CurveAId)
      {
        CurveAId = newAncestor.RhinoId;
        CurveAParam = MathHelper.Reparametrize(CurveAParam, oldAncestor, newAncestor, fitProportions);
        // Avoid double registration when self intersection
        if (CurveBId == oldAncestor.RhinoId)
          oldAncestor.AddDependent(this);

        return true;
      }

      if (oldAncestor.RhinoId == CurveBId)
      {
        CurveBId = newAncestor.RhinoId;
        CurveBParam = MathHelper.Reparametrize(CurveBParam, oldAncestor, newAncestor, fitProportions);

        return true;
      }

      return false;
    }

    #endregion

    /// <summary>
    /// Creates a clone of the node
    /// </summary>
    /// <returns>The cloned node</returns>
    protected override DependantNode CloneNode()
    {
      // Create assigns the ids through the properties; distances, parameters and kind are copied
      // after.
      var clone = Create(GetDoc(), CurveAId, CurveBId);
      clone.CurveADistance = CurveADistance;
      clone.CurveAParam = CurveAParam;
      clone.CurveBDistance = CurveBDistance;
      clone.CurveBParam = CurveBParam;
      clone.SmoothType = SmoothType;

      return clone;
    }

    #region Optimisation

    /// <summary>
    /// Base-size clean-up using the document geometry of both curves and this node's cached curve;
    /// single-curve corners are skipped.
    /// </summary>
    public void CleanUp()
    {
      if (CurveAId == CurveBId)
        return;

      var doc = GetDoc();
      var curveAObj = Utility.FindObject(doc, CurveAId);
      var curveBObj = Utility.FindObject(doc, CurveBId);

      var curveA = curveAObj.Geometry as Curve;
      var curveB = curveBObj.Geometry as Curve;

      var geometry = GetCachedCurve();
      CleanUp(curveA, curveB, geometry, string.Empty);
    }

    /// <summary>
    /// Snaps the stored parameters to where the current fillet or chamfer meets each curve, then
    /// caches them so graded evaluations can recover them.
    /// </summary>
    public void CleanUp(Curve crvA, Curve crvB, Curve geometry, string size)
    {
      if (!string.IsNullOrEmpty(size))
        return;   // CleanUp currently doesn't handle grading

      // Get intersection point
      if (SmoothType == Sort.Chamfer)
      {
        if (GetChampferPoints(crvA, crvB, geometry, m_curveAParam, m_curveBParam, out double paramA, out double paramB))
        {
          m_curveAParam = paramA;
          m_curveBParam = paramB;
        }
      }
      else if (SmoothType == Sort.Radius)
      {
        // CurveADistance is used as the radius, with the current parameters as hints; on failure
        // the parameters stay as they are.
        if (Curve.GetFilletPoints(crvA, crvB, CurveADistance, m_curveAParam, m_curveBParam,
          out double paramA, out double paramB, out var plane))
        {
          m_curveAParam = paramA;
          m_curveBParam = paramB;
        }
      }

      // The base-size positions are cached even when snapping failed.
      m_cacheA.CachePosition(m_curveAParam, crvA, size);
      m_cacheB.CachePosition(m_curveBParam, crvB, size);
    }

    /// <summary>
    /// Intersects each curve with the chamfer line near its old parameter; ParameterA is the
    /// parameter on the curve, not on the line. Returns false with zeros if either intersection is
    /// missing.
    /// </summary>
    private bool GetChampferPoints(Curve curveA, Curve curveB, Curve geometry, double oldParamA, double oldParamB, out double paramA, out double paramB)
    {
      paramA = 0;
      paramB = 0;

      IntersectionEvent i1 = FastIntersection.GetClosestIntersection(curveA, geometry, oldParamA, 0.01);
      if (i1 == null)
        return false;

      IntersectionEvent i2 = FastIntersection.GetClosestIntersection(curveB, geometry, oldParamB, 0.01);
      if (i2 == null)
        return false;

      paramA = i1.ParameterA;
      paramB = i2.ParameterA;
      return true;
    }

    #endregion

    #region Cleanup methods

    /// <summary>
    /// Used mainy to clean up parameters when shape diverges
    /// </summary>
    public static void CleanUpParamsFromIntersection(Curve crvA, Curve crvB,
      Point3d intersectionPt, ref double targetParamA, ref double targetParamB, double radius)
    {
      if (Curve.GetFilletPoints(crvA, crvB, radius, targetParamA, targetParamB,
        out double paramA, out double paramB, out var plane))
      {
        targetParamA = paramA;
        targetParamB = paramB;
      }
    }

    #endregion

    /// <summary>
    /// Fills the dictionary of preview geometries with the proper geometry
    /// </summary>
    /// <param name="previewDict">Dictionary of nodeId-geometry to fill</param>
    /// <returns>True if the geometry has been computed, false if ancestors had missing geometries</returns>
    protected internal override bool FillWithPreview(ref Dictionary<Guid, Curve> previewDict)
    {
      // Retrieve ancestors
      Curve curveA, curveB;
      if (previewDict.ContainsKey(CurveAId))
        curveA = previewDict[CurveAId];
      else
      {
        var node = NodeRegistry.Get(DocId, CurveAId);
        if (node == null)
          return false;

        curveA = node.GetCachedCurve();
      }
      if (previewDict.ContainsKey(CurveBId))
        curveB = previewDict[CurveBId];
      else
      {
        var node = NodeRegistry.Get(DocId, CurveBId);
        if (node == null)
          return false;

        curveB = node.GetCachedCurve();
      }

      // Each curve is passed as both source and sample, and no size is given, so grading and
      // parameter mapping are skipped; a null result is stored as well.
      previewDict[RhinoId] = CreateGeometry(SmoothType, curveA, curveA, curveB, curveB, CurveADistance, CurveBDistance);

      return true;
    }


    public override NodeSemantic GetNodeSemantic()
    {
      return NodeSemantic.CornerSmooth;
    }

    public override NodePropertyCollection GetNodeProperties()
    {
      return new SmoothCornerNodeProperties();
    }

    /// <summary>
    /// Getters read the first selected node; setters store snapshots and then apply the value to
    /// every selected node.
    /// </summary>
    private class SmoothCornerNodeProperties : NodePropertyCollection
    {
      internal SmoothCornerNodeProperties()
      {
        var category = I18n.Tr("Smooth");
        TranslateProperty("Kind", I18n.Tr("Kind"), category);
        TranslateProperty("CurveADistance", I18n.Tr("A distance"), category);
        TranslateProperty("CurveBDistance", I18n.Tr("B distance"), category);
        TranslateProperty("Grade", I18n.Tr("Grade"), category);
      }

      private SmoothCornerNode GetSmoothNode()
      {
        return Nodes[0] as SmoothCornerNode;
      }

      [System.ComponentModel.Category("Smooth")]
      [System.ComponentModel.DisplayName("Kind")]
      public Sort Kind
      {
        get { return GetSmoothNode().SmoothType; }
        set
        {
          StoreSnapshots();
          foreach (var node in Nodes)
          {
            (node as SmoothCornerNode).SmoothType = value;
          }
        }
      }

      [System.ComponentModel.Category("Smooth")]
      [System.ComponentModel.DisplayName("A distance")]
      public double CurveADistance
      {
        get { return GetSmoothNode().CurveADistance; }
        set
        {
          StoreSnapshots();
          foreach (var node in Nodes)
          {
            var smoothNode = node as SmoothCornerNode;
            smoothNode.CurveADistance = value;
            // Keeps both distances equal for a radius, because the fillet uses only distance A as
            // its radius.
            if (smoothNode.SmoothType == Sort.Radius)
              smoothNode.CurveBDistance = value;
          }
        }
      }

      [System.ComponentModel.Category("Smooth")]
      [System.ComponentModel.DisplayName("B distance")]
      public double CurveBDistance
      {
        get { return GetSmoothNode().CurveBDistance; }
        set
        {
          StoreSnapshots();
          foreach (var node in Nodes)
          {
            var smoothNode = node as SmoothCornerNode;
            smoothNode.CurveBDistance = value;
            // Mirrors the A-distance setter: a radius corner keeps A equal to B.
            if (smoothNode.SmoothType == Sort.Radius)
              smoothNode.CurveADistance = value;
          }
        }
      }

      [System.ComponentModel.Category("Smooth")]
      [System.ComponentModel.DisplayName("Grade")]
      public bool Grade
      {
        get { return GetSmoothNode().GradeProportionally; }
        // The flag is set on each selected node, switching it between scaled distances and
        // per-size increments.
        set
        {
          StoreSnapshots();
          foreach (var node in Nodes)
          {
            (node as SmoothCornerNode).GradeProportionally = value;
          }
        }
      }
    }
  }
}
