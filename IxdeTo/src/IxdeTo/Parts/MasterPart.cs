using System.Collections.Generic;
using System.Linq;
using System;

using Eto.Forms;
using Eto.Drawing;

using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Display;
using Rhino.Input;
using Rhino.Collections;
using Rhino.Input.Custom;
using Rhino.UI;

namespace IxdeTo.Parts
{
  public static class MasterPart
  {
    /// <summary>
    /// Fill a given hash set of Guid with the IDs of nodes generating a pattern line
    /// Makes sure to select elements inside anti-line constructions and generating line
    /// only when required
    /// </summary>
    /// <param name="generatingLines">Hashset to be filled</param>
    /// <param name="patternPart">PatternPart to search in</param>
    private static void FillHashSet(ref HashSet<PatternNode> generatingLines, PatternPart patternPart)
    {
      IEnumerable<PatternNode> x = patternPart.GetGeneratingLines();
      foreach (var l in x)
      {
        generatingLines.Add(l);
      }
    }

    /// <summary>
    /// Fill a given hashset with the object IDs of the Annotations of a Part
    /// </summary>
    /// <param name="annotationObj">Hashset to be filled</param>
    /// <param name="patternPart">PatternPart to search in</param>
    private static void FillAnnotationHashSet(ref HashSet<Guid> annotationObj, PatternPart patternPart)
    {
      IEnumerable<Guid> x = patternPart.GetValidAnnotations();
      foreach (var l in x)
      {
        annotationObj.Add(l);
      }
    }

    /// <summary>
    /// Extracts all RhinoObjects belonging to our parts. This include geometry and annotations
    /// </summary>
    /// <returns>The objects belonging to our parts</returns>
    public static List<Rhino.DocObjects.RhinoObject> GatherObjects(RhinoDoc doc, HashSet<PatternNode> genLines = null, List<PrintBoxNode> printBoxesList = null, List<HatchNode> hatchList = null)
    {
      bool showGeneratingLines = false;

      List<string> partNames = new List<string>();

      // The caller's set is filled in place, so Toggle can later show these same generating lines
      // again.
      HashSet<PatternNode> generatingLinesObj = genLines != null ? genLines : new HashSet<PatternNode>();
      HashSet<Guid> annotationObj = new HashSet<Guid>();

      var docId = Utility.GetIdFromDoc(doc);
      var partManager = PartManager.AcquireFromDocId(docId);
      if (PartManager.ExistsForDoc(docId))
      {
        showGeneratingLines = partManager.ShowGeneratingLines;
        foreach (var part in partManager)
        {
          if (!part.IsActive)
          {
            continue;
          }

          // Every active part's name is collected, including non-pattern parts, so their geometry
          // is also left out.
          partNames.Add(part.Name);

          if (!(part is PatternPart))
          {
            continue;
          }

          var patternPart = part as PatternPart;

          FillAnnotationHashSet(ref annotationObj, patternPart);

          if (showGeneratingLines)
          {
            FillHashSet(ref generatingLinesObj, patternPart);
          }
        }
      }

      // We should exclude images too
      var objectList = new List<RhinoObject>();
      // Locked and hidden objects are listed too, so hidden objects can be found and shown again.
      var objects = doc.Objects.FindByFilter(new ObjectEnumeratorSettings { LockedObjects = true, HiddenObjects = true, NormalObjects = true });

      var imageIds = new HashSet<int>();
      var imageLayer = doc.Layers.FindName("Background image");
      if (imageLayer != null)
      {
        // Objects are matched by layer index, so only objects on direct child layers of the
        // background image layer are left out.
        var children = imageLayer.GetChildren();
        if (children != null)
        {
          foreach (var child in children)
          {
            imageIds.Add(child.Index);
          }
        }
      }

      foreach (var obj in objects)
      {
        var node = NodeRegistry.Get(docId, obj.Id);
        if (node == null)
        {
          // try to see if we find it via the multi-object selection
          // e.g. some of our geomtry might be closed curves which got unioned 
          // into one curve object
          node = MultiObjectUserData.GetMultiObjectNode(obj);
        }

        bool take = true;
        if (node != null)
        {
          // Continue if this object belongs to one of our parts
          for (int i = 0; i < partNames.Count; ++i)
          {
            if (node.BelongToPart(partNames[i]))
            {
              take = false;
              break;
            }
          }

          if (showGeneratingLines && generatingLinesObj.Contains(node))
          {
            take = false;
          }

          {
            var printBoxNode = node as PrintBoxNode;
            if (printBoxNode != null)
            {
              if (!partManager.ShowPrintBoxes)
              {
                take = false;
              }

              if (printBoxesList != null)
              {
                // Print boxes are collected whatever their visibility, so Toggle can hide them
                // again once everything is shown.
                printBoxesList.Add(printBoxNode);
              }
            }
          }

          {
            var hatchNode = node as HatchNode;
            if (hatchNode != null && !partManager.ShowHatches)
            {
              take = false;
              if (hatchList != null)
              {
                // Hatches are collected only while they are hidden, unlike print boxes.
                hatchList.Add(hatchNode);
              }
            }
          }
        }
        else
        {
          // otherwise, it might be an annotation
          if (annotationObj.Contains(obj.Id))
          {
            take = false;
          }

          if (imageIds.Contains(obj.Attributes.LayerIndex))
          {
            take = false;
          }
        }

        // Selected objects are never toggled, so the current selection stays untouched.
        if (obj.IsSelected(false) > 0)
        {
          take = false;
        }

        if (take)
        {
          objectList.Add(obj);
        }
      }

      return objectList;
    }

    /// <summary>
    /// Returns whether there is any visible object belonging to at least one of the parts in the given docuement
    /// </summary>
    public static bool IsVisible(RhinoDoc doc)
    {
      List<RhinoObject> returnedObjects = GatherObjects(doc, null);
      foreach (var ro in returnedObjects)
      {
        // Layer + Object
        if (Utility.IsObjectNormal(doc, ro))
        {
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Toggle the visibility of all objects belonging to at least one part in the active document
    /// </summary>
    public static void Toggle(RhinoDoc doc)
    {
      HashSet<PatternNode> generatingLinesObj = new HashSet<PatternNode>();
      List<PrintBoxNode> printBoxList = new List<PrintBoxNode>();
      List<HatchNode> hatchList = new List<HatchNode>();
      List<RhinoObject> gatheredObjects = GatherObjects(doc, generatingLinesObj, printBoxList, hatchList);

      // If any gathered object is showing, everything is hidden; only when none shows is
      // everything shown.
      bool visibility = false;

      foreach (var obj in gatheredObjects)
      {
        // Layer + Object
        if (doc.Layers[obj.Attributes.LayerIndex].IsVisible &&
            obj.Attributes.Mode != ObjectMode.Hidden)
        {
          visibility = true;
          break;
        }
      }

      Func<System.Guid, bool, bool> showHandler = null;
      if (visibility)
      {
        showHandler = doc.Objects.Hide;
      }
      else
      {
        showHandler = doc.Objects.Show;
      }

      var echo = false;
      foreach (var obj in gatheredObjects)
      {
        // Objects on hidden layers are skipped; when the Rhino call returns false, the object mode
        // and visibility are set directly instead.
        if (doc.Layers[obj.Attributes.LayerIndex].IsVisible && !showHandler(obj.Id, echo))
        {
          if (visibility)
            obj.Attributes.Mode = ObjectMode.Hidden;
          else
            obj.Attributes.Mode = ObjectMode.Normal;
          obj.Attributes.Visible = !visibility;
          obj.CommitChanges();
        }
      }

      var docId = Utility.GetIdFromDoc(doc);

      if (PartManager.ExistsForDoc(docId))
      {
        var manager = PartManager.AcquireFromDocId(docId);

        // check also that no part is working along with hidden ones
        foreach (var part in manager.GetActiveParts())
        {
          // After the toggle every active part is marked visible, so parts are not left hidden
          // together with free objects.
          part.IsVisible = true;
        }

        if (manager.ShowGeneratingLines)
        {
          foreach (var generatingLine in generatingLinesObj)
          {
            // Generating lines were left out of the toggle; they are shown again so the display
            // setting still holds.
            doc.Objects.Show(generatingLine.RhinoId, false);
          }
        }

        if (!manager.ShowPrintBoxes)
        {
          foreach(var printbox in printBoxList)
          {
            printbox.SetVisibility(false);
          }
        }

        if (!manager.ShowHatches)
        {
          foreach (var hatchNode in hatchList)
          {
            hatchNode.SetVisibility(false);
          }
        }
      }
    }
  }
}
