using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using Eto.Drawing;
using NotchNode = IxdeTo.NotchNode;
#if (RHINO_Mac)
using Eto.Mac.Drawing;
#elif (RHINO_Win)
using Eto.WinForms.Drawing;
#endif

namespace IxdeTo
{
  public class MirrorNode : DependantNode
  {

    private AncestorRef m_mirrorLine = new AncestorRef(Guid.Empty, null);
    // Percentage values describing a partial mirror
    private double m_percentagePartialStart = -1;
    private double m_percentagePartialEnd = -1;

    public MirrorNode() : base (null) { }
    internal MirrorNode(RhinoDoc doc) : base(doc) { }

    public static MirrorNode Create(PatternNode parent, CurveObject mirrorLine)
    {
      MirrorNode newNode = new MirrorNode(parent.GetDoc());
      newNode.MirrorLine = mirrorLine.Id;

      parent.AddChild(newNode);
      return newNode;
    }

    public Guid MirrorLine
    {
      get { return m_mirrorLine.Get(); }
      set { m_mirrorLine.Set(value, this); }
    }

    public double PercentPartialStart
    {
      get { return m_percentagePartialStart; }
      set { m_percentagePartialStart = value; }
    }

    public double PercentPartialEnd
    {
      get { return m_percentagePartialEnd; }
      set { m_percentagePartialEnd = value; }
    }

    public Curve CreateGeometry(Curve lineToMirror, Curve mirrorLine)
    {
      Curve fullMirroredLine = CreateFullGeometry(lineToMirror, mirrorLine);

      if(m_percentagePartialStart > 0 || m_percentagePartialEnd > 0)
      {
        return CreatePartializedGeometry(fullMirroredLine, m_percentagePartialStart, m_percentagePartialEnd);
      }

      return fullMirroredLine;

    }
    private Curve CreateFullGeometry(Curve lineToMirror, Curve mirrorLine)
    {
      return GeometryUtility.CreateMirroredCurve(lineToMirror, mirrorLine);
    }


    public override bool EvaluateNode(string size = "")
    {
      RhinoDoc doc = GetDoc();
      // Find parent geometry
      RhinoObject obj = Utility.FindObject(doc, ParentObjectId);
      if (obj == null)
      {
        Logger.Error("Cannot retrieve parent object for mirror");
        return false; // Previews cannot do anything if the parent geometry is not available
      }

      PatternNode parentNode = NodeRegistry.AcquireNode(doc, obj, false);
      if (parentNode == null)
      {
        Logger.Error("Cannot retrieve node for mirror");
        return false;
      }

      // Find Mirror Line
      RhinoObject mirroredObject = Utility.FindObject(doc, MirrorLine);
      if (mirroredObject == null)
      {
        Logger.Error("Cannot retrieve object to mirror");
        return false;
      }

      PatternNode lineNode = NodeRegistry.AcquireNode(doc, mirroredObject, false);
      if (lineNode == null)
      {
        Logger.Error("Cannot retrieve node to mirror");
        return false;
      }
      Curve parentCurve = parentNode.GetPureCachedCurve(size);
      if (parentCurve == null)
        return false;
      Curve newObj = CreateGeometry(parentCurve, lineNode.GetPureCachedCurve(size));

      // Everything required for mirroring found, perform the mirror transform
      if (newObj != null)
      {
        // This mirror has never been committed.
        if (RhinoId == Guid.Empty)
        {
          // Create attributes
          ObjectAttributes finalAttributes = obj.Attributes.Duplicate();
          finalAttributes.ColorSource = ObjectColorSource.ColorFromObject;
          finalAttributes.ObjectColor = GetDefaultNodeColor();
          finalAttributes.Name = GenerateName();
          finalAttributes.RemoveFromAllGroups();
          // Link the new line to the old line
          RhinoId = AddCurve(doc, newObj, finalAttributes, size);
          // Remove the old line from the parent geometry
          parentNode.ReplaceChild(this, Guid.Empty);
          lineNode.ReplaceDependent(this, Guid.Empty);
        }
        // This mirror already exists, modify the geometry
        else
        {
          ReplaceCurve(doc, RhinoId, newObj, size);
        }
        // Grouping so the layers always stay mirrored
        if (string.IsNullOrEmpty(size))
        {
          MarkerNode parentMarker = parentNode as MarkerNode;
          if (parentMarker != null && parentMarker.Siblings.Count != 0 && !(doc.Objects.Find(RhinoId)?.GroupCount > 0))
          {
            int groupId = -1;
            foreach (Guid sibling in parentMarker.Siblings)
            {
              PatternNode siblingNode = NodeRegistry.Get(doc, sibling);
              if (siblingNode != null)
              {
                foreach (Guid node in siblingNode.Dependant)
                {
                  // Must have the same mirror line as siblings mirror dependant
                  MirrorNode dependentMirror = NodeRegistry.Get<MirrorNode>(doc, node);
                  if (dependentMirror != null && dependentMirror.MirrorLine == MirrorLine)
                  {
                    RhinoObject rhinoObj = doc.Objects.Find(dependentMirror.RhinoId);
                    if (rhinoObj?.GroupCount > 0)
                    {
                      groupId = rhinoObj.GetGroupList()[0];
                      break;
                    }
                  }
                }

                if (groupId != -1)
                {
                  break;
                }
              }
            }

            if (groupId == -1)
            {
              groupId = doc.Groups.Add();
            }
            doc.Groups.AddToGroup(groupId, RhinoId);
          }
        }
      }
      else
      {
        Logger.Error("Mirror.CreateGeometry failed and returned null");
        return false;
      }

      EvaluateChildren(doc, size);
      return true;
    }
    protected internal override void Read(IInputArchive archive, uint version)
    {
      base.Read(archive, version);

      m_percentagePartialStart = archive.ReadDouble();

      if(m_percentagePartialStart > 1 || m_percentagePartialStart < 0)
      {
        m_percentagePartialStart = -1;
      }
      
      m_percentagePartialEnd = archive.ReadDouble();
      
      if(m_percentagePartialEnd > 1 || m_percentagePartialEnd < 0)
      {
        m_percentagePartialEnd = -1;
      }

      if(Rhino.RhinoMath.EpsilonEquals(m_percentagePartialEnd, m_percentagePartialStart, 0.01))
      {
        // No window
        m_percentagePartialEnd = -1;
        m_percentagePartialStart = -1;
      }


      MirrorLine = archive.ReadGuid();
    }
    protected internal override void Write(IOutputArchive archive, uint version)
    {
      base.Write(archive, version);

      archive.WriteDouble(PercentPartialStart);
      archive.WriteDouble(PercentPartialEnd);
      archive.WriteGuid(MirrorLine);
    }

    protected override System.Drawing.Color ExtractNodeColor()
    {
      return NodeSettings.MirrorColor;
    }
    protected internal override string GenerateName()
    {
      if (ProgressiveId == -1)
      {
        SetProgressiveId();
      }
      return I18n.Tr($"mirrored line") + " (" + ProgressiveId.ToString() + ")";
    }
    protected override void FillWithSpecificAncestors(List<PatternNode> ancestors)
    {
      PatternNode mirrorNode = NodeRegistry.Get(this.DocId, MirrorLine);
      if (mirrorNode != null)
      {
        ancestors.Add(mirrorNode);
      }
    }
    protected internal override bool UpdateAncestors(Dictionary<Guid, Guid> idMap)
    {
      bool result = true;
      if (idMap.ContainsKey(ParentObjectId))
      {
        ParentObjectId = idMap[ParentObjectId];
      }
      else if (!idMap.ContainsValue(ParentObjectId))
      {
        result = false;
      }
      
      if (idMap.ContainsKey(MirrorLine))
      {
        MirrorLine = idMap[MirrorLine];
      }
      else if (!idMap.ContainsValue(MirrorLine))
      {
        result = false;
      }

      return result;
    }

    protected override bool ExecuteReplacement(PatternNode oldAncestor, PatternNode newAncestor, ReplacementType type)
    {
      if (oldAncestor.RhinoId == ParentObjectId)
      {
        if (oldAncestor.RhinoId != MirrorLine)
        {
          oldAncestor.RemoveDependent(this);
        }
        if (newAncestor.RhinoId != MirrorLine)
        {
          newAncestor.AddChild(this);
        }

        Curve oldCurve = oldAncestor.GetCachedCurve("");
        if (oldCurve == null)
        {
          return false;
        }

        Curve newCurve = newAncestor.GetCachedCurve("");
        if (newCurve == null)
        {
          return false;
        }

        bool IsJoin = type == ReplacementType.Join;

        PercentPartialStart = MathHelper.ReparametrizePercentage(PercentPartialStart, oldCurve, newCurve, oldAncestor, newAncestor, IsJoin);
        PercentPartialEnd = MathHelper.ReparametrizePercentage(PercentPartialEnd, oldCurve, newCurve, oldAncestor, newAncestor, IsJoin);
      }
      else if (oldAncestor.RhinoId == MirrorLine)
      {
        if (oldAncestor.RhinoId != ParentObjectId)
        {
          oldAncestor.RemoveDependent(this);
        }
        if (newAncestor.RhinoId != ParentObjectId)
        {
          newAncestor.AddDependent(this);
        }
        MirrorLine = newAncestor.RhinoId;
      }

      return true;
    }

    public override Curve GetFullCurve()
    {

      Curve fullCurve = null;
      var parentCurve = GetParentGeometry("", true);
      var mirrorLine = Utility.FindObject(GetDoc(), MirrorLine);
      if (parentCurve != null && mirrorLine != null)
      {
        Curve mirrorCurve = mirrorLine.Geometry as Curve;
        fullCurve = CreateFullGeometry(parentCurve, mirrorCurve);
      }

      return fullCurve;
    }
    public override bool SetPartialization(double startParam, double endParam)
    {
      return FromParamToPercentage(startParam, endParam, out m_percentagePartialStart, out m_percentagePartialEnd);
    }
    public override bool GetPartializationParams(out double startParam, out double endParam)
    {
      if(m_percentagePartialEnd < 0 || m_percentagePartialStart < 0)
      {
        return base.GetPartializationParams(out startParam, out endParam);
      }

      Curve curve = GetFullCurve();
      curve.NormalizedLengthParameter(m_percentagePartialStart, out startParam);
      curve.NormalizedLengthParameter(m_percentagePartialEnd, out endParam);

      return true;
    }
    protected override DependantNode CloneNode()
    {
      var mirrLine = Utility.FindObject(GetDoc(), MirrorLine);
      MirrorNode res = Create(NodeRegistry.Get(DocId, ParentObjectId), mirrLine as CurveObject);
      res.PercentPartialStart = PercentPartialStart;
      res.PercentPartialEnd = PercentPartialEnd;
      return res;
    }
    public bool IsMirroredNotch()
    {
      var parentObj = GetParentObject(GetDoc());
      if (parentObj == null)
      {
        return false;
      }

      if (NodeRegistry.Get<NotchNode>(DocId, parentObj.Id) != null)
      {
        return true;
      }

      return false;
    }

    internal override void ParentLinetypeChanged(RhinoObject parent, ObjectLinetypeSource source, int linetypeIndex)
    {
      if (parent.Id == MirrorLine)
      {
        // Don't change the linetype of the mirroring axis
        return;
      }
      var obj = Utility.FindObject(parent.Document, RhinoId);
      obj.Attributes.LinetypeSource = source;
      obj.Attributes.LinetypeIndex = linetypeIndex;
      obj.CommitChanges();
    }

    protected internal override bool FillWithPreview(ref Dictionary<Guid, Curve> previewDict)
    {
      Curve mirror;
      Curve target;

      if (previewDict.ContainsKey(MirrorLine))
      {
        mirror = previewDict[MirrorLine];
      }
      else
      {
        PatternNode mirrorNode = NodeRegistry.Get(this.DocId, MirrorLine);
        if (mirrorNode == null)
        {
          return false;
        }
        mirror = mirrorNode.GetCachedCurve("");
      }

      if (previewDict.ContainsKey(ParentObjectId))
      {
        target = previewDict[ParentObjectId];
      }
      else
      {
        PatternNode parentNode = NodeRegistry.Get(this.DocId, ParentObjectId);
        if (parentNode == null)
        {
          return false;
        }
        target = parentNode.GetCachedCurve("");
      }

      previewDict[RhinoId] = CreateGeometry(target, mirror);
      return true;
    }

    public override NodeSemantic GetNodeSemantic()
    {
      NodeSemantic sem = NodeSemantic.Mirror;

      PatternNode parent = NodeRegistry.Get(DocId, ParentObjectId);
      if (parent == null)
        return sem;

      return parent.GetNodeSemantic() | sem;
    }

    public override GeometryUnion CreateGeometryForSemantic(GeometrySemantic semantic, string size)
    {
      GeometryUnion parentUnion = NodeRegistry.Get(DocId, ParentObjectId).CreateGeometryForSemantic(semantic, size);
      PatternNode mirrorLine = NodeRegistry.Get(DocId, MirrorLine);
      if (mirrorLine == null)
      {
        return GeometryUnion.Invalid;
      }

      Curve mirrorCurve = mirrorLine.GetCachedCurve(size);
      if (parentUnion.Transform(GeometryUtility.CreateMirrorTransform(mirrorCurve)))
      {
        return parentUnion;
      }

      return GeometryUnion.Invalid;
    }
  }
}
