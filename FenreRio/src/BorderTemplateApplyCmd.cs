/*
 * Applies a named border template to a picked boundary curve. Exec reads the template name and
 * then has GetNodes pick the boundary, the picked curve parameter and the internal or external
 * side. It applies the template between an undo snapshot and a redo snapshot of the node. The side
 * chosen is stored in settings and becomes the default on the next successful run.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

using IxdeTo;

namespace FenreRio
{
	///<summary>
	/// <para>Apply border template to injected segment or selected segment</para>
	///</summary>
	public class BorderTemplateApplyCmd : NodeEditCommand
	{
		static BorderTemplateApplyCmd _instance;
		
		const string BoundarySideOptKey = "boundary-side";
		
		public BorderTemplateApplyCmd()
		{
			_instance = this;
		}

		///<summary>The only instance of the BorderTemplateApplyCmd command.</summary>
		public static BorderTemplateApplyCmd Instance
		{
			get { return _instance; }
		}

		public override string EnglishName
		{
			get { return "J_BorderTemplateApply"; }
		}
		
		protected override string CommandContextHelpUrl => System.IO.Path.Combine(Utility.DocPath, "Utility", "bordertemplate.html");

		protected internal override Result Exec(RhinoDoc doc, RunMode mode)
		{
			string templateName = "";
			using (GetString g = new GetString())
			{
				if (g.Get() != GetResult.String)
					return Result.Cancel;
				templateName = g.StringResult();
			}
			
			BorderTemplate template = BorderTemplateManager.Instance.GetCopy(templateName);
			
			if (template == null)
			{
				Logger.Error("No template to apply with given name \"" + templateName + "\"");
				return Result.Failure;
			}
			
			// The side defaults to the value saved by the last successful run, or to external when
			// nothing has been saved.
			bool isExternal = Settings.GetBool(BoundarySideOptKey, true);
			
			// We choose the segment
			if (GetNodes(doc, mode, ref isExternal, out BoundaryNode node, out double trgtHintT))
			{
				// We make undo snap before applying
				FillUndoSnapshot(node);
				
				BorderTemplate.Applier applier = new BorderTemplate.Applier(doc, template);
				// The picked curve parameter is passed as the hint for where on the boundary to
				// apply the template; a null or empty result counts as failure.
				var snaps = applier.Apply(node, trgtHintT, isExternal);
				if (snaps == null || snaps.Count == 0)
					return Result.Failure;
				
				// We make redo snap after modification
				FillRedoSnapshot(node);
				
				// Saved only after a successful application.
				Settings.SetBool(BoundarySideOptKey, isExternal);
			}
			else
			{
				RhinoApp.WriteLine("Selected object is not a boundary border");
				return Result.Failure;
			}
			
			doc.Views.Redraw();
			
			return Result.Success;
		}

		/// <summary>
		/// Lets the user pick a curve, with a toggle for the side, and resolves it to its
		/// BoundaryNode. On success it sets boundary, trgtHintT and isExternal. On failure
		/// trgtHintT stays double.MaxValue and isExternal keeps its input value.
		/// </summary>
		internal static bool GetNodes(RhinoDoc doc, RunMode mode, ref bool isExternal, out BoundaryNode boundary, out double trgtHintT)
		{
			uint docId = Utility.GetIdFromDoc(doc);
			boundary = null;

			double auxCurveT;
			trgtHintT = double.MaxValue;
			OptionToggle option = new OptionToggle(isExternal, "Internal", "External");
			
			RhinoObject rhObj = null;
			
			// The locker for every node type except BoundaryNode is held only while picking, and
			// it is released before the selected object is checked.
			using (NodeLocker.AllExcept<BoundaryNode>(doc))
			{
				using (CustomGetObject go = new CustomGetObject(doc, mode))
				{
					go.DisablePreSelect(); // disable preselection
					
					go.SetCommandPrompt(I18n.Tr("Choose a boundary side"));

					go.AddOptionToggle("BoundarySide", ref option);

					GetResult gr = go.Get();
					
					// Option clicks toggle the side and prompt again until an object or another
					// result arrives.
					while (gr == GetResult.Option)
						gr = go.Get();
					
					if (gr != GetResult.Object)
						return false;

					rhObj = go.Obj;
					auxCurveT = go.SelectionParam;
				}
			}

			if (rhObj == null || !(rhObj.Geometry is Curve))
			{
				RhinoApp.WriteLine("Invalid object selected!");	
				return false;
			}
			
			if (!(rhObj.Geometry is Curve)) // not a polycurve so not a border
			{
				Logger.Error("Selected curve is not a polycurve");
				return false;
			}

			boundary = NodeRegistry.Get<BoundaryNode>(docId, rhObj.Id);
			if (boundary == null)
			{
				Logger.Error("Selected curve is not a boundary");
				return false;
			}
			
			isExternal = option.CurrentValue;
			
			trgtHintT = auxCurveT;
			
			return true;
		}
	}
}
