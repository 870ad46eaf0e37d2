/*
 * Grips for editing a curve are built from a node's cached curve, and subclasses rebuild the curve
 * from where those grips are moved. The constructor splits the curve into segments and adds one
 * grip at each segment start, plus an end grip for open curves. Subclasses add the grips inside
 * each segment. Static tables map each Rhino object id to its container and grips, and one shared
 * conduit draws the preview. RegisterGrips must run first, because it sets the grips enabler,
 * replaces the conduit and hooks the document and command events. OnDraw refills the conduit on
 * every frame, and NewCurve joins the rebuilt segments into one PolyCurve.
 */
using System;
using System.Collections.Generic;
using IxdeTo;
using Rhino;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.Display;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace FenreRio
{
	public abstract class BaseCurveGripContainer : CustomObjectGrips
	{
		protected List<BaseCurveGrip> m_grips = new List<BaseCurveGrip>();
		protected int m_originalDegree = 3;
		protected BaseCurveNode m_node;
		protected bool m_isClosed, m_isPeriodic;
		protected Interval m_originalDomain;
		protected Point3d m_originalStartPoint;

		/// <summary>
		/// Keeps the event handlers from being attached more than once, since RegisterGrips can run
		/// many times.
		/// </summary>
		static bool s_initialized = false;
		static readonly Guid DeleteCommandId = new Guid("da12cd84-99f3-4092-a221-9dd9d947c088");

		// Grip preview conduit is static: you can only preview one curve at a time
		static GripPreviewConduit s_previewConduit = null;

		/// <summary>
		/// Both tables are keyed by Rhino object id. They are emptied when a document is created or
		/// opened, and an object's entries are dropped when that object is deleted.
		/// </summary>
		static Dictionary<Guid, BaseCurveGripContainer> s_allContainers = new Dictionary<Guid, BaseCurveGripContainer>();
		static Dictionary<Guid, Dictionary<Guid, BaseCurveGrip>> s_allGrips = new Dictionary<Guid, Dictionary<Guid, BaseCurveGrip>>();

		/// <summary>
		/// Builds a new filtered list on each access, keeping the order of m_grips.
		/// </summary>
		protected List<BaseCurveGrip> ActiveGrips
		{
			get
			{
				var activeGrips = new List<BaseCurveGrip>();
				foreach (var grip in m_grips)
					if (!grip.Deleted)
						activeGrips.Add(grip);
				return activeGrips;
			}
		}

		public BaseCurveGripContainer(BaseCurveNode node)
		{
			var crv = node.GetCachedCurve();
			m_node = node;
			m_isClosed = crv.IsClosed;
			m_isPeriodic = crv.IsPeriodic;
			m_originalDegree = crv.Degree;
			m_originalDomain = crv.Domain;
			m_originalStartPoint = crv.PointAtStart;

			// If DuplicateSegments returns nothing, the whole curve is handled as a single
			// segment.
			var segments = crv.DuplicateSegments();
			if (segments.Length == 0)
				segments = new Curve[] { crv };
			int last = segments.Length - 1;

			// We need a nurbs curve to access control points
			NurbsCurve nurbs = null;

			for (int i = 0; i < segments.Length; i++)
			{
				// Start point of segment
				GripStyle style = GripStyle.Split;
				// This is the previous segment, wrapping around; for example, i = 0 with 3
				// segments gives 2. Only the first segment's start is checked. It becomes
				// Interpolate when its start tangent matches the last segment's end tangent within
				// 0.01, as on a smooth closed curve.
				int lastIdx = (i + segments.Length - 1) % segments.Length;
				if (i == 0)
				{
					if (segments[i].TangentAtStart.EpsilonEquals(segments[lastIdx].TangentAtEnd, 0.01))
						style = GripStyle.Interpolate;
				}

				AddGrip(new BaseCurveGrip()
				{
					Style = style,
					OriginalLocation = segments[i].PointAtStart,
					CurveIndex = i,
					ControlPointIdx = 0,
					T = segments[i].Domain.T0
				});

				// After the loop, nurbs holds the last segment that converted, and its point count
				// sets the end grip's control point index.
				nurbs = segments[i].ToNurbsCurve();
				if (nurbs == null)
				{
					Logger.Error("Cannot convert segment to nurbs");
					continue;
				}
				AddSegmentGrips(nurbs, i);
			}

			// A closed curve gets no end grip, because the first start grip already sits at that
			// point.
			if (!crv.IsClosed)
			{
				int cpIdx = -1;
				if (nurbs != null)
					cpIdx = nurbs.Points.Count - 1;
				AddGrip(new BaseCurveGrip()
				{
					Style = GripStyle.Split,
					OriginalLocation = crv.PointAtEnd,
					CurveIndex = last,
					ControlPointIdx = cpIdx,
					T = segments[last].Domain.T1
				});
			}
		}
		
		/// <summary>
		/// Registers the grip with Rhino and also keeps it in the typed list that every rebuild
		/// reads.
		/// </summary>
		protected virtual void AddGrip(BaseCurveGrip grip)
		{
			base.AddGrip(grip);
			m_grips.Add(grip);
		}

		protected override void OnDraw(GripsDrawEventArgs args)
		{
			var previewColor = NodeSettings.PreviewColor;
			bool showPreview = false;
			// The control line points for this node start from empty on every draw and are rebuilt
			// from the grips that are not deleted.
			s_previewConduit.IsClosed = m_isClosed;
			s_previewConduit.ControlLinePoints[m_node] = new List<Point3d>();

			foreach (var grip in m_grips)
			{
				if (!grip.Deleted)
				{
					grip.Draw(args.Display, previewColor);
					// The preview curve is only rebuilt once some grip has moved more than 0.01
					// from its original location.
					if (!grip.CurrentLocation.EpsilonEquals(grip.OriginalLocation, 0.01))
						showPreview = true;
					s_previewConduit.ControlLinePoints[m_node].Add(grip.CurrentLocation);
				}
			}

			if (showPreview)
				s_previewConduit.ReferenceCurves[m_node] = NewCurve();
		}
		
		public static void RegisterGrips(CurveObject curve)
		{
			// The enabler type is chosen by the same setting that TurnOnGrips uses to create the
			// container, so the two match.
			if (NodeSettings.EditCurveStyle == BaseCurveNode.EditStyle.ControlPoints)
				RegisterGripsEnabler(TurnOnGrips, typeof(ControlPointsGripContainer));
			else
				RegisterGripsEnabler(TurnOnGrips, typeof(EditPointsGripContainer));

			// Only one conduit exists, so the old one is switched off before a new one is made for
			// this document.
			if (s_previewConduit != null)
			{
				s_previewConduit.Enabled = false;
				s_previewConduit = null;
			}
			s_previewConduit = new GripPreviewConduit(curve.Document) { Enabled = true };

			if (!s_initialized)
			{
				Command.BeginCommand += OnBeginCommand;
				RhinoDoc.DeleteRhinoObject += OnRhinoObjectDeleted;
				RhinoDoc.NewDocument += OnDocumentChanged;
				RhinoDoc.BeginOpenDocument += OnDocumentChanged;
				s_initialized = true;
			}

			TurnOnGrips(curve);
		}

		static void OnDocumentChanged(object sender, DocumentEventArgs e)
		{
			s_allContainers.Clear();
			s_allGrips.Clear();
		}

		static void OnRhinoObjectDeleted(object sender, RhinoObjectEventArgs e)
		{
			if (s_allContainers.ContainsKey(e.ObjectId))
				s_allContainers.Remove(e.ObjectId);
			s_allGrips.Remove(e.ObjectId);
		}

		/// <summary>
		/// When Delete starts, every registered container removes its selected grips. The keys are
		/// copied first because OnDelete can delete or replace objects, and the handler for that
		/// removes entries from s_allContainers.
		/// </summary>
		static void OnBeginCommand(object sender, CommandEventArgs e)
		{
			if (e.CommandId == DeleteCommandId)
			{
				var doc = e.Document;
				var containers = new List<Guid>(s_allContainers.Keys);
				foreach (var containerId in containers)
					s_allContainers[containerId].OnDelete(doc, containerId);
			}
		}

		/// <summary>
		/// Returns without doing anything if the object is not a curve or no BaseCurveNode is found
		/// for it.
		/// </summary>
		public static void TurnOnGrips(RhinoObject curve)
		{
			var curveOb = curve as CurveObject;
			if (curve == null || curveOb == null)
				return;

			// Get the outline/offset node corresponding to the curve
			BaseCurveNode node = NodeRegistry.AcquireNode(curve.Document, curve) as BaseCurveNode;
			if (node == null)
				return;

			// Register grips in curve object
			BaseCurveGripContainer grips = null;
			if (NodeSettings.EditCurveStyle == BaseCurveNode.EditStyle.ControlPoints)
				grips = new ControlPointsGripContainer(node);
			else
				grips = new EditPointsGripContainer(node);

			if (!curveOb.EnableCustomGrips(grips))
			{
				RhinoApp.WriteLine(I18n.Tr("Cannot show edit points"));
			}
			else
			{
				grips.RegisterObject(curveOb.Id);
			}
		}

		void RegisterObject(Guid id)
		{
			s_allGrips[id] = new Dictionary<Guid, BaseCurveGrip>();
			s_allContainers[id] = this;
			foreach (var grip in m_grips)
				s_allGrips[id].Add(grip.Id, grip);
		}

		/// <summary>
		/// On an open curve only the inner active grips are returned; with 4 active grips, indices
		/// 1 and 2 give a grip and 0 and 3 give null. The container is still set in that case.
		/// </summary>
		public static BaseCurveGrip GetGrip(Guid ownerId, Guid id, out BaseCurveGripContainer container)
		{
			container = null;
			if (s_allGrips.ContainsKey(ownerId) && s_allGrips[ownerId].ContainsKey(id))
			{
				container = s_allContainers[ownerId];

				int idx = container.ActiveGrips.FindIndex(x => x.Id == id);
				if (container.m_isClosed || (idx > 0 && idx < container.ActiveGrips.Count - 1))
					return s_allGrips[ownerId][id];
			}
			return null;
		}

		public static BaseCurveGripContainer GetContainer(Guid ownerId)
		{
			if (s_allContainers.ContainsKey(ownerId))
				return s_allContainers[ownerId];
			return null;
		}

		/* Derived classes must implemenent */
		protected abstract void AddSegmentGrips(NurbsCurve crv, int segIdx);
		protected abstract List<Curve> RebuildFromEdit();
		protected abstract void OnDelete(RhinoDoc doc, Guid ownerId);
		/// <summary>
		/// Appends the rebuilt segments in order and logs any that fail to append. It then resets
		/// the domain to the original, so parameters match the unedited curve.
		/// </summary>
		internal Curve NewCurve()
		{
			var segs = RebuildFromEdit();
			var newCurve = new PolyCurve();
			foreach (var seg in segs)
			{
				if (!newCurve.Append(seg))
					RhinoApp.WriteLine(I18n.Tr("Error while editing curve"));
			}
			newCurve.Domain = m_originalDomain;
			return newCurve;
		}
		protected override GeometryBase NewGeometry()
		{
			return NewCurve();
		}
	}
	/// <summary>
	/// The grip containers fill these per-node maps while they draw. PostDrawObjects draws from the
	/// maps and then clears them, so they must be filled again on every frame. IsClosed is one flag
	/// shared by all nodes and holds the value from the last container drawn.
	/// </summary>
	class GripPreviewConduit : ZalmedexDisplayConduit
	{
		internal bool IsClosed;
		internal Dictionary<BaseCurveNode, Curve> ReferenceCurves = new Dictionary<BaseCurveNode, Curve>();
		internal Dictionary<BaseCurveNode, List<Point3d>> ControlLinePoints = new Dictionary<BaseCurveNode, List<Point3d>>();

		public GripPreviewConduit(RhinoDoc doc)
			: base(doc) { }
		protected override void PostDrawObjects(DrawEventArgs e)
		{
			if (!IsValidDoc(e))
				return;

			var previewColor = NodeSettings.PreviewColor;
			switch (NodeSettings.EditCurveStyle)
			{
				// Draw the preview for the candidate points
				case BaseCurveNode.EditStyle.EditPoints:
					foreach (var refCrv in ReferenceCurves.Values)
						if (refCrv != null)
							e.Display.DrawCurve(refCrv, previewColor);
					break;

				case BaseCurveNode.EditStyle.EditPointsWithPreview:
					// The whole reference map goes to BaseCurveNode.GeneratePreview, and each
					// non-null curve it returns is drawn.
					var curves = BaseCurveNode.GeneratePreview(ReferenceCurves);
					foreach (var pc in curves)
						if (pc != null)
							e.Display.DrawCurve(pc, previewColor);
					break;

				case BaseCurveNode.EditStyle.ControlPoints:
					var crvs = BaseCurveNode.GeneratePreview(ReferenceCurves);
					foreach (var pc in crvs)
						if (pc != null)
							e.Display.DrawCurve(pc, previewColor);

					// Draw the control lines for the cage
					var lineColor = IxdeTo.Utility.GetForegroundColor();
					foreach (var pts in ControlLinePoints.Values)
					{
						if (pts != null)
						{
							// Dotted lines join consecutive grip points, and a closing line is
							// added when IsClosed is set.
							for (int i = 1; i < pts.Count; i++)
								e.Display.DrawDottedLine(new Line(pts[i - 1], pts[i]), lineColor);
							if (IsClosed)
								e.Display.DrawDottedLine(new Line(pts[0], pts[pts.Count - 1]), lineColor);
						}
					}
					break;
			}

			// Clear out all the keys
			ControlLinePoints.Clear();
			ReferenceCurves.Clear();
		}
	}
}
