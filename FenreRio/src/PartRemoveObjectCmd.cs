/*
 * Removes picked annotations, curves and points from the parts selected in the Parts panel, and
 * records what was removed so undo can put it back. Picked objects are split into annotation ids
 * and pattern nodes; each node leaves every selected part it belongs to, along with dependent
 * print box nodes of that same part. When the master part is not visible, removed nodes are hidden
 * as well and listed so undo shows them again. The undo tag holds removed nodes by part name,
 * removed annotation ids by part name, and the hidden nodes.
 */
using IxdeTo;
using IxdeTo.Parts;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using System;
using System.Collections.Generic;

namespace FenreRio
{
  [System.Runtime.InteropServices.Guid("4042aefe-ef9d-459e-b4a1-0604f95411b8")]
  public class PartRemoveObjectCmd : ExceptionSafeCommand
  {
    public PartRemoveObjectCmd()
    {
      _instance = this;
    }

    ///<summary>The only instance of the PartRemoveObjectCmd command.</summary>
    public static PartRemoveObjectCmd Instance { get { return _instance; } }
    static PartRemoveObjectCmd _instance;
    public override string EnglishName { get { return "J_PartRemoveObject"; } }
    protected override string CommandContextHelpUrl => Utility.DocPath + "\\Parts\\partmove.html#remove";

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      uint docId = Utility.GetIdFromDoc(doc);
      // Without a part manager for this document there is nothing to remove from, so the command
      // cancels before prompting.
      if (!PartManager.ExistsForDoc(docId))
        return Result.Cancel;

      PartManager manager = PartManager.AcquireFromDocId(docId);

      IPartPanel panel = JPanels.GetPanel(JPanels.PanelType.Parts, doc) as IPartPanel;
      if (panel == null) return Result.Failure;

      // Entries of this set may be null; the removal loop skips them.
      HashSet<PatternPart> parts = panel.GetSelectedPartNames(manager);
      List<RhinoObject> objs = new List<RhinoObject>();
      using (CustomGetObject go = new CustomGetObject(doc, mode))
      {
        go.SetCommandPrompt(I18n.Tr("Please select objects to remove from the active parts"));
        go.ChangeGeometryFilter(ObjectType.Annotation | ObjectType.Curve | ObjectType.Point);
        // GetMultiple(1, 0) asks for at least one object with no upper limit.
        if (go.GetMultiple(1, 0) != GetResult.Object)
          return Result.Cancel;
        for (int i = 0; i < go.ObjectCount; i++)
          objs.Add(go.ObjectAt(i).Object());
      }
      if (objs.Count == 0)
        return Result.Cancel;

      List<PatternNode> objsAsNodes = new List<PatternNode>();
      List<Guid> annoIds = new List<Guid>();
      foreach (RhinoObject obj in objs)
      {
        // Annotations are not turned into nodes; their ids are matched against each part's
        // annotation list later.
        AnnotationObjectBase annoObj = obj as AnnotationObjectBase;
        if (annoObj != null)
        {
          annoIds.Add(annoObj.Id);
          continue;
        }

        // A point that is not registered as a grade point node is skipped entirely.
        if (obj.ObjectType == ObjectType.Point)
        {
          GradePointNode gp = NodeRegistry.Get<GradePointNode>(doc, obj.Id);
          if (gp is null)
            continue;
          else
            objsAsNodes.Add(gp);
        }

        // Objects for which no node is returned are dropped.
        PatternNode node = NodeRegistry.AcquireNode(doc, obj);
        if (!(node is null))
          objsAsNodes.Add(node);
      }

      // When the master part is not visible, each removed node is also hidden below and added to
      // toShow.
      bool fromRemove = !IxdeTo.Parts.MasterPart.IsVisible(doc);

      Dictionary<string, List<PatternNode>> partNodeRemoved = new Dictionary<string, List<PatternNode>>();
      Dictionary<string, List<Guid>> partAnnoRemoved = new Dictionary<string, List<Guid>>();
      List<PatternNode> toShow = new List<PatternNode>();
      foreach (PatternPart part in parts)
      {
        if (!(part is null))
        {
          // Each non-null selected part is flagged for redraw even if nothing ends up removed from
          // it.
          part.RequiresRedraw = true;
          foreach (PatternNode node in objsAsNodes)
          {
            if (node.BelongToPart(part.Name))
            {
              // Removed items are keyed by part name so undo can get the part back from the
              // manager by name.
              if (partNodeRemoved.ContainsKey(part.Name))
                partNodeRemoved[part.Name].Add(node);
              else
                partNodeRemoved.Add(part.Name, new List<PatternNode>() { node });

              part.RemoveNode(node);
              // Remove dependant nodes
              foreach (Guid dependantId in node.Dependant)
              {
                // Only dependants that are print box nodes and belong to this same part are
                // removed; the list for this part already exists because the node itself was just
                // recorded.
                PrintBoxNode dependant = NodeRegistry.Get<PrintBoxNode>(doc, dependantId);
                if (!(dependant is null) && dependant.BelongToPart(part.Name))
                {
                  part.RemoveNode(dependant);
                  partNodeRemoved[part.Name].Add(dependant);
                }
              }

              if (fromRemove)
              {
                node.SetVisibility(false);
                toShow.Add(node);
              }
            }
          }

          foreach (Guid id in annoIds)
          {
            // RemoveAnnotationObj returns whether the id was removed from this part, so only
            // actual removals are recorded.
            if (part.RemoveAnnotationObj(id))
            {
              if (partAnnoRemoved.ContainsKey(part.Name))
                partAnnoRemoved[part.Name].Add(id);
              else
                partAnnoRemoved.Add(part.Name, new List<Guid>() { id });
            }
          }
        }
      }
      // The tuple type must match the cast in UndoRedo exactly, otherwise the cast there yields
      // null.
      RegisterUndo(doc, "Remove from active parts Undo", Tuple.Create(partNodeRemoved, partAnnoRemoved, toShow));
      doc.Views.Redraw();
      return Result.Success;
    }

    protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
    {
      PartManager manager = PartManager.AcquireFromDoc(doc);
      var dataTuple = tag as Tuple<Dictionary<string, List<PatternNode>>, Dictionary<string, List<Guid>>, List<PatternNode>>;
      Dictionary<string, List<PatternNode>> nodes = dataTuple.Item1;
      Dictionary<string, List<Guid>> annotations = dataTuple.Item2;
      List<PatternNode> toShow = dataTuple.Item3;
      // Undo adds nodes and annotations back and shows the nodes hidden by the command; redo
      // removes them again and hides those nodes. Dependent print box nodes were recorded in the
      // same lists, so they follow the same path.
      if (!isRedo)
      {
        foreach (KeyValuePair<string, List<PatternNode>> kvp in nodes)
        {
          PatternPart part = manager.Acquire(kvp.Key);
          foreach (PatternNode node in kvp.Value)
          {
            part.AddNode(node);
            if (toShow.Contains(node))
              node.SetVisibility(true);
          }
        }
        foreach (KeyValuePair<string, List<Guid>> kvp in annotations)
        {
          PatternPart part = manager.Acquire(kvp.Key);
          foreach (Guid annoId in kvp.Value)
          {
            part.AddAnnotationObj(annoId);
          }
        }
      }
      else
      {
        foreach (KeyValuePair<string, List<PatternNode>> kvp in nodes)
        {
          PatternPart part = manager.Acquire(kvp.Key);
          foreach (PatternNode node in kvp.Value)
          {
            part.RemoveNode(node);
            if (toShow.Contains(node))
              node.SetVisibility(false);
          }
        }
        foreach (KeyValuePair<string, List<Guid>> kvp in annotations)
        {
          PatternPart part = manager.Acquire(kvp.Key);
          foreach (Guid annoId in kvp.Value)
          {
            part.RemoveAnnotationObj(annoId);
          }
        }
      }
    }
  }
}
