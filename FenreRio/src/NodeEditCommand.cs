using System.Collections.Generic;
using System;
using IxdeTo;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using FenreRio.UX;


namespace FenreRio
{
	/// <summary>
	/// Base class for edit commands that make direct changes to pattern objects.
	/// Commands that inherit from this class perform changes directly on instances
	/// of objects that are not yet present in the model. Once changes are made, 
	/// they are checked for validity and also audited to ensure they comply with
	/// edit requirements. Finally, upon success a snapshot of the object and its
	/// renders is taken to create an undo/redo record.
	/// </summary>
	public abstract class NodeEditCommand : ExceptionSafeCommand
	{
        protected internal List<Snapshot> UndoSnapshot { get; set; } = new List<Snapshot>();
        protected internal List<Snapshot> RedoSnapshot { get; set; } = new List<Snapshot>();

        private object m_additionalTag;

        /// <summary>
        /// Update chain analysis panel
        /// </summary>
        public static ModelQualityAnalyserPanel.RefreshPanelDelegate RefreshChainAnalysisPanel;

        /// <summary>
        /// Child class implementation of command behavior
        /// </summary>
        /// <param name="node"></param>
        /// <param name="mode"></param>
        /// <returns></returns>
        protected internal abstract Result Exec(RhinoDoc node, RunMode mode);

        protected sealed override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            //disallow recursive calls :)

            var runCommands = Command.GetCommandStack();
            // The last entry on the stack is this command itself, so only the outer entries are
            // checked for a nested run of the same edit command.
            for (int i = 0; i < runCommands.Length - 1; i++)
            {
                if (runCommands[i] == Id)
                {
                    RhinoApp.WriteLine(I18n.Tr("Cannot call an edit command within itself"));
                    return Result.Nothing;
                }
            }

            // The snapshots and the extra tag are reset before Exec, so nothing from an earlier
            // run is carried into this undo record.
            InitializeSnapshot();

            Result result = Exec(doc, mode);

            // Ancestors shown by ShowNode during Exec are hidden again whatever the result, and
            // the list is cleared so the next command starts empty.
            HideBack();
            s_nodeToShow.Clear();

            if(result == Result.Success)
            {
                // Undo and redo snapshots are meant to pair up, one for each edited node; a
                // mismatch is only logged and the record is still added.
                if (UndoSnapshot.Count != RedoSnapshot.Count)
                    Logger.Error("Last command has asymmetric undo/redo");

                doc.AddCustomUndoEvent("Entity edit " + this.GetType().FullName, UndoEdit,
                    new UndoRecord { Undo = UndoSnapshot, Redo = RedoSnapshot, Command=this, AdditionalPayload=m_additionalTag});

                RefreshChainAnalysisPanel?.Invoke(null, null);
            }

			return result;
        }

        /// <summary>
        /// Static and shared by all edit commands; it holds only the nodes that ShowNode itself
        /// made visible, so HideBack does not hide nodes that were already shown.
        /// </summary>
        private static List<PatternNode> s_nodeToShow = new List<PatternNode>();

        /// <summary>
        /// Show node and its reference because graphs usually show
        /// files which are references to be hidden.
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="node"></param>
        protected static void ShowNode(RhinoDoc doc, PatternNode node)
        {
            if (node is DependantNode dependant)
            {
                var assToShow = dependant.GatherAncestors();
                foreach (var ass in assToShow)
                {
                    if (!ass.IsVisible)
                    {
                        ass.SetVisibility(true);
                        s_nodeToShow.Add(ass);
                    }
                }
                doc.Views.Redraw();
            }
        }

        /// <summary>
        /// Hide back
        /// </summary>
        protected static void HideBack()
        {
            foreach (var node in s_nodeToShow)
            {
                node.SetVisibility(false);
            }
        }

		/// <summary>
		/// Fill the snapshot with an array of nodes before edit.
		/// </summary>
		/// <param name="nodesToEdit"></param>
		protected void FillUndoSnapshot(PatternNode nodesToEdit)
		{
			UndoSnapshot.Add(Snapshot.Create(nodesToEdit));

		}

		/// <summary>
		/// Fill the snapshot with a node after edit.
		/// </summary>
		/// <param name="node"></param>
		protected void FillRedoSnapshot(PatternNode node)
		{
			RedoSnapshot.Add(Snapshot.Create(node));
		}

		/// <summary>
		/// Fill an aribtrary object for additional state handling
		/// </summary>
		/// <param name="tag"></param>
		protected void FillAdditionalUndoInfo(object tag)
		{
			m_additionalTag = tag;
		}

		internal void InitializeSnapshot()
        {
            RedoSnapshot = new List<Snapshot>();
            UndoSnapshot = new List<Snapshot>();
            m_additionalTag = null;
        }

        private struct UndoRecord
        {
            public List<Snapshot> Undo;
            public List<Snapshot> Redo;

            public NodeEditCommand Command;

            public object AdditionalPayload;
        }

		/// <summary>
		/// Undo the edit.
		/// </summary>
		static void UndoEdit(object sender, CustomUndoEventArgs evnt)
        {
            // Each replay restores one side and then re-snapshots the nodes in place, so the
            // stored state matches the model before the event is pushed again.
            UndoRecord rec = (UndoRecord)evnt.Tag;
            var undoSnapshot = rec.Undo;
            var redoSnapshot = rec.Redo;

            if (evnt.CreatedByRedo)
            {
                for (int i = 0; i < redoSnapshot.Count; i++)
                {
                    redoSnapshot[i].Restore();
                    redoSnapshot[i] = Snapshot.Create(redoSnapshot[i].Node);
                }
            }
            else
            {
                for (int i = 0; i < undoSnapshot.Count; i++)
                {
                    undoSnapshot[i].Restore();
                    undoSnapshot[i] = Snapshot.Create(undoSnapshot[i].Node);
                }
            }
            if(rec.AdditionalPayload != null)
            {
                // The command instance is kept in the record so its override can replay extra
                // state, and it is called only when a payload was filled.
                rec.Command.AdditionalUndo(evnt.CreatedByRedo, rec.AdditionalPayload);
            }

            // Registering the same record again makes the next undo or redo step call this handler
            // with the opposite CreatedByRedo flag.
            evnt.Document.AddCustomUndoEvent("Redo edit", UndoEdit, rec);
            RefreshChainAnalysisPanel?.Invoke(null, null);
            evnt.Document.Views.Redraw();
        }

        /// <summary>
        /// Override this to do additional undo
        /// </summary>
        /// <param name="isRedo"></param>
        /// <param name="tag"></param>
        protected virtual void AdditionalUndo(bool isRedo, object tag)
        {
            
        }
    }
}
