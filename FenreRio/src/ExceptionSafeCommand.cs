/*
 * Base class for plugin commands. It refuses to run without a licence and turns any exception from
 * SafeRun into a logged Failure result. After every run, successful or not, it re-enables undo
 * recording, then disables and forgets the display conduits registered during that run. Subclasses
 * register custom undo events through RegisterUndo and handle them in UndoRedo.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using System;
using System.Collections.Generic;

namespace FenreRio
{
    public abstract class ExceptionSafeCommand : Command
    {
        protected abstract Result SafeRun(RhinoDoc doc, RunMode mode);

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if ( !FenreRio.Instance.IsLicensed )
            {
                RhinoApp.WriteLine("Zalmedex is unlicensed");
                return Result.Nothing;
            }

            Result result = Result.Nothing;

            try
            {
                result = SafeRun(doc, mode);

                // Force the document to be marked as modified, so it picks up any undo or redo events
                if (result == Result.Success && !doc.Modified)
                    doc.Modified = true;
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine("== An error happened while running the command");
                RhinoApp.WriteLine(e.Message);
                IxdeTo.Logger.Error(e.Message + "\n" + e.StackTrace);
                result = Result.Failure;
            }
            finally
            {
                // This runs even after an exception, so a SafeRun that turned undo recording off
                // cannot leave it off.
                doc.UndoRecordingEnabled = true;

                if (m_conduit != null)
                {
                    foreach (var item in m_conduit)
                        item.Enabled = false;

                    m_conduit.Clear();
                }
            }

            return result;
        }

        protected void RegisterUndo<T>(RhinoDoc doc, string description, T tag)
        {
            doc.AddCustomUndoEvent(description, PrivateUndoFunc, tag);
        }

        private void PrivateUndoFunc(object sender, CustomUndoEventArgs e)
        {
            var doc = e.Document;

            try
            {
                UndoRedo(e.CreatedByRedo, doc, e.Tag);
            }
            catch (Exception exp)
            {
                IxdeTo.Logger.Error("Exception during undo/redo: " + exp.Message + "\n" + exp.StackTrace);
            }
            // The event is added again after each undo or redo, with the same tag, so the reverse
            // step can reach UndoRedo next time. This happens even if UndoRedo threw.
            doc.AddCustomUndoEvent(e.ActionDescription, PrivateUndoFunc, e.Tag);
        }

        // Called when the user runs Undo or Redo on a registered undo event.
        protected virtual void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
        {
        }

        protected void RegisterConduit(DisplayConduit conduit)
        {
            if (m_conduit == null)
                m_conduit = new List<DisplayConduit>();

            m_conduit.Add(conduit);
        }

        /// <summary>
        /// Created by the first RegisterConduit call and emptied at the end of each run.
        /// </summary>
        private List<DisplayConduit> m_conduit;
    }
}
