/*
 * Opens the editor that fits a picked pattern node. The user picks points, curves or hatches and
 * one node is chosen from the pick. The selection is then narrowed to that node's object, and
 * CallCorrectEdit dispatches by node type to the matching edit command. Partial views are
 * redirected to their parent node. A delegated command's undo and redo snapshots are taken over by
 * this command after it runs.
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
	[CommandStyle(Style.ScriptRunner)]
	[Guid("812d22e9-2189-41fc-9543-2a3e739490dd")]
	public class GenericEditCmd : NodeEditCommand
	{
		static GenericEditCmd m_instance;
		
		public GenericEditCmd()
		{
			m_instance = this;
		}

		public static GenericEditCmd Instance
		{
			get { return m_instance; }
		}

		public override string EnglishName
		{
			get { return "J_GenericEdit"; }
		}

		protected override string CommandContextHelpUrl
		{
			get { return IxdeTo.Utility.DocPath + "\\Pattern\\generaledit.html"; }
		}

		public Result CallCorrectEdit(PatternNode node, RhinoDoc doc, RunMode mode)
		{
			// A null node or any base curve falls back to the curve edit with preview. Grade
			// points go to the grade-center editor, which is not called through a NodeEditCommand.
			if (node == null || node is BaseCurveNode)
				return CurveEditWithPreviewCmd.Instance.Exec(doc, mode);
			else if (node is GradePointNode)
				return GradeCenterEditCmd.Instance.EditCenter(doc, mode, true);
			else if (node is PartialViewNode) {
				// A partial view is not edited itself. It is hidden, its parent is shown and
				// selected, and the dispatch repeats for the parent.
				doc.Objects.Hide(node.RhinoId, false);
				PatternNode parentNode = node.GetParentNode();
				
				doc.Objects.Show(parentNode.RhinoId, false);
				doc.Objects.Select(parentNode.RhinoId);
				return CallCorrectEdit(parentNode, doc, mode);
			}
			else {
				// The first matching type test wins. A node type with no branch leaves editCmd
				// null and ends the dispatch with failure.
				NodeEditCommand editCmd = null;
				if (node is NotchNode)
					editCmd = NotchEditCmd.Instance;
				else if (node is MirrorNode)
					editCmd = MirrorEditCmd.Instance;
				else if (node is ConstrainedChainNode)
					editCmd = ConstrainedChainEditCmd.Instance;
				else if (node is ChainCurveNode)
					editCmd = ChainEditCmd.Instance;
				else if (node is MarginNode)
					editCmd = MarginEditCmd.Instance;
				else if (node is GimpNode)
					editCmd = GimpLineEditCmd.Instance;
				else if (node is StabNode || node is StabIntersectionNode)
					editCmd = StabEditCmd.Instance;
				else if (node is MarkerNode)
					editCmd = MarkerEditCmd.Instance;
				else if (node is TransformNode || node is MultiObjectTransfomNode)
					editCmd = TransformEditCmd.Instance;
				else if (node is ConstructionLineNode)
					editCmd = ConstructionLineEditCmd.Instance;
				else if (node is DepConstructionNode)
					editCmd = DepConstructionEditCmd.Instance;
				else if (node is DecorationNode)
					editCmd = DecorationEditCmd.Instance;
				else if (node is SmoothCornerNode)
					editCmd = SmoothCornerEditCmd.Instance;
				else if (node is SizeCodeNode)
					editCmd = SizeCodeEditCmd.Instance;
				else if (node is AnnotationNode)
					editCmd = AnnotationEditCmd.Instance;
				else if (node is PrintBoxNode)
					editCmd = PrintBoxEditCmd.Instance;
				else if (node is AllowanceNode)
					editCmd = AllowanceEditCmd.Instance;
				else if (node is HatchNode)
					editCmd = HatchCreateCmd.Instance;
				
				if (editCmd == null)
					return Result.Failure;

				// InitializeSnapshot is called before Exec so the delegate records its snapshots
				// for this edit. Its undo and redo are then copied onto this command.
				editCmd.InitializeSnapshot();

				var result = editCmd.Exec(doc, mode);
				// Command has undo and redo stored
				UndoSnapshot = editCmd.UndoSnapshot;
				RedoSnapshot = editCmd.RedoSnapshot;
				return result;
			}
		}

		protected internal override Result Exec(RhinoDoc doc, RunMode mode)
		{
			PatternNode node = null;
			
			using (var go = new IxdeTo.CustomGetObject(doc, mode)) {
				
				// select curve
				go.SetCommandPrompt(IxdeTo.I18n.Tr("Please select the curve to edit"));
				go.ChangeGeometryFilter(ObjectType.Point | ObjectType.Curve | ObjectType.Hatch);
				if (go.GetMultiple(1, -1) != GetResult.Object)
					return Result.Cancel;
				
				// get curve
				node = go.GetNode(go.Obj.ObjectType == ObjectType.Curve);

				// When the chosen node is construction-like, the whole pick is scanned and the
				// first dependant construction node found is preferred. A mixed pick of
				// construction lines therefore opens the dependant editor.
				if (node is IxdeTo.IConstructionLike) {

					for (int i = 0; i < go.ObjectCount; i++) {
						IxdeTo.DepConstructionNode depNode = go.GetNodeAt(i, true) as IxdeTo.DepConstructionNode;
						if (depNode != null) {
							node = go.GetNodeAt(i, true);
							break;
						}
					}
				}
				if (node == null)
					return Result.Cancel;
			}

			// Select only curve, so it does not depend on preselected objects anymore
			doc.Objects.UnselectAll();
			doc.Objects.Select(node.RhinoId);
									
			return CallCorrectEdit(node, doc, mode);
		}
	}
}
