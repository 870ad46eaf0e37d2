using System;
using System.Collections.Generic;
using System.Linq;
using IxdeTo;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace Tests
{
	/// <summary>Arrows; curve editing (corners, extend, copy shape, convert to base, grips); spring and tween.</summary>
	public class CurveEditingTests : IDisposable
	{
		readonly RhinoDoc m_doc = PlugInHost.Begin();
		readonly HashSet<Guid> m_before;
		readonly bool m_hadSpringLayer;

		public CurveEditingTests()
		{
			m_before = new HashSet<Guid>(m_doc.Objects.Select(o => o.Id));
			m_hadSpringLayer = m_doc.Layers.FindName("Spring lines") != null;
			m_doc.Objects.UnselectAll();
		}

		public void Dispose()
		{
			FenreRio.CurveEditWithPreviewCmd.Instance?.HideGripsAndStartingCurve(null, EventArgs.Empty);
			foreach (var o in m_doc.Objects.ToList())
				if (!m_before.Contains(o.Id)) m_doc.Objects.Delete(o.Id, true);
			if (!m_hadSpringLayer) m_doc.Layers.Delete(m_doc.Layers.FindName("Spring lines"), true);
		}

		List<RhinoObject> Added() => m_doc.Objects.Where(o => !m_before.Contains(o.Id)).ToList();

		List<T> New<T>() where T : PatternNode =>
			NodeRegistry.GetAllActive<T>(m_doc).Where(n => !m_before.Contains(n.RhinoId) && m_doc.Objects.FindId(n.RhinoId) != null).Cast<T>().ToList();

		Curve Geometry(Guid id) => (Curve)m_doc.Objects.FindId(id).Geometry;

		/// <summary>Runs a command line with nothing selected beforehand.</summary>
		string Run(string script) { m_doc.Objects.UnselectAll(); return PlugInHost.Run(script); }

		Guid Line(double x0, double y0, double x1, double y1)
		{
			var id = m_doc.Objects.AddCurve(new LineCurve(new Point3d(x0, y0, 0), new Point3d(x1, y1, 0)));
			NodeRegistry.AcquireNode(m_doc, m_doc.Objects.FindId(id), true);
			return id;
		}

		/// <summary>A base polyline of seven points 5 apart along x, at the given y.</summary>
		Guid Polyline(double y)
		{
			var id = m_doc.Objects.AddPolyline(Enumerable.Range(0, 7).Select(i => new Point3d(5 * i, y, 0)));
			NodeRegistry.AcquireNode(m_doc, m_doc.Objects.FindId(id), true);
			return id;
		}

		static void Near(Point3d expected, Point3d actual, double tolerance = 1e-6) =>
			Assert.True(expected.DistanceTo(actual) < tolerance, "expected " + expected + ", got " + actual);

		// The arrow is a line from the origin to the target with an arrowhead at the end; a
		// cancelled target adds nothing.
		[Fact]
		public void CreateArrowDrawsALineWithAnEndArrowhead()
		{
			Run("J_CreateArrow 0,0,0");
			Assert.Empty(Added());
			Run("J_CreateArrow 0,0,0 10,5,0");
			var arrow = Assert.Single(Added());
			Assert.Equal(ObjectDecoration.EndArrowhead, arrow.Attributes.ObjectDecoration);
			Near(new Point3d(0, 0, 0), ((Curve)arrow.Geometry).PointAtStart);
			Near(new Point3d(10, 5, 0), ((Curve)arrow.Geometry).PointAtEnd);
		}

		// Corners inserted at picked points split the curve there; removing one corner joins its
		// two segments again; a curve without corners is refused.
		[Fact]
		public void CrvInsertCornerSplitsTheCurveAndCrvRebuildBySegsRemovesACorner()
		{
			var id = Line(0, 0, 30, 0);
			Assert.Contains("no corner points", Run("J_CrvRebuildBySegs " + id + " \"\""));
			Run("J_CrvInsertCorner " + id + " \"\"");
			Assert.Single(Geometry(id).DuplicateSegments());
			Run("J_CrvInsertCorner " + id + " 10,1,0 20,-1,0 \"\"");
			var segments = Geometry(id).DuplicateSegments();
			Assert.Equal(new[] { 10.0, 10, 10 }, segments.Select(s => Math.Round(s.GetLength(), 6)));
			Near(new Point3d(10, 0, 0), segments[0].PointAtEnd);
			Run("J_CrvRebuildBySegs " + id + " 10,0,0 \"\"");
			segments = Geometry(id).DuplicateSegments();
			Assert.Equal(2, segments.Length);
			Near(new Point3d(20, 0, 0), segments[0].PointAtEnd, 1e-3);
			Near(new Point3d(0, 0, 0), Geometry(id).PointAtStart);
			Near(new Point3d(30, 0, 0), Geometry(id).PointAtEnd);
		}

		// A corner and a rebuild on a margin leave its id once in the document (the node
		// re-evaluates inside the replace event), and an edit moves that one object.
		[Fact]
		public void EditsOnAMarginKeepOneObjectUnderItsId()
		{
			PlugInHost.Run("-J_PolylineCreate 0,0,0 10,0,0 10,10,0 \"\"");
			var curve = Assert.Single(Added()).Id;
			PlugInHost.Run("-J_MarginCreate " + curve + " Offset=1 Flip=No \"\"");
			var margin = Assert.Single(New<MarginNode>()).RhinoId;
			PlugInHost.Run("_SelNone");
			PlugInHost.Run("-J_CrvInsertCorner " + margin + " 5,1,0 \"\"");
			PlugInHost.Run("-J_AdaptiveRebuildCurve Refit=No RebuildPoints=8 RebuildDegree=3 " + margin + " \"\"");
			Assert.Single(m_doc.Objects, o => o.Id == margin);
			var before = Geometry(margin).GetBoundingBox(true);
			PlugInHost.Run("-J_MarginEdit " + margin + " \"\" Offset=2 \"\"");
			Assert.Single(m_doc.Objects, o => o.Id == margin);
			Assert.NotEqual(before, Geometry(margin).GetBoundingBox(true));
		}

		// A single-segment open curve keeps its end tangents when rebuilt with few points.
		[Fact]
		public void AdaptiveRebuildKeepsTheEndTangentsOfAnOpenCurve()
		{
			var pts = new[] { new Point3d(0, 0, 0), new Point3d(10, 10, 0), new Point3d(20, -10, 0), new Point3d(30, 0, 0), new Point3d(40, 15, 0), new Point3d(50, -5, 0), new Point3d(60, 0, 0) };
			var original = Curve.CreateInterpolatedCurve(pts, 3);
			var id = m_doc.Objects.AddCurve(original);
			Run("-J_AdaptiveRebuildCurve Refit=No RebuildPoints=6 RebuildDegree=3 " + id + " \"\"");
			Assert.True(Vector3d.VectorAngle(original.TangentAtStart, Geometry(id).TangentAtStart) < 1e-6);
			Assert.True(Vector3d.VectorAngle(original.TangentAtEnd, Geometry(id).TangentAtEnd) < 1e-6);
		}

		// One side grows the end nearest the pick up to the point (a typed length goes on past
		// it); both sides grow or shrink every picked curve by the amount; a dependant curve is refused.
		[Fact]
		public void ExtendBaseCurveGrowsOneOrBothEndsAndRefusesADependant()
		{
			var a = Line(0, 0, 10, 0); var b = Line(0, 10, 10, 10);
			Run("J_ExtendBaseCurve Sides=OneSide " + a + "@9,0,0 15,0,0");
			Near(new Point3d(15, 0, 0), Geometry(a).PointAtEnd);
			Run("J_ExtendBaseCurve Sides=OneSide " + a + "@1,0,0 3 -2,0,0");
			Near(new Point3d(-5, 0, 0), Geometry(a).PointAtStart);
			Near(new Point3d(15, 0, 0), Geometry(a).PointAtEnd);
			Run("J_ExtendBaseCurve Sides=TwoSides " + a + " " + b + " \"\" 2 Action=Extend \"\"");
			Assert.Equal(24, Geometry(a).GetLength(), 6);
			Near(new Point3d(-2, 10, 0), Geometry(b).PointAtStart);
			Near(new Point3d(12, 10, 0), Geometry(b).PointAtEnd);
			Run("J_ExtendBaseCurve Sides=TwoSides " + b + " \"\" 3 Action=Shrink \"\"");
			Near(new Point3d(1, 10, 0), Geometry(b).PointAtStart);
			Near(new Point3d(9, 10, 0), Geometry(b).PointAtEnd);
			PlugInHost.Run("J_MarginCreate " + b + " Offset=2 Flip=No \"\"");
			var margin = Assert.Single(New<MarginNode>()).RhinoId;
			Assert.Contains("cannot extend a dependant", Run("J_ExtendBaseCurve Sides=OneSide " + margin + " 20,12,0"));
			Assert.Equal(8, Geometry(margin).GetLength(), 3);
			// Enter at the side prompt keeps one side
			var c = Line(0, 20, 10, 20);
			Run("J_ExtendBaseCurve \"\" " + c + "@9,20,0 12,20,0");
			Near(new Point3d(12, 20, 0), Geometry(c).PointAtEnd);
			// on a curve that is not a line the typed length goes on past the point too
			var bent = m_doc.Objects.AddCurve(new PolylineCurve(new[] { new Point3d(0, 40, 0), new Point3d(0, 30, 0), new Point3d(10, 30, 0) }));
			NodeRegistry.AcquireNode(m_doc, m_doc.Objects.FindId(bent), true);
			Run("J_ExtendBaseCurve Sides=OneSide " + bent + "@9,30,0 2 15,30,0");
			Near(new Point3d(17, 30, 0), Geometry(bent).PointAtEnd, 1e-3);
		}

		// The target takes the source's shape and keeps its own domain; the same object as
		// target changes nothing.
		[Fact]
		public void CopyGeometryGivesTheTargetTheSourceShape()
		{
			var source = Line(0, 0, 5, 5); var target = Line(0, 10, 20, 10);
			var domain = Geometry(target).Domain;
			Run("J_CopyGeometry " + source + " " + source);
			Near(new Point3d(5, 5, 0), Geometry(source).PointAtEnd);
			Run("J_CopyGeometry " + source + " " + target);
			Near(new Point3d(0, 0, 0), Geometry(target).PointAtStart);
			Near(new Point3d(5, 5, 0), Geometry(target).PointAtEnd);
			Assert.Equal(domain, Geometry(target).Domain);
			Near(new Point3d(5, 5, 0), Geometry(source).PointAtEnd);
		}

		// A dependant curve becomes a free base curve in its place and its parents no longer
		// list it; a base curve is refused; undo brings the dependant back.
		[Fact]
		public void ConvertToBaselineTurnsAnAverageCurveIntoABaseCurve()
		{
			var a = Line(0, 0, 20, 0); var b = Line(0, 10, 20, 10);
			PlugInHost.Run("J_AverageMulti " + a + " " + b + " Count=1 \"\"");
			var average = Assert.Single(New<AverageCurveNode>()).RhinoId;
			Assert.Contains("isn't a dependant entity", Run("J_ConvertToBaseline " + a + " \"\""));
			Assert.Single(New<AverageCurveNode>());
			Run("J_ConvertToBaseline " + average + " \"\"");
			Assert.Empty(New<AverageCurveNode>());
			Assert.Null(m_doc.Objects.FindId(average));
			var converted = Assert.Single(Added(), o => o.Id != a && o.Id != b);
			Assert.IsType<BaseCurveNode>(NodeRegistry.Get(m_doc, converted.Id));
			Assert.Equal(5, ((Curve)converted.Geometry).PointAtNormalizedLength(0.5).Y, 3);
			Assert.DoesNotContain(average, NodeRegistry.Get(m_doc, a).Dependant);
			PlugInHost.Run("_Undo");
			Assert.IsType<AverageCurveNode>(NodeRegistry.Get(m_doc, average));
			Assert.Equal(5, Geometry(average).PointAtStart.Y, 6);
			Assert.Null(m_doc.Objects.FindId(converted.Id));
			Assert.Contains(average, NodeRegistry.Get(m_doc, a).Dependant);
		}

		// A stab set with a mirror of it becomes one base curve per stab; the mirror becomes a
		// mirror of each new curve in its part, with nothing left on the deleted stabs.
		[Fact]
		public void ConvertToBaselineOfAMirroredStabSetMirrorsEachNewBaseCurve()
		{
			Run($"J_StabCreate {Line(0, 50, 100, 50)} Method=Number \"\" numberOfStabs=4 distanceFromStart=10 distanceFromEnd=10 diameter=2 offsetValue=0 \"\"");
			var stab = Assert.Single(New<StabNode>());
			Run($"J_MirrorMulti {stab.ObjectIdList[1]} \"\" {Line(0, 0, 100, 0)}");
			var parts = IxdeTo.Parts.PartManager.AcquireFromDoc(m_doc);
			parts.Acquire("T19Mirror").AddNode(Assert.Single(New<MultiObjectMirrorNode>()));
			Run("J_ConvertToBaseline " + stab.ObjectIdList[1] + " \"\"");
			Assert.Empty(New<StabNode>());
			Assert.Empty(New<MultiObjectMirrorNode>());
			var mirrors = New<MirrorNode>();
			Assert.Equal(4, mirrors.Count);
			Assert.All(mirrors, m => Assert.IsType<BaseCurveNode>(NodeRegistry.Get(m_doc, m.ParentObjectId)));
			Assert.All(mirrors, m => Assert.Equal(-50, Geometry(m.RhinoId).GetBoundingBox(true).Center.Y, 3));
			Assert.Equal(4, parts.Get("T19Mirror").Nodes.Count);
			parts.Remove("T19Mirror");
		}

		// J_CurveEditWithPreview turns grips on (not on a dependant curve); converting the corner
		// grip merges the two segments into one smooth curve; merging end grips of two curves moves
		// both ends to the picked point.
		[Fact]
		public void CurveEditGripsConvertACornerAndMergeEnds()
		{
			PlugInHost.Run("J_BaseCurveCreate 0,0,0 10,5,0 Corner 20,0,0 30,5,0 40,0,0 \"\"");
			var c = Assert.Single(Added()).Id;
			var d = Line(0, 10, 10, 10);
			PlugInHost.Run("J_MarginCreate " + d + " Offset=2 Flip=No \"\"");
			var margin = Assert.Single(New<MarginNode>()).RhinoId;
			Assert.Contains("Cannot modify dependant objects", Run("J_CurveEditWithPreview " + margin + " \"\""));
			Assert.Null(m_doc.Objects.FindId(margin).GetGrips());
			Run("J_CurveEditWithPreview " + c + " " + d + " \"\"");
			Assert.Equal(2, Geometry(c).DuplicateSegments().Length);
			var corner = m_doc.Objects.FindId(c).GetGrips().Single(g => g.CurrentLocation.DistanceTo(new Point3d(20, 0, 0)) < 1e-6);
			Run("J_ConvertBaseCurveGrip " + corner.Id + " \"\"");
			var smooth = Geometry(c);
			Assert.Single(smooth.DuplicateSegments());
			Near(new Point3d(0, 0, 0), smooth.PointAtStart);
			Near(new Point3d(40, 0, 0), smooth.PointAtEnd);
			var end = m_doc.Objects.FindId(c).GetGrips().Last();
			var start = m_doc.Objects.FindId(d).GetGrips().First();
			Run("J_MergeGripPoint " + end.Id + " " + start.Id + " \"\" 25,25,0");
			Near(new Point3d(25, 25, 0), Geometry(c).PointAtEnd);
			Near(new Point3d(25, 25, 0), Geometry(d).PointAtStart);
			Near(new Point3d(10, 10, 0), Geometry(d).PointAtEnd);
		}

		// Deleting two control point grips at once drops the knot of each deleted point, so the
		// remaining points keep their own knots (the knots were copied by the old indices).
		[Fact]
		public void DeletingTwoControlPointGripsDropsTheirKnots()
		{
			var style = NodeSettings.EditCurveStyle;
			try
			{
				var nc = NurbsCurve.Create(false, 3, Enumerable.Range(0, 7).Select(i => new Point3d(10 * i, i % 2 * 10, 0)));
				double[] knots = { 0, 0, 0, 1, 3, 6, 10, 10, 10 };
				for (int i = 0; i < knots.Length; i++) nc.Knots[i] = knots[i];
				var id = m_doc.Objects.AddCurve(nc);
				NodeRegistry.AcquireNode(m_doc, m_doc.Objects.FindId(id), true);
				Run($"J_CurveEditWithPreview EditStyle=ControlPoints {id} \"\"");
				var grips = m_doc.Objects.FindId(id).GetGrips();
				grips[1].Select(true);
				grips[2].Select(true);
				var container = FenreRio.BaseCurveGripContainer.GetContainer(id);
				container.GetType().GetMethod("OnDelete", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(container, new object[] { m_doc, id });
				Assert.Equal(new double[] { 0, 0, 0, 6, 10, 10, 10 }, Geometry(id).ToNurbsCurve().Knots);
			}
			finally { NodeSettings.SetNumber(NodeSettings.EditCurveStyleKey, (int)style); }
		}

		// Converting both corner control point grips at once merges all three segments (only the
		// first joint was merged), and a later rebuild of the same grips gives the same curve.
		[Fact]
		public void ConvertingTwoCornerControlPointGripsMergesBothJoints()
		{
			var style = NodeSettings.EditCurveStyle;
			try
			{
				PlugInHost.Run("J_BaseCurveCreate 0,0,0 10,5,0 Corner 20,0,0 30,5,0 Corner 40,0,0 50,5,0 60,0,0 \"\"");
				var c = Assert.Single(Added()).Id;
				Run($"J_CurveEditWithPreview EditStyle=ControlPoints {c} \"\"");
				var container = FenreRio.BaseCurveGripContainer.GetContainer(c);
				var corners = m_doc.Objects.FindId(c).GetGrips().Where(g => g.CurrentLocation.Y == 0 && g.CurrentLocation.X % 60 != 0).ToList();
				Run($"J_ConvertBaseCurveGrip {corners[0].Id} {corners[1].Id} \"\"");
				Assert.Single(Geometry(c).DuplicateSegments());
				Near(new Point3d(60, 0, 0), Geometry(c).PointAtEnd);
				var rebuilt = (Curve)typeof(FenreRio.BaseCurveGripContainer).GetMethod("NewCurve", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(container, null);
				Assert.Single(rebuilt.DuplicateSegments());
				Near(new Point3d(60, 0, 0), rebuilt.PointAtEnd);
			}
			finally { NodeSettings.SetNumber(NodeSettings.EditCurveStyleKey, (int)style); }
		}

		// The curve is copied (scripted answer Yes) and its unlocked grips turn about each centre
		// by the angle between the two picked points, one turn after the other; the locked grip and the
		// original stay; an undo at the centre prompt takes back the last turn; a cancel drops the copy.
		[Fact]
		public void SpringTurnsTheUnlockedGripsOfACopy()
		{
			PlugInHost.Run("J_PolylineCreate 0,0,0 10,0,0 20,0,0 \"\"");
			var c = Assert.Single(Added()).Id;
			Run("J_Spring " + c + " \"\" \"\" 10,0,0 20,0,0 10,10,0");
			Assert.Single(Added());
			Run("J_Spring " + c + " \"\" 0,0 \"\" 10,0,0 20,0,0 10,10,0 10,0,0 10,10,0 0,0,0 \"\"");
			Near(new Point3d(20, 0, 0), Geometry(c).PointAtEnd);
			var copy = Assert.Single(Added(), o => o.Id != c);
			Near(new Point3d(0, 0, 0), ((Curve)copy.Geometry).PointAtStart);
			Near(new Point3d(0, 0, 0), ((Curve)copy.Geometry).PointAtEnd);
			Assert.Equal(20, ((Curve)copy.Geometry).GetLength(), 6);
			m_doc.Objects.Delete(copy.Id, true);
			Run("J_Spring " + c + " \"\" 0,0 \"\" 10,0,0 20,0,0 10,10,0 10,0,0 10,10,0 0,0,0 Undo \"\"");
			copy = Assert.Single(Added(), o => o.Id != c);
			Near(new Point3d(0, 0, 0), ((Curve)copy.Geometry).PointAtStart);
			Near(new Point3d(10, 10, 0), ((Curve)copy.Geometry).PointAtEnd);
			// Enter at the second rotation point turns nothing; the next point does.
			m_doc.Objects.Delete(copy.Id, true);
			Run("J_Spring " + c + " \"\" 0,0 \"\" 10,0,0 20,0,0 \"\" 10,10,0 \"\"");
			copy = Assert.Single(Added(), o => o.Id != c);
			Near(new Point3d(10, 10, 0), ((Curve)copy.Geometry).PointAtEnd);
		}

		// Typed, the copy question is answered "No" from the line: the curves are edited in place.
		[Fact]
		public void TypedSpringAndSpringCurvesEditInPlaceOnNo()
		{
			PlugInHost.Run("J_PolylineCreate 0,0,0 10,0,0 20,0,0 \"\"");
			var c = Assert.Single(Added()).Id;
			Run("_J_Spring " + c + " \"\" No \"\" 10,0,0 20,0,0 10,10,0 \"\"");
			Assert.Single(Added());
			Near(new Point3d(10, 10, 0), Geometry(c).PointAtEnd);

			var guide = Line(20, -5, 20, 5);
			var id = m_doc.Objects.AddPolyline(Enumerable.Range(0, 7).Select(i => new Point3d(5 * i, 0, 0)));
			NodeRegistry.AcquireNode(m_doc, m_doc.Objects.FindId(id), true);
			Run("_J_SpringCurves No " + guide + " \"\" " + id + " 15,0,0 10,0,0 \"\" 20,0,0 30,0,0 20,10,0 \"\"");
			Assert.Equal(3, Added().Count);
			Near(new Point3d(25, 0, 0), Geometry(guide).PointAtStart);
			Assert.Contains(new[] { Geometry(id).PointAtStart, Geometry(id).PointAtEnd }, p => p.DistanceTo(new Point3d(20, 10, 0)) < 1e-3);
		}

		// The curve bends between its split points: the part past the first one turns with the
		// base line, the part past the second stays; copies go to the spring layer.
		[Fact]
		public void SpringCurvesBendsTheCurveAndTurnsTheBaseLine()
		{
			var guide = Line(20, -5, 20, 5);
			var id = m_doc.Objects.AddPolyline(Enumerable.Range(0, 7).Select(i => new Point3d(5 * i, 0, 0)));
			NodeRegistry.AcquireNode(m_doc, m_doc.Objects.FindId(id), true);
			var output = Run("J_SpringCurves " + guide + " \"\" " + id + " 15,0,0 10,0,0 \"\" 20,0,0 30,0,0 20,10,0 \"\"");
			Near(new Point3d(30, 0, 0), Geometry(id).PointAtEnd);
			var added = Added().Where(o => o.Id != id && o.Id != guide).ToList();
			Assert.True(added.Count == 2, output);
			Assert.All(added, o => Assert.Equal(m_doc.Layers.FindName("Spring lines").Index, o.Attributes.LayerIndex));
			var turnedGuide = (Curve)added.Single(o => o.Geometry is LineCurve).Geometry;
			Near(new Point3d(25, 0, 0), turnedGuide.PointAtStart);
			Near(new Point3d(15, 0, 0), turnedGuide.PointAtEnd);
			var spring = (Curve)added.Single(o => !(o.Geometry is LineCurve)).Geometry;
			var ends = new[] { spring.PointAtStart, spring.PointAtEnd };
			Assert.Contains(ends, p => p.DistanceTo(new Point3d(0, 0, 0)) < 1e-3);
			Assert.Contains(ends, p => p.DistanceTo(new Point3d(20, 10, 0)) < 1e-3);
		}

		// After a turn, ending the split prompt before the second curve has new split points keeps
		// the turned step (it went on to the next turn with that curve's split points unset).
		[Fact]
		public void SpringCurvesKeepsTheTurnWhenTheResplitEndsEarly()
		{
			var guide = Line(20, -5, 20, 5);
			var first = Polyline(0);
			var second = Polyline(-10);
			var output = Run($"J_SpringCurves {guide} \"\" {first} 15,0,0 10,0,0 {second} 15,-10,0 10,-10,0 \"\" 20,0,0 30,0,0 20,10,0 2,0,0 4,0,0 \"\" 20,0,0 30,0,0 20,10,0 \"\"");
			var added = Added().Where(o => o.Id != guide && o.Id != first && o.Id != second).ToList();
			Assert.True(added.Count == 3, output);
			Near(new Point3d(25, 0, 0), ((Curve)added.Single(o => o.Geometry is LineCurve).Geometry).PointAtStart);
		}

		// Typed "No": an undo at the rotation centre and another at the first split point start the
		// pick again, so the curve picked before is left alone and the one picked after is the one
		// bent in place (the first one's id was kept, out of step with the picked curves).
		[Fact]
		public void SpringCurvesStartsAgainAfterUndoingTheFirstStep()
		{
			var guide = Line(20, -5, 20, 5);
			var first = Polyline(30);
			var second = Polyline(0);
			Run($"_J_SpringCurves No {guide} \"\" {first} 15,30,0 10,30,0 \"\" Undo Undo {second} 15,0,0 10,0,0 \"\" 20,0,0 30,0,0 20,10,0 \"\"");
			Near(new Point3d(30, 30, 0), Geometry(first).PointAtEnd);
			Assert.Contains(new[] { Geometry(second).PointAtStart, Geometry(second).PointAtEnd }, p => p.DistanceTo(new Point3d(20, 10, 0)) < 1e-3);
		}

		// The curve is chained with its turned copy; a click picks the forward result over the
		// default, and the reference curve is added turned with the hidden linetype; a cancel adds nothing.
		[Fact]
		public void SpringRotateCurvesChainsTheCurveWithItsTurnedCopy()
		{
			var c = Line(0, 0, 30, 0); var reference = Line(20, -5, 20, 5);
			Run("J_SpringRotateCurves " + c + " \"\" " + reference + " \"\" 20,0,0 30,0,0 20,10,0");
			Assert.Equal(2, Added().Count);
			Run("J_SpringRotateCurves " + c + " \"\" " + reference + " \"\" 20,0,0 30,0,0 20,10,0 \"\" 5,0,0 \"\"");
			var added = Added().Where(o => o.Id != c && o.Id != reference).ToList();
			Assert.Equal(2, added.Count);
			var spring = (Curve)added[0].Geometry;
			Near(new Point3d(0, 0, 0), spring.PointAtStart, 1e-3);
			Near(new Point3d(20, 10, 0), spring.PointAtEnd, 1e-3);
			Assert.Equal(30, spring.GetLength(), 3);
			Near(new Point3d(25, 0, 0), ((Curve)added[1].Geometry).PointAtStart);
			Assert.Equal(m_doc.Linetypes.Find("Hidden", true), added[1].Attributes.LinetypeIndex);
			Assert.Equal(30, Geometry(c).GetLength(), 6);
		}

		// The tweens sit evenly between the crossings along the path and keep the curves' turn
		// to it; the picked curves stay where they are; curves that miss the path get no tweens.
		[Fact]
		public void TweenAlongCurvePlacesTheTweensAlongThePath()
		{
			var from = Line(9, 11, 11, 9); var to = Line(38, 42, 42, 38); var path = Line(0, 0, 50, 50); var away = Line(60, 0, 70, 0);
			Assert.Contains("do not intersect", Run("J_TweenAlongCurve " + away + " " + to + " " + path + "@25,25,0 Count=1 \"\""));
			Assert.Equal(4, Added().Count);
			Run("J_TweenAlongCurve " + from + " " + to + " " + path + "@25,25,0 Count=3 \"\"");
			var tweens = Added().Where(o => o.Id != from && o.Id != to && o.Id != path && o.Id != away)
				.Select(o => (Curve)o.Geometry).OrderBy(t => t.GetBoundingBox(true).Center.X).ToList();
			Assert.Equal(3, tweens.Count);
			for (int i = 0; i < 3; i++)
			{
				Near(new Point3d(17.5 + 7.5 * i, 17.5 + 7.5 * i, 0), tweens[i].GetBoundingBox(true).Center, 1e-3);
				Assert.Equal(Math.Sqrt(8) * (1.25 + 0.25 * i), tweens[i].GetLength(), 3);
				Assert.Equal(-1, (tweens[i].PointAtEnd.Y - tweens[i].PointAtStart.Y) / (tweens[i].PointAtEnd.X - tweens[i].PointAtStart.X), 3);
			}
			Near(new Point3d(9, 11, 0), Geometry(from).PointAtStart);
			Near(new Point3d(42, 38, 0), Geometry(to).PointAtEnd);
		}
	}
}
