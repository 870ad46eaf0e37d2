/*
 * Keeps one grading state per Rhino document in a static registry keyed by document id. That state
 * holds a grade table of sizes, a list of grade centers with a name-to-index map and an RTree over
 * their positions, the curve nodes assigned to each center, and per-size stacking offsets. Centers
 * are added, moved, promoted to sole and removed through methods that keep the list, the name map
 * and the RTree aligned by index. Intersection centers are also indexed by their two parent object
 * ids, so edits to a parent can reposition them. Write and Read persist the table and centers in
 * version-gated sections; Read then rebuilds grade point nodes and AoE rule links. A nested
 * conduit draws the centers before objects.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.UI;
using Rhino.UI.Controls;
using IxdeTo.Parts;

namespace IxdeTo.Grade
{
  /// <summary>
  /// Instances exist only through FromDocId or RestoreProcessor, because the constructor is
  /// private; each instance owns a display conduit for its document.
  /// </summary>
  public class GradeProcessor : IDisposable
  {
    /// <summary>
    /// Radius of the sphere used for RTree searches in GetCenter(Point3d) and GetNeighbourCenters;
    /// centers closer than this to a picked point are treated as overlapping.
    /// </summary>
    static readonly double GradeCenterNearTolerance = 0.5;

    /// <summary>
    /// Result of GetAssignedCurvesVisibility; it counts only the assigned curve nodes themselves,
    /// not their dependants.
    /// </summary>
    public enum AssignedCurvesVisibility
    {
      AllHidden,
      PartiallyHidden,
      AllVisible
    }

    /// <summary>
    /// Pairs an area with a perimeter value.
    /// </summary>
    public class PartInfo
    {
      public double Area;
      public double Perimeter;

      public PartInfo(double area, double perim)
      {
        Area = area;
        Perimeter = perim;
      }
    }

    #region members

    /// <summary>
    /// Registry of processors, one per document id. FromDocId fills it lazily, RestoreProcessor
    /// inserts or replaces an entry, and Clear removes one.
    /// </summary>
    private static Dictionary<uint, GradeProcessor> s_processors = new Dictionary<uint, GradeProcessor>();
    private uint m_docid;

    /// <summary>
    /// After Read, these point at the same objects stored in m_centerPoints, so renaming or moving
    /// through either reference affects both.
    /// </summary>
    private GradeCenter m_upperCenter;
    private GradeCenter m_soleCenter;
    /// <summary>
    /// Maps a center name to the curve nodes anchored on it. AssignCurve adds to it, RemoveCurve
    /// removes from it, and GetAssignedCurve prunes nodes whose Rhino object is gone. Upper and
    /// sole curves are found by scanning nodes instead.
    /// </summary>
    Dictionary<string, List<BaseCurveNode>> m_assignedLine = new Dictionary<string, List<BaseCurveNode>>();
    /// <summary>
    /// Invariant: m_centers[name] is the index of that center in m_centerPoints, and the RTree
    /// stores each center's position under that same index. Any change to one of the three must be
    /// mirrored in the other two.
    /// </summary>
    private List<GradeCenter> m_centerPoints = new List<GradeCenter>();
    private Dictionary<string, int> m_centers = new Dictionary<string, int>();
    /// <summary>
    /// Running ACI color index; AddCenter advances it so each new center gets the next color that
    /// contrasts with the viewport background.
    /// </summary>
    private int m_colorIdx;


    /// <summary>
    /// Position index over centers, keyed by list index. RTree removal needs the point and id used
    /// on insertion, so entries must be removed before a position or index changes.
    /// </summary>
    private RTree m_pointsAccel = new RTree();
    /// <summary>
    /// Parent object id to the intersection centers computed from it. Each intersection center is
    /// listed under both of its parent ids.
    /// </summary>
    private Dictionary<Guid, List<IntersectionGradeCenter>> m_centersIdsDict = new Dictionary<Guid, List<IntersectionGradeCenter>>();
    private GradeTable m_table;
    /// <summary>
    /// Per-size display offset, keyed by size name.
    /// </summary>
    private Dictionary<string, Vector3d> m_stackingOffset = new Dictionary<string, Vector3d>();

    private GradeCenterConduit m_conduit;
    #endregion

    #region global methods


    /// <summary>
    /// Joins a size name and a fitting name in one string. For "42$&amp;$Wide", SplitSizeAndFitting
    /// gives ("42", "Wide").
    /// </summary>
    public const string FittingSeparator = "$&$";

    /// <summary>
    /// When true, ShouldBeDrawn skips the assigned-curve visibility test for ordinary centers.
    /// </summary>
    public static bool ShowDuringAssignment { get; set; } = false;

    public uint DocId => m_docid;

    /// <summary>
    /// The conduit starts disabled while NodeUserData.ImportDocument is set, so imported documents
    /// do not draw centers until RestoreProcessor enables it.
    /// </summary>
    private GradeProcessor(uint docid )
    {
      m_docid = docid;
      var doc = Utility.GetDocFromId(docid);
      m_conduit = new GradeCenterConduit(this, doc) { Enabled = !NodeUserData.ImportDocument };
    }

    public static GradeProcessor FromDoc(RhinoDoc doc)
    {
      return FromDocId(Utility.GetIdFromDoc(doc));
    }

    public static void RestoreProcessor(RhinoDoc doc, GradeProcessor proc)
    {
      var id = Utility.GetIdFromDoc(doc);
      RestoreProcessor(id, proc);
    }

    /// <summary>
    /// Inserts or replaces the entry for the id, then always enables the conduit, even when the
    /// processor was built during an import.
    /// </summary>
    public static void RestoreProcessor(uint docId, GradeProcessor proc)
    {
      if (!s_processors.ContainsKey(docId))
        s_processors.Add(docId, proc);
      else
        s_processors[docId] = proc;
      s_processors[docId].m_conduit.Enabled = true;
    }

    /// <summary>
    /// Checks ExistsForDoc first so that asking for the sample size never creates a processor. It
    /// returns "0.0" when there is no processor or IsTableValid fails; the latter also logs the
    /// reason.
    /// </summary>
    public static string GetSampleSize(RhinoDoc doc)
    {
      if (ExistsForDoc(doc))
      {
        var proc = FromDoc(doc);
        if (proc.IsTableValid())
        {
          return proc.Table.SampleSizeName;
        }
      }
      return "0.0";
    }

    /// <summary>
    /// Static method to return the grade proccesor associated for a document with its id.
    /// A new grade proccesor is being created if none exists.
    /// </summary>
    /// <param name="docid">The id of the document in which we want to retreive a grade processor.</param>
    /// <returns>The grade processor of the document id, created if it does not exist.</returns>
    public static GradeProcessor FromDocId(uint docid)
    {
      if (s_processors.ContainsKey(docid))
        return s_processors[docid];
      GradeProcessor proc = new GradeProcessor(docid);
      s_processors.Add(docid, proc);
      return proc;
    }

    public static bool ExistsForDocId(uint id) => s_processors.ContainsKey(id);
    public static bool ExistsForDoc(RhinoDoc doc) => ExistsForDocId(Utility.GetIdFromDoc(doc));

    public static void Clear(RhinoDoc doc)
    {
      Clear(Utility.GetIdFromDoc(doc));
    }

    /// <summary>
    /// Static clear method that removed a stored grade processor in dictionary.
    /// Without any grade procssor for a given document it's not possible to interact
    /// with grading.
    /// </summary>
    /// <param name="docid">The id of the document in which we want to dispose the grade processor.</param>
    public static void Clear(uint docid)
    {
      if (s_processors.ContainsKey(docid))
      {
        s_processors[docid].m_conduit.Enabled = false;
        s_processors.Remove(docid);
      }
    }

    /// <summary>
    /// static method to clear out all node data in a dictionary for a single doc... useful for imports and
    /// other instances where there is no id yet per object
    /// </summary>
    public static GradeProcessor ClearAndRestore(RhinoDoc doc)
    {
      // not active nodes will not get purged..
      Clear(doc);
      // Only active GradePointNodes are visited here; each one's Rhino point object is deleted.
      // The final FromDoc then builds a fresh processor, because Clear removed the old one.
      foreach (var node in NodeRegistry.GetAllActive<GradePointNode>(doc))
      {
        var o = Utility.FindObject(doc, node.RhinoId);
        if (o != null)
        {
          Utility.DeleteRhinoObject(doc, o);
        }
      }
      return FromDoc(doc);
    }

    /// <summary>
    /// When adding new centers to the model, past centers might not have assigned nodes due to undo operations.
    /// They will rest in the gradeprocessor centers list but will not be linked to any node.
    /// 
    /// This function will erase all such invalid centers
    /// </summary>
    public void RemoveDuplicateGCs(RhinoDoc doc)
    {
      // Both collections start with every active grade point node id. Removing every id that a
      // center points at leaves only nodes that no center refers to. Those are detached from their
      // parts and then purged from the registry.
      HashSet<Guid> orphans = new HashSet<Guid>();
      Dictionary<Guid, PatternNode> invalidPoints = new Dictionary<Guid, PatternNode>();

      foreach (var node in NodeRegistry.GetAllActive<GradePointNode>(doc))
      {
        orphans.Add(node.RhinoId);
        invalidPoints[node.RhinoId] = node;
      }

      for (int i = 0; i < m_centerPoints.Count; i++)
      {
        var center = m_centerPoints[i];
        orphans.Remove(center.PointId);
        invalidPoints.Remove(center.PointId);
      }

      var pm = PartManager.AcquireFromDoc(doc);
      foreach (var i in invalidPoints)
      {

        pm.RemoveNodeFromParts(i.Value);
      }

      NodeRegistry.Purge(doc, orphans);
    }

    /// <summary>
    /// A separator at index 0 is not split, because the test is fitSep &gt; 0: "$&amp;$X" returns
    /// ("$&amp;$X", ""). A string without the separator returns (targetSize, "").
    /// </summary>
    public static Tuple<string, string> SplitSizeAndFitting(string targetSize)
    {
      var fitSep = targetSize.IndexOf(FittingSeparator);
      if (fitSep > 0)
      {
        return new Tuple<string, string>(targetSize.Substring(0, fitSep), targetSize.Substring(fitSep + FittingSeparator.Length));
      }
      return new Tuple<string, string>(targetSize, "");
    }

    /// <summary>
    /// With no group name, or an unknown group, the input comes back unchanged. Otherwise the group
    /// maps the size part and fitting part to another size name. Table must be set whenever
    /// groupName is not empty.
    /// </summary>
    public string GetMappedSize(string targetSize, string groupName)
    {
      if (string.IsNullOrEmpty(groupName))
        return targetSize;

      string size = targetSize;
      var sizeFit = SplitSizeAndFitting(targetSize);
      var sizeOnly = sizeFit.Item1;
      var fittingName = sizeFit.Item2;
      var group = Table.GetGroup(groupName);
      if (group != null)
      {
        size = group.GetMappedSize(sizeOnly, fittingName);
      }
      return size;
    }

    /// <summary>
    /// Only disables the conduit; the registry entry in s_processors stays until Clear is called.
    /// </summary>
    public void Dispose()
    {
      m_conduit.Enabled = false;
    }

    /// <summary>
    /// writes internal variables to file, during save operations
    /// </summary>
    public void Write(IOutputArchive archive)
    {
      // start by writing down the version
      int version = (int)Persistency.CurrentVersion;
      // Stream order, which Read must mirror: version, table flag and table, upper flag, sole
      // flag, upper center, sole center, center count, every center, then the version-gated
      // intersection and AoE sections.
      archive.WriteInt(version);

      if (m_table != null)
      {
        archive.WriteBool(true);
        m_table.Write(archive);
      }
      else
        archive.WriteBool(false);

      // write down nodegrades
      archive.WriteBool(m_upperCenter != null);
      archive.WriteBool(m_soleCenter != null);
      if (m_upperCenter != null)
        m_upperCenter.Write(archive, version, this);
      if (m_soleCenter != null)
        m_soleCenter.Write(archive, version, this);

      // The count comes from the name map while the loop runs over the list; the two match as long
      // as the index invariant holds.
      archive.WriteInt(m_centers.Count);

      List<int> isectIndices = new List<int>();
      List<int> aoeIndices = new List<int>();
      // Every center is first written in its base form. Intersection and AoE indices are collected
      // here so that their extra data follow in later sections, which Read applies over the base
      // centers.
      for (int i = 0; i < m_centerPoints.Count; i++)
      {
        var centerPt = m_centerPoints[i];
        centerPt.Write(archive, version, this);
        if (centerPt is IntersectionGradeCenter)
          isectIndices.Add(i);
        else if (centerPt is AoEGradeCenter)
          aoeIndices.Add(i);
      }

      // The constant true is consumed by Read as hasIntersectionPoints. Each entry is a center
      // index followed by that center's intersection data.
      if (version >= Persistency.Version2018R2)
      {
        archive.WriteBool(true);
        archive.WriteInt(isectIndices.Count);
        for (int i = 0; i < isectIndices.Count; i++)
        {
          int idx = isectIndices[i];
          var isectCenter = m_centerPoints[idx] as IntersectionGradeCenter;
          archive.WriteInt(idx);
          isectCenter.IsectWrite(archive, version);
        }
      }

      // Each AoE entry is an index, a presence flag and, when the flag is true, the AoE-specific
      // data. Read uses the flag to know whether a payload follows.
      if (version >= Persistency.Version2022R2)
      {
        // write AoE Center specifics
        archive.WriteInt(aoeIndices.Count);
        foreach (var idx in aoeIndices)
        {
          archive.WriteInt(idx);
          var aoe = m_centerPoints[idx] as AoEGradeCenter;
          if (aoe != null)
          {
            archive.WriteBool(true);
            aoe.WriteAoE(archive, version);
          }
          else
          {
            archive.WriteBool(false);
          }
        }
      }

    }

    /// <summary>
    /// reads the file components into an internal structure, during open file operations.
    /// Restoring controls and nodes must be done separatly. The gradeCenter points match a internal id
    /// saved into the file. To restore intersection and grade center points use the restore function.
    /// The string size name found in node points and curvenodes all match a iternal size name.
    /// </summary>
    public void Read(IInputArchive archive, bool readCenters = true, bool restoreNodes = false)
    {
      // Reads in the same order Write produced. When the table flag is false, the existing m_table
      // is kept rather than cleared.
      int version = archive.ReadInt();
      if (archive.ReadBool())
      {
        m_table = new GradeTable();
        m_table.Read(archive, version);
      }

      // With readCenters false, only the version and table are consumed and the center data stay
      // unread in the archive.
      if (readCenters)
      {
        // The list, name map and RTree are cleared together because AddCenter rebuilds all three
        // with matching indices.
        m_centers.Clear();
        m_centerPoints.Clear();
        m_pointsAccel.Clear();

        m_upperCenter = null;
        m_soleCenter = null;

        // grade center.. since 2016 release
        bool hasUpperCenter = archive.ReadBool();
        bool hasSoleCenter = archive.ReadBool();

        if (hasUpperCenter)
        {

          // These upper and sole objects are temporary; they are replaced further down by the list
          // entries at the restored indices.
          m_upperCenter = new GradeCenter();
          m_upperCenter.Read(archive, version);
        }
        if (hasSoleCenter)
        {
          m_soleCenter = new GradeCenter();
          m_soleCenter.Read(archive, version);
        }

        //grade points -- normal support
        int gcsCount = archive.ReadInt();

        // Both indices stay 0 if no stored center carries the upper or sole name.
        int restoredUpperIndex = 0;
        int restoredSoleIndex = 0;
        for (int i = 0; i < gcsCount; i++)
        {
          var gc = new GradeCenter();
          gc.Read(archive, version);
          // AddCenter also assigns a new contrasting color and registers intersection centers.
          AddCenter(gc);

          if (gc.Name == GradeCenter.UpperCenterName)
            restoredUpperIndex = i;
          if (gc.Name == GradeCenter.SoleCenterName)
            restoredSoleIndex = i;
        }
        
        // algorithm 3 prong approach for restoring centers 
        //
        // Stage 1.) restore IGradeCenters in m_centerPoints
        // Stage 2.) create restore GradePointNode for non IntersectionCenters
        // Stage 3.) restore AoE centers - cannot be done at stage 2 since rules priority is not built yet... 
        //
        // Note that CurveNodes in the IntersectionNode need to be ready by then: in stage 1 and 2 we have GradePointNode and CurveNodes.
        // At start all we have is read into m_centerPoints = gradePointNodes, AoE, and intersections of unknown id - all data are available

        // after this step all centers from before are in memory except for fitting nodes - previous center with name from before, with same vector3d
        // 1.) restore all Igrade Centers first, as subsequent grade center might reference intersection points as their rule
        if (hasUpperCenter)
        {
          // Keys the map by the restored name and swaps the temporary object for the list entry,
          // so m_upperCenter and m_centerPoints share one instance.
          m_centers[m_upperCenter.Name] = restoredUpperIndex;
          m_upperCenter = m_centerPoints[restoredUpperIndex];
        }

        if (hasSoleCenter)
        {
          m_centers[m_soleCenter.Name] = restoredSoleIndex;
          m_soleCenter = m_centerPoints[restoredSoleIndex];
        }


        // The parent-id map is rebuilt from scratch by RegisterIsectCenter as intersection data
        // are read.
        m_centersIdsDict.Clear();
        var doc = Utility.GetDocFromId(this.DocId);

        // before restoring all grade centers check if they have a restore IGradeCenter...
        List<int> intersectionIndices = new List<int>();

        // To be used to eliminate bad center later
        List<int> invalidPointIndices = new List<int>();

        // since 2018R2
        // do a first pass on grade point with intersections... and remove old point/create new ones
        if (version >= Persistency.Version2018R2)
        {
          // Read only to keep the archive position in step with Write.
          bool hasIntersectionPoints = archive.ReadBool();  // legacy.. this is wrong for old version
          int isectCount = archive.ReadInt();
          for (int i = 0; i < isectCount; i++)
          {
            int centerIndex = archive.ReadInt();
            intersectionIndices.Add(centerIndex);
            // The base center at the stored index is converted into an intersection center. On
            // success it replaces the base entry and is registered under its parents, which also
            // moves it to its computed position. On failure its index is kept for removal once
            // node restoration is done.
            var normalCenter = m_centerPoints[centerIndex];
            var isectCenter = IntersectionGradeCenter.FromNormalCenter(doc, normalCenter);
            if (isectCenter.IsectRead(doc, archive, version))
            {
              m_centerPoints[centerIndex] = isectCenter;
              RegisterIsectCenter(isectCenter);
            }
            else
            {
              invalidPointIndices.Add(centerIndex);
            }
          }
        }

        // Since 2022R2
        // Do a first pass on grade point with AoE 
        if (version >= Persistency.Version2022R2)
        {
          // AoE centers replace their base entry in place at the same index, so the name map and
          // RTree entries stay valid.
          int aoeCount = archive.ReadInt();
          for (int i = 0; i < aoeCount; i++)
          {
            int centerIndex = archive.ReadInt();
            if (archive.ReadBool())
            {
              var baseCenter = m_centerPoints[centerIndex];
              var aoeCenter = AoEGradeCenter.CreateFromBase(baseCenter);
              aoeCenter.ReadAoE(archive, version, this);
              m_centerPoints[centerIndex] = aoeCenter;
            }
          }
        }

        // Intersection centers are skipped. Every other center gets a GradePointNode: one is
        // created when the registry has none, or when restoreNodes is set and the existing node is
        // invalid. A created node is registered only if EvaluateNode succeeds.
        for(int i = 0; i < m_centerPoints.Count; i++)
        {
          if (intersectionIndices.Contains(i))
            continue;
          var grd = NodeRegistry.Get<GradePointNode>(this.DocId, m_centerPoints[i].PointId);
          if (grd == null || restoreNodes && !grd.IsValid)
          {
            grd = GradePointNode.CreateFromCenter(m_centerPoints[i], IxdeTo.Utility.GetDocFromId(this.DocId));

            if(grd.EvaluateNode(""))
              NodeRegistry.RegisterNode(grd, true);
          }

        }

        // removing invalid points accumulated in first pass due to undo operations
        for (int i = invalidPointIndices.Count - 1; i >= 0; i--)
        {
          var badCenterIndex = invalidPointIndices[i];
          RemoveCenter(m_centerPoints[badCenterIndex].Name);
        }

        // reconnect grade center with all aoe rules
        foreach (var pn in NodeRegistry.GetAllActive<BaseCurveNode>(this.DocId))
        {
          var crvNode = pn as BaseCurveNode;
          var aoerule = crvNode?.AnchorRule as AoEAnchorRule;
          if (aoerule != null)
          {
            var aoe = GetCenter(aoerule.Center) as AoEGradeCenter;
            if(aoe != null)
            {
              aoerule.MainCenter = aoe;
              foreach (var cen in aoerule.GetUsedCenter())
              {
                AssignCurve(cen, crvNode);
              }
            }
            
          }
        }
      }
    }

    #endregion


    #region Center computations

    /// <summary>
    /// Same as GetNextCenterName(false), with an inlining hint.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public string GetNextCenterName()
    {
      return GetNextCenterName(false);

    }

    /// <summary>
    /// Numbering starts at the current center count and advances until the name is free. For
    /// example, with five centers and prefix+"5" already taken, the result is prefix+"6".
    /// </summary>
    public string GetNextCenterName(bool areaCenter)
    {
      int centerIndex = m_centers.Values.Count;
      var prefix = areaCenter ? GradeCenter.AoECenterPrefix : GradeCenter.CenterPrefix;
      var continueName = prefix + centerIndex.ToString();
      while (m_centers.ContainsKey(continueName))
      {
        centerIndex++;
        continueName = prefix + centerIndex.ToString();
      }
      return continueName;
    }

    /// <summary>
    /// Returns the live list. A caller that changes it must also update m_centers and
    /// m_pointsAccel, as CreateFromImportData does.
    /// </summary>
    public List<GradeCenter> Centers => m_centerPoints;

    /// <summary>
    /// Returns false without changes for a duplicate name. The new index equals the list count
    /// before the add, which keeps the map and RTree in step with the list. Any color already on
    /// the center is overwritten.
    /// </summary>
    public bool AddCenter(GradeCenter center)
    {
      if (m_centers.ContainsKey(center.Name))
        return false;
      int index = m_centerPoints.Count;

      var col = Utility.GetColorFromAciIndex(m_colorIdx);

      var c = Rhino.ApplicationSettings.AppearanceSettings.ViewportBackgroundColor;

      // Skips ACI colors whose contrast with the viewport background is below 1.75. The extra
      // increment after the loop makes the next center start at the following color.
      while (Utility.GetColorsContrast(c, col) < 1.75)
      {
        m_colorIdx++;
        col = Utility.GetColorFromAciIndex(m_colorIdx);
      }

      m_colorIdx++;

      center.Color = col;

      m_centerPoints.Add(center);
      m_centers.Add(center.Name, index);
      m_pointsAccel.Insert(center.Position, index);

      // Intersection centers are registered after the name map entry exists, because
      // RegisterIsectCenter moves them through MoveCenter, which needs that entry.
      var isectCenter = center as IntersectionGradeCenter;
      if (isectCenter != null)
        RegisterIsectCenter(isectCenter);

      return true;
    }

    /// <summary>
    /// Creates parent lists on demand and adds the center under both parent ids. It then moves the
    /// center to ComputePosition evaluated with an empty size string, which also updates the RTree.
    /// </summary>
    internal void RegisterIsectCenter(IntersectionGradeCenter isectCenter)
    {
      if (!m_centersIdsDict.ContainsKey(isectCenter.FirstObjectId))
        m_centersIdsDict.Add(isectCenter.FirstObjectId, new List<IntersectionGradeCenter>());
      if (!m_centersIdsDict.ContainsKey(isectCenter.SecondObjectId))
        m_centersIdsDict.Add(isectCenter.SecondObjectId, new List<IntersectionGradeCenter>());
      m_centersIdsDict[isectCenter.FirstObjectId].Add(isectCenter);
      m_centersIdsDict[isectCenter.SecondObjectId].Add(isectCenter);
      MoveCenter(isectCenter, isectCenter.ComputePosition(Utility.GetDocFromId(this.DocId), ""));
    }

    /// <summary>
    /// For a curve-node target, the cycle test checks whether the center's name is among the master
    /// centers the node's anchor rule depends on. For a dependant node, the test recurses through
    /// its ancestors. Any other node type returns false, since it cannot depend on a center.
    /// </summary>
    public bool CheckCircularDependancy(IntersectionGradeCenter isectCenter, PatternNode target)
    {

      // A) original parents could be 1.) restored , 2.) draft , or 3.) commited already.
      // B) could be intersectnion or not
      var targetAsCurveNode = target as BaseCurveNode;
      if (targetAsCurveNode != null)
      {
        HashSet<Guid> masterNodes = new HashSet<Guid>();
        HashSet<string> masterCenters = new HashSet<string>();
        targetAsCurveNode.AnchorRule.GetMasterCurves(this, masterNodes, masterCenters);
        return masterCenters.Contains(isectCenter.Name);
      }
      var targetAsDependant = (target as DependantNode);
      if (targetAsDependant != null)
      {
        // recursive from here
        foreach (var n in targetAsDependant.GatherAncestors())
        {
          if (CheckCircularDependancy(isectCenter, n))
          {
            return true;
          }
        }
      }

      // Other node type can be parents, but not dependants
      return false;
    }


    /// <summary>
    /// Fails if nothing is registered under the old parent, if the new parent would depend on this
    /// center, or if the center refuses to reparent. The parent-id map is changed only after all
    /// three checks pass.
    /// </summary>
    public bool ReparentIntersectionCenter(IntersectionGradeCenter isectCenter, PatternNode from, PatternNode to)
    {
      if (!m_centersIdsDict.ContainsKey(from.RhinoId))
        return false;

      if (CheckCircularDependancy(isectCenter, to))
      {
        return false;
      }

      if (!isectCenter.Reparent(from, to))
        return false;

      if (!m_centersIdsDict.ContainsKey(to.RhinoId))
        m_centersIdsDict[to.RhinoId] = new List<IntersectionGradeCenter>();

      m_centersIdsDict[from.RhinoId].Remove(isectCenter);
      m_centersIdsDict[to.RhinoId].Add(isectCenter);

      return true;
    }

    /// <summary>
    /// Recomputes the position of every intersection center registered under the node, with the
    /// undo/redo flag false. It returns false when none are registered.
    /// </summary>
    public bool RefreshConnectedIntersectionCenters(RhinoDoc doc, PatternNode node)
    {
      if (!m_centersIdsDict.ContainsKey(node.RhinoId))
        return false;

      var centers = m_centersIdsDict[node.RhinoId];
      foreach (var center in centers)
      {
        center.UpdatePosition(doc, this, isUndoRedo: false);
      }

      return true;
    }

    /// <summary>
    /// Upper and sole centers are removed only while deleting the table. For them the method
    /// returns true even when nothing was removed.
    /// </summary>
    public bool RemoveCenter(string name) => RemoveCenter(name, false);

    public bool RemoveCenter(string name, bool deletingTable)
    {
      if (name == GradeCenter.UpperCenterName || name == GradeCenter.SoleCenterName)
      {

        if (deletingTable)
        {
          InternalRemoveCenter(name);
        }
        return true;
      }

      return InternalRemoveCenter(name);
    }

    private bool InternalRemoveCenter(string name)
    {
      if (!m_centers.ContainsKey(name))
        return false;

      // Before removing, since upper and sole center are not removable strings per se... need to make those currently assigned to UP / SL before those pointers vanish.
      if (m_assignedLine.ContainsKey(name))
      {
        // Curves anchored on the center fall back to a SimpleAnchorRule. They are reassigned from
        // a copy, so the loop stays valid if reassigning changes this list.
        List<BaseCurveNode> curCrvNodes = new List<BaseCurveNode>();
        foreach (var cn in m_assignedLine[name])
        {
          curCrvNodes.Add(cn);
        }

        foreach (var cn in curCrvNodes)
        {
          cn.AssignGradeAnchorRule(this, new SimpleAnchorRule());
        }
      }

      var doc = Utility.GetDocFromId(this.DocId);

      // Centers slaved to the removed one take its own master, so a chain A→B→C with B removed
      // becomes A→C.
      foreach (var gc in m_centerPoints)
      {
        if (gc.MasterCenterName == name)
        {
          var removedIdx = m_centers[name];
          gc.SetMasterCenter(doc, m_centerPoints[removedIdx].MasterCenterName);
        }

        AoEGradeCenter aoe = gc as AoEGradeCenter;
        if (aoe != null)
        {
          // AoE separators naming the removed center are dropped, walking backwards so that
          // removals do not shift indices still to be visited.
          var aoes = aoe.GetSeparatorCenters();
          for (int i = aoes.Count - 1; i >= 0; i--)
          {
            var sep = aoes[i];
            if (name == sep.Name)
            {
              aoe.RemoveSeparator(doc, i);
            }
          }
        }
      }

      // Removes the center from the name map, list and RTree at its index. Every center after it
      // then moves down one slot. For example, removing index 2 of five moves the centers at 3 and
      // 4 to 2 and 3, in both the name map and the RTree.
      var index = m_centers[name];
      var center = m_centerPoints[index];
      m_centers.Remove(name);
      m_centerPoints.RemoveAt(index);
      m_pointsAccel.Remove(center.Position, index);

      // update index for all centers > index      
      var centerToUpdate = new List<string>();
      foreach (var kvp in m_centers)
      {
        if (kvp.Value > index)
        {
          centerToUpdate.Add(kvp.Key);
        }
      }

      foreach (var c in centerToUpdate)
      {
        var oldIndex = m_centers[c];
        var newIndex = m_centers[c] - 1;

        // RemoveAt has already shifted the list, so newIndex now addresses the center whose map
        // entry is being updated.
        var cen = m_centerPoints[newIndex];
        m_centers[c] = newIndex;
        m_pointsAccel.Remove(cen.Position, oldIndex);
        m_pointsAccel.Insert(cen.Position, newIndex);
      }

      // Drops the intersection center by name from both of its parents' lists.
      var isectCenter = center as IntersectionGradeCenter;
      if (isectCenter != null)
      {

        m_centersIdsDict[isectCenter.FirstObjectId].RemoveAll(x => x.Name == isectCenter.Name);
        m_centersIdsDict[isectCenter.SecondObjectId].RemoveAll(x => x.Name == isectCenter.Name);
      }

      return true;
    }

    /// <summary>
    /// Null, empty or unknown names return null.
    /// </summary>
    public GradeCenter GetCenter(string name)
    {
      if (string.IsNullOrEmpty(name))
        return null;
      if (m_centers.ContainsKey(name))
        return m_centerPoints[m_centers[name]];
      return null;
    }



    /// <summary>
    /// Falls back for unknown names: the upper center when isUpper is set or no sole center exists,
    /// the sole center otherwise.
    /// </summary>
    public GradeCenter GetCenter(string name, bool isUpper)
    {
      var center = GetCenter(name);

      if (center == null)
      {
        if (isUpper || m_soleCenter == null)
          return this.UpperCenter;
        return this.SoleCenter;
      }
      return center;
    }

    public GradeCenter GetCenter(BaseCurveNode node, string name)
    {
      return GetCenter(name, node.IsUpper);
    }

    /// <summary>
    /// Finds every center within the tolerance sphere, dropping duplicates by name. Hidden centers
    /// are removed when onlyVisible is set. With several matches, the user picks a name from a list
    /// box; the chosen name is looked up again, and a dialog returning no name yields null.
    /// </summary>
    public GradeCenter GetCenter(Point3d point, bool onlyVisible = true)
    {
      List<GradeCenter> pts = new List<GradeCenter>();
      HashSet<string> foundPts = new HashSet<string>();

      m_pointsAccel.Search(new Sphere(point, GradeCenterNearTolerance),
        (sender, evt) =>
        {
          GradeCenter c = m_centerPoints[evt.Id];
          if (!foundPts.Contains(c.Name))
          {
            pts.Add(c);
            foundPts.Add(c.Name);
          }
        });

      if (onlyVisible)
      {
        for (int i = pts.Count - 1; i >= 0; i--)
        {
          if (!pts[i].IsVisible)
          {
            pts.RemoveAt(i);
          }
        }
      }

      if (pts.Count == 0) return null;

      if (pts.Count > 1)
      {
        List<String> removedNames = new List<string>();
        foreach (var gc in pts)
        {
          removedNames.Add(gc.Name);
        }

        var retName = Dialogs.ShowListBox(I18n.Tr("Select center"), "", removedNames);
        return GetCenter(retName as string);
      }
      else
      {
        return pts[0];
      }

    }

    /// <summary>
    /// The RTree entry is removed at the old position before Position changes, because removal
    /// needs the point and id used on insertion. Unknown centers return false and are not moved.
    /// </summary>
    public bool MoveCenter(GradeCenter center, Point3d newPosition)
    {
      if (!m_centers.ContainsKey(center.Name))
        return false;

      var index = m_centers[center.Name];

      m_pointsAccel.Remove(center.Position, index);
      center.Position = newPosition;
      m_pointsAccel.Insert(center.Position, index);

      return true;
    }

    /// <summary>
    /// Upper and sole centers are never reported. One cache is shared across all centers, so each
    /// center's subtree is evaluated at most once per call.
    /// </summary>
    public List<GradeCenter> GetUnusedCenter()
    {
      Dictionary<string, bool> hasAssignedCache = new Dictionary<string, bool>();
      var unusedCenters = new List<GradeCenter>();

      foreach (var c in this.Centers)
      {
        var name = c.Name;

        if (name == GradeCenter.UpperCenterName || name == GradeCenter.SoleCenterName)
          continue;

        if (!RecursiveHasAssignedCurves(c, hasAssignedCache))
          unusedCenters.Add(c);

      }
      return unusedCenters;
    }

    /// A center can be assigned to a curve, or targeted using area-of-effect or intersections
    /// If no assigned curve is found to target a given center, we look at dependant centers to gather assignment
    /// recursively, stop if a center with assignment is found.
    bool RecursiveHasAssignedCurves(GradeCenter center, Dictionary<string, bool> hasAssignedCache)
    {
      // Results are cached only after the recursion finishes. GetAssignedCurve also prunes nodes
      // whose Rhino objects no longer exist, so this check can change assignments.
      if (hasAssignedCache.ContainsKey(center.Name))
        return hasAssignedCache[center.Name];

      var assignedCurves = this.GetAssignedCurve(center.Name);
      int nbrAssigned = assignedCurves.Count;

      if (nbrAssigned != 0)
      {
        hasAssignedCache[center.Name] = true;
        return true;
      }

      var dependantCenters = this.GetAssignedCenters(center); // centers that depends of the currently investigated center for their position ("slave")

      bool hasAssigned = false;

      for (int i = 0; i < dependantCenters.Count && !hasAssigned; i++)
      {
        var c = dependantCenters[i];
        hasAssigned = RecursiveHasAssignedCurves(c, hasAssignedCache);
      }


      hasAssignedCache[center.Name] = hasAssigned;
      return hasAssigned;
    }

    /// <summary>
    /// Collects every center whose GradeMarginCurve is the given curve id.
    /// </summary>
    public HashSet<GradeCenter> GetDependantLikeMarginCenters(Guid curveId)
    {
      var ret = new HashSet<GradeCenter>();
      foreach (var c in m_centerPoints)
      {
        if (c.GradeMarginCurve == curveId)
          ret.Add(c);
      }

      return ret;
    }

    /// <summary>
    /// Returns nothing when the base node is not registered. It otherwise gathers the base node's
    /// intersection centers and, unless checkDependantNodes is false, walks its Dependant ids
    /// breadth-first, adding the intersection centers registered under each reached node.
    /// </summary>
    public List<IntersectionGradeCenter> GetDependantIntersectionCenter(Guid baseId, bool checkDependantNodes = true)
    {

      PatternNode basePn = NodeRegistry.Get(DocId, baseId);

      List<IntersectionGradeCenter> shouldUpdateCenters = new List<IntersectionGradeCenter>();
      if (basePn == null)
        return shouldUpdateCenters;

      if (m_centersIdsDict.ContainsKey(baseId))
      {
        shouldUpdateCenters.AddRange(m_centersIdsDict[baseId]);
      }

      if (!checkDependantNodes)
        return shouldUpdateCenters;

      // trace grade centers that depends of other centers
      Queue<Guid> toProcess = new Queue<Guid>(basePn.Dependant);
      while (toProcess.Count != 0)
      {
        var procId = toProcess.Dequeue();
        if (m_centersIdsDict.ContainsKey(procId))
        {
          shouldUpdateCenters.AddRange(m_centersIdsDict[procId]);
        }

        var depPn = NodeRegistry.Get(DocId, procId);
        if (depPn != null)
        {
          foreach (var p in depPn.Dependant)
          {
            toProcess.Enqueue(p);
          }
        }
      }
      return shouldUpdateCenters;
    }

    /// <summary>
    /// a given grade center may be used by many anchor rules, which may be based on intersection... since intersections are in model space,
    /// their position need to be updated once they are modified..
    /// this method is called by the grade processor when an intersection rule is built or restored.
    /// </summary>
    internal void UpdateCentersPosition(RhinoDoc doc, RhinoObject rhinoObj)
    {
      if (m_centersIdsDict.ContainsKey(rhinoObj.Id))
      {
        foreach (var center in m_centersIdsDict[rhinoObj.Id])
          center.UpdatePosition(doc, this, Utility.IsUndoRedo());
      }
    }

    /// <summary>
    /// Creates the center's list on first use and ignores a node that is already listed.
    /// </summary>
    public void AssignCurve(string centerName, BaseCurveNode node)
    {
      if (!m_assignedLine.ContainsKey(centerName))
      {
        m_assignedLine.Add(centerName, new List<BaseCurveNode>());
      }
      if (!m_assignedLine[centerName].Contains(node))
      {
        m_assignedLine[centerName].Add(node);
      }
    }

    /// <summary>
    /// Does nothing when the center has no list.
    /// </summary>
    public void RemoveCurve(string centerName, BaseCurveNode node)
    {
      if (m_assignedLine.ContainsKey(centerName))
      {
        m_assignedLine[centerName].Remove(node);
      }
    }


    /// <summary>
    /// Upper and sole have no list in m_assignedLine. They are served by scanning every active
    /// curve node whose anchor center is missing, upper or sole, and splitting those nodes by
    /// IsUpper. For other names, the pruned assigned list is filtered by visibility.
    /// </summary>
    public List<BaseCurveNode> GetCurvesForCenter(string centername, bool onlyVisible = true)
    {

      if (centername == GradeCenter.UpperCenterName || centername == GradeCenter.SoleCenterName)
      {
        List<BaseCurveNode> crvList = new List<BaseCurveNode>();
        foreach (var n in NodeRegistry.GetAllActive<BaseCurveNode>(this.DocId))
        {
          if (!onlyVisible || n.IsVisible)
          {
            var crvNode = n as BaseCurveNode;
            var centerForNode = crvNode.GetAnchorCenter(this);
            if (centerForNode == null ||
               centerForNode.Name == GradeCenter.UpperCenterName ||
               centerForNode.Name == GradeCenter.SoleCenterName)
            {
              if (n.IsUpper && centername == GradeCenter.UpperCenterName)
              {
                crvList.Add(crvNode);
              }
              else if (!n.IsUpper && centername == GradeCenter.SoleCenterName)
              {
                crvList.Add(crvNode);
              }
            }
          }
        }

        return crvList;
      }

      var curves = GetAssignedCurve(centername);
      if (onlyVisible)
      {
        for (int i = curves.Count - 1; i >= 0; i--)
        {
          if (!curves[i].IsVisible)
          {
            curves.RemoveAt(i);
          }
        }
      }
      return curves;
    }

    /// <summary>
    /// With includeInvalids, a copy of the raw list is returned. Otherwise, nodes already invalid
    /// are skipped but kept in the list. Nodes whose Rhino object is gone get a SimpleAnchorRule
    /// and cleared anchor points, are marked invalid, and are removed from the list after the loop
    /// so that the index walk is not disturbed.
    /// </summary>
    public List<BaseCurveNode> GetAssignedCurve(string centerName, bool includeInvalids = false)
    {
      var list = new List<BaseCurveNode>();
      if (!m_assignedLine.ContainsKey(centerName))
      {
        return list;
      }
      if (includeInvalids)
      {
        return new List<BaseCurveNode>(m_assignedLine[centerName]);
      }


      var doc = Utility.GetDocFromId(this.DocId);
      var invalid = new List<BaseCurveNode>();
      for (int i = 0; i < m_assignedLine[centerName].Count; i++)
      {
        var node = m_assignedLine[centerName][i];
        if (!node.IsValid)
        {
          continue;
        }
        var rhinoc = doc.Objects.Find(node.RhinoId);
        if (rhinoc != null)
        {
          list.Add(node);
        }
        else
        {
          // restore to default rule
          node.AssignGradeAnchorRule(this, new SimpleAnchorRule());
          node.AnchorPoints.Clear();
          node.IsValid = false;
          invalid.Add(node);
        }
      }

      foreach (var i in invalid)
      {
        m_assignedLine[centerName].Remove(i);
      }

      return list;
    }

    /// <summary>
    /// Hidden centers are never drawn. Upper and sole centers, or any center while
    /// ShowDuringAssignment is on, are drawn when visible. Other centers are drawn when they have
    /// no curves or some assigned curve or dependant is visible. Failing that, the grade point
    /// node's own visibility decides, if the node exists.
    /// </summary>
    public bool ShouldBeDrawn(RhinoDoc doc, GradeCenter center)
    {
      if (!center.IsVisible)
        return false;

      var name = center.Name;
      bool hideIfNoAttachedCurve = true;
      if (name != GradeCenter.UpperCenterName &&
        name != GradeCenter.SoleCenterName &&
        !ShowDuringAssignment)
        hideIfNoAttachedCurve = this.HasAssignedCurvesVisible(name);

      if (!hideIfNoAttachedCurve)
      {
        var node = NodeRegistry.Get(doc, center.PointId);
        if (node != null)
          hideIfNoAttachedCurve = node.IsVisible;
      }

      return hideIfNoAttachedCurve;
    }

    /// <summary>
    /// Returns true for upper and sole, and for centers with no assigned curves. Otherwise it
    /// returns true as soon as one curve, or one of that curve's dependant nodes, is visible.
    /// </summary>
    public bool HasAssignedCurvesVisible(string centerName)
    {
      if (centerName == GradeCenter.UpperCenterName ||
          centerName == GradeCenter.SoleCenterName)
        return true;

      var curves = GetAssignedCurve(centerName);
      if (curves.Count == 0)
      {
        return true;
      }

      foreach (var c in curves)
      {
        if (c.IsVisible)
        {
          return true;
        }

        var curvenodeDependants = c.GetDependants<DependantNode>(true);
        foreach (var dep in curvenodeDependants)
        {
          if (dep.IsVisible)
            return true;
        }
      }

      return false;
    }

    /// <summary>
    /// For example, three assigned curves with one visible give PartiallyHidden; none visible gives
    /// AllHidden. Upper, sole and centers without curves count as AllVisible.
    /// </summary>
    public AssignedCurvesVisibility GetAssignedCurvesVisibility(string centerName)
    {
      if (centerName == GradeCenter.UpperCenterName ||
          centerName == GradeCenter.SoleCenterName)
        return AssignedCurvesVisibility.AllVisible;

      var curves = GetAssignedCurve(centerName);
      int visibleCount = 0;
      if (curves.Count == 0)
      {
        return AssignedCurvesVisibility.AllVisible;
      }

      foreach (var c in curves)
      {
        if (c.IsVisible)
        {
          visibleCount++;
        }
      }

      if (visibleCount == 0)
      {
        return AssignedCurvesVisibility.AllHidden;
      }

      if (visibleCount != curves.Count)
      {
        return AssignedCurvesVisibility.PartiallyHidden;
      }

      return AssignedCurvesVisibility.AllVisible;
    }

    /// <summary>
    /// Uses the same search radius as GetCenter(Point3d). It excludes the named center itself and
    /// any center whose assigned curves are all hidden.
    /// </summary>
    internal List<GradeCenter> GetNeighbourCenters(Point3d pos, string name)
    {
      var centerList = new List<GradeCenter>();

      m_pointsAccel.Search(new Sphere(pos, GradeCenterNearTolerance),
        (sender, evt) =>
        {
          GradeCenter c = m_centerPoints[evt.Id];
          if (c.Name != name && this.HasAssignedCurvesVisible(c.Name))
          {
            centerList.Add(c);
          }
        });

      return centerList;
    }

    public List<GradeCenter> GetGradeLikeCenters(string gradeLike)
    {
      var list = new List<GradeCenter>();
      foreach (var c in m_centerPoints)
      {
        if (c.GradeLike == gradeLike)
        {
          list.Add(c);
        }
      }

      return list;
    }

    /// <summary>
    /// A name that matches no center counts as upper-related.
    /// </summary>
    public bool IsUpperRelated(string gradeCenter)
    {
      var center = GetCenter(gradeCenter);

      if (center == null)
        return true;

      return IsUpperRelated(center);
    }

    /// <summary>
    /// Follows MasterCenterName links until reaching the upper or sole center. This requires every
    /// chain to end at one of them.
    /// </summary>
    public bool IsUpperRelated(GradeCenter gradeCenter)
    {
      var c = gradeCenter;
      while (c.Name != GradeCenter.UpperCenterName && c.Name != GradeCenter.SoleCenterName)
      {
        c = GetCenter(c.MasterCenterName);
      }

      return c.Name == GradeCenter.UpperCenterName;
    }


    /// <summary>
    /// Returns only direct slaves, that is, centers whose master is this one. Upper and sole are
    /// excluded.
    /// </summary>
    public List<GradeCenter> GetAssignedCenters(GradeCenter gradeCenter)
    {
      var assignedCenters = new List<GradeCenter>();

      foreach (var c in Centers)
      {
        if (c == gradeCenter)
          continue;

        if (c.Name == GradeCenter.UpperCenterName || c.Name == GradeCenter.SoleCenterName)
          continue;

        if (c.MasterCenterName == gradeCenter.Name) // master / slave relationship
          assignedCenters.Add(c);
      }
      return assignedCenters;
    }

    /// <summary>
    /// Fails if a sole center already exists or the center is unknown. The center's increment
    /// becomes the table's sole increment, and its sample dimension becomes the sample size's sole
    /// length and width, before sizes are regenerated. Table must be set.
    /// </summary>
    public bool PromoteCenter(GradeCenter center, GradePointNode gradePointNode)
    {
      // cannot delete if there is a sole center...

      if (m_soleCenter != null ||
       !m_centers.ContainsKey(center.Name))
        return false;

      // The name is captured before PromoteToSole, because the curve rules, master links and
      // name-map key below are moved from this old name to the center's new name.
      var oldName = center.Name;
      m_soleCenter = center;
      this.Table.SoleIncrease = center.Increment;

      // ensure that all sizes have an increment for that new rule
      foreach (var size in this.Table.Sizes)
      {
        size.SoleIncrement = center.Increment;
      }

      // get the sample size and make sure it froze its dimension y
      var sampleSizeItem = m_table.GetSampleSizeItem();
      sampleSizeItem.SoleLength = center.SampleSizeDimension.X;
      sampleSizeItem.SoleWidth = center.SampleSizeDimension.Y;
      m_table.RegenSizesFromIncrements(sampleSizeItem.UpperSize, sampleSizeItem.SoleSize);

      center.PromoteToSole();
      if (gradePointNode != null)
        gradePointNode.PromoteToSoleCenter();

      // L_UPPER and L_SOLE are never assigned to a curve node
      // change all curve node using the previous center name to the
      // new name
      if (m_assignedLine.ContainsKey(oldName))
      {
        foreach (var curveNode in m_assignedLine[oldName])
        {
          curveNode.AnchorRule.ReplaceCenter(oldName, center.Name);
        }
      }

      // change pointer of master centers to the upper or sole center for centers
      // that depends on the one to be changed to Upper or Sole
      var doc = Utility.GetDocFromId(this.DocId);
      foreach (var c in m_centerPoints)
      {
        if (c.MasterCenterName == oldName)
        {
          c.SetMasterCenter(doc, center.Name);
        }
      }

      // The center keeps its list index, so only the map key changes and the RTree entry stays
      // valid.
      var index = m_centers[oldName];
      m_centers.Remove(oldName);
      m_centers.Add(center.Name, index);
      return true;
    }

    /// <summary>
    /// Default centers are computed before loading the template. If the template cannot be read,
    /// m_table ends up null and no sample dimensions are set.
    /// </summary>
    public void CreateTable(string templateName, Point2d sampleUpperSize, Point2d sampleSoleSize, bool generateSole)
    {
      ComputeDefaultCenters(generateSole);
      m_table = GradeTable.ReadTemplateFile(templateName);
      if (m_table == null)
        return;

      // Length goes in X and width in Y for both upper and sole, matching how GetScaleFactor reads
      // them back.
      this.m_table.GetSampleSizeItem().UpperLength = sampleUpperSize.X;
      this.m_table.GetSampleSizeItem().UpperWidth = sampleUpperSize.Y;

      this.m_table.GetSampleSizeItem().SoleLength = sampleSoleSize.X;
      this.m_table.GetSampleSizeItem().SoleWidth = sampleSoleSize.Y;

      m_table.Regenerate();
    }

    public void CreateTable(GradeTable.TableCreationArgs args, bool generateSole)
    {
      ComputeDefaultCenters(generateSole);
      m_table = GradeTable.CreateNumberBasedSizeRun(args);
    }

    /// <summary>
    /// Skips default-center generation when importing, because CreateFromImportData copies the
    /// centers itself.
    /// </summary>
    public void CreateTable(SizeItem sampleSize, Point2d upperInc, Point2d soleInc, bool generateSole, bool fromImportData = false)
    {
      if (!fromImportData)
      {
        ComputeDefaultCenters(generateSole);
      }

      m_table = new GradeTable(sampleSize, upperInc, soleInc);

    }

    /// <summary>
    /// Copies data inside grade processor that will import from the a design file.
    /// (the grade table, the centers, the upper and sole center (if any))
    /// </summary>
    /// <param name="sourceProc">The processor from source document that will provide the table and grade centers.</param>
    public void CreateFromImportData(GradeProcessor sourceProc)
    {
      if (sourceProc.Table == null)
        return;

      // The sample size is located by name in the source table before building the new table.
      var sampleItem = sourceProc.Table.Sizes.Find(x => x.Name == sourceProc.Table.SampleSizeName);
      CreateTable(sampleItem, sourceProc.Table.UpperIncrease, sourceProc.Table.SoleIncrease, sourceProc.SoleCenter != null, true);

      // All three center structures are cleared together, then rebuilt by AddCenter. The source's
      // center objects are added themselves, so both processors share them, and AddCenter recolors
      // them.
      Centers.Clear();
      m_centers.Clear();
      m_pointsAccel.Clear();
      foreach (var c in sourceProc.Centers)
      {
        AddCenter(c);
      }

      Table.ImportSizes(sourceProc.Table.Sizes);
      // Upper and sole are found by these literal names rather than by the GradeCenter name
      // constants.
      m_upperCenter = Centers.Find(c => c.Name == "GC_UP");
      m_soleCenter = Centers.Find(c => c.Name == "GC_SL");
    }

    void ComputeDefaultCenters(bool generateSoleGc)
    {
      // map all curves and create around the 
      List<PatternNode> n = NodeRegistry.GetAllActive<BoundaryNode>(this.m_docid);
      BoundingBox? upperBb = null;
      BoundingBox? soleBb = null;

      foreach (var node in n)
      {
        var curve = node.GetCachedCurve("");
        if (curve == null)
          continue;

        if (node.IsUpper)
        {
          if (!upperBb.HasValue)
            upperBb = curve.GetBoundingBox(true);
          else
            upperBb = MathHelper.Union(upperBb.Value, curve.GetBoundingBox(true));
        }
        else
        {
          if (!soleBb.HasValue)
            soleBb = curve.GetBoundingBox(true);
          else
            soleBb = MathHelper.Union(soleBb.Value, curve.GetBoundingBox(true));

        }
      }

      if (!generateSoleGc)
        soleBb = null;
      var doc = Utility.GetDocFromId(m_docid);

      // Without a sole box, an existing sole center is removed from the lists and its Rhino point
      // object is deleted.
      if (m_soleCenter != null && !soleBb.HasValue)
      {
        var ctTodelete = m_soleCenter;
        m_soleCenter = null;
        InternalRemoveCenter(GradeCenter.SoleCenterName);
        Utility.DeleteRhinoObject(doc, ctTodelete.PointId);
      }

      // The upper center is always created or moved: to the center of the upper box when one
      // exists, otherwise to the origin.
      if (upperBb.HasValue) // at least create or move the upper center
      {
        if (m_centers.ContainsKey(GradeCenter.UpperCenterName))
        {
          doc.Objects.Replace(m_upperCenter.PointId, new Point3d(upperBb.Value.Center));
        }
        else
        {
          m_upperCenter = GradeCenter.Create(GradeCenter.UpperCenterName, upperBb.Value.Center, doc);
        }
      }
      else if (m_centers.ContainsKey(GradeCenter.UpperCenterName))
      {
        // just move to default at the origin
        doc.Objects.Replace(m_upperCenter.PointId, new Point3d(Point3d.Origin));
      }
      else
      {
        m_upperCenter = GradeCenter.Create(GradeCenter.UpperCenterName, Point3d.Origin, doc);   // this will trigger a display

      }


      // IsDegenerate returns 1 when the box is flat in one direction within 0.01, so only a planar
      // set of sole outlines creates or moves the sole center.
      if (soleBb.HasValue && soleBb.Value.IsDegenerate(0.01) == 1) // Sole center changes
      {
        if (m_centers.ContainsKey(GradeCenter.SoleCenterName))
        {
          doc.Objects.Replace(m_soleCenter.PointId, new Point3d(soleBb.Value.Center));
        }
        else
        {
          m_soleCenter = GradeCenter.Create(GradeCenter.SoleCenterName, soleBb.Value.Center, doc);
        }
      }
    }



    /// <summary>
    /// Checks run in order and the first failure is logged and returns false: table, sizes, upper
    /// dimensions, upper center, sole dimensions when a sole center exists, minimum center count,
    /// and then each center. A center with a missing point object marks its node invalid unless
    /// importing.
    /// </summary>
    public bool IsTableValid(bool importing = false)
    {
      if (m_table == null)
      {
        Logger.Error("Grade table is null");
        return false;
      }
      if (m_table.Sizes.Count == 0)
      {
        Logger.Error("Grade table has no sizes");
        return false;
      }
      foreach (var size in m_table.Sizes)
      {
        if (size.UpperLength <= 0 || size.UpperWidth <= 0)
        {
          Logger.Error("Size " + size.Name + " has invalid upper dimensions: " + size.UpperLength + ", " + size.UpperWidth);
          return false;
        }
      }
      if (m_upperCenter == null)
      {
        Logger.Error("Upper center was not generated");
        return false;
      }

      if (m_soleCenter != null)
      {
        foreach (var size in m_table.Sizes)
        {
          if (size.SoleLength <= 0 || size.SoleWidth <= 0)
          {
            Logger.Error("Size " + size.Name + " has invalid sole dimensions: " + size.SoleLength + ", " + size.SoleWidth);
            return false;
          }
        }
      }

      // One center is required for upper only, two when a sole center exists.
      var minCenters = 1;
      if (m_soleCenter != null)
        minCenters = 2;
      if (m_centers.Count < minCenters)
      {
        Logger.Error("Centers list misses upper/sole centers");
        return false;
      }
      foreach (var kvp in m_centers)
      {
        var center = GetCenter(kvp.Key);
        if (center == null)
        {
          Logger.Error("Cannot get center with name " + kvp.Key);
          return false;
        }

        // Intersection centers have no point object of their own. They are valid when both parent
        // nodes exist and are valid.
        var isectCenter = center as IntersectionGradeCenter;
        if (isectCenter != null)
        {
          var node1 = NodeRegistry.Get(this.DocId, isectCenter.FirstObjectId);
          var node2 = NodeRegistry.Get(this.DocId, isectCenter.SecondObjectId);
          if (node1 != null && node2 != null && node1.IsValid && node2.IsValid) continue;
          Logger.Error("Cannot find parent curves for intersection grade center");
          return false;
        }

        var node = NodeRegistry.Get(this.DocId, center.PointId);
        if (node == null || !node.IsValid)
        {
          Logger.Error("Cannot find grade point node with name " + kvp.Key);
          return false;
        }

        var o = Utility.FindObject(Utility.GetDocFromId(this.DocId), center.PointId);
        if (!importing && o == null)
        {
          node.IsValid = false;
          Logger.Error("Cannot find point object from center with name " + kvp.Key);
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Only the table is dropped; centers and assignments stay.
    /// </summary>
    public void ClearTable()
    {
      m_table = null;
    }

    public GradeCenter UpperCenter => m_upperCenter;

    public GradeCenter SoleCenter => m_soleCenter;

    public GradeTable Table => m_table;
    #endregion

    // return the scale factor for a given size item
    public Point2d GetScaleFactor(bool isUpper, string sizeWithFitting, GradeCenter center, AnchorMode mode = AnchorMode.AnchorXY, double uniformAttenuation = 1)
    {
      // need to track down the size name firt...
      string size = sizeWithFitting;
      // A center with GradeLike maps the requested size through that group before the scale is
      // computed, so it grades like the mapped size.
      if (!string.IsNullOrEmpty(center.GradeLike))
      {
        var group = m_table.GetGroup(center.GradeLike);
        var sizeFit = SplitSizeAndFitting(sizeWithFitting);
        var sizeOnly = sizeFit.Item1;

        if (group != null)
        {
          size = group.GetMappedSize(sizeOnly, sizeFit.Item2);
        }
      }
      return GetScaleFactor(size, center, mode, isUpper, uniformAttenuation);
    }

    private Point2d GetScaleFactor(string sizeName, GradeCenter center, AnchorMode mode, bool isUpper, double uniformAttenuation = 1)
    {
      // The size and fitting part of the name are split here, but the table lookup below uses the
      // full name.
      var fittingInfo = SplitSizeAndFitting(sizeName);

      // common indexes
      int sampleSizeIndex = m_table.GetSizeIndex(m_table.SampleSizeName);
      var sampleSize = m_table.Sizes[sampleSizeIndex];

      int idx = m_table.GetSizeIndex(sizeName);
      // Unknown sizes scale by (1, 1).
      if (idx < 0)
        return new Point2d(1, 1);
      var currentSize = m_table.Sizes[idx];

      Point2d currentDimensions = new Point2d(0, 0);



      double sampleX, sampleY;
      sampleX = isUpper ? sampleSize.UpperLength : sampleSize.SoleLength;
      sampleY = isUpper ? sampleSize.UpperWidth : sampleSize.SoleWidth;


      // An override center grades from its own sample dimension plus one increment per size step.
      // For example, sample (250, 90), increment (5, 2), two sizes above the sample: (260, 94).
      if (center.IsOverride)
      {
        currentDimensions = center.SampleSizeDimension;
        sampleX = currentDimensions.X;
        sampleY = currentDimensions.Y;

        var inc = center.Increment;
        currentDimensions += (idx - sampleSizeIndex) * inc;
      }
      else
      {
        currentDimensions = isUpper ?
          new Point2d(currentSize.UpperLength, currentSize.UpperWidth) : new Point2d(currentSize.SoleLength, currentSize.SoleWidth);
      }

      // Per-size increments of the center, then the fitting increment for the upper or sole side,
      // are added on top.
      var additionalIncrement = center.GetIncrementForSize(fittingInfo.Item1);
      currentDimensions += additionalIncrement;

      GradeTable.Fitting fittingIncrement;
      if (m_table.Fittings.TryGetValue(fittingInfo.Item2, out fittingIncrement))
      {
        if (isUpper)
          currentDimensions += fittingIncrement.UpperInc;
        else
          currentDimensions += fittingIncrement.SoleInc;
      }

      double xNew = ComputeScaleFactor(currentDimensions.X, sampleX, uniformAttenuation);
      double yNew = ComputeScaleFactor(currentDimensions.Y, sampleY, uniformAttenuation);

      // AnchorX keeps Y at 1 and AnchorY keeps X at 1; any other mode scales both axes.
      switch (mode)
      {
        case AnchorMode.AnchorX:
          return new Point2d(xNew, 1);
        case AnchorMode.AnchorY:
          return new Point2d(1, yNew);
        default:
          return new Point2d(xNew, yNew);
      }
    }

    /// <summary>
    /// Blends the target toward the sample by attenuation. For target 260, sample 250 and
    /// attenuation 0.5: (10·0.5 + 250) / 250 = 1.02. An attenuation of 1 gives target / sample.
    /// Sample values must be non-zero, which IsTableValid enforces for upper sizes.
    /// </summary>
    private static double ComputeScaleFactor(double targetValue, double sampleValue, double attenuation)
    {
      return ((targetValue - sampleValue) * attenuation + sampleValue) / sampleValue;
    }



    /// <summary>
    /// Sizes without a stored offset get a zero vector.
    /// </summary>
    public Vector3d GetStackOffset(string size)
    {
      if (m_stackingOffset.ContainsKey(size))
        return m_stackingOffset[size];
      return Vector3d.Zero;
    }

    public void SetStackOffset(string size, Vector3d offset)
    {
      m_stackingOffset[size] = offset;
    }

    /// <summary>
    /// Returns the list of all visible sizes in the current grading view port.
    /// </summary>
    public List<string> GetAllStackingSizes()
    {
      // Lists the sizes that have an offset set through SetStackOffset.
      return new List<string>(m_stackingOffset.Keys);
    }

    /// <summary>
    /// Each offset is zeroed and then the dictionary is cleared, leaving no stored offsets.
    /// </summary>
    public void ResetStackOffset()
    {
      var l = new List<string>(m_stackingOffset.Keys);
      foreach (var i in l)
      {
        m_stackingOffset[i] = Vector3d.Zero;
      }
      m_stackingOffset.Clear();
    }

    #region "Centers" conduit
    /// <summary>
    /// Draws the document's grade centers before objects are drawn, asking the processor for each
    /// center's visibility.
    /// </summary>
    private class GradeCenterConduit : ZalmedexDisplayConduit
    {
      GradeProcessor m_proc;

      public GradeCenterConduit(GradeProcessor proc, RhinoDoc doc) : base(doc)
      {
        m_proc = proc;
      }

      protected override void PreDrawObjects(DrawEventArgs e)
      {
        if (!IsValidDoc(e))
          return;

        base.PreDrawObjects(e);

        var alreadydrawn = new HashSet<string>();
        var reg = PartManager.AcquireFromDocId(m_proc.DocId);


        var gradingColor = NodeSettings.GradingCenterColor;

        // Centers found within the tolerance of an earlier drawn center are marked as drawn and
        // skipped, so a cluster of overlapping centers is drawn once through its first member.
        foreach (var c in m_proc.Centers)
        {
          string name = c.Name;
          if (alreadydrawn.Contains(name))
            continue;
          name = c.LocalizedName;

          // check the node attached to it
          if (!m_proc.ShouldBeDrawn(e.RhinoDoc, c))
          {
            continue;
          }

          var centerList = m_proc.GetNeighbourCenters(c.Position, c.Name);

          foreach (var c2 in centerList)
          {
            if (m_proc.ShouldBeDrawn(e.RhinoDoc, c2))
              name += ", " + c2.Name;

            alreadydrawn.Add(c2.Name);
          }

          GradeCenter.Draw(e.Display, c);
        }
      }
    }
    #endregion
  }
}
