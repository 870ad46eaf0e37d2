// Stand-in of the CAD host's library (RhinoCommon): the document's undo records (the host keeps these
// internally; here they are plain in-memory lists replayed by RhinoDoc.Undo/Redo).
using System;
using System.Collections.Generic;
using Rhino.Commands;
using Rhino.DocObjects;

namespace Rhino
{
  /// <summary>One change a record can take back.</summary>
  internal abstract class UndoAction
  {
    internal abstract void Revert(RhinoDoc doc, bool isRedo);

    internal sealed class ObjectAdded : UndoAction
    {
      readonly RhinoObject m_obj;
      internal ObjectAdded(RhinoObject obj) { m_obj = obj; }
      internal override void Revert(RhinoDoc doc, bool isRedo) => doc.Objects.Delete(m_obj, true, true);
    }
    internal sealed class ObjectDeleted : UndoAction
    {
      readonly RhinoObject m_obj;
      internal ObjectDeleted(RhinoObject obj) { m_obj = obj; }
      internal override void Revert(RhinoDoc doc, bool isRedo) => doc.Objects.Undelete(m_obj);
    }
    internal sealed class ObjectReplaced : UndoAction
    {
      readonly RhinoObject m_old, m_new;
      internal ObjectReplaced(RhinoObject oldObj, RhinoObject newObj) { m_old = oldObj; m_new = newObj; }
      internal override void Revert(RhinoDoc doc, bool isRedo) { if (!m_new.IsDeleted) doc.Objects.Restore(m_new, m_old); }
    }
    internal sealed class AttributesModified : UndoAction
    {
      readonly RhinoObject m_obj; readonly ObjectAttributes m_old;
      internal AttributesModified(RhinoObject obj, ObjectAttributes old) { m_obj = obj; m_old = old; }
      internal override void Revert(RhinoDoc doc, bool isRedo)
      {
        var current = doc.Objects.FindId(m_obj.Id) ?? m_obj;
        doc.Objects.ModifyAttributes(current, m_old, true);
      }
    }
    internal sealed class LayerAdded : UndoAction
    {
      readonly Layer m_layer;
      internal LayerAdded(Layer layer) { m_layer = layer; }
      internal override void Revert(RhinoDoc doc, bool isRedo) => doc.Layers.Delete(m_layer.Index, true);
    }
    internal sealed class LayerDeleted : UndoAction
    {
      readonly Layer m_layer;
      internal LayerDeleted(Layer layer) { m_layer = layer; }
      internal override void Revert(RhinoDoc doc, bool isRedo) { doc.Layers.Undelete(m_layer.Index); doc.UndoLog.Record(new LayerAdded(m_layer)); }
    }
    internal sealed class LayerModified : UndoAction
    {
      readonly Layer m_layer, m_old;
      internal LayerModified(Layer layer, Layer old) { m_layer = layer; m_old = old; }
      internal override void Revert(RhinoDoc doc, bool isRedo) => doc.Layers.Modify(m_old.Copy(), m_layer.Index, true);
    }
    internal sealed class Custom : UndoAction
    {
      readonly string m_description; readonly EventHandler<CustomUndoEventArgs> m_handler; readonly object m_tag;
      internal Custom(string description, EventHandler<CustomUndoEventArgs> handler, object tag) { m_description = description; m_handler = handler; m_tag = tag; }
      internal override void Revert(RhinoDoc doc, bool isRedo) =>
        m_handler?.Invoke(null, new CustomUndoEventArgs(doc, m_description, m_tag, isRedo, doc.UndoLog.CurrentSerial));
    }
  }

  internal sealed class UndoRecord
  {
    internal UndoRecord(uint serial, string description) { Serial = serial; Description = description; }
    internal uint Serial { get; }
    internal string Description { get; }
    internal Guid CommandId { get; set; }
    internal List<UndoAction> Actions { get; } = new List<UndoAction>();
  }

  /// <summary>The undo and redo stacks of one document.</summary>
  internal sealed class UndoManager
  {
    readonly RhinoDoc m_doc;
    readonly List<UndoRecord> m_undo = new List<UndoRecord>();
    readonly List<UndoRecord> m_redo = new List<UndoRecord>();
    UndoRecord m_current;
    static uint s_nextSerial = 1;
    bool m_replaying;

    internal UndoManager(RhinoDoc doc) { m_doc = doc; }

    internal bool Enabled { get; set; } = true;
    internal bool IsRecording => m_current != null;
    internal uint CurrentSerial => m_current?.Serial ?? 0;
    internal int UndoCount => m_undo.Count;
    internal int RedoCount => m_redo.Count;

    internal uint Begin(string description, Guid commandId = default(Guid))
    {
      if (!Enabled || m_current != null) return 0;
      m_current = new UndoRecord(s_nextSerial++, description) { CommandId = commandId };
      return m_current.Serial;
    }

    internal bool End(uint serial)
    {
      if (m_current == null || m_current.Serial != serial) return false;
      var rec = m_current;
      m_current = null;
      if (rec.Actions.Count > 0)
      {
        m_undo.Add(rec);
        if (!m_replaying) m_redo.Clear();
      }
      return true;
    }

    internal void Record(UndoAction action)
    {
      if (Enabled && m_current != null) m_current.Actions.Add(action);
    }

    internal bool AddCustom(string description, EventHandler<CustomUndoEventArgs> handler, object tag)
    {
      if (!Enabled || m_current == null || handler == null) return false;
      m_current.Actions.Add(new UndoAction.Custom(description, handler, tag));
      return true;
    }

    /// <summary>Takes back the last record: its changes in reverse order; what they do is recorded for redo.</summary>
    internal bool Undo() => Replay(m_undo, m_redo, false);
    internal bool Redo() => Replay(m_redo, m_undo, true);

    bool Replay(List<UndoRecord> from, List<UndoRecord> to, bool isRedo)
    {
      if (from.Count == 0 || m_current != null) return false;
      var rec = from[from.Count - 1];
      from.RemoveAt(from.Count - 1);
      Command.RaiseUndoRedo(new UndoRedoEventArgs(rec.Serial, rec.CommandId, isRedo ? UndoRedoEventArgs.Kind.BeginRedo : UndoRedoEventArgs.Kind.BeginUndo));
      var back = new UndoRecord(s_nextSerial++, rec.Description) { CommandId = rec.CommandId };
      m_current = back;
      m_replaying = true;
      // While a record is replayed, the host's Undo (or Redo) command is the running command.
      var commandId = ScriptRunner.BuiltInId(isRedo ? "Redo" : "Undo");
      bool pushed = !Command.IsRunning(commandId);
      if (pushed) Command.PushHost(commandId);
      try
      {
        for (int i = rec.Actions.Count - 1; i >= 0; i--) rec.Actions[i].Revert(m_doc, isRedo);
      }
      finally
      {
        if (pushed) Command.PopHost(commandId);
        m_current = null;
        m_replaying = false;
      }
      if (back.Actions.Count > 0) to.Add(back);
      Command.RaiseUndoRedo(new UndoRedoEventArgs(rec.Serial, rec.CommandId, isRedo ? UndoRedoEventArgs.Kind.EndRedo : UndoRedoEventArgs.Kind.EndUndo));
      return true;
    }

    internal void Clear() { m_undo.Clear(); m_redo.Clear(); m_current = null; }
  }
}
