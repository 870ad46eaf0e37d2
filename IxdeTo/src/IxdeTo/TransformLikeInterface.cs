/*
 * Declares a listener, identified by a Guid, that is told when a connected pattern node changes.
 * It also declares the property set of a transform-like node: scale with its center, translation,
 * rotation with its center and reference object, a selected parameter, and parent and Rhino ids.
 * Evaluation and geometry calls take an optional size string. The geometry list can be built from
 * either a data bundle or a Transform.
 */
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;
using SimpleJSON;
using System;
using System.Collections.Generic;

namespace IxdeTo
{
    public interface INodeListener
    {
        System.Guid Id { get; }
        void ConnectedNodeChanged(PatternNode patternNode);
    }
    public interface ITransformLike
    {
        double Scale { get; set; }
        Point3d ScaleCenter {  get; set; }
        Vector3d Translation {  get; set; }
        Guid RotationRefId { get; set; }
        bool RotationUseStart { get; set; }
        double Rotation {  get; set; }
        Point3d RotationCenter { get; set; }
        double SelectedParam { get; set; }
        Guid ParentObjectId { get; }
        Guid RhinoId { get; }

        Rhino.RhinoDoc GetDoc();
        bool EvaluateNode(string size = "");
        void LostObjectConnection(Rhino.RhinoDoc doc);
        Curve GetParentGeometry(string size = "", bool applystacking = true);
        List<Curve> CreateGeometryList(TransformUtils.Data data, string size = "");
        List<Curve> CreateGeometryList(Transform xform, string size = "");
    }
}
