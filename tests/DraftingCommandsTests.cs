using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IxdeTo;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace Tests
{
	/// <summary>Base curves, curve editing, spring/copy/tween/average, chains and boundaries,
	/// constrained chains, margins, allowance, border templates, notches.</summary>
	public class DraftingCommandsTests : IDisposable
	{
		readonly RhinoDoc m_doc = PlugInHost.Begin();
		readonly HashSet<Guid> m_before;

		public DraftingCommandsTests()
		{
			m_before = new HashSet<Guid>(m_doc.Objects.Select(o => o.Id));
			m_doc.Objects.UnselectAll();
		}

		public void Dispose()
		{
			foreach (var o in m_doc.Objects.ToList())
				if (!m_before.Contains(o.Id)) m_doc.Objects.Delete(o.Id, true);
		}

		/// <summary>The objects added since the test began.</summary>
		List<RhinoObject> Added() => m_doc.Objects.Where(o => !m_before.Contains(o.Id)).ToList();

		/// <summary>The nodes of type T whose objects were added since the test began.</summary>
		List<T> New<T>() where T : PatternNode =>
			NodeRegistry.GetAllActive<T>(m_doc).Where(n => !m_before.Contains(n.RhinoId) && m_doc.Objects.FindId(n.RhinoId) != null).Cast<T>().ToList();

		Curve Geometry(Guid id) => (Curve)m_doc.Objects.FindId(id).Geometry;

		/// <summary>A straight base curve in the document.</summary>
		Guid Line(double x0, double y0, double x1, double y1)
		{
			var id = m_doc.Objects.AddCurve(new LineCurve(new Point3d(x0, y0, 0), new Point3d(x1, y1, 0)));
			NodeRegistry.AcquireNode(m_doc, m_doc.Objects.FindId(id), true);
			return id;
		}

		/// <summary>A 20 x 10 boundary made by J_BoundaryCreate from four base lines.</summary>
		BoundaryNode Box(out Guid bottom)
		{
			var a = Line(0, 0, 20, 0); var b = Line(20, 0, 20, 10); var c = Line(20, 10, 0, 10); var d = Line(0, 10, 0, 0);
			bottom = a;
			PlugInHost.Run("J_BoundaryCreate " + a + "@5,0,0 " + b + "@20,5,0 " + c + "@10,10,0 " + d + "@0,5,0 \"\"");
			return New<BoundaryNode>().Single();
		}

		[Fact]
		public void BaseCurveCreateMakesABaseCurveThroughThePickedPoints()
		{
			var output = PlugInHost.Run("J_BaseCurveCreate 0,0,0 10,5,0 20,0,0 \"\"");
			var curve = Assert.Single(Added());
			Assert.IsType<BaseCurveNode>(NodeRegistry.Get(m_doc, curve.Id));
			var c = (Curve)curve.Geometry;
			Assert.True(c.PointAtStart.DistanceTo(new Point3d(0, 0, 0)) < 1e-6, output);
			Assert.True(c.PointAtEnd.DistanceTo(new Point3d(20, 0, 0)) < 1e-6);
			c.ClosestPoint(new Point3d(10, 5, 0), out double t);
			Assert.True(c.PointAt(t).DistanceTo(new Point3d(10, 5, 0)) < 1e-3);
		}

		// An undone point is left out, a corner splits the curve there, and the curve still runs
		// from the first pick to the last; cancelling adds nothing.
		[Fact]
		public void BaseCurveCreateWithUndoAndACornerRunsInPickingOrder()
		{
			PlugInHost.Run("J_BaseCurveCreate 0,0,0 10,5,0");
			Assert.Empty(Added());
			PlugInHost.Run("J_BaseCurveCreate 0,0,0 10,5,0 Undo 10,-5,0 Corner 20,0,0 30,5,0 \"\"");
			var c = (Curve)Assert.Single(Added()).Geometry;
			Assert.True(c.PointAtStart.DistanceTo(new Point3d(0, 0, 0)) < 1e-6, c.PointAtStart.ToString());
			Assert.True(c.PointAtEnd.DistanceTo(new Point3d(30, 5, 0)) < 1e-6, c.PointAtEnd.ToString());
			var segments = c.DuplicateSegments();
			Assert.Equal(2, segments.Length);
			Assert.True(segments[0].PointAtEnd.DistanceTo(new Point3d(20, 0, 0)) < 1e-6);
			c.ClosestPoint(new Point3d(10, 5, 0), out double t);
			Assert.True(c.PointAt(t).DistanceTo(new Point3d(10, 5, 0)) > 1);
		}

		[Fact]
		public void SplitCurveCutsTheBaseCurveAtThePickedPoints()
		{
			var id = Line(0, 0, 30, 0);
			PlugInHost.Run("J_SplitCurve " + id + " 10,1,0 20,-1,0 \"\"");
			var pieces = Added().Select(o => (Curve)o.Geometry).ToList();
			Assert.Equal(3, pieces.Count);
			Assert.Equal(10, Geometry(id).GetLength(), 3);
			Assert.Equal(0, Geometry(id).PointAtStart.X, 3);
			Assert.All(pieces, c => Assert.Equal(10, c.GetLength(), 3));
		}

		// A margin can't be split as a base curve, and joining its base curve hands the margin on
		// to the joined curve.
		[Fact]
		public void JoinBaseCurvesHandsTheMarginOnAndSplitRefusesTheMargin()
		{
			var a = Line(0, 0, 10, 0); var b = Line(10, 0, 20, 0);
			PlugInHost.Run("J_MarginCreate " + a + " Offset=2 Flip=No \"\"");
			var margin = New<MarginNode>().Single();
			m_doc.Objects.UnselectAll();
			var output = PlugInHost.Run("J_SplitCurve " + margin.RhinoId + " 5,2,0 \"\"");
			Assert.Contains("not a basecurve", output);
			Assert.Equal(3, Added().Count);
			PlugInHost.Run("J_JoinBaseCurves " + a + " " + b + " \"\"");
			Assert.Null(m_doc.Objects.FindId(a));
			Assert.Null(m_doc.Objects.FindId(b));
			var joined = Geometry(margin.ParentObjectId);
			Assert.Equal(20, joined.GetLength(), 3);
			Assert.Equal(20, Geometry(margin.RhinoId).GetLength(), 3);
		}

		[Fact]
		public void AverageMultiAddsAverageCurvesEvenlyBetweenTheTwoCurves()
		{
			var a = Line(0, 0, 20, 0); var b = Line(0, 10, 20, 10);
			PlugInHost.Run("J_AverageMulti " + a + " " + b + " Count=3 \"\"");
			var ys = New<AverageCurveNode>().Select(n => Geometry(n.RhinoId).PointAtNormalizedLength(0.5).Y).OrderBy(y => y);
			Assert.Equal(new[] { 2.5, 5, 7.5 }, ys.Select(y => Math.Round(y, 3)));
		}

		// Copies step onward from the crossing, the way of the pick; a curve that doesn't cross
		// the path gets no copies.
		[Fact]
		public void CopyAlongCurveCopiesTheCrossingCurveOnwardAlongThePath()
		{
			var cross = Line(10, -2, 10, 2); var path = Line(0, 0, 50, 0); var away = Line(10, 5, 10, 8);
			var output = PlugInHost.Run("J_CopyAlongCurve " + away + " " + path + "@30,0,0 Distance=10 Count=2 \"\"");
			Assert.Contains("do not intersect", output);
			Assert.Equal(3, Added().Count);
			PlugInHost.Run("J_CopyAlongCurve " + cross + " " + path + "@30,0,0 Distance=10 Count=2 \"\"");
			var mids = Added().Where(o => o.Id != cross && o.Id != path && o.Id != away)
				.Select(o => ((Curve)o.Geometry).PointAtNormalizedLength(0.5)).OrderBy(p => p.X).ToArray();
			Assert.Equal(2, mids.Length);
			Assert.Equal(20, mids[0].X, 3); Assert.Equal(30, mids[1].X, 3);
			Assert.All(mids, p => Assert.Equal(0, p.Y, 3));
		}

		// A cancelled boundary leaves nothing behind; a finished one closes the picked sides.
		[Fact]
		public void BoundaryCreateClosesThePickedSidesIntoABoundary()
		{
			var a = Line(0, 0, 20, 0); var b = Line(20, 0, 20, 10); var c = Line(20, 10, 0, 10); var d = Line(0, 10, 0, 0);
			PlugInHost.Run("J_BoundaryCreate " + a + "@5,0,0 " + b + "@20,5,0");
			Assert.Empty(New<BoundaryNode>());
			Assert.Equal(4, Added().Count);
			var output = PlugInHost.Run("J_BoundaryCreate " + a + "@5,0,0 " + b + "@20,5,0 " + c + "@10,10,0 " + d + "@0,5,0 \"\"");
			var curve = Geometry(Assert.Single(New<BoundaryNode>()).RhinoId);
			Assert.True(curve.IsClosed, output);
			Assert.Equal(60, curve.GetLength(), 3);
		}

		// Crossing lines enclose two adjacent areas; they combine into one boundary.
		[Fact]
		public void BoundaryBooleanCreateCombinesTheAdjacentEnclosedAreasIntoOneBoundary()
		{
			var ids = new[] { Line(-5, 0, 25, 0), Line(20, -5, 20, 15), Line(25, 10, -5, 10), Line(0, 15, 0, -5), Line(10, -5, 10, 15) };
			var output = PlugInHost.Run("J_BoundaryBooleanCreate " + string.Join(" ", ids) + " \"\"");
			var boxes = New<BoundaryNode>().Select(n => Geometry(n.RhinoId).GetBoundingBox(true)).ToList();
			Assert.True(boxes.Count == 1, output);
			Assert.Equal(new Point3d(0, 0, 0), boxes[0].Min); Assert.Equal(new Point3d(20, 10, 0), boxes[0].Max);
		}

		[Fact]
		public void ConstrainedChainCreateTrimsTheChainAtItsFirstAndLastCurves()
		{
			var l1 = Line(0, -5, 0, 15); var h = Line(-5, 10, 25, 10); var l2 = Line(20, 15, 20, -5);
			PlugInHost.Run("J_ConstrainedChainCreate " + l1 + "@0,5,0 " + h + "@10,10,0 " + l2 + "@20,5,0 \"\" Start=Yes End=Yes \"\"");
			var curve = Geometry(Assert.Single(New<ConstrainedChainNode>()).RhinoId);
			Assert.Equal(20, curve.GetLength(), 3);
			Assert.Equal(10, curve.PointAtStart.Y, 3);
			Assert.Equal(10, curve.PointAtEnd.Y, 3);
		}

		[Fact]
		public void MarginCreateOffsetsTheCurveByTheGivenAmount()
		{
			var id = Line(0, 0, 20, 0);
			PlugInHost.Run("J_MarginCreate " + id + " Offset=3 Flip=No \"\"");
			var curve = Geometry(Assert.Single(New<MarginNode>()).RhinoId);
			Assert.Equal(3, Math.Abs(curve.PointAtNormalizedLength(0.5).Y), 3);
			Assert.Equal(20, curve.GetLength(), 3);
		}

		// A negative offset puts the margin on the other side of the curve.
		[Fact]
		public void MarginCreateWithANegativeOffsetPutsItOnTheOtherSide()
		{
			var id = Line(0, 0, 20, 0);
			PlugInHost.Run("J_MarginCreate " + id + " Offset=-3 Flip=No \"\"");
			Assert.Equal(-3, Geometry(Assert.Single(New<MarginNode>()).RhinoId).PointAtStart.Y, 3);
		}

		// An edit takes the new offset and side; a cancelled edit puts the margin back.
		[Fact]
		public void MarginEditChangesTheMarginAndACancelledEditRestoresIt()
		{
			var id = Line(0, 0, 20, 0);
			PlugInHost.Run("J_MarginCreate " + id + " Offset=2 Flip=No \"\"");
			var margin = New<MarginNode>().Single();
			double y = Geometry(margin.RhinoId).PointAtStart.Y;
			m_doc.Objects.UnselectAll();
			PlugInHost.Run("J_MarginEdit " + margin.RhinoId + " \"\" Offset=4 Flip=Yes \"\"");
			Assert.Equal(-2 * y, Geometry(margin.RhinoId).PointAtStart.Y, 3);
			m_doc.Objects.UnselectAll();
			PlugInHost.Run("J_MarginEdit " + margin.RhinoId + " \"\" Offset=7");
			Assert.Equal(-2 * y, Geometry(margin.RhinoId).PointAtStart.Y, 3);
		}

		[Fact]
		public void AllowanceCreateOffsetsTheWholeBoundaryOutwards()
		{
			var a = Line(0, 0, 30, 0); var b = Line(30, 0, 0, 10); var c = Line(0, 10, 0, 0);
			PlugInHost.Run("J_BoundaryCreate " + a + "@15,0,0 " + b + "@15,5,0 " + c + "@0,5,0 \"\"");
			var boundary = New<BoundaryNode>().Single();
			var output = PlugInHost.Run("J_AllowanceCreate " + boundary.RhinoId + " Offset=2 \"\"");
			var curve = Geometry(Assert.Single(New<AllowanceNode>()).RhinoId);
			Assert.True(curve.IsClosed, output);
			Assert.Equal(PointContainment.Inside, curve.Contains(new Point3d(1, 1, 0), Plane.WorldXY, 0.01));
			curve.ClosestPoint(new Point3d(15, 0, 0), out double t);
			Assert.True(curve.PointAt(t).DistanceTo(new Point3d(15, -2, 0)) < 1e-3, curve.PointAt(t).ToString());
		}

		// A template saved from the dialog is written to its file, opens in the dialog again, is
		// applied to one side of a boundary, and deleted with its file and from the panel, then saved again
		// under its name; an unknown name applies nothing.
		[Fact]
		public void BorderTemplateSavedFromTheDialogAddsItsMarginToTheChosenSide()
		{
			var boundary = Box(out _);
			var name = "T1Margin" + Guid.NewGuid().ToString("N");
			PlugInHost.Run("J_BorderTemplateCreate " + name, window =>
			{
				window.FindChild<Eto.Forms.NumericStepper>("m_marginStepper").Value = 2;
				window.FindChild<Eto.Forms.Button>("m_saveBtn").PerformClick();
			});
			var file = Path.Combine(Utility.AcquireDirFromUserFolder(Path.Combine("templates", "Rhino8"), false), name + ".brd");
			try
			{
				Assert.True(File.Exists(file));
				// editing it again opens the dialog on the saved template
				double margin = 0;
				PlugInHost.Run("J_BorderTemplateCreate " + name, window => margin = window.FindChild<Eto.Forms.NumericStepper>("m_marginStepper").Value);
				Assert.Equal(2, margin);
				Rhino.UI.Panels.OpenPanel(typeof(FenreRio.UX.BorderTemplatePanel));
				var panel = Rhino.UI.Panels.GetPanel<FenreRio.UX.BorderTemplatePanel>(RhinoDoc.ActiveDoc);
				var list = PlugInHost.Field<CustomGridCollection<GridImageListItem>>(panel, "m_gridCollection");
				Assert.Contains(list.Items, item => item.Text == name);
				PlugInHost.Run("J_BorderTemplateApply Unknown" + name + " " + boundary.RhinoId + "@10,0,0");
				Assert.Empty(New<MarginNode>());
				PlugInHost.Run("J_BorderTemplateApply " + name + " " + boundary.RhinoId + "@10,0,0");
				var curve = Geometry(Assert.Single(New<MarginNode>()).RhinoId);
				Assert.Equal(-2, curve.PointAtNormalizedLength(0.5).Y, 3);
				Assert.Equal(20, curve.GetLength(), 3);
				PlugInHost.Run("J_BorderTemplateDelete " + name);
				Assert.False(File.Exists(file));
				Assert.DoesNotContain(list.Items, item => item.Text == name);
				PlugInHost.Run("J_BorderTemplateCreate " + name, window => window.FindChild<Eto.Forms.Button>("m_saveBtn").PerformClick());
				Assert.True(File.Exists(file));
			}
			finally { File.Delete(file); }
		}

		[Fact]
		public void NotchCreatePlacesAVNotchAtTheDistanceFromTheStart()
		{
			var id = Line(0, 0, 20, 0);
			PlugInHost.Run("J_NotchCreate " + id + " Sort=Distance Shape=V Width=2 Height=3 \"\" Distance=5 Hook=FromStart \"\"");
			var box = Geometry(Assert.Single(New<NotchNode>()).RhinoId).GetBoundingBox(true);
			Assert.Equal(5, box.Center.X, 3);
			Assert.Equal(2, box.Max.X - box.Min.X, 3);
			Assert.Equal(3, box.Max.Y - box.Min.Y, 3);
		}

		// A notch with a radius is rounded into its base curve on both sides.
		[Fact]
		public void NotchCreateWithARadiusRoundsItsCorners()
		{
			var id = Line(0, 0, 20, 0);
			try
			{
				var output = PlugInHost.Run("J_NotchCreate " + id + " Sort=Distance Shape=V Width=2 Height=3 Radius=0.5 \"\" Distance=5 Hook=FromStart \"\"");
				var notch = Geometry(Assert.Single(New<NotchNode>()).RhinoId);
				Assert.True(notch.IsValid, output);
				Assert.Equal(2, notch.DuplicateSegments().Count(s => s is ArcCurve));
			}
			finally { FenreRio.NotchCreateCmd.Instance.Settings.SetDouble(FenreRio.NotchCreateCmd.RadiusKey, 0); }
		}

		// A notch with a radius on the outer side of a bend (the crest) is rounded too.
		[Fact]
		public void NotchCreateWithARadiusOnTheCrestOfABendRoundsItsCorners()
		{
			PlugInHost.Run("J_BaseCurveCreate 0,0,0 20,5,0 40,0,0 60,-5,0 80,0,0 \"\"");
			var id = Assert.Single(Added()).Id;
			try
			{
				var output = PlugInHost.Run("J_NotchCreate " + id + " Sort=Distance Shape=V Width=4 Height=3 Radius=0.5 \"\" Distance=20 Hook=FromStart \"\"");
				var notch = Geometry(Assert.Single(New<NotchNode>()).RhinoId);
				Assert.Equal(2, notch.DuplicateSegments().Count(s => s is ArcCurve));
				Assert.DoesNotContain("doesn't intersect", output);
			}
			finally { FenreRio.NotchCreateCmd.Instance.Settings.SetDouble(FenreRio.NotchCreateCmd.RadiusKey, 0); }
		}

		// A notch on a boundary is cut into the boundary's outline.
		[Fact]
		public void NotchCreateOnABoundaryCutsTheNotchIntoIt()
		{
			var boundary = Box(out _);
			m_doc.Objects.UnselectAll();
			PlugInHost.Run("J_NotchCreate " + boundary.RhinoId + "@5,0,0 Sort=Distance Shape=V Width=2 Height=3 \"\" Distance=5 Hook=FromStart \"\"");
			Assert.Single(New<NotchNode>());
			var outline = Geometry(boundary.RhinoId);
			Assert.True(outline.IsClosed);
			Assert.Equal(7, outline.DuplicateSegments().Length);
			outline.ClosestPoint(new Point3d(5, 3, 0), out double t);
			Assert.True(outline.PointAt(t).DistanceTo(new Point3d(5, 3, 0)) < 1e-3);
		}

		// A notch where a mirror meets its mirror line, crossing the mirror on both sides,
		// is trimmed at both crossings.
		[Fact]
		public void NotchCreateAtTheMirrorLineEndsBothSidesOnTheMirror()
		{
			var id = m_doc.Objects.AddCurve(new PolylineCurve(new[] { new Point3d(10, -10, 0), new Point3d(0, 0, 0), new Point3d(-10, -5, 0) }));
			var axis = Line(0, -50, 0, 50);
			PlugInHost.Run($"J_MirrorCreate {id} {axis} \"\"");
			var mirror = Assert.Single(New<MirrorNode>());
			try
			{
				PlugInHost.Run($"J_NotchCreate {mirror.RhinoId} Sort=Intersection Shape=V Width=2 Height=3 Flip=No \"\" {axis}");
				var notch = Geometry(Assert.Single(New<NotchNode>()).RhinoId);
				foreach (var end in new[] { notch.PointAtStart, notch.PointAtEnd })
				{
					Geometry(mirror.RhinoId).ClosestPoint(end, out double t);
					Assert.True(Geometry(mirror.RhinoId).PointAt(t).DistanceTo(end) < 1e-3, end.ToString());
				}
			}
			finally { FenreRio.NotchCreateCmd.Instance.Settings.SetEnumValue(FenreRio.NotchCreateCmd.SortKey, NotchNode.Sort.Distance); }
		}
	}
}
