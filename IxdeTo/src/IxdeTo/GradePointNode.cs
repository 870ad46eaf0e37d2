namespace IxdeTo;

using System;
using System.Collections.Generic;
using System.Drawing;

using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

using IxdeTo.Grade;


/// <summary>
/// Node that ties a drawn point object to a named grade center; the center name, not the point
/// location, identifies which center it follows.
/// </summary>
public class GradePointNode : PatternNode
{
    internal string CenterName { get; private set; } = "";
    private Point3d m_cachedPosition = Point3d.Unset;
    private bool m_justReplaced;
    private bool m_objReplacing;
    private bool m_objectWasReplaced;

    public GradePointNode() : base((RhinoDoc?)null)
    {
    }

    protected GradePointNode(RhinoDoc doc, Guid externalObj)
        : base(doc, externalObj)
    {
    }

    public static GradePointNode? CreateFromCenter(GradeCenter center, RhinoDoc doc)
    {
        // A fresh point is added only outside document import and only when the center's point is
        // missing; during import the stored id is reused as is.
        if (!NodeUserData.ImportDocument && Utility.FindObject(doc, center.PointId) == null)
        {
            var pointId = doc.Objects.AddPoint(center.Position);
            center.PointId = pointId;
        }

        GradePointNode node = new GradePointNode(doc, center.PointId);
        node.CenterName = center.Name;
        // Seeding the cache here means EvaluateNode keeps the center position instead of reading
        // it back from the point.
        node.m_cachedPosition = center.Position;

        return node;
    }

    public override bool EvaluateNode(string targetSize = "")
    {
        // Get the grade processor to find our center
        var processor = GradeProcessor.FromDocId(DocId);
        var center = processor.GetCenter(CenterName);
        if (center == null)
        {
            Logger.Error("Couldn't find grade center for gradeCenterNode");
            return false;
        }

        // Cleared when the point is snapped back onto an intersection, so the center is not moved
        // to a position it already derives.
        bool reevaluateForConnection = true;

        // Get the document and find our point object
        RhinoDoc doc = GetDoc();

        PointObject? pointObj = Utility.FindObject(doc, center.PointId) as PointObject;
        if (pointObj == null)
        {
            Logger.Error("Couldn't find point for grade center");
            return false;
        }

        if (center is IntersectionGradeCenter intersectionGradeCenter)
        {
            // move the point back onto the intersection position,
            // but not during an undo/redo operation, or else it could create an infinite loop
            if (!Utility.IsUndoRedo())
            {
                // Raised around our own Replace so ObjectReplaced ignores the event this call
                // triggers.
                m_objReplacing = true;
                doc.Objects.Replace(RhinoId, intersectionGradeCenter.Position);
                m_objReplacing = false;
                reevaluateForConnection = false;
                // Replace swaps the document object, so the point is looked up again.
                pointObj = Utility.FindObject(doc, center.PointId) as PointObject;
            }
        }

        // Cache the position (evaluation is derived from the point, not vice versa)
        if (!m_cachedPosition.IsValid)
        {
            m_cachedPosition = pointObj.PointGeometry.Location;
        }

        // Create a dummy curve to satisfy the PatternNode contract.
        // The actual position is stored in the point object itself.
        // Create a small line at the cached position
        Vector3d offset = new Vector3d(0.1, 0, 0);
        List<Point3d> pts = new List<Point3d>();
        pts.Add(m_cachedPosition + offset);
        pts.Add(m_cachedPosition - offset);
        Curve dummyCurve = Curve.CreateInterpolatedCurve(pts, 1);
        CacheCurve(dummyCurve, targetSize);

        // Update point name if not already set
        if (NodeRegistry.Get(DocId, RhinoId) == null)
        {
            pointObj.Attributes.Name = GenerateName();
            pointObj.CommitChanges();
        }

        
        // Dependents are only invalidated after a user edit of the point, not on plain
        // re-evaluation.
        if (m_objectWasReplaced)
        {
            if (reevaluateForConnection)
            {
                processor.MoveCenter(center, m_cachedPosition);
            }
            // we'll touch all the curves of the center
            if (CenterName == GradeCenter.UpperCenterName || CenterName == GradeCenter.SoleCenterName)
            {
                // we'll touch all the children of the center
                foreach (var node in NodeRegistry.GetAllActive<BaseCurveNode>(doc))
                {
                    // XOR keeps upper curves for the upper center and non-upper curves for any
                    // other center; both the upper and sole center reach here.
                    if (node.IsUpper ^ CenterName != GradeCenter.UpperCenterName)
                    {
                        node.ClearGradedCache();
                    }
                }
            }
            else
            {
                // we should touch the links
                foreach (var node in processor.GetAssignedCurve(CenterName, false))
                {
                    node.ClearGradedCache();
                }
            }
        }

        

        return true;
    }

    /// <summary>
    /// get the GradeCenter instance for this point
    /// </summary>
    /// <param name="processor"></param>
    /// <returns></returns>
    public GradeCenter? GetCenter(GradeProcessor? processor = null)
    {
        processor ??= GradeProcessor.FromDocId(DocId);
        return processor.GetCenter(CenterName);
    }

    /// <summary>
    /// A connection lost right after a user replace is expected, so the node stays valid.
    /// </summary>
    public override void LostObjectConnection(RhinoDoc doc)
    {
        if (m_objectWasReplaced)
        {
            return;
        }
        
        IsValid = false;
    }

    protected override Color ExtractNodeColor()
    {
        return NodeSettings.GradingCenterColor;
    }

    protected internal override string GenerateName()
    {
        return CenterName;
    }

    protected internal override void ObjectReplaced(RhinoDoc doc, RhinoObject oldObject, RhinoObject newObject)
    {
        // m_justReplaced blocks the second replace notification until ObjectRestored clears it.
        if (m_objReplacing || m_justReplaced)
        {
            return; // ignore replaces caused by us or the operations that were just done
        }
        
        m_objectWasReplaced = true;
        // Cleared by the next ObjectRestored, which then returns early once.
        m_justReplaced = true; // will be removed on the first check if it was replaced up to the ObjectRestored
        
        // If the point object itself was moved/modified, we need to update our cached position
        // and re-evaluate dependent nodes
        PointObject? pointObj = newObject as PointObject;
        m_cachedPosition = pointObj.PointGeometry.Location;
        EvaluateNode("");
    }

    internal override void ObjectDeleted(RhinoDoc doc, RhinoObject obj)
    {
        if (m_objReplacing || m_justReplaced)
        {
            return; // ignore deletes caused by us or the operations that were just done
        }
        
        // The delete half of a replace must not register the node for deletion.
        if (m_objectWasReplaced)
        {
            return;
        }

        DeleteChecker.Get().AddNode(obj, doc);
        base.ObjectDeleted(doc, obj);
    }
    
    internal override void ObjectRestored(RhinoDoc doc)
    {
        // The restore that follows a replace only consumes the flag.
        if (m_justReplaced)
        {
            m_justReplaced = false;
            return; // we are just restoring right after an Object Replace: no need to do anything
        }
        
        if (m_objectWasReplaced)
        {
            return;
        }
        
        base.ObjectRestored(doc);
    }

    protected internal override void RelinkAncestor(PatternNode node)
    {
        Logger.Error("RelinkAncestor of GradePointNode");
        throw new NotImplementedException();
    }

    protected internal override void UnlinkFromAncestor(PatternNode node)
    {
        Logger.Error("UnlinkAncestor of GradePointNode");
        throw new NotImplementedException();
    }

    public override Curve? GetFullCurve()
    {
        throw new NotImplementedException();
    }

    protected internal override void RestoredObjectConnection(RhinoDoc doc)
    {
        // The restore that ends a user replace resets the flag instead of revalidating the node.
        if (m_objectWasReplaced)
        {
            m_objectWasReplaced = false; // we just manually restored it, previously killed
            // so we should not invalidate this node.
            return;
        }

        IsValid = true;
    }

    public override void SetVisibility(bool isVisible)
    {
        base.SetVisibility(isVisible);
        GradeCenter? center = GetCenter();
        if (center != null)
        {
            center.IsVisible = isVisible;
        }
    }

    /// <summary>
    /// Promote this node to the Sole center, thereby making the entire curve gradeable.
    /// </summary>
    public void PromoteToSoleCenter()
    {
        // Only the name changes; the cached position and point are untouched until the next
        // evaluation.
        CenterName = GradeCenter.SoleCenterName;
    }

    internal override void CleanupTransientStates()
    {
        m_objectWasReplaced = false;
    }

    internal override bool HasCircularDependancy()
    {
        return false;
    }

    protected internal override void Read(IInputArchive archive, uint version)
    {
        // The base data is read first, so the order must mirror Write.
        base.Read(archive, version);
        
        // the grade center name has precedence onto the location point of the grade point node
        CenterName = archive.ReadString(); 
    }

    protected internal override void Write(IOutputArchive archive, uint version)
    {
        base.Write(archive, version);
        archive.WriteString(CenterName);
    }

    public override NodeSemantic GetNodeSemantic()
    {
        return NodeSemantic.GradeCenter;
    }

    public override GeometryUnion CreateGeometryForSemantic(GeometrySemantic semantic, string size)
    {
        return GeometryUnion.Invalid;
    }
}
