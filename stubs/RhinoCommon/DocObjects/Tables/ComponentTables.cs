// Stand-in of the CAD host's library (RhinoCommon): the document's in-memory component tables (layers,
// linetypes, dimension styles, hatch patterns, materials, groups, strings, views, bitmaps).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Rhino.Display;

namespace Rhino.DocObjects.Tables
{
  public enum LayerTableEventType { Added = 0, Deleted = 1, Undeleted = 2, Modified = 3, Sorted = 4, Current = 5 }

  public class LayerTableEventArgs : EventArgs
  {
    internal LayerTableEventArgs(RhinoDoc doc, LayerTableEventType type, int index, Layer oldState, Layer newState)
    { Document = doc; EventType = type; LayerIndex = index; OldState = oldState; NewState = newState; }
    public RhinoDoc Document { get; }
    public LayerTableEventType EventType { get; }
    public int LayerIndex { get; }
    public Layer OldState { get; }
    public Layer NewState { get; }
  }

  /// <summary>Base of the document tables: entries kept by index (a deleted entry keeps its index).</summary>
  public abstract class RhinoDocCommonTable<T> : IEnumerable<T> where T : ModelComponent
  {
    internal readonly List<T> Items = new List<T>();

    internal RhinoDocCommonTable(RhinoDoc doc) { Document = doc; }

    public RhinoDoc Document { get; }
    /// <summary>Number of entries, deleted ones included (indices stay stable).</summary>
    public int Count => Items.Count;
    public int ActiveCount => Items.Count(i => !i.IsDeleted);

    public T this[int index] => index >= 0 && index < Items.Count ? Items[index] : null;

    public T FindIndex(int index) => this[index];
    public T FindId(Guid id) => Items.FirstOrDefault(i => !i.IsDeleted && i.Id == id);

    internal int AddItem(T item)
    {
      if (item.Id == Guid.Empty || Items.Any(i => i.Id == item.Id)) { item.IdIsLocked = false; item.Id = Guid.NewGuid(); }
      item.Index = Items.Count;
      item.IdIsLocked = true;
      item.IsDeleted = false;
      Items.Add(item);
      return item.Index;
    }

    public IEnumerator<T> GetEnumerator() => Items.Where(i => !i.IsDeleted).ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public sealed class LayerTable : RhinoDocCommonTable<Layer>
  {
    readonly Dictionary<Guid, Layer> m_committed = new Dictionary<Guid, Layer>();
    int m_current;

    internal LayerTable(RhinoDoc doc) : base(doc) { }

    internal Layer FindIdInternal(Guid id) => id == Guid.Empty ? null : Items.FirstOrDefault(l => l.Id == id);

    public int Add(Layer layer)
    {
      if (layer == null || string.IsNullOrEmpty(layer.Name)) return -1;
      var parent = FindIdInternal(layer.ParentLayerId);
      if (Items.Any(l => !l.IsDeleted && string.Equals(l.Name, layer.Name, StringComparison.OrdinalIgnoreCase) && l.ParentLayerId == layer.ParentLayerId))
        return -1;
      var stored = layer.Copy();
      stored.Table = this;
      int index = AddItem(stored);
      m_committed[stored.Id] = stored.Copy();
      Document.UndoLog.Record(new UndoAction.LayerAdded(stored));
      RhinoDoc.RaiseLayerTableEvent(new LayerTableEventArgs(Document, LayerTableEventType.Added, index, null, stored));
      return index;
    }
    public int Add(string layerName, Color layerColor) => Add(new Layer { Name = layerName, Color = layerColor });
    /// <summary>Adds a layer with a made-up unique name.</summary>
    public int Add() => Add(new Layer { Name = GetUnusedLayerName() });

    public string GetUnusedLayerName() => GetUnusedLayerName(true);
    public string GetUnusedLayerName(bool ignoreDeleted)
    {
      for (int i = 1; ; i++)
      {
        var name = "Layer " + i.ToString("00");
        if (!Items.Any(l => (!ignoreDeleted || !l.IsDeleted) && l.Name == name)) return name;
      }
    }

    public Layer CurrentLayer => this[m_current];
    public int CurrentLayerIndex => m_current;
    public bool SetCurrentLayerIndex(int layerIndex, bool quiet)
    {
      var layer = this[layerIndex];
      if (layer == null || layer.IsDeleted) return false;
      int old = m_current;
      m_current = layerIndex;
      layer.IsVisible = true;
      if (old != layerIndex)
        RhinoDoc.RaiseLayerTableEvent(new LayerTableEventArgs(Document, LayerTableEventType.Current, layerIndex, this[old], layer));
      return true;
    }

    public Layer FindName(string layerName) => Items.FirstOrDefault(l => !l.IsDeleted && string.Equals(l.Name, layerName, StringComparison.OrdinalIgnoreCase));
    public Layer FindName(string layerName, Guid parentId) => Items.FirstOrDefault(l => !l.IsDeleted && l.ParentLayerId == parentId && string.Equals(l.Name, layerName, StringComparison.OrdinalIgnoreCase));
    public int Find(string layerName, bool ignoreDeletedLayers) =>
      Items.FindIndex(l => (!ignoreDeletedLayers || !l.IsDeleted) && string.Equals(l.Name, layerName, StringComparison.OrdinalIgnoreCase));
    public int Find(Guid layerId, bool ignoreDeletedLayers) => Items.FindIndex(l => (!ignoreDeletedLayers || !l.IsDeleted) && l.Id == layerId);

    public int FindByFullPath(string layerPath, int notFoundReturnValue)
    {
      int i = Items.FindIndex(l => !l.IsDeleted && string.Equals(l.FullPath, layerPath, StringComparison.OrdinalIgnoreCase));
      return i < 0 ? notFoundReturnValue : i;
    }
    public int FindByFullPath(string layerPath, bool ignoreDeletedLayers)
    {
      return Items.FindIndex(l => (!ignoreDeletedLayers || !l.IsDeleted) && string.Equals(l.FullPath, layerPath, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Gives the layer at the index the settings (and raises the layer event).</summary>
    public bool Modify(Layer newSettings, int layerIndex, bool quiet)
    {
      var stored = this[layerIndex];
      if (stored == null || newSettings == null || stored.IsDeleted) return false;
      var old = m_committed.TryGetValue(stored.Id, out var c) ? c : stored.Copy();
      if (!ReferenceEquals(stored, newSettings)) CopyValues(newSettings, stored);
      m_committed[stored.Id] = stored.Copy();
      Document.UndoLog.Record(new UndoAction.LayerModified(stored, old));
      RhinoDoc.RaiseLayerTableEvent(new LayerTableEventArgs(Document, LayerTableEventType.Modified, layerIndex, old, stored));
      return true;
    }
    public bool Modify(Layer newSettings, Guid layerId, bool quiet) => Modify(newSettings, Find(layerId, true), quiet);

    internal static void CopyValues(Layer from, Layer to)
    {
      to.Name = from.Name; to.Color = from.Color; to.PlotColor = from.PlotColor; to.PlotWeight = from.PlotWeight;
      to.LinetypeIndex = from.LinetypeIndex; to.RenderMaterialIndex = from.RenderMaterialIndex;
      to.ParentLayerId = from.ParentLayerId == to.Id ? to.ParentLayerId : from.ParentLayerId;
      to.IsVisible = from.IsVisible; to.IsLocked = from.IsLocked; to.IsExpanded = from.IsExpanded;
      to.SetPersistentVisibility(from.PersistentVisibility); to.SetPersistentLocking(from.PersistentLocking);
    }

    /// <summary>Deletes the layer, its sub-layers and their objects; the current layer cannot be deleted.</summary>
    public bool Delete(int layerIndex, bool quiet)
    {
      var layer = this[layerIndex];
      if (layer == null || layer.IsDeleted || layerIndex == m_current) return false;
      var children = layer.GetChildren();
      if (children != null && children.Any(c => c.Index == m_current)) return false;
      if (children != null) foreach (var child in children) Delete(child.Index, quiet);
      foreach (var obj in Document.Objects.LiveObjects.Where(o => o.Attributes.LayerIndex == layerIndex).ToList())
        Document.Objects.Delete(obj, true);
      layer.IsDeleted = true;
      Document.UndoLog.Record(new UndoAction.LayerDeleted(layer));
      RhinoDoc.RaiseLayerTableEvent(new LayerTableEventArgs(Document, LayerTableEventType.Deleted, layerIndex, layer, null));
      return true;
    }
    public bool Delete(Guid layerId, bool quiet) => Delete(Find(layerId, true), quiet);
    public bool Delete(Layer layer, bool quiet) => layer != null && Delete(layer.Index, quiet);
    public bool Undelete(int layerIndex)
    {
      var layer = this[layerIndex];
      if (layer == null || !layer.IsDeleted) return false;
      layer.IsDeleted = false;
      RhinoDoc.RaiseLayerTableEvent(new LayerTableEventArgs(Document, LayerTableEventType.Undeleted, layerIndex, null, layer));
      return true;
    }

    /// <summary>Deletes the layer and its objects for good (no undo).</summary>
    public bool Purge(int layerIndex, bool quiet)
    {
      var layer = this[layerIndex];
      if (layer == null || layerIndex == m_current) return false;
      var children = layer.GetChildren();
      if (children != null) foreach (var child in children) if (!Purge(child.Index, quiet)) return false;
      foreach (var obj in Document.Objects.AllObjects.Where(o => o.Attributes.LayerIndex == layerIndex).ToList())
        Document.Objects.PurgeObject(obj);
      bool wasDeleted = layer.IsDeleted;
      layer.IsDeleted = true;
      if (!wasDeleted)
        RhinoDoc.RaiseLayerTableEvent(new LayerTableEventArgs(Document, LayerTableEventType.Deleted, layerIndex, layer, null));
      return true;
    }
    public bool Purge(Guid layerId, bool quiet) => Purge(Find(layerId, false), quiet);
  }

  public sealed class LinetypeTable : RhinoDocCommonTable<Linetype>
  {
    internal LinetypeTable(RhinoDoc doc) : base(doc) { }

    public string ContinuousLinetypeName => "Continuous";
    public int CurrentLinetypeIndex { get; set; } = -1;

    public int Add(Linetype linetype)
    {
      if (linetype == null || string.IsNullOrEmpty(linetype.Name) || Find(linetype.Name, true) >= 0) return -1;
      return AddItem(linetype);
    }
    public int Add(string name, IEnumerable<double> segmentLengths)
    {
      var lt = new Linetype { Name = name };
      foreach (var s in segmentLengths ?? new double[0]) lt.AppendSegment(Math.Abs(s), s >= 0);
      return Add(lt);
    }

    /// <summary>Index of the named linetype; -1 (Continuous) when not found.</summary>
    public int Find(string name, bool ignoreDeletedLinetypes) =>
      Items.FindIndex(l => (!ignoreDeletedLinetypes || !l.IsDeleted) && string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
    public int Find(string name) => Find(name, true);
    public Linetype FindName(string name) => this[Find(name, true)];

    /// <summary>The linetype an object is drawn with (its own, or its layer's).</summary>
    public int LinetypeIndexForObject(RhinoObject rhinoObject)
    {
      if (rhinoObject == null) return -1;
      var a = rhinoObject.Attributes;
      if (a.LinetypeSource == ObjectLinetypeSource.LinetypeFromObject) return a.LinetypeIndex;
      var layer = Document.Layers[a.LayerIndex];
      return layer?.LinetypeIndex ?? -1;
    }

    /// <summary>Adds the host's standard linetypes that are missing; returns how many were added.</summary>
    public int LoadDefaultLinetypes()
    {
      int n = 0;
      foreach (var (name, segs) in Defaults)
        if (Find(name, true) < 0 && Add(name, segs) >= 0) n++;
      return n;
    }

    internal static readonly (string, double[])[] Defaults =
    {
      ("Border", new[] { 1.0, -0.5, 1.0, -0.5, 0.0, -0.5 }),
      ("Center", new[] { 1.25, -0.25, 0.25, -0.25 }),
      ("DashDot", new[] { 0.5, -0.25, 0.0, -0.25 }),
      ("Dashed", new[] { 0.5, -0.25 }),
      ("Dots", new[] { 0.0, -0.25 }),
      ("Hidden", new[] { 0.25, -0.125 }),
    };
  }

  public sealed class DimStyleTable : RhinoDocCommonTable<DimensionStyle>
  {
    internal DimStyleTable(RhinoDoc doc) : base(doc) { }

    public int CurrentIndex { get; private set; }
    public DimensionStyle Current => this[CurrentIndex];
    public bool SetCurrent(int index, bool quiet) { if (this[index] == null) return false; CurrentIndex = index; return true; }

    /// <summary>
    /// reference is ignored in this stub, so the style is added as an ordinary one; RhinoCommon
    /// marks such a style as a reference component that is not saved with the document.
    /// </summary>
    public int Add(DimensionStyle dimstyle, bool reference)
    {
      if (dimstyle == null) return -1;
      if (string.IsNullOrEmpty(dimstyle.Name)) dimstyle.Name = "DimStyle " + (Count + 1);
      if (FindName(dimstyle.Name) != null) return -1;
      return AddItem(dimstyle.Duplicate());
    }
    public int Add(string name) => Add(new DimensionStyle { Name = name }, false);
    public int Add(string name, bool reference) => Add(new DimensionStyle { Name = name }, reference);

    public DimensionStyle FindName(string name) => Items.FirstOrDefault(d => !d.IsDeleted && string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
    public bool Delete(int index, bool quiet) { var d = this[index]; if (d == null || index == CurrentIndex) return false; d.IsDeleted = true; return true; }
    public bool Modify(DimensionStyle newSettings, int dimstyleIndex, bool quiet)
    {
      var d = this[dimstyleIndex];
      if (d == null || newSettings == null) return false;
      var copy = newSettings.Duplicate();
      copy.Index = dimstyleIndex; copy.IdIsLocked = false; copy.Id = d.Id; copy.IdIsLocked = true;
      Items[dimstyleIndex] = copy;
      return true;
    }
  }

  public sealed class HatchPatternTable : RhinoDocCommonTable<HatchPattern>
  {
    internal HatchPatternTable(RhinoDoc doc) : base(doc) { }

    public int CurrentHatchPatternIndex { get; set; }

    public int Add(HatchPattern pattern)
    {
      if (pattern == null || string.IsNullOrEmpty(pattern.Name) || FindName(pattern.Name) != null) return -1;
      return AddItem(pattern.Duplicate());
    }
    public HatchPattern FindName(string name) => Items.FirstOrDefault(h => !h.IsDeleted && string.Equals(h.Name, name, StringComparison.OrdinalIgnoreCase));
    public int Find(string name, bool ignoreDeleted) => Items.FindIndex(h => (!ignoreDeleted || !h.IsDeleted) && string.Equals(h.Name, name, StringComparison.OrdinalIgnoreCase));
    public bool Delete(int index, bool quiet) { var h = this[index]; if (h == null) return false; h.IsDeleted = true; return true; }
  }

  public sealed class MaterialTable : RhinoDocCommonTable<Material>
  {
    internal MaterialTable(RhinoDoc doc) : base(doc) { }

    public int CurrentMaterialIndex { get; set; } = -1;

    /// <summary>Adds a default material; returns its index.</summary>
    public int Add() => Add(new Material());
    public int Add(Material material) => Add(material, false);
    /// <summary>
    /// reference is ignored in this stub, so the material is added as an ordinary one; in
    /// RhinoCommon, true marks it as a reference component that is not saved with the document.
    /// </summary>
    public int Add(Material material, bool reference)
    {
      if (material == null) return -1;
      var stored = material.Copy();
      stored.Table = this;
      return AddItem(stored);
    }
    public int Find(string materialName, bool ignoreDeletedMaterials) =>
      Items.FindIndex(m => (!ignoreDeletedMaterials || !m.IsDeleted) && string.Equals(m.Name, materialName, StringComparison.OrdinalIgnoreCase));
    public int Find(Guid materialId, bool ignoreDeleted) => Items.FindIndex(m => (!ignoreDeleted || !m.IsDeleted) && m.Id == materialId);

    public bool Modify(Material newSettings, int materialIndex, bool quiet)
    {
      var stored = this[materialIndex];
      if (stored == null || newSettings == null) return false;
      if (!ReferenceEquals(stored, newSettings))
      {
        var copy = newSettings.Copy();
        copy.Table = this; copy.Index = materialIndex; copy.IdIsLocked = false; copy.Id = stored.Id; copy.IdIsLocked = true;
        Items[materialIndex] = copy;
      }
      return true;
    }

    /// <summary>Deletes a material that no object uses.</summary>
    public bool Delete(int materialIndex)
    {
      var m = this[materialIndex];
      if (m == null || m.IsDeleted) return false;
      if (Document.Objects.LiveObjects.Any(o => o.Attributes.MaterialSource == ObjectMaterialSource.MaterialFromObject && o.Attributes.MaterialIndex == materialIndex))
        return false;
      m.IsDeleted = true;
      return true;
    }
    public bool Delete(Material material) => material != null && Delete(material.Index);
    public bool DeleteAt(int materialIndex) => Delete(materialIndex);
  }

  public sealed class GroupTable : RhinoDocCommonTable<Group>
  {
    internal GroupTable(RhinoDoc doc) : base(doc) { }

    public int Add() => Add(null, null);
    public int Add(string groupName) => Add(groupName, null);
    public int Add(IEnumerable<Guid> objectIds) => Add(null, objectIds);
    public int Add(string groupName, IEnumerable<Guid> objectIds)
    {
      if (!string.IsNullOrEmpty(groupName) && Find(groupName) >= 0) return -1;
      var g = new Group { Name = string.IsNullOrEmpty(groupName) ? "Group" + (Count + 1).ToString("00") : groupName };
      int index = AddItem(g);
      if (objectIds != null) AddToGroup(index, objectIds);
      return index;
    }

    public bool AddToGroup(int groupIndex, Guid objectId)
    {
      var g = this[groupIndex];
      var obj = Document.Objects.FindId(objectId);
      if (g == null || g.IsDeleted || obj == null) return false;
      var attrs = obj.Attributes.Duplicate();
      attrs.AddToGroup(groupIndex);
      return Document.Objects.ModifyAttributes(obj, attrs, true);
    }
    public int AddToGroup(int groupIndex, IEnumerable<Guid> objectIds) => objectIds?.Count(id => AddToGroup(groupIndex, id)) ?? 0;

    public bool ChangeGroupName(int groupIndex, string newName)
    {
      var g = this[groupIndex];
      if (g == null || g.IsDeleted || string.IsNullOrEmpty(newName)) return false;
      g.Name = newName;
      return true;
    }
    public string GroupName(int groupIndex) => this[groupIndex]?.Name;
    public int Find(string groupName) => Items.FindIndex(g => !g.IsDeleted && string.Equals(g.Name, groupName, StringComparison.OrdinalIgnoreCase));
    public Group FindName(string groupName) => this[Find(groupName)];

    /// <summary>The live objects of the group (empty when it has none).</summary>
    public RhinoObject[] GroupMembers(int groupIndex) =>
      Document.Objects.LiveObjects.Where(o => (o.Attributes.GetGroupList() ?? new int[0]).Contains(groupIndex)).ToArray();
    public int GroupObjectCount(int groupIndex) => GroupMembers(groupIndex).Length;

    /// <summary>Deletes the group (its objects leave it).</summary>
    public bool Delete(int groupIndex)
    {
      var g = this[groupIndex];
      if (g == null || g.IsDeleted) return false;
      foreach (var obj in GroupMembers(groupIndex))
      {
        var attrs = obj.Attributes.Duplicate();
        attrs.RemoveFromGroup(groupIndex);
        Document.Objects.ModifyAttributes(obj, attrs, true);
      }
      g.IsDeleted = true;
      return true;
    }
    public bool Delete(Group group) => group != null && Delete(group.Index);
    public bool Undelete(int groupIndex) { var g = this[groupIndex]; if (g == null || !g.IsDeleted) return false; g.IsDeleted = false; return true; }
  }

  /// <summary>Document strings: plain keys, or section/entry pairs stored as "section\entry".</summary>
  public sealed class StringTable
  {
    readonly List<KeyValuePair<string, string>> m_items = new List<KeyValuePair<string, string>>();

    internal StringTable(RhinoDoc doc) { Document = doc; }
    public RhinoDoc Document { get; }
    public int Count => m_items.Count;
    public int DocumentDataCount => m_items.Count(kv => kv.Key.Contains("\\"));
    public int DocumentUserTextCount => m_items.Count(kv => !kv.Key.Contains("\\"));

    static string Key(string section, string entry) => section + "\\" + entry;
    int IndexOf(string key) => m_items.FindIndex(kv => string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>Sets the value; returns the previous value (null when there was none).</summary>
    public string SetString(string key, string value)
    {
      if (string.IsNullOrEmpty(key)) return null;
      int i = IndexOf(key);
      string old = i >= 0 ? m_items[i].Value : null;
      if (value == null) { if (i >= 0) m_items.RemoveAt(i); }
      else if (i >= 0) m_items[i] = new KeyValuePair<string, string>(m_items[i].Key, value);
      else m_items.Add(new KeyValuePair<string, string>(key, value));
      return old;
    }
    public string SetString(string section, string entry, string value) => SetString(Key(section, entry), value);

    public string GetValue(string key) { int i = IndexOf(key); return i >= 0 ? m_items[i].Value : null; }
    public string GetValue(string section, string entry) => GetValue(Key(section, entry));
    public string GetKey(int i) => i >= 0 && i < m_items.Count ? m_items[i].Key : null;
    public string GetValue(int i) => i >= 0 && i < m_items.Count ? m_items[i].Value : null;

    public string[] GetSectionNames() =>
      m_items.Where(kv => kv.Key.Contains("\\")).Select(kv => kv.Key.Substring(0, kv.Key.IndexOf('\\'))).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    public string[] GetEntryNames(string section) =>
      m_items.Where(kv => kv.Key.StartsWith(section + "\\", StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Key.Substring(section.Length + 1)).ToArray();

    public void Delete(string key) { int i = IndexOf(key); if (i >= 0) m_items.RemoveAt(i); }
    public void Delete(string section, string entry)
    {
      if (entry == null) m_items.RemoveAll(kv => kv.Key.StartsWith(section + "\\", StringComparison.OrdinalIgnoreCase));
      else Delete(Key(section, entry));
    }

    internal IEnumerable<KeyValuePair<string, string>> All => m_items;
  }

  /// <summary>The document's views: the stand-in has one, "Top".</summary>
  public sealed class ViewTable : IEnumerable<RhinoView>
  {
    readonly List<RhinoView> m_views = new List<RhinoView>();

    internal ViewTable(RhinoDoc doc)
    {
      Document = doc;
      m_views.Add(new RhinoView(doc, "Top"));
      ActiveView = m_views[0];
    }

    public RhinoDoc Document { get; }
    public RhinoView ActiveView { get; set; }
    public bool RedrawEnabled { get; set; } = true;
    public int Count => m_views.Count;

    /// <summary>Redraws every view (no screen here, the views only count the request).</summary>
    public void Redraw() { foreach (var v in m_views) v.Redraw(); }

    /// <summary>
    /// compareCaptions is ignored in this stub, which matches only the main viewport name; in
    /// RhinoCommon, true compares view captions instead.
    /// </summary>
    public RhinoView Find(string mainViewportName, bool compareCaptions) =>
      m_views.FirstOrDefault(v => string.Equals(v.MainViewport.Name, mainViewportName, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// includePageViews is ignored in this stub, because the table holds only the one standard
    /// view, so page views are never returned.
    /// </summary>
    public RhinoView[] GetViewList(bool includeStandardViews, bool includePageViews) => includeStandardViews ? m_views.ToArray() : new RhinoView[0];

    public IEnumerator<RhinoView> GetEnumerator() => m_views.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  /// <summary>Image files used by the document.</summary>
  public sealed class BitmapTable : RhinoDocCommonTable<BitmapEntry>
  {
    internal BitmapTable(RhinoDoc doc) : base(doc) { }

    /// <summary>Adds the image file (by its file name); gives its index, or -1.</summary>
    public int AddBitmap(string bitmapFilename, bool replaceExisting)
    {
      if (string.IsNullOrEmpty(bitmapFilename) || !File.Exists(bitmapFilename)) return -1;
      string name = Path.GetFileName(bitmapFilename);
      var existing = Items.FirstOrDefault(b => !b.IsDeleted && string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));
      if (existing != null)
      {
        if (!replaceExisting) return -1;
        existing.FileName = bitmapFilename;
        return Items.IndexOf(existing);
      }
      AddItem(new BitmapEntry { Name = name, FileName = bitmapFilename });
      return Items.Count - 1;
    }

    /// <summary>Finds the image by name; the file name it was added from is given back.</summary>
    public BitmapEntry Find(string name, bool createFile, out string fileName)
    {
      var key = Path.GetFileName(name ?? "");
      var entry = Items.FirstOrDefault(b => !b.IsDeleted && (string.Equals(b.Name, key, StringComparison.OrdinalIgnoreCase) || string.Equals(b.FileName, name, StringComparison.OrdinalIgnoreCase)));
      fileName = entry?.FileName;
      return entry;
    }
    public bool Delete(int index) { var b = this[index]; if (b == null) return false; b.IsDeleted = true; return true; }
  }
}
