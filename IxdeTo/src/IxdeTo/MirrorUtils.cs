/*
 * Builds mirrored copies of notches, smooth corners and multi-marker lines across a chosen mirror
 * curve. AcquireMirroredNode is the shared first step: it returns the node itself when it is the
 * mirror line, reuses an existing dependent MirrorNode on the same line, or creates, evaluates and
 * registers a new one, reporting through wasCreated whether it made it. MirrorNotch and
 * MirrorSmooth acquire the mirrored ancestors first and then build the feature on them; when a
 * later step fails they delete only the ancestors this call created, so mirrors that already
 * existed stay. A successful result is registered in NodeRegistry and selected in the document.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using YamlDotNet.Serialization;

namespace IxdeTo
{
  public static class MirrorUtils
  {

    /// <summary>
    /// LostObjectConnection detaches the node first; the Rhino object is deleted only when RhinoId
    /// is set, since Guid.Empty means nothing was added to the document.
    /// </summary>
    private static void CleanAndDeleteNode(PatternNode node, RhinoDoc doc)
    {
      node.LostObjectConnection(doc);
      if(node.RhinoId != Guid.Empty)
      {
        Utility.DeleteRhinoObject(doc, node.RhinoId);
      }
    }
    /// <summary>
    /// outNotch is null when an ancestor can't be mirrored, but once the notch is created it stays
    /// assigned, so after a failed evaluation it is non-null yet disconnected.
    /// </summary>
    public static bool MirrorNotch(RhinoDoc doc, NotchNode notchtomirr, CurveObject mirrorline, out NotchNode outNotch)
    {
      PatternNode parent = NodeRegistry.Get(doc, notchtomirr.ParentObjectId);
      outNotch = null;
      bool wasCreatedNodeToMirr;
      PatternNode nodeToMirr = AcquireMirroredNode(doc, parent, mirrorline, out wasCreatedNodeToMirr);
      if(nodeToMirr == null)
        return false;


      PatternNode intersectToMirr = null;
      PatternNode intersecting = null;
      // Starts true; a distance notch leaves intersectToMirr null, and the null check in the
      // failure path keeps it from cleaning anything.
      bool wasCreatedIntersectToMirr = true;

      Curve lineCurve = parent.GetCachedCurve("");
      Curve mirroredLineCurve = nodeToMirr.GetCachedCurve("");

      // Both the notched line and the line it intersects are mirrored across the same axis, and
      // the new notch points at the mirrored intersecting line; Flip is copied unchanged here,
      // whereas the distance branch inverts it.
      if (notchtomirr.Kind == NotchNode.Sort.Intersection)
      {
        intersecting = NodeRegistry.Get(doc, notchtomirr.IntersectingObject);
        intersectToMirr = AcquireMirroredNode(doc, intersecting, mirrorline, out wasCreatedIntersectToMirr);
        if (intersectToMirr == null)
        {
          // At this point only the mirrored parent may have been created by this call, so it is
          // the only node removed.
          if(wasCreatedNodeToMirr)
          {
            CleanAndDeleteNode(nodeToMirr, doc);
          }
          return false;
        }

        outNotch = NotchNode.Create(nodeToMirr, NotchNode.Sort.Intersection);
        outNotch.IntersectingObject = intersectToMirr.RhinoId;
        outNotch.IntersectionHint = notchtomirr.IntersectionHint;
        outNotch.Shape = notchtomirr.Shape;
        outNotch.Width = notchtomirr.Width;
        outNotch.Height = notchtomirr.Height;
        outNotch.SmoothRadius = notchtomirr.SmoothRadius;
        outNotch.Flip = notchtomirr.Flip;
      }
      else
      {
        Curve temp = parent.GetCachedCurve("");

        outNotch = NotchNode.Create(nodeToMirr, NotchNode.Sort.Distance);
        outNotch.ActualDistance = notchtomirr.ActualDistance;
        outNotch.DistanceFromStart = notchtomirr.DistanceFromStart;
        outNotch.Shape = notchtomirr.Shape;
        outNotch.Width = notchtomirr.Width;
        outNotch.Height = notchtomirr.Height;
        outNotch.SmoothRadius = notchtomirr.SmoothRadius;
        outNotch.Flip = !notchtomirr.Flip;
      }

      if(!outNotch.EvaluateNode(""))
      {
        if(wasCreatedNodeToMirr)
        {
          CleanAndDeleteNode(nodeToMirr, doc);
        }

        if(wasCreatedIntersectToMirr && intersectToMirr != null)
        {
          CleanAndDeleteNode(intersectToMirr, doc);
        }

        outNotch.LostObjectConnection(doc);
        return false;
      }

      // Registration happens only after a successful evaluation, so a failed notch never enters
      // NodeRegistry.
      NodeRegistry.RegisterNode(outNotch);
      doc.Objects.Select(outNotch.RhinoId);
      return true;
    }

    /// <summary>
    /// Mirrors both curves of the corner, then duplicates the smooth node and rebinds CurveAId and
    /// CurveBId to the mirrored curves; outSmooth stays null on every failure path.
    /// </summary>
    public static bool MirrorSmooth(RhinoDoc doc, SmoothCornerNode smoothtomirr, CurveObject mirrorline, out SmoothCornerNode outSmooth)
    {
      Guid lineA = smoothtomirr.CurveAId;
      Guid lineB = smoothtomirr.CurveBId;

      PatternNode tempNodeA = NodeRegistry.Get(doc, lineA);
      PatternNode tempNodeB = NodeRegistry.Get(doc, lineB);

      bool wasCreatedA = false;
      bool wasCreatedB = false;

      outSmooth = null;
      PatternNode nodeA = AcquireMirroredNode(doc, tempNodeA, mirrorline, out wasCreatedA);
      if(nodeA == null)
      {
        return false;
      }

      PatternNode nodeB = AcquireMirroredNode(doc, tempNodeB, mirrorline, out wasCreatedB);
      if(nodeB == null)
      {
        if(wasCreatedA)
        {
          CleanAndDeleteNode(nodeA, doc);
        }
        return false;
      }

      // Starts true so a DuplicateNode result that is not a SmoothCornerNode goes straight to the
      // cleanup path.
      bool error = true;
      SmoothCornerNode tempSmooth = smoothtomirr.DuplicateNode() as SmoothCornerNode;
      if(tempSmooth != null)
      {
        error = false;
        tempSmooth.CurveAId = nodeA.RhinoId;
        tempSmooth.CurveBId = nodeB.RhinoId;
        if(!tempSmooth.EvaluateNode(""))
        {
          tempSmooth.LostObjectConnection(doc);
          error = true;
        }
        else
        {
          NodeRegistry.RegisterNode(tempSmooth);
          doc.Objects.Select(tempSmooth.RhinoId);
        }
      }

      // Cleanup removes only the mirrored curves this call created.
      if(error)
      {
        if(wasCreatedA)
        {
          CleanAndDeleteNode(nodeA, doc);
        }

        if(wasCreatedB)
        {
          CleanAndDeleteNode(nodeB, doc);
        }

        RhinoApp.WriteLine(I18n.Tr("Couldn't mirror the smooth properly"));
        return false;
      }

      outSmooth = tempSmooth;


      return true;
    }

    /// <summary>
    /// One MirrorNode is created per sibling id; a failure does not stop the loop, so some siblings
    /// may be mirrored and registered while the method still returns false.
    /// </summary>
    public static bool MirrorMultiMarker(RhinoDoc doc, MarkerNode markerNode, CurveObject mirrorline)
    {
      bool error = false;

      foreach(Guid siblingId in markerNode.Siblings)
      {
        MirrorNode mirroredSibling = MirrorNode.Create(NodeRegistry.Get<MarkerNode>(doc, siblingId), mirrorline);
        if(mirroredSibling.EvaluateNode(""))
        {
          NodeRegistry.RegisterNode(mirroredSibling);
          doc.Objects.Select(mirroredSibling.RhinoId);
        }
        else 
        {
          mirroredSibling.LostObjectConnection(doc);
          error = true;
        }
      }
      if(error)
      {
        RhinoApp.WriteLine(I18n.Tr("Couldn't create some mirror"));
        return false;
      }

      return true;
    }
    public static PatternNode AcquireMirroredNode(RhinoDoc doc, PatternNode nodeToMirror, CurveObject mirrorline, out bool wasCreated)
    {

      // If node to mirror is mirror, no need to create a new one
      if(nodeToMirror.RhinoId == mirrorline.Id)
      {
        // A line mirrored across itself is the same line, so the node is handed back unchanged.
        wasCreated = false;
        return nodeToMirror;
      }

      // Check if node to mirror already has a dependent mirror
      MirrorNode newMirr; 
      // The first dependent MirrorNode using the same mirror line is reused, and
      // SetVisibility(true) shows it again if it was hidden.
      foreach(Guid dependent in nodeToMirror.Dependant)
      {
        MirrorNode dependentMirror = NodeRegistry.Get<MirrorNode>(doc, dependent);
        if(dependentMirror != null && dependentMirror.MirrorLine == mirrorline.Id)
        {
          wasCreated = false;
          // Make sure the mirror is visible
          dependentMirror.SetVisibility(true);
          
          return dependentMirror;
        }
      }

      // Create a new simple mirror from the node to mirror
      newMirr = MirrorNode.Create(nodeToMirror, mirrorline);
      // On a failed evaluation the new node is disconnected and null is returned with wasCreated
      // false, so callers have nothing of their own to clean up.
      if(newMirr.EvaluateNode(""))
      {
        wasCreated = true;
        NodeRegistry.RegisterNode(newMirr);
        return newMirr;
      }
      
      wasCreated = false;
      newMirr.LostObjectConnection(doc);
      RhinoApp.WriteLine(I18n.Tr("Couldn't create mirrored ancestor"));
      return null;
    }
  }
}
