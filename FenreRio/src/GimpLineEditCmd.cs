/*
 * Edits an existing gimp line. Only gimp nodes are offered for picking, and the picked node is
 * shown and given an undo snapshot. Its base line is checked, then the options are changed through
 * the shared GimpDialog or GimpLineCreateCmd.RunAsMacro. Cancelling restores the snapshot. Success
 * re-evaluates the node, stores its redo snapshot and saves the settings as defaults for the next
 * create.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Runtime.InteropServices;
using IxdeTo;

namespace FenreRio
{
	[Guid("7aaf064f-c2bf-4d57-8e6f-70c637445c1f")]
	public class GimpLineEditCmd : NodeEditCommand
	{
		static GimpLineEditCmd m_instance;
		
		public GimpLineEditCmd()
		{
			m_instance = this;
		}

		public static GimpLineEditCmd Instance
		{
			get { return m_instance; }
		}

		public override string EnglishName
		{
			get { return "J_GimpLineEdit"; }
		}

		protected override string CommandContextHelpUrl
		{
			get { return IxdeTo.Utility.DocPath + "\\Pattern\\gimpline.html"; }
		}

		protected internal override Result Exec(RhinoDoc doc, RunMode mode)
		{
			CurveObject curveObject = null;
			GimpNode gimpNode = null;
			
			using (var go = new IxdeTo.CustomGetObject(doc, mode)) {
				// The locker lasts only for the pick. A non-gimp curve still yields curveObject
				// with a null gimpNode, which is reported below.
				using (var noAccess = NodeLocker.AllExcept<GimpNode>(doc)) { 
					// select curve
					go.SetCommandPrompt(IxdeTo.I18n.Tr("Select the gimp line to edit"));
					GetResult gr = go.Get();
					
					if (curveObject == null && gr != GetResult.Object)
						return Result.Cancel;
						
					curveObject = go.Obj as CurveObject;
					gimpNode = go.GetNode(true) as GimpNode;
				}
			}
				
			if (curveObject == null)
				return Result.Cancel;
			
			if (gimpNode == null) {
				RhinoApp.WriteLine(IxdeTo.I18n.Tr("Selected curve is not a gimp line"));
				return Result.Cancel;
			}
			
			ShowNode(doc, gimpNode);
			// Store undo
			FillUndoSnapshot(gimpNode as PatternNode);
			
			// The parent object must be a CurveObject; this check runs after the undo snapshot is
			// taken.
			if (!((gimpNode as PatternNode).GetParentObject(doc) is CurveObject)) {
				Logger.Error("Cannot retrieve base line");
				return Result.Failure;
			}

			if (mode == RunMode.Interactive)
			{
				// Deselected so the dialog's preview of the line is visible.
				curveObject.Select(false);
				
				// Create dialog
				using (var gd = new global::FenreRio.UX.GimpDialog(gimpNode)) {
					EtoUtils.ShowSemiModalEto(gd, doc);
					if (gd.DialogResult != Eto.Forms.DialogResult.Ok) {
						// Recover Undo
						IxdeTo.Utility.RestoreAndEvaluate(UndoSnapshot[0], gimpNode, doc);
						return Result.Cancel;
					}
				}
			} else {
				if (!GimpLineCreateCmd.RunAsMacro(gimpNode)) {
					// Recover Undo
					IxdeTo.Utility.RestoreAndEvaluate(UndoSnapshot[0], gimpNode, doc);
					return Result.Cancel;
				}
			}
			
			// Update pattern
			if (!IxdeTo.Utility.EvaluateEdit(doc, gimpNode, UndoSnapshot[0]))
				return Result.Failure;
			
			// Redo
			FillRedoSnapshot(gimpNode);
			
			GimpLineCreateCmd.Instance.StoreSettings(gimpNode);

			return Result.Success;
		}
	}
}
