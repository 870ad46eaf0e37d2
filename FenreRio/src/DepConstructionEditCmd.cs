/*
 * Edits one or more dependant construction lines picked together. Each picked node is shown and
 * given an undo snapshot, then changed in a dialog, or, when scripted, by one set of command-line
 * options applied to every node. Afterwards each node is re-evaluated in turn. Cancelling restores
 * all nodes. A failed evaluation restores the nodes evaluated before it and ends with failure.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.DocObjects;
using Rhino.Input.Custom;
using Rhino.UI;

namespace FenreRio
{
	public class DepConstructionEditCmd : NodeEditCommand
	{
		/// <summary>
		/// Set by the constructor, so Instance returns the most recently created command object;
		/// GenericEditCmd dispatches to this editor through it.
		/// </summary>
		static DepConstructionEditCmd m_instance;
		
		public DepConstructionEditCmd()
		{
			m_instance = this;
		}

		public static DepConstructionEditCmd Instance
		{
			get { return m_instance; }
		}

		public override string EnglishName
		{
			get { return "J_DepConstructionEdit"; }
		}

		protected override string CommandContextHelpUrl
		{
			get { return IxdeTo.Utility.DocPath + "\\Pattern\\depconstructionline.html"; }
		}

		protected internal override Result Exec(RhinoDoc doc, RunMode mode)
		{
			List<IxdeTo.IConstructionLike> constructionNodes = new List<IxdeTo.IConstructionLike>();
			List<Rhino.DocObjects.CurveObject> curvesObject = new List<Rhino.DocObjects.CurveObject>();
			
			using (var go = new IxdeTo.CustomGetObject(doc, mode)) {
				// The locker is built to exclude the construction line and dependant construction
				// node types, and it is disposed as soon as the pick ends, before any node is
				// shown or edited.
				using (IxdeTo.NodeLocker allowedNodeAccess = IxdeTo.NodeLocker.AllExceptThese(doc, new List<Type> {typeof(IxdeTo.ConstructionLineNode), typeof(IxdeTo.DepConstructionNode)})) { 

					// select curve
					go.SetCommandPrompt(IxdeTo.I18n.Tr("Please select the dependant construction lines to edit"));
					if (go.GetMultiple(1, -1) != GetResult.Object)
						return Result.Cancel;

					for (int i = 0; i < go.ObjectCount; i++) {
						// Picks that are not construction-like, or whose curve object is null, are
						// skipped. Both lists therefore grow together and may be shorter than the
						// pick, or even empty.
						IxdeTo.IConstructionLike patternNode = go.GetNodeAt(i, true) as IxdeTo.IConstructionLike;
						if (patternNode == null)
							continue;

						Rhino.DocObjects.CurveObject curveObject = go.ObjectList[i];
						if (curveObject == null)
							continue;
						
						curvesObject.Add(curveObject);
						constructionNodes.Add(patternNode);
					}
				}
			}
			
			// Snapshots are taken in list order, so UndoSnapshot[i] belongs to
			// constructionNodes[i] in the restore and redo loops below.
			foreach (var node in constructionNodes) {
				ShowNode(doc, (node as IxdeTo.DependantNode));
				// Undo
				FillUndoSnapshot(node as IxdeTo.PatternNode);
			}
			
			if (mode == RunMode.Interactive)
			{
				// Ask the user to edit the construction line
				using (var edl = new global::FenreRio.UX.DepConstructionDialog(doc, constructionNodes)) {
					// Unselect to see preview
					foreach (Rhino.DocObjects.CurveObject curveObject in curvesObject) {
						curveObject.Select(false);
					}
					// The dialog receives the live nodes, so when it is dismissed every node must
					// be put back from its snapshot.
					if (IxdeTo.EtoUtils.ShowSemiModalEto(edl, doc) == false) {
						// Recover Undo
						for (int i = 0; i < constructionNodes.Count; i++) 
						{
							IxdeTo.Utility.RestoreAndEvaluate(UndoSnapshot[i], constructionNodes[i] as IxdeTo.PatternNode, doc);
						}
						return Result.Cancel;
					}
				}
			}
			else {
				if (!RunAsMacro(constructionNodes))
					return Result.Cancel;
			}
			
			// Redo
			for (int i = 0; i < constructionNodes.Count; i++) 
			{
				// Update pattern
				if (!IxdeTo.Utility.EvaluateEdit(doc, constructionNodes[i] as IxdeTo.PatternNode, UndoSnapshot[i])) {
					// Only nodes with indices below i are restored here. A node's redo snapshot is
					// taken only after its own evaluation succeeds.
					for (int j = 0; j < i; j++) {
						// Recover Undo
						IxdeTo.Utility.RestoreAndEvaluate(UndoSnapshot[j], constructionNodes[j] as IxdeTo.PatternNode, doc);
					}
					return Result.Failure;
				}
				
				// Redo
				FillRedoSnapshot(constructionNodes[i] as IxdeTo.PatternNode);
			}
			
			return Result.Success;
		}
		
	    /// <summary>
	    /// Values start at 2.0, 90.0 and Off rather than at the nodes' current values. The prompt
	    /// repeats while options change, Enter is accepted, and only Cancel returns false;
	    /// otherwise the same three values go to every node.
	    /// </summary>
	    public static bool RunAsMacro(List<IxdeTo.IConstructionLike> nodes)
	    {
			using (GetOption go = new GetOption()) {
				OptionDouble optionLength = new OptionDouble(2.0);
				OptionDouble optionAngle = new OptionDouble(90.0);
				OptionToggle optionBothSide = new OptionToggle(false, "Off", "On");
				go.SetCommandPrompt("Set the option for the Connected Lines");
				go.AddOptionDouble("Length", ref optionLength);
				go.AddOptionDouble("Angle", ref optionAngle);
				go.AddOptionToggle("BothSides", ref optionBothSide);
				go.AcceptNothing(true);
				while (go.Get() == GetResult.Option);
				
				if (go.Result() == GetResult.Cancel) {
					return false;
				}
				
				foreach (var node in nodes) {
					node.Length = optionLength.CurrentValue;
					node.Angle = optionAngle.CurrentValue;
					node.BothSides = optionBothSide.CurrentValue;
				}
			}
			
			return true;
	    }
	}
}
