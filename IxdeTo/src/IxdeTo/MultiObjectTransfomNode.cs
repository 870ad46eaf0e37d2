/*
 * Turns every curve cached by the parent multi-object node into a transformed copy and returns the
 * copies as a list. The curves come from the parent's pure multi-curve cache. Their translation,
 * rotation and scale go into a Data record, and each curve is passed through CreateFullGeometry.
 * The rotation center is either the stored point or the start or end of a referenced node's cached
 * curve. After base evaluation, a changed RhinoId is re-keyed in both the parent and the
 * rotation-reference node. Read and Write keep the transform fields after the base data, in the
 * same order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Geometry;
using static IxdeTo.TransformUtils;

namespace IxdeTo;

public class MultiObjectTransfomNode : MultiObjectNode, ITransformLike
{
    public MultiObjectTransfomNode() : base(null)
	{
    }

	public MultiObjectTransfomNode(RhinoDoc doc) : base(doc) 
	{
	}

	/// <summary>
	/// The node is added to the parent's children before it is returned.
	/// </summary>
	public static MultiObjectTransfomNode Create(MultiObjectNode parent)
	{
		MultiObjectTransfomNode node = new MultiObjectTransfomNode(parent.GetDoc());
		parent.AddChild(node);
		return node;
	}

	public override bool EvaluateNode(string size = "")
	{
		// The id is captured before base evaluation because that call may assign a new RhinoId,
		// and the old id is needed as the key to replace.
		var oldId = RhinoId;

        // The parent is checked first, so a missing parent fails without running the base
        // evaluation.
        var parentNode = NodeRegistry.Get(DocId, ParentObjectId);
        if (parentNode == null)
        {
            Logger.Error("Cannot retrieve parent node for transformed multi-object");
            return false;
        }
		
		if (base.EvaluateNode(size) == false)
			return false;

		// the id has changed? This means the parent has been replaced, so the id must be replaced
		if(RhinoId != oldId)
		{
			parentNode.ReplaceChild(this, oldId); // We replace the key in the hashtable
			// update rotation ref if needed
			if (m_rotationRef.Isvalid) {
				var refNode = NodeRegistry.Get(DocId, RotationRefId);
				refNode.ReplaceDependent(this, oldId);
			}
		}
		return true;
	}

    public override List<Curve> CreateGeometry(Curve targetCurve = null, string size = "")
	{
		Point3d rotationCenter = RotationCenter;

		// A set rotation reference overrides the stored RotationCenter. RotationUseStart selects
		// the referenced curve's start point, otherwise its end point.
		if(RotationRefId != Guid.Empty)
		{
			var curve = NodeRegistry.Get(DocId, RotationRefId).GetPureCachedCurve(size);
			rotationCenter = RotationUseStart ? curve.PointAtStart : curve.PointAtEnd;
		}
		Data data = new Data 
		{ 
			Translation = Translation, 
			Rotation = Rotation, 
			RotationCenter = rotationCenter
			, Scale = Scale
			, ScaleCenter = ScaleCenter
		};
		return CreateGeometryList(data, size);
    }
    
    /// <summary>
    /// This overload uses a ready Transform instead of a Data record. Otherwise it follows the same
    /// steps: no parent or an empty cache yields null, not an empty list.
    /// </summary>
    public List<Curve> CreateGeometryList(Transform xform, string size = "")
    {
        var parentNode = NodeRegistry.Get<MultiObjectNode>(DocId, ParentObjectId);
        if (parentNode == null)
            return null;
        var oris = parentNode.GetPureMultiCacheCurve(size);

		if (oris == null || oris.Count == 0)
			return null;

		var r = new List<Curve>();
        foreach (var ori in oris)
        {
			r.Add(CreateFullGeometry(ori, xform));
        }
        // The output is reversed, so for parent curves [a, b, c] the result is [c', b', a'].
        r.Reverse();
		return r;
    }

    /// <summary>
    /// Forwards the call with an empty size string.
    /// </summary>
    public List<Curve> CreateGeometryList(Data data)
    {
        return CreateGeometryList(data, "");
    }
    public List<Curve> CreateGeometryList(Data data, string size = "")
	{
        var parentNode = NodeRegistry.Get<MultiObjectNode>(DocId, ParentObjectId);
        if (parentNode == null)
            return null;
        var oris = parentNode.GetPureMultiCacheCurve(size);

		if (oris == null || oris.Count == 0)
			return null;

		var r = new List<Curve>();
		foreach(var ori in oris)
		{
			r.Add(CreateFullGeometry(ori, data));
		}
		r.Reverse();
        
        return r;
	}

    protected internal override void Read(IInputArchive archive, uint version)
	{
		// 1. Read subnodes (call parent class ReadData function)
		base.Read(archive, version);

		// 2. Read xform data
		Translation = archive.ReadVector3d();
		// Each field must be read in exactly the order Write emits it.
		Rotation = archive.ReadDouble();
		RotationCenter = archive.ReadPoint3d();
		SelectedParam = archive.ReadDouble();
		RotationRefId = archive.ReadGuid();
		RotationUseStart = archive.ReadBool();
		// Older archives carry no scale fields, so Scale stays 1 and ScaleCenter stays unset.
		if (version >= Persistency.Version2023R1) {
			Scale = archive.ReadDouble();
			ScaleCenter = archive.ReadPoint3d();
		} 
	}
	protected internal override void Write(IOutputArchive archive, uint version)
	{
		base.Write(archive, version);

		archive.WriteVector3d(Translation);
		archive.WriteDouble(Rotation);
		archive.WritePoint3d(RotationCenter);
		archive.WriteDouble(SelectedParam);
		archive.WriteGuid(RotationRefId);
		archive.WriteBool(RotationUseStart);
		// The scale fields are written whatever version is passed.
		archive.WriteDouble(Scale);
		archive.WritePoint3d(ScaleCenter);
	}

	protected override DependantNode CloneNode()
	{
		// The clone is created under the same parent through Create, which registers it as a
		// child, and then receives this node's data.
		MultiObjectTransfomNode clone = Create(NodeRegistry.Get<MultiObjectNode>(DocId, ParentObjectId));
		CopyData(this, clone);		
		return clone;
	}

    protected override void FillWithSpecificAncestors(List<PatternNode> ancestors)
    {
		// The rotation reference is the only ancestor added beyond those from the base class.
		if(RotationRefId != Guid.Empty)
			ancestors.Add(NodeRegistry.Get(DocId, RotationRefId));
    }

    protected override bool ExecuteReplacement(PatternNode oldAncestor, PatternNode newAncestor, DependantNode.ReplacementType type)
	{
		// For now the only specific anchestor of this node is rotation ref
		if(oldAncestor.RhinoId == RotationRefId)
		{
			RotationRefId = newAncestor.RhinoId;
			return true;
		}
		else
		{
            return base.ExecuteReplacement(oldAncestor, newAncestor, type);
        }
	}

	public override List<DependantNode> GenerateForParentList(List<PatternNode> newParents)
	{
		var r = base.GenerateForParentList(newParents);
		foreach(var parent in newParents)
		{
			// Each new parent gets a TransformNode carrying this node's data. Only nodes that
			// evaluate successfully are registered and added to the result.
			var tNode = TransformNode.Create(parent);
            CopyData(this, tNode);

            if (tNode.EvaluateNode(""))
			{
				NodeRegistry.RegisterNode(tNode, true);
				r.Add(tNode);
			}
		}
		return r;
	}

	protected override Color ExtractNodeColor()
	{
		return NodeSettings.TransformColor;
	}

    protected internal override string GenerateName()
    {
        // A progressive id of -1 means none has been assigned yet, so one is assigned on first
        // use.
        if (ProgressiveId == -1) //To avoid problems (should not happen)
            SetProgressiveId();

        return I18n.Tr("transformed line") + " (" + ProgressiveId.ToString() + ")";
    }

    protected internal override bool FillWithPreview(ref Dictionary<Guid, Curve> previewDict)
	{
		// Adds no preview curves and reports false.
		return false;
	}

	public override NodeSemantic GetNodeSemantic()
	{
		var added = NodeSemantic.Transform;
		var parentNode = NodeRegistry.Get(DocId, ParentObjectId);
		if (parentNode == null)
			return added;
		// The parent's semantic flags are combined with Transform. Without a parent, only
		// Transform is returned.
		return parentNode.GetNodeSemantic() | added;
	}

	public override GeometryUnion CreateGeometryForSemantic(GeometrySemantic semantic, string size)
	{
        var g = NodeRegistry.Get(DocId, ParentObjectId).CreateGeometryForSemantic(semantic, size);
        var rotationCenter = RotationCenter;
        if (RotationRefId != Guid.Empty)
		{
            var node = NodeRegistry.Get(DocId, RotationRefId);
			if (node == null)
				return GeometryUnion.Invalid;
			var refGeometry = node.GetCachedCurve(size);
			rotationCenter = RotationUseStart ? refGeometry.PointAtStart : refGeometry.PointAtEnd;
		}

		// The parent's geometry is translated first and then rotated about the Z axis through the
		// rotation center. A failure in either step returns Invalid.
		if (g.Transform(Transform.Translation(Translation)) &&
			g.Transform(Transform.Rotation(Rotation, Vector3d.ZAxis, rotationCenter)))
            return g;
		return GeometryUnion.Invalid;
	}

    /// <summary>
    /// Holds the rotation-reference id, and Guid.Empty means no reference. The setter passes this
    /// node to the AncestorRef.
    /// </summary>
    AncestorRef m_rotationRef = new AncestorRef(Guid.Empty);
	public Guid RotationRefId { 
		get { return m_rotationRef.Get(); } 
		set { m_rotationRef.Set(value, this); } 
	}
	public double Rotation { get; set; }
    public Point3d RotationCenter { get; set; } = Point3d.Unset;
    public double SelectedParam { get; set; }
	public bool RotationUseStart { get; set; } = true;
    /// <summary>
    /// A default of 1 leaves the size unchanged.
    /// </summary>
    public double Scale { get; set; } = 1;
    public Point3d ScaleCenter { get; set; } = Point3d.Unset;
	public Vector3d Translation { get; set; } = new Vector3d(0, 0, 0);
}
