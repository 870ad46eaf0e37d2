/*
 * Tests that drive the plug-in's J_ commands through scripted command lines against a live Rhino
 * document, then check the pattern nodes and geometry the commands leave behind. NodeCommandsBase
 * takes a snapshot of the object ids before each test and hands that set to PlugInHost.DeleteAdded
 * on Dispose. Its New<T> and Made<T> helpers use the same snapshot to find the nodes a test
 * created. Each test builds lines with Line, pastes their ids and P-formatted points into a
 * script, and runs it with Run. It then reads node properties and bounding boxes, and often runs
 * an edit, undo or cancel and checks again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxdeTo;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace Tests
{
	/// <summary>Shared set-up: a small pattern of lines in the document, removed afterwards.</summary>
	public abstract class NodeCommandsBase : IDisposable
	{
		/// <summary>
		/// Doc is set in a field initialiser, so it exists before the constructor body takes its
		/// snapshot. Every helper and test works on this one document.
		/// </summary>
		protected readonly RhinoDoc Doc = PlugInHost.Begin();
		/// <summary>
		/// A node counts as new only when its RhinoId is absent from this set. Dispose passes the
		/// same set to DeleteAdded.
		/// </summary>
		protected readonly HashSet<Guid> m_before;

		protected NodeCommandsBase()
		{
			// Settle runs before the snapshot, so the set describes the document as it stands
			// after settling.
			PlugInHost.Settle();
			m_before = new HashSet<Guid>(Doc.Objects.Select(o => o.Id));
		}

		public void Dispose()
		{
			// Objects in the document at construction are listed in m_before; everything else is
			// handed to DeleteAdded.
			PlugInHost.DeleteAdded(Doc, m_before);
		}

		/// <summary>
		/// Each line lies in the z = 0 plane. The returned id is what tests paste into scripts as a
		/// pick, sometimes as id@point.
		/// </summary>
		protected Guid Line(double x0, double y0, double x1, double y1) =>
			Doc.Objects.AddCurve(new LineCurve(new Point3d(x0, y0, 0), new Point3d(x1, y1, 0)));

		/// <summary>Runs a command line with nothing selected beforehand, so every pick comes from the line.</summary>
		protected string Run(string script)
		{
			// Clearing the selection stops objects selected by an earlier step from answering the
			// first pick. Tests that need a preselection call PlugInHost.Run directly instead.
			Doc.Objects.UnselectAll();
			return PlugInHost.Run(script);
		}

		/// <summary>
		/// Invariant formatting keeps '.' as the decimal separator under any culture, so commas
		/// only separate coordinates. For example, P(20, 0) gives "20,0,0".
		/// </summary>
		protected static string P(double x, double y) => FormattableString.Invariant($"{x},{y},0");

		/// <summary>The nodes of type T added since the test began (with their object in the document).</summary>
		protected List<T> New<T>() where T : PatternNode =>
			NodeRegistry.GetAllActiveCastTo<T>(Doc).Where(n => !m_before.Contains(n.RhinoId) && Doc.Objects.FindId(n.RhinoId) != null).ToList();

		/// <summary>The one node of type T the command made; the host's output is shown when there is not one.</summary>
		protected T Made<T>(string output) where T : PatternNode
		{
			// New<T> leaves out nodes whose object is no longer in the document. If a command made
			// no node, the failure message reads like "0 MarkerNode: " followed by the output.
			// Because exactly one node is required, a test that expects two nodes of the same type
			// must use New<T> instead.
			var nodes = New<T>();
			Assert.True(nodes.Count == 1, $"{nodes.Count} {typeof(T).Name}: {output}");
			return nodes[0];
		}

		/// <summary>
		/// Returns null rather than throwing when the object is gone or its geometry is not a
		/// Curve.
		/// </summary>
		protected Curve CurveOf(PatternNode node) => (Doc.Objects.FindId(node.RhinoId)?.Geometry as Curve);
	}

	/// <summary>Markers.</summary>
	public class MarkerTests : NodeCommandsBase
	{
		/// <summary>
		/// On a line from x = 0 to 100, picks at 20 and 70 give 20 from the start and 100 - 70 = 30
		/// from the end. The curve's X bounds may stray by one unit around 20 and 70.
		/// </summary>
		[Fact]
		public void MarkerCreateMakesAMarkerBetweenThePickedPointsOfTheLine()
		{
			var line = Line(0, 0, 100, 0);
			var output = Run($"J_MarkerCreate {line} {P(20, 0)} {P(70, 0)} BaselineOffset=0 MarkerHeight=3 \"\"");
			var marker = Made<MarkerNode>(output);
			Assert.Equal(20, marker.DistanceFromStart, 3);
			Assert.Equal(30, marker.DistanceFromEnd, 3);
			Assert.Equal(3, marker.MarkerHeight, 6);
			var curve = CurveOf(marker);
			Assert.NotNull(curve);
			var box = curve.GetBoundingBox(true);
			Assert.InRange(box.Min.X, 19, 21);
			Assert.InRange(box.Max.X, 69, 71);
		}

		/// <summary>
		/// The same marker instance is read after the edit and after the undo, so the node has to
		/// be updated in place. A BaselineOffset of 5 must move the curve's centre by more than 4
		/// in Y. Undo must restore offset 0 and the original centre.
		/// </summary>
		[Fact]
		public void MarkerEditMovesTheMarkerOffTheLineAndUndoPutsItBack()
		{
			var line = Line(0, 0, 100, 0);
			Run($"J_MarkerCreate {line} {P(20, 0)} {P(70, 0)} BaselineOffset=0 \"\"");
			var marker = Made<MarkerNode>("");
			var before = CurveOf(marker).GetBoundingBox(true);
			var output = Run($"J_MarkerEdit {marker.RhinoId} \"\" BaselineOffset=5 \"\"");
			Assert.Equal(5, marker.BaselineOffset, 6);
			var edited = CurveOf(marker).GetBoundingBox(true);
			Assert.True(Math.Abs(edited.Center.Y - before.Center.Y) > 4, output + edited);
			// Undo runs through PlugInHost.Run directly, since nothing has to be picked.
			PlugInHost.Run("_Undo");
			Assert.Equal(0, marker.BaselineOffset, 6);
			Assert.Equal(before.Center.Y, CurveOf(marker).GetBoundingBox(true).Center.Y, 3);
		}

		/// <summary>
		/// The script stops after the start point, so the command gets no end point. Exactly one
		/// new object means only the test's own line remains. The line's node also has no
		/// MarkerNode dependants, so no half-made marker stays linked to it.
		/// </summary>
		[Fact]
		public void MarkerCreateCancelledAtTheEndPointLeavesNoMarker()
		{
			var line = Line(0, 0, 100, 0);
			var output = Run($"J_MarkerCreate {line} {P(20, 0)}");
			Assert.Empty(New<MarkerNode>());
			Assert.True(Doc.Objects.Count(o => !m_before.Contains(o.Id)) == 1, output);
			Assert.Empty(NodeRegistry.AcquireNode(Doc, Doc.Objects.FindId(line)).GetDependants<MarkerNode>());
		}

		/// <summary>
		/// The expected starts are 6.25 + k·25 for k = 0..3: four markers a quarter of the 100-long
		/// line apart. Each of them reports four distinct siblings and IsMultiMarker, so every
		/// marker belongs to the one connected group.
		/// </summary>
		[Fact]
		public void MarkerMultiSpreadsConnectedMarkersEquallyAlongTheLine()
		{
			var line = Line(0, 0, 100, 0);
			var output = Run($"J_MarkerMulti {line} {P(10, 0)} {P(20, 0)} \"\" Count=4 LengthPercentage=50 DistancePercentage=50 Connect=Yes \"\"");
			var markers = New<MarkerNode>().OrderBy(m => m.DistanceFromStart).ToList();
			Assert.True(markers.Count == 4, output);
			Assert.Equal(new[] { 6.25, 31.25, 56.25, 81.25 }, markers.Select(m => Math.Round(m.DistanceFromStart, 2)).ToArray());
			Assert.All(markers, m => Assert.Equal(4, m.Siblings.Distinct().Count()));
			Assert.All(markers, m => Assert.True(m.IsMultiMarker));
		}

		/// <summary>
		/// The command gives the marker two grips, and grips[0] is taken as the start grip.
		/// </summary>
		[Fact]
		public void MarkerGripOnGivesTheMarkerEndGripsThatMoveItAlongTheLine()
		{
			var line = Line(0, 0, 100, 0);
			Run($"J_MarkerCreate {line} {P(20, 0)} {P(70, 0)} BaselineOffset=0 \"\"");
			var marker = Made<MarkerNode>("");
			var output = Run($"J_MarkerGripOn {marker.RhinoId} \"\"");
			var grips = Doc.Objects.FindId(marker.RhinoId).GetGrips();
			Assert.True(grips != null && grips.Length == 2, output);
			// the user drags the start grip to x = 30 and lets go
			grips[0].Move(new Point3d(30, 1, 0));
			// GripUpdate with true commits the dragged grip back to the object, and the marker
			// must read its new position from that. The grip lands at y = 1, off the line, yet the
			// start must become 30, a distance measured along the line. The end stays at 70, so
			// DistanceFromEnd is still 100 - 70 = 30.
			Doc.Objects.GripUpdate(grips[0], true);
			Assert.Equal(30, marker.DistanceFromStart, 3);
			Assert.Equal(30, marker.DistanceFromEnd, 3);
			Assert.Equal(30, CurveOf(marker).GetBoundingBox(true).Min.X, 1);
		}

		/// <summary>
		/// Four lines, each picked at a point on itself, form a 20 × 10 rectangular boundary. The
		/// vertical line at x = 10 runs from y = -5 to 5 and crosses the bottom edge, so only 0..5
		/// lies inside: length 5 and minimum Y 0. The marker's curve must stay within that stretch,
		/// with 0.1 of slack.
		/// </summary>
		[Fact]
		public void MarkerAddCrvToPartMarksThePartOfTheLineInsideThePartBoundary()
		{
			var a = Line(0, 0, 20, 0); var b = Line(20, 0, 20, 10); var c = Line(20, 10, 0, 10); var d = Line(0, 10, 0, 0);
			Run($"J_BoundaryCreate {a}@{P(5, 0)} {b}@{P(20, 5)} {c}@{P(10, 10)} {d}@{P(0, 5)} \"\"");
			var boundary = Made<BoundaryNode>("");
			// J_PartCreate goes through PlugInHost.Run directly, so the boundary selected here
			// stays selected for it.
			Doc.Objects.UnselectAll();
			Doc.Objects.Select(boundary.RhinoId);
			PlugInHost.Run("J_PartCreate Type Sole T2Marked");
			// The part T2Marked is deleted in the finally block whether or not the asserts pass.
			try
			{
				// The part panel is opened if hidden before the part is activated, so the next
				// command runs with that panel showing.
				if (!Rhino.UI.Panels.IsPanelVisible(typeof(FenreRio.UX.PartPanelEto)))
					PlugInHost.Run("J_TogglePartPanel");
				var line = Line(10, -5, 10, 5);
				// With T2Marked active, the marker made next is expected among that part's Nodes.
				PlugInHost.Run($"J_PartActivateFromObject {boundary.RhinoId} \"\"");
				var output = Run($"J_MarkerAddCrvToPart {line} \"\"");
				var marker = Made<MarkerNode>(output);
				var inside = marker.GetParentGeometry();
				Assert.Equal(5, inside.GetLength(), 2);
				Assert.Equal(0, inside.GetBoundingBox(true).Min.Y, 2);
				var box = CurveOf(marker).GetBoundingBox(true);
				Assert.InRange(box.Min.Y, -0.1, 5.1);
				Assert.InRange(box.Max.Y, -0.1, 5.1);
				Assert.Contains(marker, IxdeTo.Parts.PartManager.AcquireFromDoc(Doc).Get("T2Marked").Nodes);
			}
			finally { PlugInHost.Run("J_PartDelete T2Marked \"\""); }
		}
	}

	/// <summary>Stabs.</summary>
	public class StabTests : NodeCommandsBase
	{
		/// <summary>
		/// Four stabs with 10 kept free at each end share a span of 80, split into three gaps of 80
		/// / 3 ≈ 26.667. That puts the centres at 10, 36.667, 63.333 and 90. Each circle's X extent
		/// equals the diameter, 2.
		/// </summary>
		[Fact]
		public void StabCreateByNumberPutsThatManyCirclesOfTheDiameterAlongTheLine()
		{
			var line = Line(0, 0, 100, 0);
			var output = Run($"J_StabCreate {line} Method=Number \"\" numberOfStabs=4 distanceFromStart=10 distanceFromEnd=10 diameter=2 offsetValue=0 \"\"");
			var stab = Made<StabNode>(output);
			Assert.Equal(4, stab.ObjectIdList.Count);
			var boxes = stab.ObjectIdList.Select(id => ((Curve)Doc.Objects.FindId(id).Geometry).GetBoundingBox(true)).OrderBy(b => b.Center.X).ToList();
			Assert.Equal(new[] { 10.0, 36.667, 63.333, 90.0 }, boxes.Select(b => Math.Round(b.Center.X, 3)).ToArray());
			Assert.All(boxes, b => Assert.Equal(2, b.Max.X - b.Min.X, 1));
		}

		/// <summary>
		/// The edit picks the second stab of the group, ObjectIdList[1], rather than the first.
		/// After it, the same node must hold six ids, each naming an object still in the document.
		/// </summary>
		[Fact]
		public void StabEditChangesTheNumberOfStabs()
		{
			var line = Line(0, 0, 100, 0);
			Run($"J_StabCreate {line} Method=Number \"\" numberOfStabs=4 distanceFromStart=10 distanceFromEnd=10 diameter=2 \"\"");
			var stab = Made<StabNode>("");
			var output = Run($"J_StabEdit {stab.ObjectIdList[1]} \"\" Method=Number \"\" numberOfStabs=6 \"\"");
			Assert.True(stab.ObjectIdList.Count == 6, output);
			Assert.All(stab.ObjectIdList, id => Assert.NotNull(Doc.Objects.FindId(id)));
		}

		/// <summary>
		/// The horizontal line y = 0 and the vertical line x = 40 cross at (40, 0). The stab is
		/// centred there with an X extent equal to its diameter, 3.
		/// </summary>
		[Fact]
		public void StabIntersectionCreatePutsAStabWhereTheLinesCross()
		{
			var a = Line(0, 0, 100, 0);
			var b = Line(40, -20, 40, 20);
			var output = Run($"J_StabIntersectionCreate {a} {b} \"\" Diameter=3 Offset=0 \"\"");
			var stabs = New<StabIntersectionNode>();
			Assert.True(stabs.Count == 1, output);
			var box = CurveOf(stabs[0]).GetBoundingBox(true);
			Assert.Equal(40, box.Center.X, 2);
			Assert.Equal(0, box.Center.Y, 2);
			Assert.Equal(3, box.Max.X - box.Min.X, 1);
		}

		/// <summary>
		/// Offset 10 from the crossing at x = 95 would put the stab at 105, past the line's end, so
		/// it is expected at 100. Once Replace lengthens the line to 200, 105 fits and the stab
		/// moves there. The only trigger is the document replace; no command is run.
		/// </summary>
		[Fact]
		public void AnOffsetCutAtTheLineEndComesBackWhenTheLineGrows()
		{
			var a = Line(0, 0, 100, 0);
			var b = Line(95, -20, 95, 20);
			var output = Run($"J_StabIntersectionCreate {a} {b} \"\" Diameter=3 Offset=10 \"\"");
			var stab = Made<StabIntersectionNode>(output);
			Assert.Equal(100, CurveOf(stab).GetBoundingBox(true).Center.X, 2);
			Doc.Objects.Replace(a, new LineCurve(new Point3d(0, 0, 0), new Point3d(200, 0, 0)));
			Assert.Equal(105, CurveOf(stab).GetBoundingBox(true).Center.X, 2);
		}

		/// <summary>
		/// No base line is involved: the stab is centred within 0.01 of (7, 8) and is 4 wide.
		/// </summary>
		[Fact]
		public void StabFreeCreatePutsAStabOfTheDiameterAtThePoint()
		{
			var output = Run($"J_StabFreeCreate {P(7, 8)} Diameter=4 \"\"");
			var stab = Made<StabIntersectionNode>(output);
			var box = CurveOf(stab).GetBoundingBox(true);
			Assert.True(box.Center.DistanceTo(new Point3d(7, 8, 0)) < 0.01, box.ToString());
			Assert.Equal(4, box.Max.X - box.Min.X, 1);
		}

		/// <summary>
		/// The four single stabs must sit where the group's stabs were, 10, 36.667, 63.333 and 90,
		/// and every id in the old group must be gone from the document.
		/// </summary>
		[Fact]
		public void StabConvertReplacesTheStabGroupWithSingleStabsInTheSamePlaces()
		{
			var line = Line(0, 0, 100, 0);
			Run($"J_StabCreate {line} Method=Number \"\" numberOfStabs=4 distanceFromStart=10 distanceFromEnd=10 diameter=2 offsetValue=0 \"\"");
			var stab = Made<StabNode>("");
			var old = stab.ObjectIdList.ToList();
			var output = Run($"J_StabConvert {old[0]} \"\"");
			var singles = New<StabIntersectionNode>();
			Assert.True(singles.Count == 4, output);
			Assert.Equal(new[] { 10.0, 36.667, 63.333, 90.0 }, singles.Select(n => Math.Round(CurveOf(n).GetBoundingBox(true).Center.X, 3)).OrderBy(x => x).ToArray());
			Assert.All(old, id => Assert.Null(Doc.Objects.FindId(id)));
		}
	}

	/// <summary>Decorations and gimps.</summary>
	public class DecorationTests : NodeCommandsBase
	{
		/// <summary>A closed 2 x 2 pattern and an open zigzag pattern 10 long and 3 high, away from the base lines.</summary>
		Guid Square() => Doc.Objects.AddCurve(new PolylineCurve(new[] { new Point3d(200, 0, 0), new Point3d(202, 0, 0), new Point3d(202, 2, 0), new Point3d(200, 2, 0), new Point3d(200, 0, 0) }));
		/// <summary>
		/// The zigzag's ends (200,0) and (210,0) differ, so it is open, while the square returns to
		/// its first point. The closed-pattern test depends on this difference.
		/// </summary>
		Guid Zigzag() => Doc.Objects.AddCurve(new PolylineCurve(new[] { new Point3d(200, 0, 0), new Point3d(205, 3, 0), new Point3d(210, 0, 0) }));

		/// <summary>
		/// Three copies with 10 free at each end share a span of 80 split into two gaps of 40,
		/// giving centres at 10, 50 and 90. The check is made on each copy's bounding-box centre.
		/// </summary>
		[Fact]
		public void DecorationCreateRepeatsThePatternAlongTheBaseLine()
		{
			var square = Square();
			var line = Line(0, 0, 100, 0);
			var output = Run($"J_DecorationCreate {square} \"\" {line} Method=Number \"\" numberOfDecs=3 distanceFromStart=10 distanceFromEnd=10 \"\"");
			var decoration = Made<DecorationNode>(output);
			Assert.Equal(3, decoration.ObjectIdList.Count);
			var centres = decoration.ObjectIdList.Select(id => ((Curve)Doc.Objects.FindId(id).Geometry).GetBoundingBox(true).Center.X).OrderBy(x => x).ToArray();
			Assert.Equal(new[] { 10.0, 50.0, 90.0 }, centres.Select(x => Math.Round(x, 1)).ToArray());
		}

		/// <summary>
		/// With both scale factors at 1 and no start or end distance, the copy is expected to run
		/// from x = 0 to 100 within 0.5. It should keep the zigzag's height of 3.
		/// </summary>
		[Fact]
		public void GimpLineCreateReproducesThePatternCurveAlongTheBaseLine()
		{
			var zigzag = Zigzag();
			var line = Line(0, 0, 100, 0);
			var output = Run($"J_GimpLineCreate {zigzag} {line} XScaleFactor=1 YScaleFactor=1 \"\" StartDistance=0 EndDistance=0 \"\"");
			var gimp = Made<GimpNode>(output);
			var box = CurveOf(gimp).GetBoundingBox(true);
			Assert.InRange(box.Min.X, -0.5, 0.5);
			Assert.InRange(box.Max.X, 99.5, 100.5);
			Assert.InRange(box.Max.Y - box.Min.Y, 2.5, 3.5);
		}

		/// <summary>
		/// The edit is reached through the first copy's id, and the same node must then list five
		/// copies instead of three.
		/// </summary>
		[Fact]
		public void DecorationEditChangesTheNumberOfCopies()
		{
			var square = Square();
			var line = Line(0, 0, 100, 0);
			Run($"J_DecorationCreate {square} \"\" {line} Method=Number \"\" numberOfDecs=3 distanceFromStart=10 distanceFromEnd=10 \"\"");
			var decoration = Made<DecorationNode>("");
			var output = Run($"J_DecorationEdit {decoration.ObjectIdList[0]} \"\" Method=Number \"\" numberOfDecs=5 \"\"");
			Assert.True(decoration.ObjectIdList.Count == 5, output);
		}

		// A pattern source no longer registered leaves the decoration without geometry instead of failing.
		[Fact]
		public void DecorationWhosePatternIsNotRegisteredMakesNoGeometry()
		{
			// The node is built with DecorationNode.Create instead of a command. Guid.NewGuid
			// names no object in the document, so CreateGeometry must return an empty collection.
			var line = NodeRegistry.AcquireNode(Doc, Doc.Objects.FindId(Line(0, 0, 100, 0)));
			var decoration = DecorationNode.Create(line, MultiObjectNode.Sort.Number, new List<Guid> { Guid.NewGuid() });
			Assert.Empty(decoration.CreateGeometry());
		}

		/// <summary>
		/// A Y scale of 2 doubles the zigzag's height from 3 to 6, within 0.5.
		/// </summary>
		[Fact]
		public void GimpLineEditScalesThePattern()
		{
			var zigzag = Zigzag();
			var line = Line(0, 0, 100, 0);
			Run($"J_GimpLineCreate {zigzag} {line} XScaleFactor=1 YScaleFactor=1 \"\" StartDistance=0 EndDistance=0 \"\"");
			var gimp = Made<GimpNode>("");
			var output = Run($"J_GimpLineEdit {gimp.RhinoId} YScaleFactor=2 \"\" \"\"");
			var box = CurveOf(gimp).GetBoundingBox(true);
			Assert.True(Math.Abs(box.Max.Y - box.Min.Y - 6) < 0.5, output + box);
		}

		/// <summary>
		/// The square is offered first and must be refused with the quoted message. The command
		/// then asks again, takes the zigzag, and takes the line as the base. The node's
		/// PatternGeometryId proves the zigzag was kept.
		/// </summary>
		[Fact]
		public void GimpLineCreateRefusesAClosedPatternAndAsksAgain()
		{
			var square = Square();
			var zigzag = Zigzag();
			var line = Line(0, 0, 100, 0);
			var output = Run($"J_GimpLineCreate {square} {zigzag} {line} XScaleFactor=1 YScaleFactor=1 \"\" \"\"");
			Assert.Contains("Pattern cannot be a closed line", output);
			Assert.Equal(zigzag, Made<GimpNode>(output).PatternGeometryId);
		}
	}

	/// <summary>Smooth corners.</summary>
	public class SmoothCornerTests : NodeCommandsBase
	{
		/// <summary>
		/// Lines along +X and +Y meet at the origin. A radius-5 fillet touches them at (5,0) and
		/// (0,5), so the arc's box is 0..5 on both axes. Its length is a quarter circle, 2π·5 / 4 ≈
		/// 7.85.
		/// </summary>
		[Fact]
		public void SmoothCornerCreateFilletsTheCornerOfTwoLinesWithTheRadius()
		{
			var a = Line(0, 0, 50, 0);
			var b = Line(0, 0, 0, 50);
			var output = Run($"J_SmoothCornerCreate SmoothingType=Radius Radius=5 {a}@{P(20, 0)} {b}@{P(0, 20)}");
			var smooth = Made<SmoothCornerNode>(output);
			var box = CurveOf(smooth).GetBoundingBox(true);
			Assert.Equal(0, box.Min.X, 1);
			Assert.Equal(0, box.Min.Y, 1);
			Assert.Equal(5, box.Max.X, 1);
			Assert.Equal(5, box.Max.Y, 1);
			Assert.Equal(Math.PI * 5 / 2, CurveOf(smooth).GetLength(), 1);
		}

		/// <summary>
		/// Both picks name the same polyline, one on each side of its corner at the origin. The
		/// result must match the two-line case exactly, to 1e-6.
		/// </summary>
		[Fact]
		public void SmoothCornerCreateFilletsACornerOfOnePolyline()
		{
			var pl = Doc.Objects.AddCurve(new PolylineCurve(new[] { new Point3d(0, 50, 0), Point3d.Origin, new Point3d(50, 0, 0) }));
			var output = Run($"J_SmoothCornerCreate SmoothingType=Radius Radius=5 {pl}@{P(20, 0)} {pl}@{P(0, 20)}");
			var box = CurveOf(Made<SmoothCornerNode>(output)).GetBoundingBox(true);
			Assert.True(box.Min.DistanceTo(Point3d.Origin) < 1e-6 && box.Max.DistanceTo(new Point3d(5, 5, 0)) < 1e-6, box.ToString());
		}

		/// <summary>
		/// Radius 10 moves the tangent points to (10,0) and (0,10), so the box grows to 10 on both
		/// axes.
		/// </summary>
		[Fact]
		public void SmoothCornerEditChangesTheRadius()
		{
			var a = Line(0, 0, 50, 0);
			var b = Line(0, 0, 0, 50);
			Run($"J_SmoothCornerCreate SmoothingType=Radius Radius=5 {a}@{P(20, 0)} {b}@{P(0, 20)}");
			var smooth = Made<SmoothCornerNode>("");
			var output = Run($"J_SmoothCornerEdit {smooth.RhinoId} Radius=10 \"\"");
			var box = CurveOf(smooth).GetBoundingBox(true);
			Assert.True(Math.Abs(box.Max.X - 10) < 0.1, output + box);
			Assert.Equal(10, box.Max.Y, 1);
		}

		/// <summary>
		/// Escape ends the edit after Radius=10 is typed. CurveADistance must still equal the
		/// create radius of 5, and the curve must keep its extent of 5.
		/// </summary>
		[Fact]
		public void SmoothCornerEditCancelledLeavesTheRadius()
		{
			Run($"J_SmoothCornerCreate SmoothingType=Radius Radius=5 {Line(0, 0, 50, 0)}@{P(20, 0)} {Line(0, 0, 0, 50)}@{P(0, 20)}");
			var smooth = Made<SmoothCornerNode>("");
			var output = Run($"J_SmoothCornerEdit {smooth.RhinoId} Radius=10 Escape");
			Assert.True(smooth.CurveADistance == 5, output);
			Assert.Equal(5, CurveOf(smooth).GetBoundingBox(true).Max.X, 1);
		}

		/// <summary>
		/// Each radius-2 corner is a quarter circle of length 2π·2 / 4 = π. The rectangle's
		/// perimeter of 60 loses 2 + 2 of straight edge per corner, so the smoothed boundary is 60
		/// - 16 + 4π ≈ 56.57.
		/// </summary>
		[Fact]
		public void SmoothAutoCreateSmoothsEveryCornerOfABoundary()
		{
			var a = Line(0, 0, 20, 0); var b = Line(20, 0, 20, 10); var c = Line(20, 10, 0, 10); var d = Line(0, 10, 0, 0);
			Run($"J_BoundaryCreate {a}@{P(5, 0)} {b}@{P(20, 5)} {c}@{P(10, 10)} {d}@{P(0, 5)} \"\"");
			var boundary = Made<BoundaryNode>("");
			var output = Run($"J_SmoothAutoCreate Radius=2 {boundary.RhinoId}");
			var smooths = New<SmoothCornerNode>();
			Assert.True(smooths.Count == 4, output);
			Assert.All(smooths, n => Assert.Equal(Math.PI, CurveOf(n).GetLength(), 1));
			Assert.Equal(60 - 4 * 4 + 4 * Math.PI, boundary.GetCachedCurve("").GetLength(), 1);
		}

		/// <summary>Every corner gets one smooth: two corners between the same two polylines, corners inside one
		/// polyline (parameters 0..n), a large boundary of four lines; a corner smoothed before gets no second.</summary>
		[Fact]
		public void SmoothAutoCreateSmoothsEachCornerOnceOnPolylinesAndLines()
		{
			// The first polyline runs (200,0) to (300,0) to (300,50). Single works here because it
			// is the only new pattern node so far.
			Run($"J_PolylineCreate {P(200, 0)} {P(300, 0)} {P(300, 50)} \"\"");
			var first = New<PatternNode>().Single().RhinoId;
			Run($"J_PolylineCreate {P(300, 50)} {P(200, 50)} {P(200, 0)} \"\"");
			// The second polyline closes the rectangle through (200,50) back to (200,0), so the
			// pair has two inner corners and two where the polylines meet.
			var second = New<PatternNode>().Single(n => n.RhinoId != first).RhinoId;
			// This closed rectangle is added directly, not by a command, and has four corners
			// inside one curve.
			var closed = Doc.Objects.AddCurve(new PolylineCurve(new[] { new Point3d(0, 100, 0), new Point3d(100, 100, 0), new Point3d(100, 150, 0), new Point3d(0, 150, 0), new Point3d(0, 100, 0) }));
			var a = Line(0, 0, 100, 0); var b = Line(100, 0, 100, 50); var c = Line(100, 50, 0, 50); var d = Line(0, 50, 0, 0);
			// The corner of a and b at (100,0) is smoothed before any boundary exists, so the
			// four-line boundary must add only three new smooths.
			Run($"J_SmoothCornerCreate SmoothingType=Radius Radius=5 {a}@{P(50, 0)} {b}@{P(100, 25)}");
			foreach (var picks in new[] { $"{first}@{P(250, 0)} {second}@{P(250, 50)}", $"{closed}", $"{a}@{P(50, 0)} {b}@{P(100, 25)} {c}@{P(50, 50)} {d}@{P(0, 25)}" })
			{
				// Counting before each round measures only the smooths that this boundary adds.
				int before = New<SmoothCornerNode>().Count;
				Run($"J_BoundaryCreate {picks} \"\"");
				var boundary = New<BoundaryNode>().Last();
				var output = Run($"J_SmoothAutoCreate Radius=2 {boundary.RhinoId}");
				// Picks that start with a's id belong to the four-line boundary, which expects 3.
				// The other two boundaries expect 4.
				Assert.True(New<SmoothCornerNode>().Count - before == (picks.StartsWith(a.ToString()) ? 3 : 4), picks + output);
			}
		}

		/// <summary>
		/// The line named away runs along x = 0 from y = 10 to 50, so it never reaches a, which
		/// lies on y = 0. The command must report the quoted message, ask again and accept b, which
		/// the node then records as CurveBId.
		/// </summary>
		[Fact]
		public void SmoothCornerCreateRefusesASecondCurveThatDoesNotMeetTheFirst()
		{
			var a = Line(0, 0, 50, 0);
			var away = Line(0, 10, 0, 50);
			var b = Line(0, 0, 0, 50);
			var output = Run($"J_SmoothCornerCreate SmoothingType=Radius Radius=5 {a}@{P(20, 0)} {away}@{P(0, 20)} {b}@{P(0, 20)}");
			Assert.Contains("Cannot find intersection between the two selected curves", output);
			var smooth = Made<SmoothCornerNode>(output);
			Assert.Equal(b, smooth.CurveBId);
		}
	}

	/// <summary>Construction lines.</summary>
	public class ConstructionLineTests : NodeCommandsBase
	{
		/// <summary>
		/// At distance 30 along the line, a 90° line of length 20 is vertical. Both its X bounds
		/// are 30, and it is 20 tall.
		/// </summary>
		[Fact]
		public void ConstructionLineCreateDrawsALineOfTheLengthAndAngleAtTheDistance()
		{
			var line = Line(0, 0, 100, 0);
			var output = Run($"J_ConstructionLineCreate {line} Sort=Distance Length=20 Angle=90 \"\" Distance=30 \"\"");
			var construction = Made<ConstructionLineNode>(output);
			var curve = CurveOf(construction);
			Assert.Equal(20, curve.GetLength(), 2);
			var box = curve.GetBoundingBox(true);
			Assert.Equal(30, box.Min.X, 2);
			Assert.Equal(30, box.Max.X, 2);
			Assert.Equal(20, box.Max.Y - box.Min.Y, 2);
		}

		/// <summary>
		/// Only the length is changed: it becomes 40 while the line stays at x = 30.
		/// </summary>
		[Fact]
		public void ConstructionLineEditChangesTheLength()
		{
			var line = Line(0, 0, 100, 0);
			Run($"J_ConstructionLineCreate {line} Sort=Distance Length=20 Angle=90 \"\" Distance=30 \"\"");
			var construction = Made<ConstructionLineNode>("");
			var output = Run($"J_ConstructionLineEdit {construction.RhinoId} Length=40 \"\" \"\"");
			Assert.True(Math.Abs(CurveOf(construction).GetLength() - 40) < 0.01, output);
			Assert.Equal(30, CurveOf(construction).GetBoundingBox(true).Min.X, 2);
		}

		/// <summary>
		/// Both lines are preselected, and PlugInHost.Run is called directly so that the selection
		/// survives. The callback receives each window and clicks the OK button of a
		/// ConstructionDialog through its m_okBtn field. Made then requires exactly one
		/// construction line.
		/// </summary>
		[Fact]
		public void ConstructionLineCreateOnTwoCrossingLinesMakesOneLine()
		{
			var line = Line(0, 0, 100, 0);
			var crossing = Line(30, -10, 30, 10);
			Doc.Objects.Select(line);
			Doc.Objects.Select(crossing);
			var output = PlugInHost.Run("_J_ConstructionLineCreate", w =>
			{
				if (w is FenreRio.UX.ConstructionDialog) PlugInHost.Field<Eto.Forms.Button>(w, "m_okBtn").PerformClick();
			});
			Made<ConstructionLineNode>(output);
		}

		/// <summary>
		/// One command makes both nodes, each 10 long. The dependent line shares the construction
		/// line's X position and sits near the second line at y = 50.
		/// </summary>
		[Fact]
		public void DepConstructionCreateDrawsALineOnEachOfTheTwoLines()
		{
			var first = Line(0, 0, 100, 0);
			var second = Line(0, 50, 100, 50);
			var output = Run($"J_DepConstructionCreate {first} {second} Length=10 Angle=90 DistanceFromStart=30 \"\"");
			var construction = Made<ConstructionLineNode>(output);
			var dependent = Made<DepConstructionNode>(output);
			Assert.Equal(10, CurveOf(construction).GetLength(), 2);
			Assert.Equal(10, CurveOf(dependent).GetLength(), 2);
			var box = CurveOf(dependent).GetBoundingBox(true);
			Assert.Equal(CurveOf(construction).GetBoundingBox(true).Min.X, box.Min.X, 2);
			Assert.InRange(box.Center.Y, 40, 60);
		}

		/// <summary>
		/// The edit takes both ids, and a single Length=25 must change both lines.
		/// </summary>
		[Fact]
		public void DepConstructionEditChangesTheLengthOfBothLines()
		{
			var first = Line(0, 0, 100, 0);
			var second = Line(0, 50, 100, 50);
			Run($"J_DepConstructionCreate {first} {second} Length=10 DistanceFromStart=30 \"\"");
			var construction = Made<ConstructionLineNode>("");
			var dependent = Made<DepConstructionNode>("");
			var output = Run($"J_DepConstructionEdit {construction.RhinoId} {dependent.RhinoId} \"\" Length=25 \"\"");
			Assert.True(Math.Abs(CurveOf(construction).GetLength() - 25) < 0.01, output);
			Assert.Equal(25, CurveOf(dependent).GetLength(), 2);
		}
	}

	/// <summary>Mirrors.</summary>
	public class MirrorTests : NodeCommandsBase
	{
		/// <summary>
		/// Reflecting (10,10)-(40,30) about the line x = 0 negates X, giving (-10,10) and (-40,30).
		/// </summary>
		[Fact]
		public void MirrorCreateReflectsTheLineAboutTheMirrorLine()
		{
			var line = Line(10, 10, 40, 30);
			var axis = Line(0, -50, 0, 50);
			var output = Run($"J_MirrorCreate {line} {axis} \"\"");
			var mirror = Made<MirrorNode>(output);
			var curve = CurveOf(mirror);
			// The ends are sorted by Y, so the check holds whichever way the mirrored curve runs.
			var ends = new[] { curve.PointAtStart, curve.PointAtEnd }.OrderBy(p => p.Y).ToArray();
			Assert.True(ends[0].DistanceTo(new Point3d(-10, 10, 0)) < 0.01, ends[0].ToString());
			Assert.True(ends[1].DistanceTo(new Point3d(-40, 30, 0)) < 0.01, ends[1].ToString());
		}

		/// <summary>
		/// Two stabs with no end distance sit at x = 10 and 40. Picking one of them brings the
		/// whole group into the mirror. The mirrored line's centre is at -(10+40)/2 = -25, and the
		/// stabs land at -40 and -10.
		/// </summary>
		[Fact]
		public void MirrorMultiMirrorsALineAndTheStabsOnIt()
		{
			var line = Line(10, 10, 40, 10);
			var axis = Line(0, -50, 0, 50);
			Run($"J_StabCreate {line} Method=Number \"\" numberOfStabs=2 distanceFromStart=0 distanceFromEnd=0 diameter=2 offsetValue=0 \"\"");
			var stab = Made<StabNode>("");
			var output = Run($"J_MirrorMulti {line} {stab.ObjectIdList[0]} \"\" {axis}");
			var mirror = Made<MirrorNode>(output);
			var stabs = Made<MultiObjectMirrorNode>(output);
			Assert.Equal(-25, CurveOf(mirror).GetBoundingBox(true).Center.X, 2);
			var centres = stabs.ObjectIdList.Select(id => Math.Round(((Curve)Doc.Objects.FindId(id).Geometry).GetBoundingBox(true).Center.X, 2)).OrderBy(x => x).ToArray();
			Assert.Equal(new[] { -40.0, -10.0 }, centres);
		}

		/// <summary>
		/// The new axis y = 0 negates Y instead, giving (10,-10) and (40,-30).
		/// </summary>
		[Fact]
		public void MirrorEditReflectsAboutTheNewMirrorLine()
		{
			var line = Line(10, 10, 40, 30);
			var axis = Line(0, -50, 0, 50);
			var other = Line(-50, 0, 50, 0);
			Run($"J_MirrorCreate {line} {axis} \"\"");
			var mirror = Made<MirrorNode>("");
			var output = Run($"J_MirrorEdit {mirror.RhinoId} \"\" {other} \"\"");
			var curve = CurveOf(mirror);
			var ends = new[] { curve.PointAtStart, curve.PointAtEnd }.OrderBy(p => p.X).ToArray();
			Assert.True(ends[0].DistanceTo(new Point3d(10, -10, 0)) < 0.01, output + ends[0]);
			Assert.True(ends[1].DistanceTo(new Point3d(40, -30, 0)) < 0.01, ends[1].ToString());
		}

		/// <summary>
		/// Replacing the source with (20,10)-(40,10) must carry the mirror to (-40,10)-(-20,10)
		/// without running another command.
		/// </summary>
		[Fact]
		public void TheMirroredLineFollowsWhenTheLineIsMoved()
		{
			var line = Line(10, 10, 40, 30);
			var axis = Line(0, -50, 0, 50);
			Run($"J_MirrorCreate {line} {axis} \"\"");
			var mirror = Made<MirrorNode>("");
			Doc.Objects.Replace(line, new LineCurve(new Point3d(20, 10, 0), new Point3d(40, 10, 0)));
			var box = CurveOf(mirror).GetBoundingBox(true);
			Assert.True(box.Min.DistanceTo(new Point3d(-40, 10, 0)) < 0.01 && box.Max.DistanceTo(new Point3d(-20, 10, 0)) < 0.01, box.ToString());
		}
	}

	/// <summary>Transforms.</summary>
	public class TransformTests : NodeCommandsBase
	{
		/// <summary>
		/// Base (0,0), reference (10,0) and target (20,0) give a scale of 20 / 10 = 2 about the
		/// origin, so (10,0)-(20,0) becomes (20,0)-(40,0). The move from (0,0) to (5,5) then gives
		/// (25,5)-(45,5).
		/// </summary>
		[Fact]
		public void TransformCreateScalesThenTranslatesACopyOfTheLine()
		{
			var line = Line(10, 0, 20, 0);
			// scale by 2 about the origin (base, reference, target), then move by (5,5), no rotation
			var output = Run($"J_TransformCreate {line} \"\" {P(0, 0)} {P(10, 0)} {P(20, 0)} \"\" {P(0, 0)} {P(5, 5)} \"\" \"\"");
			var transform = Made<TransformNode>(output);
			Assert.Equal(2, transform.Scale, 3);
			var curve = CurveOf(transform);
			Assert.True(curve.PointAtStart.DistanceTo(new Point3d(25, 5, 0)) < 0.01, curve.PointAtStart.ToString());
			Assert.True(curve.PointAtEnd.DistanceTo(new Point3d(45, 5, 0)) < 0.01, curve.PointAtEnd.ToString());
		}

		/// <summary>
		/// The reference (10,0) and target (0,10) seen from the origin are 90° apart, so (10,0) and
		/// (20,0) turn to (0,10) and (0,20).
		/// </summary>
		[Fact]
		public void TransformRotationTurnsACopyByTheAngleFromTheReferenceToTheTargetPoint()
		{
			var line = Line(10, 0, 20, 0);
			var output = Run($"J_TransformRotation {line} {P(0, 0)} {P(10, 0)} {P(0, 10)}");
			var transform = Made<TransformNode>(output);
			var curve = CurveOf(transform);
			Assert.True(curve.PointAtStart.DistanceTo(new Point3d(0, 10, 0)) < 0.01, curve.PointAtStart.ToString());
			Assert.True(curve.PointAtEnd.DistanceTo(new Point3d(0, 20, 0)) < 0.01, curve.PointAtEnd.ToString());
		}

		/// <summary>
		/// The translation by (30,10) puts the start at (40,10). The edit's move from (0,0) to
		/// (0,10) must add to that, giving (40,20)-(50,20) rather than replacing it.
		/// </summary>
		[Fact]
		public void TransformEditAddsAMoveToTheTransform()
		{
			var line = Line(10, 0, 20, 0);
			Run($"J_TransformTranslation {line} {P(0, 0)} {P(30, 10)}");
			var transform = Made<TransformNode>("");
			Assert.True(CurveOf(transform).PointAtStart.DistanceTo(new Point3d(40, 10, 0)) < 0.01, CurveOf(transform).PointAtStart.ToString());
			var output = Run($"J_TransformEdit {transform.RhinoId} \"\" \"\" {P(0, 0)} {P(0, 10)} \"\" \"\"");
			var curve = CurveOf(transform);
			Assert.True(curve.PointAtStart.DistanceTo(new Point3d(40, 20, 0)) < 0.01, output + curve.PointAtStart);
			Assert.True(curve.PointAtEnd.DistanceTo(new Point3d(50, 20, 0)) < 0.01, curve.PointAtEnd.ToString());
		}

		/// <summary>
		/// Seen from the centre (100,0), the reference (0,0) lies along -X and the target (100,-10)
		/// along -Y, a 90° turn. The points (10,0) and (20,0) are (-90,0) and (-80,0) from the
		/// centre and turn to (100,-90) and (100,-80). An edit that changes nothing must leave them
		/// there.
		/// </summary>
		[Fact]
		public void TransformEditLeavesARotationAboutItsOwnCentreWhereItIsWhenNothingIsChanged()
		{
			Run($"J_TransformRotation {Line(10, 0, 20, 0)} {P(100, 0)} {P(0, 0)} {P(100, -10)}");
			var transform = Made<TransformNode>("");
			Assert.True(CurveOf(transform).PointAtStart.DistanceTo(new Point3d(100, -90, 0)) < 0.01, CurveOf(transform).PointAtStart.ToString());
			var output = Run($"J_TransformEdit {transform.RhinoId} \"\" \"\" \"\" \"\"");
			var curve = CurveOf(transform);
			Assert.True(curve.PointAtStart.DistanceTo(new Point3d(100, -90, 0)) < 0.01, output + curve.PointAtStart);
			Assert.True(curve.PointAtEnd.DistanceTo(new Point3d(100, -80, 0)) < 0.01, curve.PointAtEnd.ToString());
		}

		/// <summary>
		/// The reference runs from (0,-10) to (0,0) and is picked at (0,-1), beside its end at
		/// (0,0). Turning 90° about that point sends (10,0) and (20,0) to (0,10) and (0,20).
		/// </summary>
		[Fact]
		public void TransformDepRotationCreateTurnsTheCopyAboutTheEndOfTheReferenceCurve()
		{
			var line = Line(10, 0, 20, 0);
			var reference = Line(0, -10, 0, 0);
			var output = Run($"J_TransformDepRotationCreate {line} \"\" \"\" \"\" {reference}@{P(0, -1)} \"\" 90");
			var transform = Made<TransformNode>(output);
			Assert.Equal(reference, transform.RotationRefId);
			var curve = CurveOf(transform);
			Assert.True(curve.PointAtStart.DistanceTo(new Point3d(0, 10, 0)) < 0.01, curve.PointAtStart.ToString());
			Assert.True(curve.PointAtEnd.DistanceTo(new Point3d(0, 20, 0)) < 0.01, curve.PointAtEnd.ToString());
		}
	}

	/// <summary>Simple cut and end extender.</summary>
	public class SimpleCutTests : NodeCommandsBase
	{
		/// <summary>
		/// Acquires a registry node for the object and returns the same id, so the call can be
		/// nested inside Line(...). Later NodeRegistry.Get calls on these ids depend on it.
		/// </summary>
		Guid Node(Guid id) { NodeRegistry.AcquireNode(Doc, Doc.Objects.FindId(id)); return id; }

		/// <summary>
		/// Constraints at x = 20 and x = 70 cut the 0..100 main line down to its 20..70 piece,
		/// which is 50 long.
		/// </summary>
		[Fact]
		public void SimpleCutCreateKeepsTheMainCurveBetweenItsTwoConstraints()
		{
			var start = Node(Line(20, -10, 20, 10));
			var main = Node(Line(0, 0, 100, 0));
			var end = Node(Line(70, -10, 70, 10));
			var output = Run($"J_SimpleCutCreate {start} Param=10 {main} Param=50 {end} Param=10 \"\"");
			var cut = Made<SimpleCutNode>(output);
			var curve = CurveOf(cut);
			Assert.Equal(50, curve.GetLength(), 2);
			Assert.Equal(20, curve.GetBoundingBox(true).Min.X, 2);
		}

		/// <summary>
		/// Swapping the end constraint for x = 60 must keep the main curve in its own role and
		/// shorten the cut to 20..60, length 40. Swapping the main line for one at y = 5 must move
		/// the cut there while keeping its length.
		/// </summary>
		[Fact]
		public void SimpleCutFollowsAReplacedConstraintOrMainCurveInItsOwnRole()
		{
			var start = Node(Line(20, -10, 20, 10));
			var main = Node(Line(0, 0, 100, 0));
			var end = Node(Line(70, -10, 70, 10));
			var cut = Made<SimpleCutNode>(Run($"J_SimpleCutCreate {start} Param=10 {main} Param=50 {end} Param=10 \"\""));
			var newEnd = NodeRegistry.Get(Doc, Node(Line(60, -10, 60, 10)));
			Assert.True(cut.ReplaceAncestorNode(NodeRegistry.Get(Doc, end), newEnd));
			Assert.Equal(main, cut.ParentObjectId);
			Assert.Equal(newEnd.RhinoId, cut.EndConstraintId);
			Assert.Equal(40, CurveOf(cut).GetLength(), 2);
			var newMain = NodeRegistry.Get(Doc, Node(Line(0, 5, 100, 5)));
			Assert.True(cut.ReplaceAncestorNode(NodeRegistry.Get(Doc, main), newMain));
			Assert.Equal(newMain.RhinoId, cut.ParentObjectId);
			Assert.Equal(5, CurveOf(cut).PointAtStart.Y, 2);
			Assert.Equal(40, CurveOf(cut).GetLength(), 2);
		}

		/// <summary>
		/// The pick at 18 is near the line's end at 20, so the extension runs from (20,0) to the
		/// vertical line at x = 50.
		/// </summary>
		[Fact]
		public void EndExtenderExtendsThePickedEndUpToTheSecondCurve()
		{
			var first = Line(0, 0, 20, 0);
			var second = Line(50, -30, 50, 30);
			var output = Run($"J_EndExtender {first}@{P(18, 0)} {second}@{P(50, 10)}");
			var extension = Made<EndExtenderNode>(output);
			var curve = CurveOf(extension);
			Assert.True(curve.PointAtStart.DistanceTo(new Point3d(20, 0, 0)) < 0.01, curve.PointAtStart.ToString());
			Assert.True(curve.PointAtEnd.DistanceTo(new Point3d(50, 0, 0)) < 0.01, curve.PointAtEnd.ToString());
		}

		/// <summary>
		/// With only an end constraint at x = 70, Param=80 lies on the far side. The piece kept is
		/// 70..100, so its length is 30 and its minimum X is 70.
		/// </summary>
		[Fact]
		public void SimpleCutWithOnlyAnEndConstraintKeepsThePickedSide()
		{
			var main = Node(Line(0, 0, 100, 0));
			var end = Node(Line(70, -10, 70, 10));
			var output = Run($"J_SimpleCutCreate {main} Param=80 {end} Param=10 EndConstraint=Yes \"\"");
			var curve = CurveOf(Made<SimpleCutNode>(output));
			Assert.Equal(30, curve.GetLength(), 2);
			Assert.Equal(70, curve.GetBoundingBox(true).Min.X, 2);
		}

		/// <summary>
		/// The pick at 22 is near the start at 20, so the extension reaches back to x = 0. The
		/// extension runs from (0,0) to (20,0).
		/// </summary>
		[Fact]
		public void EndExtenderPickedNearTheStartExtendsTheStartTowardsTheCurve()
		{
			var first = Line(20, 0, 40, 0);
			var second = Line(0, -30, 0, 30);
			var output = Run($"J_EndExtender {first}@{P(22, 0)} {second}@{P(0, 10)}");
			var curve = CurveOf(Made<EndExtenderNode>(output));
			Assert.True(curve.PointAtStart.DistanceTo(new Point3d(0, 0, 0)) < 0.01, curve.PointAtStart.ToString());
			Assert.True(curve.PointAtEnd.DistanceTo(new Point3d(20, 0, 0)) < 0.01, curve.PointAtEnd.ToString());
		}
	}

	/// <summary>Annotations and text.</summary>
	public class AnnotationTests : NodeCommandsBase
	{
		/// <summary>
		/// The table's left edge is at the picked x = 10 and it is 100 wide. Every id in
		/// TextEntitiesIdList must be an object in the document.
		/// </summary>
		[Fact]
		public void AnnotationCreatePlacesATableOfTheSizeWithTheTextsAtThePoint()
		{
			var output = Run($"J_AnnotationCreate {P(10, 20)} width=100 height=50 \"\"");
			var annotation = Made<AnnotationNode>(output);
			Assert.NotEmpty(annotation.TextEntitiesIdList);
			Assert.All(annotation.TextEntitiesIdList, id => Assert.NotNull(Doc.Objects.FindId(id)));
			var box = CurveOf(annotation).GetBoundingBox(true);
			Assert.Equal(10, box.Min.X, 2);
			Assert.Equal(100, box.Max.X - box.Min.X, 2);
		}

		/// <summary>
		/// The script's fields are expected to give an origin of (5,6,0), a height of 2 and the
		/// text. The angle of about π/2 must turn the text's X axis onto Y. Running J_ShowNotes
		/// twice hides the text and then shows it again.
		/// </summary>
		[Fact]
		public void FreeTextCreateWritesTheTextAndShowNotesHidesAndShowsIt()
		{
			var output = Run("J_FreeTextCreate \"5,6,0|1.5707963|2|Left front\"");
			var text = Doc.Objects.OfType<Rhino.DocObjects.TextObject>().Select(o => o).Where(o => ((TextEntity)o.Geometry).PlainText == "Left front").ToList();
			Assert.True(text.Count == 1, output);
			var entity = (TextEntity)text[0].Geometry;
			Assert.Equal(2, entity.TextHeight, 6);
			Assert.True(entity.Plane.Origin.DistanceTo(new Point3d(5, 6, 0)) < 0.001);
			Assert.Equal(1, entity.Plane.XAxis.IsParallelTo(Vector3d.YAxis));
			Run("J_ShowNotes");
			Assert.True(text[0].IsHidden);
			Run("J_ShowNotes");
			Assert.False(text[0].IsHidden);
		}

		/// <summary>
		/// The callback fills the dialog's m_textArea and clicks m_okBtn. The first click, (5,6),
		/// becomes the origin, and the direction towards the second click, (5,16), is +Y, which the
		/// text's X axis must follow.
		/// </summary>
		[Fact]
		public void FreeTextCreateAsTypedPlacesTheDialogsTextAtTheFirstClickTurnedTowardsTheSecond()
		{
			var output = PlugInHost.Run($"_J_FreeTextCreate {P(5, 6)} {P(5, 16)}", w =>
			{
				PlugInHost.Field<Eto.Forms.TextArea>(w, "m_textArea").Text = "Back seam";
				PlugInHost.Field<Eto.Forms.Button>(w, "m_okBtn").PerformClick();
			});
			var text = Doc.Objects.OfType<Rhino.DocObjects.TextObject>().Where(o => ((TextEntity)o.Geometry).PlainText == "Back seam").ToList();
			Assert.True(text.Count == 1, output);
			var plane = ((TextEntity)text[0].Geometry).Plane;
			Assert.True(plane.Origin.DistanceTo(new Point3d(5, 6, 0)) < 0.001 && plane.XAxis.IsParallelTo(Vector3d.YAxis) == 1, output + plane);
		}

		/// <summary>
		/// Width becomes 60 on the node and in the curve's extent, while the left edge stays at x =
		/// 10.
		/// </summary>
		[Fact]
		public void AnnotationEditResizesTheTable()
		{
			Run($"J_AnnotationCreate {P(10, 20)} width=100 height=50 \"\"");
			var annotation = Made<AnnotationNode>("");
			var output = Run($"J_AnnotationEdit {annotation.RhinoId} \"\" width=60 \"\"");
			Assert.Equal(60, annotation.Width, 6);
			var box = CurveOf(annotation).GetBoundingBox(true);
			Assert.True(Math.Abs(box.Max.X - box.Min.X - 60) < 0.01, output + box);
			Assert.Equal(10, box.Min.X, 2);
		}
	}
}
