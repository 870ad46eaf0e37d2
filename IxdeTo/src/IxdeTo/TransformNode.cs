using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;

namespace IxdeTo
{
  /// <summary>
  /// Node to transform another node. This can take the form of either:
  /// - a rigid motion, i.e. rotation and/or translation
  /// - a non-rigid motion, i.e. scaling
  /// </summary>
  public class TransformNode : DependantNode, ITransformLike
  {
    // Rotation and translation values
    public double Rotation { get; set; }
    public Vector3d Translation { get; set; } = new Vector3d(0.0, 0.0, 0.0);
    public Point3d RotationCenter { get; set; } = Point3d.Unset;
    private AncestorRef m_rotationRef = new AncestorRef(Guid.Empty, null);
    public Guid RotationRefId {
      get => m_rotationRef.Get();
      set => m_rotationRef.Set(value, this);
    }
    public bool RotationUseStart { get; set; } = true;
    public double SelectedParam { get; set; }

    // Scaling values
    public double Scale { get; set; } = 1.0;
    public Point3d ScaleCenter { get; set; } = Point3d.Unset;

    // Partial values
    private double m_percentagePartialStart = -1.0;
    private double m_percentagePartialEnd = -1.0;
    private double PercentPartialStart {
      get => m_percentagePartialStart;
      set => m_percentagePartialStart = value;
    }
    private double PercentPartialEnd {
      get => m_percentagePartialEnd;
      set => m_percentagePartialEnd = value;
    }

    #region Constructors

    /// <summary>
    /// Constructor for TransformNode. It is required to pass in the document 
    /// because a transform node alone cannot get the document it belongs to.
    /// </summary>
    /// <param name="doc">Document this internal node belongs to.</param>
    public TransformNode() : base(null) { }
    internal TransformNode(RhinoDoc doc) : base(doc) { }
    public static TransformNode Create(PatternNode parent)
    {
      TransformNode child = new TransformNode(parent.GetDoc());
      parent.AddChild(child);
      return child;
    }

    #endregion

    #region Persistence

    /// <summary>
    /// Write this object to an archive
    /// </summary>
    /// <param name="archive">Archive to write to</param>
    /// <param name="version">Version of the class</param>
    protected internal override void Write(IOutputArchive archive, uint version)
    {
      base.Write(archive, version);
      archive.WriteVector3d(Translation);
      archive.WriteDouble(Rotation);
      archive.WritePoint3d(RotationCenter);
      archive.WriteDouble(SelectedParam);

      // Percentages for partialization
      archive.WriteDouble(PercentPartialStart);
      archive.WriteDouble(PercentPartialEnd);

      // Other rotation parameters (add in version 2018.4)
      archive.WriteGuid(RotationRefId);
      archive.WriteBool(RotationUseStart);

      // Scaling
      archive.WriteDouble(Scale);
      archive.WritePoint3d(ScaleCenter);
    }

    /// <summary>
    /// Read this object from an archive
    /// </summary>
    /// <param name="archive">Archive to read from</param>
    /// <param name="version">Version of the class</param>
    protected internal override void Read(IInputArchive archive, uint version)
    {
      base.Read(archive, version);
      Translation = archive.ReadVector3d();
      Rotation = archive.ReadDouble();
      RotationCenter = archive.ReadPoint3d();
      SelectedParam = archive.ReadDouble();
      // Version 1 archives hold no partial percentages, so both keep their -1.0 default, which
      // means the line is not partialized.
      if (version >= (uint)2)
      {
        PercentPartialStart = archive.ReadDouble();
        // A stored percentage outside [0, 1] is reset to -1.0, so an out-of-range value reads as
        // "not partialized" rather than as a cut.
        if (m_percentagePartialStart > 1.0 || m_percentagePartialStart < 0.0)
        {
          m_percentagePartialStart = -1.0;
        }
        PercentPartialEnd = archive.ReadDouble();
        if (m_percentagePartialEnd > 1.0 || m_percentagePartialEnd < 0.0)
        {
          m_percentagePartialEnd = -1.0;
        }

        // fix bugged partialization of a node
        if (RhinoMath.EpsilonEquals(m_percentagePartialEnd, m_percentagePartialStart, 1.0 / 100))
        {
          m_percentagePartialEnd = -1.0;
          m_percentagePartialStart = -1.0;
        }
      }

      // Other rotation parameters (add in version 2018.4)
      if (version >= Persistency.Version2018R4)
      {
        RotationRefId = archive.ReadGuid();
        RotationUseStart = archive.ReadBool();
      }

      // Archives older than this version carry no scaling, so Scale stays 1.0 and ScaleCenter
      // stays Unset.
      if (version >= Persistency.Version2023R1)
      {
        Scale = archive.ReadDouble();
        ScaleCenter = archive.ReadPoint3d();
      }
    }

    #endregion

    #region Geometry

    /// <summary>
    /// Create geometry list for the transform using a transformation.
    /// </summary>
    /// <param name="xform">Transformation</param>
    /// <param name="size">Current size of the part.</param>
    /// <returns></returns>
    public List<Curve> CreateGeometryList(Transform xform, string size = "")
    {
      return new List<Curve>() { TransformUtils.CreateFullGeometry(GetParentGeometry(size, true), xform) };
    }

    public List<Curve> CreateGeometryList(TransformUtils.Data data, string size = "")
    {
      return new List<Curve>() { CreateGeometry(GetParentGeometry(size, true), data, size) };
    }

    /// <summary>
    /// Override geometry list to consider partials transformations too.
    /// </summary>
    /// <returns></returns>
    public List<Curve> CreateGeometryList(TransformUtils.Data data)
    {
      return new List<Curve>() { CreateGeometry(GetParentGeometry("", true), data, "") };
    }

    public Curve CreateGeometry(Curve parentGeo, TransformUtils.Data data, string size = "")
    {
      Curve geo = TransformUtils.CreateFullGeometry(parentGeo, data);

      // Partialization applies when either percentage is above 0. A value of -1.0, or a start of
      // exactly 0 with no end set, leaves the full transformed curve.
      return (m_percentagePartialStart > 0.0 || m_percentagePartialEnd > 0.0) ?
        CreatePartializedGeometry(geo, m_percentagePartialStart, m_percentagePartialEnd) :
        geo;
    }

    /// <summary>
    /// Create the transformation for the transform node.
    /// </summary>
    /// <returns></returns>
    public Curve CreateGeometry(Curve parentGeo, string size)
    {
      Point3d rotationCenter;
      // With no rotation reference the stored RotationCenter is used. Otherwise the center follows
      // the start or end of the reference curve, so it moves when that curve changes.
      if (RotationRefId == Guid.Empty)
      {
        rotationCenter = RotationCenter;
      }
      else
      {
        Curve refGeom = NodeRegistry.Get(DocId, RotationRefId).GetPureCachedCurve(size);
        // A missing reference curve makes the whole evaluation fail. The caller treats null as
        // failure.
        if (refGeom == null)
        {
          Logger.Error("Couldn't retrieve rotation reference curve");
          return null;
        }

        rotationCenter = RotationUseStart ? refGeom.PointAtStart : refGeom.PointAtEnd;
      }

      TransformUtils.Data data = new TransformUtils.Data()
      {
        Translation = Translation,
        Rotation = Rotation,
        RotRefId = RotationRefId,
        RotRefUseStart = RotationUseStart,
        RotationCenter = rotationCenter,
        Scale = Scale,
        ScaleCenter = ScaleCenter,
      };

      return CreateGeometry(parentGeo, data, size);
    }
    /// <summary>
    /// Evaluate the node.
    /// Will create associated Rhino object. 
    /// If object already exists, it will modify it with new data.
    /// </summary>
    /// <returns>True on success, false on failure.</returns>
    public override bool EvaluateNode(string size = "")
    {
      RhinoDoc doc = GetDoc();
      RhinoObject parent = Utility.FindObject(doc, ParentObjectId);
      if (parent == null)
        return false;

      PatternNode parentNode = NodeRegistry.AcquireNode(doc, parent);
      if (parentNode == null)
      {
        Logger.Error("Cannot retrieve parent node for transform");
        return false;
      }

      Curve geo = CreateGeometry(parentNode.GetPureCachedCurve(size), size);
      if (geo == null)
        return false;

      RhinoObject attachedObject = Utility.FindObject(doc, RhinoId);
      // An existing Rhino object is updated in place. Otherwise a new one is added and gets a new
      // id, which is why the old id is kept in parentGuid.
      if ((RhinoId != Guid.Empty) && (attachedObject != null))
      {
        ReplaceCurve(doc, RhinoId, geo, size);
      }
      else
      {
        Guid parentGuid = RhinoId;
        ObjectAttributes atts = doc.CreateDefaultAttributes();
        atts.ColorSource = ObjectColorSource.ColorFromObject;
        atts.ObjectColor = GetDefaultNodeColor();
        atts.Name = GenerateName();
        RhinoId = AddCurve(doc, geo, atts, size);

        // The parent and the rotation reference still know this node by its old Rhino id, so they
        // are told to swap that id for the new one before the children are evaluated.
        parentNode.ReplaceChild(this, parentGuid);

        if (m_rotationRef.Isvalid)
          NodeRegistry.Get(DocId, RotationRefId).ReplaceDependent(this, parentGuid);
      }

      // Children are evaluated last because they read this node's freshly written geometry.
      EvaluateChildren(doc, size);

      return true;
    }

    protected override System.Drawing.Color ExtractNodeColor() => NodeSettings.TransformColor;
    protected internal override string GenerateName()
    {
      // A progressive id of -1 means none has been assigned yet. It is assigned once and then
      // kept, so the name stays stable between evaluations.
      if (ProgressiveId == -1)
      {
        SetProgressiveId();
      }

      return I18n.Tr("transformed line") + " (" + ProgressiveId + ")";
    }

    #endregion

    #region Ancestors

    protected override void FillWithSpecificAncestors(List<PatternNode> ancestors)
    {
      if (RotationRefId != Guid.Empty)
      {
        PatternNode? node = NodeRegistry.Get(DocId, RotationRefId);
        if (node != null)
          ancestors.Add(node);
      }
    }

    protected internal override bool UpdateAncestors(Dictionary<Guid, Guid> idMap)
    {
      bool valid = true;
      // idMap maps old ids to new ones. An id that is already a new id (found among the values) is
      // still valid. An id that is neither old nor new makes the node invalid, and the remaining
      // ids are still remapped.
      if (idMap.ContainsKey(ParentObjectId))
      {
        ParentObjectId = idMap[ParentObjectId];
      }
      else if (!idMap.ContainsValue(ParentObjectId))
      {
        valid = false;
      }

      if (RotationRefId != Guid.Empty)
      {
        if (idMap.ContainsKey(RotationRefId))
        {
          RotationRefId = idMap[RotationRefId];
        }
        else if (!idMap.ContainsValue(RotationRefId))
        {
          valid = false;
        }
      }

      return valid;
    }

    protected override bool ExecuteReplacement(PatternNode oldAncestor, PatternNode newAncestor, ReplacementType type)
    {
      // A join reverses the parameter direction, so parameters and percentages are mirrored.
      bool reverse = type == ReplacementType.Join;
      // When the replaced ancestor is only the rotation reference, the parameter, parent link and
      // partialization are left as they are.
      if (oldAncestor.RhinoId == RotationRefId)
      {
        RotationRefId = newAncestor.RhinoId;
        return true;
      }

      // The parameter is remapped before the node is re-parented, while the old ancestor is still
      // linked.
      SelectedParam = MathHelper.Reparametrize(SelectedParam, oldAncestor, newAncestor, reverse);
      oldAncestor.RemoveDependent(this);
      newAncestor.AddChild(this);

      Curve? oldGeo = oldAncestor.GetCachedCurve();
      if (oldGeo == null)
        return false;

      Curve? newGeo = newAncestor.GetCachedCurve();
      if (newGeo == null)
        return false;

      // Re-partialize this line
      PercentPartialStart = MathHelper.ReparametrizePercentage(PercentPartialStart, oldGeo, newGeo, oldAncestor, newAncestor, reverse);
      PercentPartialEnd = MathHelper.ReparametrizePercentage(PercentPartialEnd, oldGeo, newGeo, oldAncestor, newAncestor, reverse);

      return true;
    }

    public override Curve? GetFullCurve()
    {
      Point3d rotationCenter = RotationCenter;
      if (RotationRefId != Guid.Empty)
      {
        Curve? refGeom = NodeRegistry.Get(DocId, RotationRefId)?.GetCachedCurve();
        if (refGeom == null)
        {
          Logger.Error("Couldn't retrieve rotation reference curve");
          return null;
        }

        rotationCenter = RotationUseStart ? refGeom.PointAtStart : refGeom.PointAtEnd;
      }

      Curve parentGeom = GetParentGeometry("", true);
      TransformUtils.Data data = new TransformUtils.Data()
      {
        Translation = Translation,
        Rotation = Rotation,
        RotationCenter = rotationCenter,
        Scale = Scale,
        ScaleCenter = ScaleCenter,
      };

      return TransformUtils.CreateFullGeometry(parentGeom, data);
    }

    #endregion

    #region Partialization

    /// <summary>
    /// Set an interval representing the partialization of this line.
    /// 
    /// The partialization is processed within the current chosen size.
    /// </summary>
    /// <param name="startParam">Starting param</param>
    /// <param name="endParam">Ending param</param>
    /// <returns>True if the partialization was actually set</returns>
    public override bool SetPartialization(double startParam, double endParam)
    {
      // The parameters are stored as length percentages, so the cut keeps its relative place when
      // the line changes size.
      return FromParamToPercentage(startParam, endParam, out m_percentagePartialStart, out m_percentagePartialEnd);
    }

    /// <summary>
    /// Get the partialization param of this line, in the current chosen size.
    /// </summary>
    /// <param name="startParam">Starting param (0 if unpartialized)</param>
    /// <param name="endParam">Ending param (max if unpartialized)</param>
    /// <returns>True if the line is partialized, false otherwise</returns>
    public override bool GetPartializationParams(out double startParam, out double endParam)
    {
      // If either percentage is unset, the line counts as unpartialized and the base range is
      // returned.
      if (m_percentagePartialEnd < 0 || m_percentagePartialStart < 0)
        return base.GetPartializationParams(out startParam, out endParam);

      Curve geo = GetFullCurve();
      // Percentages are normalized lengths along the full, uncut transformed curve. For example,
      // 0.25 is the parameter at a quarter of its length.
      geo.NormalizedLengthParameter(m_percentagePartialStart, out startParam);
      geo.NormalizedLengthParameter(m_percentagePartialEnd, out endParam);
      return true;
    }

    #endregion

    /// <summary>
    /// Create a shallow clone of the node (without rhino object).
    /// </summary>
    /// <returns>Copy of the node.</returns>
    protected override DependantNode CloneNode()
    {
      // The clone is created under the same parent and registered as its child. The Rhino object
      // is created later, on evaluation.
      TransformNode node = TransformNode.Create(NodeRegistry.Get(DocId, ParentObjectId));
      node.PercentPartialEnd = PercentPartialEnd;
      node.PercentPartialStart = PercentPartialStart;
      TransformUtils.CopyData(this, node);

      return node;
    }

    protected internal override bool FillWithPreview(ref Dictionary<Guid, Curve?> previewDict)
    {
      // The preview can only be built once the parent's preview is already in the dictionary, so
      // callers must fill parents first.
      if (previewDict.ContainsKey(ParentObjectId))
      {
        previewDict[RhinoId] = CreateGeometry(previewDict[ParentObjectId], "");
        return true;
      }
      else
      {
        return false;
      }
    }

    public override NodeSemantic GetNodeSemantic()
    {
      const NodeSemantic transform = NodeSemantic.Transform;
      PatternNode? parentNode = NodeRegistry.Get(DocId, ParentObjectId);
      if (parentNode == null)
        return transform;

      NodeSemantic parentNodeSem = parentNode.GetNodeSemantic();
      // The transform adds the vector-transform flag to whatever semantics the parent already
      // carries.
      return parentNodeSem | transform;
    }

    public override GeometryUnion CreateGeometryForSemantic(GeometrySemantic semantic, string size)
    {
      PatternNode parentNode = NodeRegistry.Get(DocId, ParentObjectId);
      GeometryUnion sub = parentNode.CreateGeometryForSemantic(semantic, size);

      Point3d rotationCenter = RotationCenter;
      if (RotationRefId != Guid.Empty)
      {
        PatternNode? refNode = NodeRegistry.Get(DocId, RotationRefId);
        if (refNode == null)
          return GeometryUnion.Invalid;

        Curve? refGeom = refNode.GetCachedCurve(size);
        rotationCenter = RotationUseStart ? refGeom.PointAtStart : refGeom.PointAtEnd;
      }

      TransformUtils.Data data = new TransformUtils.Data()
      {
        Translation = Translation,
        Rotation = Rotation,
        RotationCenter = rotationCenter,
        Scale = Scale,
        ScaleCenter = ScaleCenter,
      };

      bool success = sub.Transform(data);
      return success ? sub : GeometryUnion.Invalid;
    }
  }
}
