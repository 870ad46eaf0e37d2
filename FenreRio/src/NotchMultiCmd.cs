/*
 * Creates several notches on one base curve at once, placed at distances along it or where other
 * curves cross it. The base is the preselected curve with the most intersections, or else a single
 * picked object. A template notch is set up from saved settings. Then the dialog or the macro
 * prompts fill the distance, flip and intersection lists kept in instance fields, and SafeRun
 * turns each entry into a notch. The first notch made is the template itself, and its final values
 * are saved back as defaults.
 */
using System;
using System.Linq;

using Rhino;
using Rhino.DocObjects;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;

using FenreRio;
using FenreRio.UX;
using IxdeTo;
using System.Collections.Generic;
using Rhino.Geometry;
using System.Drawing;

namespace FenreRio
{
	[System.Runtime.InteropServices.Guid("9f500653-7727-46bc-9837-30bbcba899ad")]
    public class NotchMultiCmd : ExceptionSafeCommand
	{
		private static NotchMultiCmd _instance;
		public NotchMultiCmd()
		{
			_instance = this;
		}
		public static NotchMultiCmd Instance =>  _instance;
		
		public override string EnglishName => "J_NotchMulti";
		protected override string CommandContextHelpUrl => Utility.DocPath + "\\Pattern\\notch.html#multi";

		private const string WidthKey = "width";
		private const string HeightKey = "height";
		private const string RadiusKey = "radius";
		private const string SortKey = "sort";
		private const string ShapeKey = "shape";
		private const string FlipKey = "flip";

		/// <summary>
		/// These are parallel lists: entry i of m_distList is a notch distance and entry i of
		/// m_distFlipList is its flip. They are filled by the dialog or by RunAsMacro and cleared
		/// at the start of each run.
		/// </summary>
		List<double> m_distList = new List<double>();
		List<bool> m_distFlipList = new List<bool>();
		List<NotchNode.IsectBasedData> m_isectDataList = new List<NotchNode.IsectBasedData>();
		protected override Result SafeRun(Rhino.RhinoDoc doc, RunMode mode)
		{
			m_distList.Clear();
			m_distFlipList.Clear();
			m_isectDataList.Clear();

			PatternNode baseNode;
			List<NotchNode.IsectBasedData> isectData;
			// When preselection yields intersections, they start the intersection list; in macro
			// mode, RunAsMacro appends the curves picked there.
			if (ProcessPreSelection(doc, out baseNode, out isectData))
			{
				// two curves preselected
				m_isectDataList = isectData;
			}
			else
			{
				RhinoObject baseObject = null;
				using (var go = new CustomGetObject(doc, mode))
				{
					go.SetCommandPrompt(I18n.Tr("Please select the base line to add the notch to"));
					if (go.Get() != GetResult.Object)
					{
						return Result.Cancel;
					}

					baseObject = go.Obj;
				}

				baseNode = NodeRegistry.AcquireNode(doc, baseObject);
			}

			NotchNode notch = NotchNode.Create(baseNode, NotchNode.Sort.Distance);

			notch.Width = Settings.GetDouble(WidthKey, 2.0);
			notch.Height = Settings.GetDouble(HeightKey, 2.0);
			notch.SmoothRadius = Settings.GetDouble(RadiusKey, 0.0);
			notch.Kind = Settings.GetEnumValue(SortKey, NotchNode.Sort.Distance);
			notch.Shape = Settings.GetEnumValue(ShapeKey, NotchNode.ShapeType.V);
			notch.Flip = Settings.GetBool(FlipKey, false);

			if (mode == RunMode.Interactive)
			{
				// A non-null isectData means preselection succeeded, so the dialog also receives
				// the chosen base and its intersections.
				using (var dlg = isectData != null ? new NotchMultiDialog(notch, baseNode, isectData) : new NotchMultiDialog(notch))
				{
					EtoUtils.ShowSemiModalEto(dlg, doc);

					if (dlg.DialogResult != Eto.Forms.DialogResult.Ok)
					{
						return Utility.DeleteNodeAndReturnFailure(notch, doc);
					}

					m_distList = dlg.DistanceList;
					m_distFlipList = dlg.DistanceFlipList;
					m_isectDataList = dlg.IntersectsList;
				}
			}
			else
			{
				if (!RunAsMacro(notch, doc))
				{
					return Utility.DeleteNodeAndReturnFailure(notch, doc);
				}
			}

			ChainCurveNode chainBase = baseNode as ChainCurveNode;

			List<NotchNode> createdNotches = new List<NotchNode>();

			// The template becomes the first notch created. Each later notch is a new node that
			// copies its width, height, radius and shape.
			for (int i=0; i< m_distList.Count; ++i)
			{
				NotchNode notchNode;
				if (createdNotches.Count == 0)
				{
					notchNode = notch;
					notchNode.Kind = NotchNode.Sort.Distance;
				}
				else
				{
					notchNode = NotchNode.Create(baseNode, NotchNode.Sort.Distance);
					notchNode.Width = notch.Width;
					notchNode.Height = notch.Height;
					notchNode.SmoothRadius = notch.SmoothRadius;
					notchNode.Shape = notch.Shape;
				}

				notchNode.Flip = m_distFlipList[i];
				notchNode.ActualDistance = m_distList[i];
				// If evaluation fails, the objects of the notches already created are deleted and
				// the command fails.
				if (!notchNode.EvaluateNode())
				{
					foreach (var notchToDelete in createdNotches)
					{
						Utility.DeleteRhinoObject(doc, notchToDelete.RhinoId);
					}

					
					return Result.Failure;
				}

				createdNotches.Add(notchNode);

				NodeRegistry.RegisterNode(notchNode);

				var notchObject = Utility.FindObject(doc, notchNode.RhinoId);
				// With a chained base, each notch must map to one of the chain's curves. If none
				// is found, the notch is disconnected and its object deleted. It still stays in
				// createdNotches, so the template is not reused by the intersection loop.
				if (chainBase != null && notchObject != null)
				{
					if (chainBase.GetNodeFor<NotchNode>(notchNode) == null)
					{
						RhinoApp.WriteLine(I18n.Tr("Cannot find the right base line for the selected boundary to place some of the notches."));
						notchNode.LostObjectConnection(doc);
						Utility.DeleteRhinoObject(doc, notchObject);
						continue;
					}

					chainBase.PushHint(notchObject.Id, 0.0);
				}
			}

			for (int i = 0; i < m_isectDataList.Count; ++i)
			{
				NotchNode notchNode;
				var val = m_isectDataList[i];
				// Each entry resolves its own base node from BaseId, which can differ from
				// baseNode.
				var varBaseNode = NodeRegistry.Get(doc, val.BaseId);
				if (createdNotches.Count == 0)
				{
					notchNode = notch;
					notchNode.Kind = NotchNode.Sort.Intersection;

					// A reused template lying on a different curve gets that curve as its ancestor
					// without evaluating; evaluation follows once the intersection fields are set.
					if (notchNode.ParentObjectId != val.BaseId)
					{
						notchNode.ReplaceAncestorWithoutEvaluation(notchNode.GetParentNode(), varBaseNode);
					}
				}
				else
				{
					notchNode = NotchNode.Create(varBaseNode, NotchNode.Sort.Intersection);
					notchNode.Width = notch.Width;
					notchNode.Height = notch.Height;
					notchNode.SmoothRadius = notch.SmoothRadius;
					notchNode.Shape = notch.Shape;
				}

				notchNode.Flip = val.Flip;
				notchNode.IntersectingObject = val.ObjId;
				notchNode.IntersectionHint = val.IsectParam;
				notchNode.IsNormal = val.IsNormal;
				if (!notchNode.EvaluateNode())
				{
					foreach (var notchToDelete in createdNotches)
					{
						Utility.DeleteRhinoObject(doc, notchToDelete.RhinoId);
					}
					Logger.Error("Created notch is not valid");
					return Result.Failure;
				}

				createdNotches.Add(notchNode);

				NodeRegistry.RegisterNode(notchNode);

				var notchObject = Utility.FindObject(doc, notchNode.RhinoId);
				if (chainBase != null && notchObject != null)
				{
					if (chainBase.GetNodeFor<NotchNode>(notchNode) == null)
					{
						RhinoApp.WriteLine(I18n.Tr("Cannot find the right base line for the selected boundary to place some of the notches."));
						notchNode.LostObjectConnection(doc);
						Utility.DeleteRhinoObject(doc, notchObject);
						continue;
					}

					chainBase.PushHint(notchNode.RhinoId, 0.0);
				}
			}

			if (chainBase != null)
			{
				chainBase.EvaluateNode();
			}

			// Kind is saved from the template: Distance if there were distance entries,
			// Intersection if only intersection entries, otherwise the value loaded at the start.
			Settings.SetDouble(WidthKey, notch.Width);
			Settings.SetDouble(HeightKey, notch.Height);
			Settings.SetDouble(RadiusKey, notch.SmoothRadius);
			Settings.SetEnumValue(SortKey, notch.Kind);
			Settings.SetEnumValue(ShapeKey, notch.Shape);
			Settings.SetBool(FlipKey, notch.Flip);

			doc.Views.Redraw();
			return Result.Success;
		}

		/// <summary>
		/// Returns true only when at least two objects are preselected and some pair of curves
		/// among them intersects. In that case baseNode is the curve with the most intersections,
		/// and isectData lists that curve's crossings.
		/// </summary>
		private static bool ProcessPreSelection(Rhino.RhinoDoc doc, out PatternNode baseNode, out List<NotchNode.IsectBasedData> isectData)
		{
			var selection = new List<RhinoObject>(doc.Objects.GetSelectedObjects(false, false));
			if (selection.Count < 2)
			{
				baseNode = null;
				isectData = null;
				return false;
			}

			// computing intersections of all curves
			var isectList = new List<NotchNode.IsectBasedData>[selection.Count];

			int maxIsectCount = 0;
			int maxIsectIndex = -1;

			for (int i = 0; i < selection.Count; ++i)
			{
				var curve1 = selection[i].Geometry as Curve;
				if (curve1 == null) continue;

				for (int j = i + 1; j < selection.Count; ++j)
				{
					var curve2 = selection[j].Geometry as Curve;
					if (curve2 == null) continue;

					// Each event yields two mirrored entries, one per curve. Each entry's
					// parameter lies on its ObjId curve: ParameterB for curve j and ParameterA for
					// curve i.
					if (FastIntersection.CurveCurve(curve1, curve2, out var evs, 0.01))
					{
						foreach (var e in evs)
						{
							if (isectList[i] == null)
							{
								isectList[i] = new List<NotchNode.IsectBasedData>();
							}
							isectList[i].Add(new NotchNode.IsectBasedData { BaseId = selection[i].Id, ObjId = selection[j].Id, IsectParam = e.ParameterB });

							if (isectList[j] == null)
							{
								isectList[j] = new List<NotchNode.IsectBasedData>();
							}
							isectList[j].Add(new NotchNode.IsectBasedData { BaseId = selection[j].Id, ObjId = selection[i].Id, IsectParam = e.ParameterA });
						}
					}
				}

				// isectList[i] is complete by now, since pairs with earlier curves were added
				// during their own iterations. Strict > keeps the earliest curve on ties. For
				// example, if A crosses B and C once each and B does not cross C, A has 2 entries
				// and becomes the base.
				if (isectList[i] != null && isectList[i].Count > maxIsectCount)
				{
					maxIsectCount = isectList[i].Count;
					maxIsectIndex = i;
				}
			}

			if (maxIsectIndex != -1)
			{
				baseNode = NodeRegistry.AcquireNode(doc, selection[maxIsectIndex]);
				isectData = isectList[maxIsectIndex];
				return true;
			}

			baseNode = null;
			isectData = null;
			return false;
		}

		/// <summary>
		/// Two prompt stages fill the instance lists: first points for distance notches, then
		/// curves for intersection notches. The options are shared by both stages. Entering nothing
		/// ends a stage, Cancel returns false, and firstNotch receives the option values only after
		/// both stages finish.
		/// </summary>
		internal bool RunAsMacro(NotchNode firstNotch, RhinoDoc doc)
		{
			var w = new Rhino.Input.Custom.OptionDouble(firstNotch.Width);
			var h = new Rhino.Input.Custom.OptionDouble(firstNotch.Height);
			var r = new Rhino.Input.Custom.OptionDouble(firstNotch.SmoothRadius);
			var flip = new Rhino.Input.Custom.OptionToggle(false, "No", "Yes");

			// Shape changes only when the Shape option itself is chosen; otherwise V is applied.
			var shape = NotchNode.ShapeType.V;

			var parentCurve = firstNotch.GetParentGeometry();

			using (var gp = new GetPoint())
			{
				gp.AcceptNothing(true);
				int shapeIndex = gp.AddOptionEnumList("Shape", NotchNode.ShapeType.V);
				gp.AddOptionDouble("Width", ref w);
				gp.AddOptionDouble("Height", ref h);
				gp.AddOptionDouble("Radius", ref r);
				gp.AddOptionToggle("Flip", ref flip);

				gp.SetCommandPrompt(I18n.Tr("Please insert the points of the curve where to add the notches"));

				GetResult res = gp.Get();
				while (res == GetResult.Option || res == GetResult.Point)
				{
					if (res == GetResult.Option)
					{
						if (gp.OptionIndex() == shapeIndex)
						{
							shape = gp.GetSelectedEnumValue<NotchNode.ShapeType>();
						}
					}
					else if (res == GetResult.Point)
					{
						var pt = gp.Point();

						double t = 0.0;
						// The point is projected onto the parent curve, and the arc length from
						// the domain start to that point is stored. For example, a click near the
						// spot 30 units along the curve adds 30. These distance entries always get
						// flip false, whatever the Flip toggle says.
						parentCurve.ClosestPoint(pt, out t);

						m_distList.Add(parentCurve.GetLength(new Interval(parentCurve.Domain.Min, t)));
						m_distFlipList.Add(false);
					}

					res = gp.Get();
				}

				if (res == GetResult.Cancel)
				{
					return false;
				}
			}

			using (var gs = new CustomGetObject(doc, RunMode.Script))
			{
				gs.SetCommandPrompt(I18n.Tr("Please select the intersecting curves to use to create the notches"));
				int shapeIndex = gs.AddOptionEnumList("Shape", NotchNode.ShapeType.V);
				gs.AddOptionDouble("Width", ref w);
				gs.AddOptionDouble("Height", ref h);
				gs.AddOptionDouble("Radius", ref r);
				gs.AddOptionToggle("Flip", ref flip);

				gs.DisablePreSelect();
				gs.AcceptNothing(true);

				GetResult res = gs.Get();
				while (res == GetResult.Option || res == GetResult.Object)
				{
					if (res == GetResult.Option)
					{
						if (gs.OptionIndex() == shapeIndex)
						{
							shape = gs.GetSelectedEnumValue<NotchNode.ShapeType>();
						}
					}
					else if (res == GetResult.Object)
					{
						// Entries take the current Flip toggle, the pick parameter on the chosen
						// curve, and firstNotch's parent as their base.
						m_isectDataList.Add(new NotchNode.IsectBasedData
						{
							BaseId = firstNotch.ParentObjectId,
							ObjId = gs.Obj.Id,
							IsectParam = gs.SelectionParam,
							Flip = flip.CurrentValue
						});
					}

					res = gs.Get();
				}

				if (res == GetResult.Cancel)
				{
					return false;
				}
			}

			firstNotch.Shape = shape;
			firstNotch.Width = w.CurrentValue;
			firstNotch.Height = h.CurrentValue;
			firstNotch.SmoothRadius = r.CurrentValue;
			firstNotch.Flip = flip.CurrentValue;

			return true;
        }
    }
}
