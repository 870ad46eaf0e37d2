/*
 * Copies selected base curves together with those dependant nodes whose every ancestor is also
 * being copied, then moves the copied curves by a vector the user picks with two points. SafeRun
 * gathers the selection and its dependants, sorts them breadth-first and keeps only dependants
 * whose ancestors are all selected or already accepted. It then asks for a from point and a to
 * point, with a live preview of the moved curves. CopyNodes adds a new document curve for each
 * root, rebuilds each accepted dependant on top of those copies and regroups copied markers.
 * SafeRun finally translates only the root copies that CopyNodes returns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using IxdeTo;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace FenreRio
{
  [System.Runtime.InteropServices.Guid("a628bbde-b5a4-4525-b917-d167ecd4a697")]
  public class CopyWithDependantsCmd : ExceptionSafeCommand
  {
    /// <summary>
    /// Each construction stores itself in _instance, so Instance returns the most recently
    /// constructed command object.
    /// </summary>
    public CopyWithDependantsCmd()
    {
      _instance = this;
    }

    ///<summary>The only instance of the PatternCopyWithDependants command.</summary>
    private static CopyWithDependantsCmd _instance;

    public static CopyWithDependantsCmd Instance
    {
      get { return _instance; }
    }

    ///<returns>The command name as it appears on the Rhino command line.</returns>
    public override string EnglishName
    {
      get { return "J_CopyWithDependants"; }
    }

    protected override string CommandContextHelpUrl
    {
      get { return IxdeTo.Utility.DocPath + @"\Utility\duplicate.html#copy"; }
    }

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      Vector3d translation;
      Point3d pointFrom;

      List<BaseCurveNode> selectedNodes = new List<BaseCurveNode>();
      HashSet<PatternNode> totalNodes;
      // Selection runs inside a NodeLocker built with AllExcept<BaseCurveNode>, which is disposed
      // as soon as the pick ends.
      using (NodeLocker nl = NodeLocker.AllExcept<BaseCurveNode>(doc))
      {
        using (var go = new CustomGetObject(doc, mode))
        {
          go.SetCommandPrompt(I18n.Tr("Please select object to duplicate"));
          // Requires at least one object and sets no upper limit; anything other than an object
          // pick cancels the command before any change is made.
          if (go.GetMultiple(1, 0) != GetResult.Object)
            return Result.Cancel;

          foreach (PatternNode patternObject in go.GetNodes(true))
            selectedNodes.Add(patternObject as BaseCurveNode);
        }
      }
      // Get all the node that will need to be copied
      HashSet<BaseCurveNode> selectedNodeHash = new HashSet<BaseCurveNode>();
      totalNodes = new HashSet<PatternNode>();
      foreach (BaseCurveNode cn in selectedNodes)
      {
        selectedNodeHash.Add(cn);
        // The set merges dependants that several selected curves share, so each one is handled
        // only once.
        totalNodes.UnionWith(cn.GetDependants<DependantNode>(true));
      }
      totalNodes.UnionWith(selectedNodeHash);
      // Get the different nodes ordered in a convenient way so they can be recreated without any issues
      List<PatternNode> sortedTotalNodes = new List<PatternNode>(totalNodes);
      // The filter below relies on this order: a dependant built on another dependant can be
      // accepted only if that parent was already accepted on an earlier pass.
      PatternUtility.SortBreadthFirst(sortedTotalNodes);

      HashSet<DependantNode> depsToCopy = new HashSet<DependantNode>();
      foreach (PatternNode pn in sortedTotalNodes)
      {
        DependantNode depn = pn as DependantNode;
        if (depn != null)
        {
          // We want only those dependents that are dependent only on nodes that are copied
          bool ok = true;
          // Example: a dependant D with a selected ancestor A and an unselected ancestor B is
          // dropped; a dependant E built only on A and D is then dropped too, because D never
          // enters depsToCopy.
          foreach (PatternNode pn2 in depn.GatherAncestors())
          {
            if (!selectedNodeHash.Contains(pn2 as BaseCurveNode) && !depsToCopy.Contains(pn2 as DependantNode))
            {
              ok = false;
            }
          }
          if (ok)
            depsToCopy.Add(depn);
        }
      }

      using (GetPoint gp = new GetPoint())
      {
        gp.SetCommandPrompt(I18n.Tr("Point from"));
        if (gp.Get() != GetResult.Point)
          return Result.Cancel;
        pointFrom = gp.Point();
      }

      // The preview lambda below captures and overwrites translation, so it must be assigned
      // before the lambda is created.
      translation = new Vector3d();
      using (GetPoint gp = new GetPoint())
      {
        gp.SetCommandPrompt(I18n.Tr("Point to"));
        // On each redraw the preview recomputes translation, draws a line from the start point to
        // the cursor and draws a moved copy of each selected root curve; dependants are not
        // previewed.
        gp.DynamicDraw += (sender, evt) =>
        {
          translation = evt.CurrentPoint - pointFrom;
          Color previewColor = NodeSettings.PreviewColor;
          evt.Display.DrawLine(pointFrom, evt.CurrentPoint, Color.Black, IxdeTo.Utility.ScalePixels(1));
          foreach (BaseCurveNode cn in selectedNodes)
          {
            // The cached curve is duplicated so that the translation moves only the preview copy.
            Curve bc = cn.GetCachedCurve("").Duplicate() as Curve;
            bc.Translate(translation);
            evt.Display.DrawCurve(bc, previewColor);
          }
        };

        if (gp.Get() != GetResult.Point)
          return Result.Cancel;
      
        Point3d pointTo = gp.Point();
        // The final vector comes from the accepted point rather than from the last preview frame.
        translation = pointTo - pointFrom;
        Transform xform = Transform.Translation(translation);

        // The true argument replaces each new root object with its moved version instead of adding
        // another copy; dependant copies are not transformed here.
        foreach (BaseCurveNode cn in CopyNodes(doc, depsToCopy, selectedNodeHash))
          doc.Objects.Transform(cn.RhinoId, xform, true);
        doc.Views.Redraw();
        return Result.Success;
      }
    }

    /// <summary>
    /// Common code called by both Duplicate and CopyWithDependants
    /// The depsToCopy are ordered correctly so they can be rebuild from the root nodes
    /// </summary>
    internal static HashSet<BaseCurveNode> CopyNodes(RhinoDoc doc, HashSet<DependantNode> depsToCopy,
      HashSet<BaseCurveNode> rootSet)
    {
      // Maps each original node to its copy; roots are added first, then each dependant once it
      // has been rebuilt, so later dependants can find copies of their ancestors.
      Dictionary<PatternNode, PatternNode> oldToNewMapping = new Dictionary<PatternNode, PatternNode>();
      var totalCopiedNodes = new HashSet<BaseCurveNode>();
      foreach (BaseCurveNode bcn in rootSet)
      {
        // Adds a new document object holding the original's cached curve and acquires its node; if
        // that node is not a BaseCurveNode, the root is left out of the mapping, and any dependant
        // that needs it fails the lookup below.
        Guid newGuid = doc.Objects.Add(bcn.GetCachedCurve(""));
        BaseCurveNode newNode = NodeRegistry.AcquireNode(doc, IxdeTo.Utility.FindObject(doc, newGuid), false) as BaseCurveNode;
        if (newNode != null)
        {
          oldToNewMapping.Add(bcn, newNode);
          totalCopiedNodes.Add(newNode);
        }
      }

      List<PatternNode> sortedDeps = new List<PatternNode>(depsToCopy);
      // HashSet enumeration order is undefined, so the breadth-first sort restores the
      // parent-before-child order that the ancestor lookup needs.
      PatternUtility.SortBreadthFirst(sortedDeps);

      // This will be used to group the rebuilt markers appropriately
      List<Dictionary<Guid, MarkerNode>> markersGroup = new List<Dictionary<Guid, MarkerNode>>();

      foreach (PatternNode pn in sortedDeps)
      {
        DependantNode depn = pn as DependantNode;
        if (depn != null)
        {
          DependantNode newNode = depn.DuplicateNode();
          bool stopProcessing = false;
          // Each ancestor of the original is swapped for its copy without evaluation; the first
          // unmapped or unreplaceable ancestor stops the work for this node.
          foreach (PatternNode ancestor in depn.GatherAncestors())
          {
            if (!oldToNewMapping.ContainsKey(ancestor))
            {
              Logger.Error("Ancestor not mapped");
              stopProcessing = true;
              break;
            }
            if (!newNode.ReplaceAncestorWithoutEvaluation(ancestor, oldToNewMapping[ancestor],
              DependantNode.ReplacementType.Simple))
            {
              Logger.Error("Cannot replace some ancestor");
              stopProcessing = true;
              break;
            }
          }
          // Evaluation runs once, after every ancestor has been replaced. A failed node is neither
          // registered nor mapped, so any dependant built on it also fails the lookup and gets the
          // same message.
          if (stopProcessing || !newNode.EvaluateNode(""))
          {
            RhinoApp.WriteLine(I18n.Tr("Some entities were not properly duplicated"));
          }
          else
          {
            NodeRegistry.RegisterNode(newNode, true);

            MarkerNode mn = pn as MarkerNode;
            if (mn != null)
            {
              MarkerNode newMn = newNode as MarkerNode;
              // Copies of markers are collected into markersGroup so the groups of their parents
              // can be rebuilt once all nodes exist.
              DuplicateNodeCmd.GroupMarkers(markersGroup, mn, newMn);
            }

            oldToNewMapping.Add(depn, newNode);
          }
        }
      }

      // Correctly regroups the markers that were grouped by their parents
      foreach (var group in markersGroup)
      {
        // Each collected dictionary becomes one new document group; null entries are skipped, and
        // each member marker records the group's index.
        int groupIndex = doc.Groups.Add();
        foreach (MarkerNode mk in group.Values)
        {
          if (mk == null) continue;
          doc.Groups.AddToGroup(groupIndex, mk.RhinoId);
          mk.GroupIndex = groupIndex;
        }
      }

      // Only the root copies are returned; rebuilt dependants exist only in the registry and the
      // document.
      return totalCopiedNodes;
    }
  }
}
