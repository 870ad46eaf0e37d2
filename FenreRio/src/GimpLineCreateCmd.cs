/*
 * Creates a gimp line. The user picks an open pattern curve, then a different base curve, and a
 * GimpNode is built on the base curve's node, referring to the pattern by id. Its scale, offset,
 * flip and blend start from values saved by earlier runs. They are edited in a dialog, or through
 * two command-line prompts when scripted, and then the node is evaluated. On success the node is
 * registered and its settings saved; on cancel or failed evaluation the node is deleted.
 */
using System;
using Rhino;
using Rhino.Geometry;
using Rhino.Commands;
using Rhino.Input;
using Rhino.DocObjects;
using Rhino.Input.Custom;
using Rhino.UI;
using System.Runtime.InteropServices;
using IxdeTo;

namespace FenreRio
{
	[Guid("ca6b341e-864b-40d7-baab-45980338c0af")]
	public class GimpLineCreateCmd : ExceptionSafeCommand
	{
		static GimpLineCreateCmd m_instance;
		/// <summary>
		/// Keys for the values remembered between runs; the start and end distances are not among
		/// them.
		/// </summary>
		private const string ScaleXKey = "scale-x";
		private const string ScaleYKey = "scale-y";
		private const string OffsetKey = "offset";
		private const string FlipKey = "flip";
		private const string BlendKey = "blend";
		
		public GimpLineCreateCmd()
		{
			m_instance = this;
		}

		public static GimpLineCreateCmd Instance
		{
			get { return m_instance; }
		}

		public override string EnglishName
		{
			get { return "J_GimpLineCreate"; }
		}

		protected override string CommandContextHelpUrl
		{
			get { return IxdeTo.Utility.DocPath + "\\Pattern\\gimpline.html"; }
		}
		
		/// <summary>
		/// Called after a successful create or edit, so the next create starts from the last
		/// accepted values.
		/// </summary>
		internal void StoreSettings(GimpNode gimpNode) {
			Settings.SetDouble(ScaleXKey, gimpNode.ScaleX);
			Settings.SetDouble(ScaleYKey, gimpNode.ScaleY);
			Settings.SetDouble(OffsetKey, gimpNode.Offset);
			Settings.SetBool(FlipKey, gimpNode.Flip);
			Settings.SetBool(BlendKey, gimpNode.BlendPatterns);
		}

		protected override Result SafeRun(RhinoDoc doc, RunMode mode)
		{			
			CurveObject curveObject = null;
			using (var go = new IxdeTo.CustomGetObject(doc, mode)) {
				go.SetCommandPrompt(IxdeTo.I18n.Tr("Please select the pattern curve to reproduce"));
				
				while (curveObject == null) {
					// Redrawn on each pass so a rejected curve appears deselected before the
					// prompt repeats.
					doc.Views.Redraw();
					if (go.Get() != GetResult.Object)
						return Result.Cancel;
					
					// get curve
					Rhino.DocObjects.RhinoObject obj = go.Obj;
					
					if (obj != null) {
						Curve curve = obj.Geometry as Curve;
						
						// Rejected curves are deselected with a message and the loop asks again
						// rather than cancelling.
						if (curve.IsClosed) {
							RhinoApp.WriteLine(IxdeTo.I18n.Tr("Pattern cannot be a closed line. Use J_DecorationCreate instead"));
							obj.Select(false);
							continue;
						}
						
						// Multi Object
						var multiObject = MultiObjectUserData.GetMultiObjectNode(obj);
						if (multiObject != null) {
							RhinoApp.WriteLine(IxdeTo.I18n.Tr("Some objects can't be used as patterns"));
							obj.Select(false);
							continue;
						}
						
						// If the object is not a CurveObject, curveObject stays null and the loop
						// asks again.
						curveObject = obj as CurveObject;
					}
				}
			}
				
			// Now the curve to be gimped
			CurveObject baseObject = null;
			using (var go = new IxdeTo.CustomGetObject(doc, mode)) {
				// Calling DisablePreSelect to disable selecting objects by selecting the command (keyboard shortcut) first
				go.DisablePreSelect();
				go.SetCommandPrompt(IxdeTo.I18n.Tr("Please select the base line to add the gimp line to"));
				
				while (baseObject == null) {
					if (go.Get() != GetResult.Object)
						return Result.Cancel;
					
					// Picking the pattern curve again as the base is refused and the prompt
					// repeats.
					if (go.Obj.Id == curveObject.Id) {
						RhinoApp.WriteLine(IxdeTo.I18n.Tr("Base line can't be the pattern. Please select another curve as base line"));
						continue;
					}
						
					// get curve
					Rhino.DocObjects.RhinoObject obj = go.Obj;
					// A non-curve object leaves baseObject null, so the loop keeps asking.
					if (obj != null)
						baseObject = obj as CurveObject;				
				}
			}

			// The node exists before any options are asked, so every later exit that is not a
			// success deletes it.
			GimpNode gimpNode = GimpNode.Create(NodeRegistry.AcquireNode(doc, baseObject, false), curveObject.Id);
			
			// The defaults 1.0, 1.0, 0.0, false and false apply only when no value has been saved
			// yet.
			gimpNode.ScaleX = Settings.GetDouble(ScaleXKey, 1.0);
			gimpNode.ScaleY = Settings.GetDouble(ScaleYKey, 1.0);
			gimpNode.Offset = Settings.GetDouble(OffsetKey, 0.0);
			gimpNode.Flip = Settings.GetBool(FlipKey, false);
			gimpNode.BlendPatterns = Settings.GetBool(BlendKey, false);
			
			if (mode == RunMode.Interactive)
			{
				// Create dialog
				using (var gd = new global::FenreRio.UX.GimpDialog(gimpNode)) {
					// Only an Ok result continues; closing the dialog any other way deletes the
					// node.
					EtoUtils.ShowSemiModalEto(gd, doc);
					if (gd.DialogResult != Eto.Forms.DialogResult.Ok) {
						return Utility.DeleteNodeAndReturnFailure(gimpNode, doc);
					}
				}
			} else {
				if (!RunAsMacro(gimpNode)) {
					return Utility.DeleteNodeAndReturnFailure(gimpNode, doc);
				}
			}
			
			// Update!
			if (gimpNode.EvaluateNode("")) {
				// The node is registered and its settings stored only after evaluation succeeds.
				NodeRegistry.RegisterNode(gimpNode, true);
				
				StoreSettings(gimpNode);
				
				doc.Views.Redraw();
				return Result.Success;
			}
			else
				return Utility.DeleteNodeAndReturnFailure(gimpNode, doc);
		}
		
	    /// <summary>
	    /// Every option starts from the node's current value, so pressing Enter keeps it. The
	    /// scales are written to the node before the second prompt appears. A cancel there returns
	    /// false with the scales already changed, and callers handle that by deleting or restoring
	    /// the node.
	    /// </summary>
	    public static bool RunAsMacro(GimpNode gimpNode)
	    { 
			OptionDouble gimpNodeScaleX = new OptionDouble(gimpNode.ScaleX);
			OptionDouble gimpNodeScaleY = new OptionDouble(gimpNode.ScaleY);
			
			using (GetOption go1 = new GetOption()) {
				go1.SetCommandPrompt(IxdeTo.I18n.Tr("Insert scale reproportioning factors"));
				go1.AddOptionDouble("XScaleFactor", ref gimpNodeScaleX);
				go1.AddOptionDouble("YScaleFactor", ref gimpNodeScaleY);
				go1.AcceptNothing(true);
				while (go1.Get() == GetResult.Option);
				// Get repeats while options are being changed. Only Cancel aborts; any other
				// result, including Enter, accepts the values.
				if (go1.Result() == GetResult.Cancel)
					return false;
			}
			
			gimpNode.ScaleX = gimpNodeScaleX.CurrentValue;
			gimpNode.ScaleY = gimpNodeScaleY.CurrentValue;
			
			// Macro options
			OptionDouble distFromStart = new OptionDouble(gimpNode.DistanceFromStart);
			OptionDouble distFromEnd = new OptionDouble(gimpNode.DistanceFromEnd);
			OptionDouble offset = new OptionDouble(gimpNode.Offset);
			OptionToggle flip = new OptionToggle(gimpNode.Flip, "No", "Yes");
			OptionToggle blend = new OptionToggle(gimpNode.BlendPatterns, "No", "Yes");
			
			using (GetOption go2 = new GetOption()) {
				go2.SetCommandPrompt(IxdeTo.I18n.Tr("Set begin and end offsets and other options values"));
				go2.AddOptionDouble("StartDistance", ref distFromStart);
				go2.AddOptionDouble("EndDistance", ref distFromEnd);
				go2.AddOptionDouble("Offset", ref offset);
				go2.AddOptionToggle("Flip", ref flip);
				go2.AddOptionToggle("BlendCurves", ref blend);
				go2.AcceptNothing(true);
				while (go2.Get() == GetResult.Option);
				if (go2.Result() == GetResult.Cancel)
					return false;
			}
			
			gimpNode.DistanceFromStart = distFromStart.CurrentValue;
			gimpNode.DistanceFromEnd = distFromEnd.CurrentValue;
			gimpNode.Offset = offset.CurrentValue;
			gimpNode.Flip = flip.CurrentValue;
			gimpNode.BlendPatterns = blend.CurrentValue;

			return true;
	    }
	}
}
