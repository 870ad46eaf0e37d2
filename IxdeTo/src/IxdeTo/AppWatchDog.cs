/*
 * Routes Rhino application, document, object, layer and command events into the pattern node
 * registry, the part manager, the grade processor and the per-document auto backup. Init creates
 * the single instance and subscribes its handlers, so nothing here reacts until Init has run.
 * Command begin and end bracket paste handling: the pattern props read when a paste starts are
 * written back when it ends. The end of a command also triggers deferred node evaluation. Document
 * open and close start and stop the auto backup for that document serial number.
 */
using System;
using System.Runtime.CompilerServices;
using Eto.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.UI;
using IxdeTo.Grade;

using IxdeTo;
using IxdeTo.Parts;

using System.Collections.Generic;
using Rhino.Display;

namespace IxdeTo
{
    internal class AppWatchDog
    {
        /// <summary>
        /// Set by Init; every subscribed handler is a method of this instance.
        /// </summary>
        public static AppWatchDog Instance { get; private set; }
        /// <summary>
        /// A second call would create another instance and add a second subscription to every
        /// event, so each event would then be handled twice.
        /// </summary>
        public static void Init()
        {
            Instance = new AppWatchDog();
            RhinoDoc.NewDocument += Instance.OnNewDocument;
            RhinoDoc.CloseDocument += Instance.OnCloseDocument;
            RhinoDoc.BeginOpenDocument += Instance.OnBeginOpenDocument;
            RhinoDoc.EndOpenDocument += Instance.OnOpenDocument;
            RhinoDoc.EndSaveDocument += Instance.OnSaveDocument;
            RhinoDoc.AddRhinoObject += Instance.OnAddObject;
            RhinoDoc.ReplaceRhinoObject += Instance.OnReplaceObject;
            RhinoDoc.PurgeRhinoObject += Instance.OnPurgeObject;
            RhinoDoc.UndeleteRhinoObject += Instance.OnRestoreObject;
            RhinoDoc.DeleteRhinoObject += Instance.OnDeleteObject;
            RhinoDoc.ModifyObjectAttributes += Instance.OnObjectAttributeChanged;
            RhinoDoc.LayerTableEvent += Instance.OnLayerEvent;
            Rhino.Commands.Command.UndoRedo += Instance.OnUndoRedo;
            Rhino.Commands.Command.BeginCommand += Instance.OnBeginCommand;
            Rhino.Commands.Command.EndCommand += Instance.OnEndCommand;
            // Toolbar loading waits until the application reports it has finished initializing.
            RhinoApp.Initialized += Instance.OnAppLoaded;
        }

        /// <summary>
        /// Pattern props snapshot taken when a paste begins; it is read again only when a paste
        /// command ends.
        /// </summary>
        Dictionary<string, string> m_previousProps;
        private void OnBeginCommand(object sender, CommandEventArgs e)
        {
            Logger.Info("Begin command " + e.CommandEnglishName);
            // A copy is taken so the props can be put back after the paste has changed them.
            if (e.CommandId == Utility.PasteCommandId)
                m_previousProps = new Dictionary<string, string>(PatternProps.Read(e.Document));
        }

        private void OnEndCommand(object sender, CommandEventArgs e)
        {
            // little fix the pattern props, the paste new added the suffix _new to all properties and
            // no association with the open documents is created. Modify the props to fix that
            // until when not unloading rhino this associations exist

            if (e.CommandId == Utility.ReplaceProxyCommandId)
                return;

            // For the ReplaceProxy command the method has already returned above, skipping
            // cleanup, evaluation, redraw and logging.
            RhinoDoc doc = e.Document;
            uint docId = Utility.GetIdFromDoc(doc);
			// The Modified flag is saved before the registry work below and put back afterwards,
			// so this bookkeeping alone never leaves the document marked as changed.
			bool prevModified = doc.Modified;

            // Transient node state is cleared at the end of every other command, ahead of the
            // paste handling and the evaluation.
            NodeRegistry.CleanupTransientStates(docId);

            if (e.CommandId == Utility.PasteCommandId)
            {
                NodeRegistry.CheckSelectedObjects(doc);
                // Writes back the snapshot taken at paste start, replacing the props the paste
                // left in the document.
                PatternProps.Write(e.Document, m_previousProps);
            }

            // Runs deferred node evaluation; the flag is true only when the command was Undo or
            // Redo.
            PatternNode.LateEvaluation(e.CommandId == Utility.UndoCommandId || e.CommandId == Utility.RedoCommandId);

            if (doc.Modified != prevModified)
                doc.Modified = prevModified;

            // The null-conditional call skips the redraw when there is no active view.
            doc.Views.ActiveView?.Redraw();

            string strlog = "End command " + e.CommandEnglishName;
            if (e.CommandResult == Result.Failure)
                strlog += ". Command returned Failure";
            Logger.Info(strlog);
        }

        private void OnObjectAttributeChanged(object sender, RhinoModifyObjectAttributesEventArgs e)
        {
            if (e.OldAttributes.Visible != e.NewAttributes.Visible)
            {
                // Only a real change of visibility is forwarded, together with the new value.
                NodeRegistry.NotifyObjectVisibilityChanged(e.RhinoObject, e.NewAttributes.Visible);
            }

            // Object locked: put the new object order of display on max
            // allowing us to specify negative display order on PatternNode.OnDrawObject
            // only for locked objects
            if (e.OldAttributes.Mode != ObjectMode.Locked && e.NewAttributes.Mode == ObjectMode.Locked)
            {
                // CommitChanges writes the edited attributes back to the document object.
                e.RhinoObject.Attributes.DisplayOrder = (-1);
                e.RhinoObject.CommitChanges();
            }

            // Object unlocked: restore the object display orded to 0, so usual
            // object custom drawing step are performed. Look at it as done only
            // for mark reasons, it is actually not really needed because when restoring
            // the pattern nodes are reset to 0 anyway. Maybe it can better go allover with NodeRegistry.NotifyobjectNotLocked method.
            if (e.OldAttributes.Mode == ObjectMode.Locked && e.NewAttributes.Mode == ObjectMode.Normal)
            {
                NodeRegistry.NotifyUnlockedObject(e.Document, e.RhinoObject);
                e.RhinoObject.Attributes.DisplayOrder = 0;
                e.RhinoObject.CommitChanges();
            }

            if (e.OldAttributes.ObjectColor != e.NewAttributes.ObjectColor)
            {
                NodeRegistry.NotifyObjectColorChanged(e.Document, e.RhinoObject, e.NewAttributes.ObjectColor);
            }

            if (e.OldAttributes.LinetypeIndex != e.NewAttributes.LinetypeIndex)
            {
                // The change is detected by linetype index alone; the source is passed along with
                // the new index.
                NodeRegistry.NotifyObjectLinetypeChanged(e.Document, e.RhinoObject, e.NewAttributes.LinetypeSource, e.NewAttributes.LinetypeIndex);
            }
        }

        private void OnLayerEvent(object sender, LayerTableEventArgs args)
        {
            // Skips events with no new state, and events where the layer index differs between the
            // old and new state.
            if (args.NewState == null || (args.OldState != null && args.OldState.Index != args.NewState.Index))
                return;

            // With no previous state, for example when a layer is added, there is nothing to
            // compare.
            if (args.OldState == null)
                return;

            if (args.OldState.IsVisible != args.NewState.IsVisible)
            {
                NodeRegistry.NotifyLayerVisibilityStateChanged(args.Document, args.LayerIndex, args.NewState.IsVisible);
            }

            if (args.OldState.IsLocked != args.NewState.IsLocked)
            {
                NodeRegistry.NotifyLayerLockstateChanged(args.Document, args.LayerIndex, args.NewState.IsLocked);
            }

            if (args.OldState.Name != args.NewState.Name)
                ImageScanManagerBase.AlertLayerRename(args.Document, args.LayerIndex, args.OldState.Name);
        }

        private void OnUndoRedo(object sender, UndoRedoEventArgs e)
        {
            // Acts only after the undo or redo has finished, and works on the active document
            // rather than one taken from the event.
            if (e.IsEndUndo || e.IsEndRedo)
            {
                NodeRegistry.CheckModifyUserData(RhinoDoc.ActiveDoc);
            }
        }

        private void OnDeleteObject(object sender, RhinoObjectEventArgs e)
        {
            RhinoObject rhObj = e.TheObject;
            RhinoDoc doc = e.TheObject.Document;
            NodeRegistry.NotifyDeleteObject(doc, rhObj);
            // Annotations are also reported to the part manager by object id.
            if (e.TheObject is AnnotationObjectBase annObj)
                PartManager.NotifyAnnotationDeleted(doc, annObj.Id);
        }

        private void OnRestoreObject(object sender, RhinoObjectEventArgs e)
        {
            RhinoObject rhObj = e.TheObject;
            RhinoDoc doc = e.TheObject.Document;
            NodeRegistry.NotifyRestoredObject(doc, rhObj);
            if (e.TheObject is AnnotationObjectBase annObj)
                PartManager.NotifyAnnotationRestored(doc, annObj.Id);
        }

        private void OnPurgeObject(object sender, RhinoObjectEventArgs e)
        {
        }

        private void OnReplaceObject(object sender, RhinoReplaceObjectEventArgs e)
        {
            // The registry receives the whole event; the annotation check looks at the old object.
            NodeRegistry.NotifyReplaceObject(e);
            if (e.OldRhinoObject is AnnotationObjectBase annObj)
                PartManager.NotifyAnnotationReplaced(e.Document, annObj.Id);
        }

        // Adding an object is really properly restoring one, deleted only in the instance when it has been purged
        private void OnAddObject(object sender, RhinoObjectEventArgs e)
        {
            RhinoObject rhObj = e.TheObject;
            // A false result means the registry had no pattern node for the object, so both kinds
            // of node user data on it are removed.
            if (!NodeRegistry.NotifyRestoredObject(rhObj.Document, rhObj))
            {
                // So user data to erase since object was never a pattern.
                NodeUserData.Cleanup(rhObj);
                MultiObjectUserData.Cleanup(rhObj);
            }
        }

        // Documents events
        private void OnNewDocument(object sender, DocumentEventArgs e)
        {
            // A new document restarts the node progressive ids and empties that document's virtual
            // part.
            PatternNode.ResetProgressiveId();
            VirtualPart.Acquire(e.Document).Clear();
        }

        private void OnBeginOpenDocument(object sender, DocumentOpenEventArgs e)
        {
            // A merge imports into the current document, so its ids and virtual part are kept.
            if (!e.Merge)
            {
                PatternNode.ResetProgressiveId();
                VirtualPart.Acquire(e.Document).Clear();
            }
            // Runs for both open and import, and passes the serial number and merge flag to the
            // registry.
            NodeRegistry.SetCurrentDoc(e.DocumentSerialNumber, e.Merge);
            
        }

        private void OnOpenDocument(object sender, DocumentOpenEventArgs e)
        {
            if (!e.Merge)
            {
                // A full open reevaluates every node and starts or reuses the auto backup for this
                // file.
                NodeRegistry.ReevaluateAllNodes(e.Document);
                AutoBackup.AcquireFromDocId(e.DocumentSerialNumber, e.FileName);
            }
            else
            {
                // An import only cleans up dependent references.
                NodeRegistry.CleanupDependantReferences(e.Document);
            }
            // Cleared at the end of every open, whether full or import.
            NodeRegistry.IsImporting = false;
        }

        private void OnSaveDocument(object sender, DocumentSaveEventArgs e)
        {
            // Only a save whose name ends in .3dm restarts the backup interval; saves to other
            // formats leave it running.
            if (!string.IsNullOrEmpty(e.FileName) && e.FileName.EndsWith(".3dm"))
                AutoBackup.GetFromDocId(e.DocumentSerialNumber)?.ResetTimer();
        }

        private void OnCloseDocument(object sender, DocumentEventArgs e)
        {
            NodeRegistry.CloseDocument(e.Document);
            GradeProcessor.Clear(e.Document);
            // Stop also removes the backup from its table, so reopening the document creates a new
            // one.
            AutoBackup.GetFromDocId(e.DocumentSerialNumber)?.Stop();
        }

        // OnAppLoaded
        void OnAppLoaded(object sender, EventArgs e)
        {
            ToolbarLoader.Load();
        }

    }


}
