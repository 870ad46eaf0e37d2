/*
 * Toggles the selected grips of control curves between the Interpolate and Split styles, then
 * rebuilds each affected curve. Grips are grouped by their owner curve in a dictionary, so every
 * curve is replaced only once, from its container's NewCurve, after all of its grips have changed.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

using IxdeTo;
using Rhino.Input;
using Rhino.Input.Custom;

namespace FenreRio
{
	/// <summary>
	/// Convert grips of control curve between <see cref="GripStyle.Interpolate"/>
	/// and <see cref="GripStyle.Split"/>
	/// </summary>
	public class ConvertBaseCurveGripCmd : ExceptionSafeCommand
	{
		static ConvertBaseCurveGripCmd _instance;
		
		public ConvertBaseCurveGripCmd()
		{
			_instance = this;
		}

		///<summary>The only instance of the ConvertBaseCurveGripCmd command.</summary>
		public static ConvertBaseCurveGripCmd Instance
		{
			get { return _instance; }
		}
		
		public override string EnglishName
		{
			get { return "J_ConvertBaseCurveGrip"; }
		}
		
		protected override string CommandContextHelpUrl { get => Utility.DocPath + @"\Utility\crvedit.html#controlpointconvert"; }
		
		protected override Result SafeRun(RhinoDoc doc, RunMode mode)
		{
			var objRefs = new List<ObjRef>();
			using (GetObject go = new GetObject())
			{
				go.SetCommandPrompt(I18n.Tr("Please select points to convert"));
				go.GeometryFilter = ObjectType.Grip;
				// At least one grip is required and there is no upper limit; any result other than
				// a selection, including cancel, returns Failure.
				if (go.GetMultiple(1, -1) != GetResult.Object)
					return Result.Failure;
				
				
				for (int i = 0; i < go.ObjectCount; i++)
					objRefs.Add(go.Object(i));
			}
			
			var containers = new System.Collections.Generic.Dictionary<Guid, BaseCurveGripContainer>();
			
			foreach (ObjRef oRef in objRefs)
			{
				GripObject grip = oRef.Object() as GripObject;

				BaseCurveGripContainer curveContainer;
				BaseCurveGrip cGrip = BaseCurveGripContainer.GetGrip(grip.OwnerId, grip.Id, out curveContainer);
				
				if (cGrip != null)
				{
					// Grips in any other style are left as they are, but their curve is still
					// rebuilt.
					if (cGrip.Style == GripStyle.Interpolate)
						cGrip.Style = GripStyle.Split;
					else if (cGrip.Style == GripStyle.Split)
						cGrip.Style = GripStyle.Interpolate;
					
					if (!containers.ContainsKey(grip.OwnerId))
						containers.Add(grip.OwnerId, curveContainer);
				}
			}
			
			foreach (KeyValuePair<Guid, BaseCurveGripContainer> pair in containers)
			{
				Guid id = pair.Key;
				var container = pair.Value;
				// The owner object's geometry is replaced by the curve built from its updated
				// grips.
				doc.Objects.Replace(id, container.NewCurve());
			}
			
			return Result.Success;
		}
	}
}
