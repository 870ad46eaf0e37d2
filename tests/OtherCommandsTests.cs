/*
 * Tests that drive plug-in commands through PlugInHost.Run with scripted command lines, then check
 * the node graph and the document geometry that result. OtherCommandsBase records the document's
 * objects and the part count when a test starts, and its Dispose removes whatever parts and
 * objects were added after that. Its helpers add lines registered as nodes, boundaries and
 * margins, and New<T> finds the nodes of a type created since the snapshot that are still in the
 * document. Commands that open a dialog get a callback that acts on the window. Tests that touch
 * global state, such as the margin template file, the grade table or pinned curves, restore it in
 * a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxdeTo;
using IxdeTo.Parts;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace Tests
{
	/// <summary>Shared set-up of the other commands: a small pattern, removed afterwards with any parts.</summary>
	public abstract class OtherCommandsBase : IDisposable
	{
		/// <summary>
		/// Field initializers run before the constructor body, so the document exists before Parts
		/// is read from it.
		/// </summary>
		protected readonly RhinoDoc Doc = PlugInHost.Begin();
		protected readonly PartManager Parts;
		readonly HashSet<Guid> m_before;
		/// <summary>
		/// The number of parts before the test. Dispose trims back to this count.
		/// </summary>
		readonly int m_partsBefore;

		protected OtherCommandsBase()
		{
			// Parts is read before the settle and the snapshot, so the count includes every part
			// already in the document.
			Parts = PartManager.AcquireFromDoc(Doc);
			m_partsBefore = Parts.Count;
			PlugInHost.Settle();
			// The snapshot is taken after PlugInHost.Settle, so whatever that call leaves in the
			// document counts as present before the test and is not deleted by Dispose.
			m_before = new HashSet<Guid>(Doc.Objects.Select(o => o.Id));
		}

		/// <summary>
		/// Parts are removed from the end until the count is back to where it started, so this only
		/// works if the test's parts were appended after the existing ones. Objects not in the
		/// snapshot are then deleted.
		/// </summary>
		public virtual void Dispose()
		{
			while (Parts.Count > m_partsBefore) Parts.RemoveAt(Parts.Count - 1);
			PlugInHost.DeleteAdded(Doc, m_before);
		}

		/// <summary>
		/// The invariant culture keeps a dot as the decimal separator on any machine. For example,
		/// P(2.5, 1) gives "2.5,1,0", which the command line reads as a point.
		/// </summary>
		protected static string P(double x, double y) => FormattableString.Invariant($"{x},{y},0");

		protected string Run(string script)
		{
			// Clearing the selection first stops a command that works on selected objects from
			// picking up objects left selected by an earlier step.
			Doc.Objects.UnselectAll();
			return PlugInHost.Run(script);
		}

		protected Guid Line(double x0, double y0, double x1, double y1)
		{
			var id = Doc.Objects.AddCurve(new LineCurve(new Point3d(x0, y0, 0), new Point3d(x1, y1, 0)));
			// The true argument is passed when the curve is registered as a node, the same call
			// Boundary makes for its polyline. Unlike Boundary and Margin, this helper leaves the
			// selection as the add left it.
			NodeRegistry.AcquireNode(Doc, Doc.Objects.FindId(id), true);
			return id;
		}

		/// <summary>
		/// Only active nodes of type T whose Rhino object was added after the snapshot and still
		/// exists are returned. A node whose object was deleted drops out, which the swap and
		/// delete tests depend on.
		/// </summary>
		protected List<T> New<T>() where T : PatternNode =>
			NodeRegistry.GetAllActiveCastTo<T>(Doc).Where(n => !m_before.Contains(n.RhinoId) && Doc.Objects.FindId(n.RhinoId) != null).ToList();

		/// <summary>
		/// Returns null when the object is gone or is not a curve.
		/// </summary>
		protected Curve CurveOf(Guid id) => Doc.Objects.FindId(id)?.Geometry as Curve;

		/// <summary>A boundary made by J_BoundaryCreate from a closed polyline through the points.</summary>
		protected BoundaryNode Boundary(params double[] xy)
		{
			// Pairs the flat list into points. An odd trailing value is dropped by the integer
			// division, so eight values give four points.
			var points = Enumerable.Range(0, xy.Length / 2).Select(i => new Point3d(xy[2 * i], xy[2 * i + 1], 0)).ToList();
			// Repeating the first point closes the polyline, as J_BoundaryCreate needs a closed
			// curve.
			points.Add(points[0]);
			var id = Doc.Objects.AddCurve(new PolylineCurve(points));
			NodeRegistry.AcquireNode(Doc, Doc.Objects.FindId(id), true);
			Run("J_BoundaryCreate " + id + " \"\"");
			Doc.Objects.UnselectAll();
			// Single throws unless exactly one new boundary has the polyline among its ancestors,
			// so a command that made no boundary, or more than one, fails here.
			return New<BoundaryNode>().Single(b => b.GatherAncestors().Any(a => a.RhinoId == id));
		}

		protected MarginNode Margin(Guid parent, double offset, bool flip = false)
		{
			// Flip is written as Yes or No because that is how the command's toggle option is
			// answered.
			Run($"J_MarginCreate {parent} Offset={offset} Flip={(flip ? "Yes" : "No")} \"\"");
			Doc.Objects.UnselectAll();
			// If the parent carries several new margins, the last one in the registry's order is
			// returned.
			return New<MarginNode>().Last(m => m.ParentObjectId == parent);
		}

		/// <summary>
		/// Ids of the selected objects, so tests can compare the selection as a set.
		/// </summary>
		protected HashSet<Guid> Selected() => new HashSet<Guid>(Doc.Objects.GetSelectedObjects(false, false).Select(o => o.Id));

		/// <summary>The y where the curve crosses the vertical line at x.</summary>
		protected double YAt(Guid id, double x) =>
			Rhino.Geometry.Intersect.Intersection.CurveLine(CurveOf(id), new Line(new Point3d(x, -1000, 0), new Point3d(x, 1000, 0)), 0.001, 0.001)[0].PointA.Y;

	}

	/// <summary>Margins from a template, by grips, matched to a drawn curve, swapped with the parent.</summary>
	public class OtherMarginTests : OtherCommandsBase
	{
		/// <summary>
		/// The margin is 2 above a line from 0,0 to 20,0. Its two offset points, at the start and
		/// at the end, each get a grip.
		/// </summary>
		[Fact]
		public void MarginGripOnGivesAGripPerOffsetPointThatSetsItsOffset()
		{
			var line = Line(0, 0, 20, 0);
			var margin = Margin(line, 2);
			var output = Run($"J_MarginGripOn {margin.RhinoId} \"\"");
			var grips = Doc.Objects.FindId(margin.RhinoId).GetGrips();
			// The command's output is the assertion message, so a failure shows what the command
			// printed.
			Assert.True(grips != null && grips.Length == 2, output);
			// the user drags the start grip to 5 above the line
			grips[0].Move(new Point3d(0, 5, 0));
			// Committing the grip is what makes the margin read back the new offset. Only the
			// start offset changes to 5, and the end stays at 2.
			Doc.Objects.GripUpdate(grips[0], true);
			// Rounding to 6 places absorbs floating noise from the grip move.
			Assert.Equal(new[] { 5.0, 2.0 }, margin.OffsetPoints.Select(p => Math.Round(p.Offset, 6)));
			Assert.Equal(5, CurveOf(margin.RhinoId).PointAtStart.Y, 3);
			Assert.Equal(2, CurveOf(margin.RhinoId).PointAtEnd.Y, 3);
		}

		// A drawn curve becomes a margin at its distances from the parent and is deleted; one that
		// crosses the parent's direction is refused and left alone.
		[Fact]
		public void MarginMatchTurnsTheDrawnCurveIntoAMarginOfTheParent()
		{
			// The vertical line is at right angles to the horizontal parent at its ends, so
			// J_MarginMatch refuses it, adds no margin and leaves the curve in place.
			var line = Line(0, 0, 20, 0);
			var across = Doc.Objects.AddCurve(new LineCurve(new Point3d(5, 2, 0), new Point3d(5, 12, 0)));
			var output = Run($"J_MarginMatch {line} {across} \"\"");
			Assert.Contains("inclination at extreme points needs to be the same", output);
			Assert.Empty(New<MarginNode>());
			Assert.NotNull(Doc.Objects.FindId(across));

			// The drawn line runs from y 2 to y 4 above the parent, so its offsets are 2 and 4. At
			// x 10 the margin lies halfway, at y 3.
			var drawn = Doc.Objects.AddCurve(new LineCurve(new Point3d(0, 2, 0), new Point3d(20, 4, 0)));
			output = Run($"J_MarginMatch {line} {drawn} \"\"");
			var margin = Assert.Single(New<MarginNode>());
			Assert.Equal(line, margin.ParentObjectId);
			Assert.Equal(new[] { 2.0, 4.0 }, margin.OffsetPoints.Select(p => Math.Round(p.Offset, 3)));
			// Sampling at 0.001 instead of 0 keeps the vertical test line just inside the curve's
			// start.
			Assert.Equal(2, YAt(margin.RhinoId, 0.001), 2);
			Assert.Equal(3, YAt(margin.RhinoId, 10), 2);
			// A matched curve is deleted once its margin exists.
			Assert.Null(Doc.Objects.FindId(drawn));
		}

		// The margin's curve becomes the new base curve carrying the margin on the old place, the
		// old base's notch moves onto the margin; a margin on a margin is refused.
		[Fact]
		public void SwapMarginWithParentMakesTheMarginTheBaseCurve()
		{
			// Base line at y 0, margin 3 above it, and a V notch 2 wide and 3 high at distance 5
			// from the base line's start.
			var line = Line(0, 0, 20, 0);
			var margin = Margin(line, 3);
			Run($"J_NotchCreate {line} Sort=Distance Shape=V Width=2 Height=3 \"\" Distance=5 Hook=FromStart \"\"");
			var notch = New<NotchNode>().Single();
			// This outer margin hangs on a margin rather than on a base curve, so the swap below
			// refuses it and its parent is unchanged.
			var outer = Margin(margin.RhinoId, 1);
			var output = Run($"J_SwapMarginWithParent {outer.RhinoId} \"\"");
			Assert.Contains("doesn't depend on a base curve", output);
			Assert.Equal(margin.RhinoId, outer.ParentObjectId);

			// After the swap the old line is gone and the margin's new parent is a base curve at y
			// 3. The margin now lies at y 0, where the old base was, and the notch rides on it
			// with its centre at x 5 and its lowest point at y 0.
			Run($"J_SwapMarginWithParent {margin.RhinoId} \"\"");
			Assert.Null(Doc.Objects.FindId(line));
			Assert.IsType<BaseCurveNode>(NodeRegistry.Get(Doc, margin.ParentObjectId));
			Assert.Equal(3, CurveOf(margin.ParentObjectId).PointAtStart.Y, 3);
			Assert.Equal(0, CurveOf(margin.RhinoId).PointAtStart.Y, 3);
			Assert.Equal(margin.RhinoId, notch.ParentObjectId);
			var box = CurveOf(notch.RhinoId).GetBoundingBox(true);
			Assert.Equal(5, box.Center.X, 3);
			Assert.Equal(0, box.Min.Y, 3);
		}

		/// <summary>
		/// With the template file deleted, the command falls back to its default template and
		/// writes that file. The text saved here lets the finally block put the user's file back.
		/// </summary>
		[Fact]
		public void MarginFromTemplateOffsetsTheCurveAtTheDefaultTemplateStops()
		{
			var file = VariableMarginTemplate.VariableMarginTemplateFilePath;
			var saved = System.IO.File.Exists(file) ? System.IO.File.ReadAllText(file) : null;
			System.IO.File.Delete(file);
			try
			{
				// The reference is the closed polyline the boundary was made from, 100 wide, and
				// the margin is taken on a line at y 10 across its full width.
				var reference = Boundary(0, 0, 100, 0, 100, 50, 0, 50).GatherAncestors().Single().RhinoId;
				var line = Line(0, 10, 100, 10);
				// The callback clicks OK in the template dialog. Without it the dialog would stay
				// open.
				PlugInHost.Run($"J_MarginFromTemplate {reference} \"\" {line} \"\"",
					w => w.Children.OfType<Eto.Forms.Button>().Single(b => b.Text == "OK").PerformClick());
				var margin = Assert.Single(New<MarginNode>());
				Assert.Equal(line, margin.ParentObjectId);
				// stops H 0% 2, Q 20% 4, E 40% 6, V 75% 8, C 100% 12, measured from the right of the reference
				foreach (var (x, offset) in new[] { (99.999, 2.0), (80, 4), (60, 6), (25, 8), (0.001, 12) })
					Assert.Equal(10 + offset, YAt(margin.RhinoId, x), 2);
				Assert.True(System.IO.File.Exists(file));
				// a line ending at 50% between E 40% 6 and V 75% 8 takes 6 + 2·10/35 there
				var shortLine = Line(50, 30, 100, 30);
				PlugInHost.Run($"J_MarginFromTemplate {reference} \"\" {shortLine} \"\"",
					w => w.Children.OfType<Eto.Forms.Button>().Single(b => b.Text == "OK").PerformClick());
				var shortMargin = New<MarginNode>().Single(m => m.ParentObjectId == shortLine);
				Assert.Equal(30 + 6 + 20.0 / 35, YAt(shortMargin.RhinoId, 50.001), 2);
			}
			finally
			{
				// If there was no file before the test, the one the command wrote is removed.
				// Otherwise the saved text is written back.
				if (saved == null) System.IO.File.Delete(file);
				else System.IO.File.WriteAllText(file, saved);
			}
		}
	}

	/// <summary>Allowance edit and notches in a row.</summary>
	public class OtherAllowanceAndNotchTests : OtherCommandsBase
	{
		/// <summary>
		/// The boundary's points span 0 to 30 in x and 0 to 10 in y, so an allowance offset by 4
		/// has a bounding box from -4,-4 to 34,14.
		/// </summary>
		[Fact]
		public void AllowanceEditTakesTheNewOffsetAndACancelledEditKeepsIt()
		{
			var boundary = Boundary(10, 0, 30, 0, 30, 10, 0, 10, 0, 0);
			Run($"J_AllowanceCreate {boundary.RhinoId} Offset=2 \"\"");
			var allowance = New<AllowanceNode>().Single();
			var output = Run($"J_AllowanceEdit {allowance.RhinoId} Offset=4 \"\"");
			Assert.Equal(4, allowance.Offset);
			var box = CurveOf(allowance.RhinoId).GetBoundingBox(true);
			Assert.True(box.Min.DistanceTo(new Point3d(-4, -4, 0)) < 1e-3, output + box);
			Assert.True(box.Max.DistanceTo(new Point3d(34, 14, 0)) < 1e-3, box.ToString());
			// Without the closing empty answer the edit does not complete, and both the offset and
			// the curve stay at 4.
			Run($"J_AllowanceEdit {allowance.RhinoId} Offset=7");
			Assert.Equal(4, allowance.Offset);
			Assert.Equal(-4, CurveOf(allowance.RhinoId).GetBoundingBox(true).Min.X, 3);
		}

		// Picked points give notches at their distances, picked crossing curves notches at the crossing.
		[Fact]
		public void NotchMultiAddsNotchesAtThePointsAndTheCrossingCurves()
		{
			var line = Line(0, 0, 40, 0);
			var cross = Line(30, -5, 30, 5);
			// 5,1 lies off the line and gives a notch at x 5, and 12,0 gives one at x 12. The
			// crossing curve is picked by id@point at 30,2. Width 3 and Height 2 are set before
			// that pick, and the box checks show all three notches take them.
			var output = Run($"J_NotchMulti {line} {P(5, 1)} {P(12, 0)} Width=3 Height=2 \"\" {cross}@{P(30, 2)} \"\"");
			var notches = New<NotchNode>().OrderBy(n => CurveOf(n.RhinoId).GetBoundingBox(true).Center.X).ToList();
			Assert.True(notches.Count == 3, output);
			// The notches are sorted by centre x above, so the crossing notch is the third.
			Assert.Equal(new[] { NotchNode.Sort.Distance, NotchNode.Sort.Distance, NotchNode.Sort.Intersection }, notches.Select(n => n.Kind).ToArray());
			Assert.Equal(cross, notches[2].IntersectingObject);
			var boxes = notches.Select(n => CurveOf(n.RhinoId).GetBoundingBox(true)).ToList();
			Assert.Equal(new[] { 5.0, 12, 30 }, boxes.Select(b => Math.Round(b.Center.X, 3)));
			Assert.All(boxes, b => Assert.Equal(3, b.Max.X - b.Min.X, 3));
			Assert.All(boxes, b => Assert.Equal(2, b.Max.Y - b.Min.Y, 3));
		}
	}

	/// <summary>Size codes and print boxes edited, print boxes on many parts.</summary>
	public class OtherPrintBoxTests : OtherCommandsBase
	{
		/// <summary>
		/// The boundary starts at 0,0 and runs along y 0 first, so a size code moved to 70,0 lies
		/// at distance 70.
		/// </summary>
		[Fact]
		public void SizeCodeEditMovesTheCodeAndPrintBoxEditSetsItsOptions()
		{
			var boundary = Boundary(0, 0, 100, 0, 100, 50, 0, 50);
			Run($"J_SizeCodeCreate {boundary.RhinoId} {P(40, 0)} \"\"");
			var code = New<SizeCodeNode>().Single();
			Run($"J_SizeCodeEdit {code.RhinoId} {P(70, 0)} ScaleFactor=2 \"\"");
			Assert.Equal(70, code.Distance, 3);
			Assert.Equal(2, code.ScaleFactor);
			Assert.Equal(70, CurveOf(code.RhinoId).GetBoundingBox(true).Center.X, 1);

			Doc.Objects.Select(boundary.RhinoId);
			// The boundary is made into a part, named HcFront, before a print box is placed on it.
			PlugInHost.Run("J_PartCreate HcFront");
			Run($"J_PrintBoxCreate {boundary.RhinoId} {P(50, 25)} {P(60, 25)} ScaleFactor 3 \"\"");
			var box = New<PrintBoxNode>().Single();
			// Date=No clears PrintDate. The next edit lacks the closing empty answer, so
			// ScaleFactor stays 5.
			Run($"J_PrintBoxEdit {box.RhinoId} ScaleFactor=5 Date=No \"\"");
			Assert.Equal(5, box.ScaleFactor);
			Assert.False(box.PrintDate);
			Run($"J_PrintBoxEdit {box.RhinoId} ScaleFactor=6");
			Assert.Equal(5, box.ScaleFactor);
		}

		// Each part gets a box at its own picked place; the multi edit changes only the boxes of the
		// active parts, and with none active it says so.
		[Fact]
		public void PrintBoxMultiCreateBoxesEveryPartAndMultiEditChangesTheActiveOnes()
		{
			// Two boundaries 100 apart, each made into its own part. The selection is cleared
			// between them so each part gets only its own boundary.
			var a = Boundary(0, 0, 100, 0, 100, 50, 0, 50);
			var b = Boundary(200, 0, 300, 0, 300, 50, 200, 50);
			Doc.Objects.Select(a.RhinoId);
			PlugInHost.Run("J_PartCreate HcA");
			Doc.Objects.UnselectAll();
			Doc.Objects.Select(b.RhinoId);
			PlugInHost.Run("J_PartCreate HcB");
			// The points come in pairs, one pair for each part in creation order, each pair inside
			// that part's boundary.
			var output = Run($"J_PrintBoxMultiCreate ScaleFactor=3 \"\" {P(50, 25)} {P(60, 25)} {P(250, 25)} {P(260, 25)}");
			var boxA = ((PatternPart)Parts.Get("HcA")).GetPrintBoxes().SingleOrDefault();
			var boxB = ((PatternPart)Parts.Get("HcB")).GetPrintBoxes().SingleOrDefault();
			Assert.True(boxA != null && boxB != null, output);
			Assert.Equal(new[] { 3, 3 }, new[] { boxA.ScaleFactor, boxB.ScaleFactor });
			Assert.InRange(CurveOf(boxA.RhinoId).GetBoundingBox(true).Center.X, 0, 100);
			Assert.InRange(CurveOf(boxB.RhinoId).GetBoundingBox(true).Center.X, 200, 300);

			// No part is active yet, so the multi edit only reports that and box B keeps 3.
			Assert.Contains("No active parts in this model", Run("J_PrintBoxMultiEdit ScaleFactor=4 \"\""));
			Assert.Equal(3, boxB.ScaleFactor);
			// Only part B is activated, so the edit below changes B's box to 4 and leaves A's at
			// 3.
			Run($"J_PartActivateFromObject {b.RhinoId} \"\"");
			Run("J_PrintBoxMultiEdit ScaleFactor=4 Date=No \"\"");
			Assert.Equal(new[] { 3, 4 }, new[] { boxA.ScaleFactor, boxB.ScaleFactor });
			Assert.False(boxB.PrintDate);
		}
	}

	/// <summary>The dependency graph rewired and copied.</summary>
	public class OtherDependencyTests : OtherCommandsBase
	{
		// Both margins move to the new parent; margins without a common parent are refused.
		[Fact]
		public void ReparentMultipleMovesTheMarginsToTheNewParent()
		{
			var a = Line(0, 0, 20, 0); var b = Line(0, 10, 20, 10); var c = Line(0, 30, 20, 30);
			// up is 2 above a, down is 3 below it because it is flipped, and other hangs on c, so
			// up and other share no ancestor.
			var up = Margin(a, 2); var down = Margin(a, 3, true); var other = Margin(c, 1);
			var output = Run($"J_ReparentMultiple {up.RhinoId} {other.RhinoId} \"\" {a}");
			Assert.Contains("no ancestor in common", output);
			Assert.Equal(a, up.ParentObjectId);

			// The margins are listed first, then the old parent a and the new parent b at y 10.
			// The offsets keep their sides, so up lands at 12 and down at 7, and a keeps no
			// dependants.
			Run($"J_ReparentMultiple {up.RhinoId} {down.RhinoId} \"\" {a} {b}");
			Assert.Equal(new[] { b, b }, new[] { up.ParentObjectId, down.ParentObjectId });
			Assert.Equal(12, CurveOf(up.RhinoId).PointAtStart.Y, 3);
			Assert.Equal(7, CurveOf(down.RhinoId).PointAtStart.Y, 3);
			Assert.Empty(NodeRegistry.Get(Doc, a).Dependant);
		}

		// The dialog moves every dependant to the second curve on OK; closed without OK it puts them back.
		[Fact]
		public void TransferDependantsMovesTheDependantsChosenInTheDialog()
		{
			var d = Line(0, 0, 20, 0); var e = Line(0, 20, 20, 20);
			var margin = Margin(d, 2);
			// Clicking all-to-right moves every dependant in the dialog. The first run never
			// clicks OK, so the margin stays on d at y 2.
			Action<Eto.Forms.Window> allToRight = w => PlugInHost.Field<Eto.Forms.Button>(w, "m_allToRightBtn").PerformClick();
			PlugInHost.Run($"J_TransferDependants {d} {e}", allToRight);
			Assert.Equal(d, margin.ParentObjectId);
			Assert.Equal(2, CurveOf(margin.RhinoId).PointAtStart.Y, 3);

			// With OK clicked the margin moves to e at y 20 and keeps its offset of 2, ending at y
			// 22.
			PlugInHost.Run($"J_TransferDependants {d} {e}", w => { allToRight(w); w.FindChild<Eto.Forms.Button>("m_okButton").PerformClick(); });
			Assert.Equal(e, margin.ParentObjectId);
			Assert.Equal(22, CurveOf(margin.RhinoId).PointAtStart.Y, 3);
			Assert.Empty(NodeRegistry.Get(Doc, d).Dependant);
		}

		[Fact]
		public void DuplicateDependantAndCopySelectedDependantsCopyTheMargin()
		{
			var line = Line(0, 0, 20, 0);
			var margin = Margin(line, 2);
			// The duplicate keeps the parent and the offset, and afterwards only the copy is
			// selected.
			Run($"J_DuplicateDependant {margin.RhinoId} \"\"");
			var copy = New<MarginNode>().Single(m => m != margin);
			Assert.Equal(line, copy.ParentObjectId);
			Assert.Equal(2, CurveOf(copy.RhinoId).PointAtStart.Y, 3);
			Assert.Equal(new HashSet<Guid> { copy.RhinoId }, Selected());

			var before = New<MarginNode>().Count;
			// Copying from 0,0 to 100,0 copies the margin together with its parent line. The count
			// of new margins rises by one, and the copy's parent is a new line starting at 100,0.
			Run($"J_CopySelectedDependants {margin.RhinoId} \"\" {P(0, 0)} {P(100, 0)}");
			var moved = New<MarginNode>().Single(m => CurveOf(m.RhinoId).PointAtStart.X > 50);
			Assert.Equal(before + 1, New<MarginNode>().Count);
			Assert.NotEqual(line, moved.ParentObjectId);
			Assert.Equal(new Point3d(100, 0, 0), CurveOf(moved.ParentObjectId).PointAtStart);
			Assert.Equal(new Point3d(100, 2, 0), CurveOf(moved.RhinoId).PointAtStart);
		}

		[Fact]
		public void DuplicateDependantAndCopySelectedDependantsCopyOneMarkerOfAGroup()
		{
			var line = Line(0, 0, 100, 0);
			// A connected group of markers is made on the line. Duplicating one of them adds
			// exactly one marker, bringing the total to three.
			Run($"J_MarkerMulti {line} {P(10, 0)} {P(20, 0)} \"\" Count=2 LengthPercentage=50 DistancePercentage=50 Connect=Yes \"\"");
			var marker = New<MarkerNode>().First();
			var output = Run($"J_DuplicateDependant {marker.RhinoId} \"\"");
			Assert.DoesNotContain("error", output);
			Assert.Equal(3, New<MarkerNode>().Count);

			// Moving the copy up by 100 must bring along only the picked marker, so exactly one
			// marker lies above y 50.
			output = Run($"J_CopySelectedDependants {marker.RhinoId} \"\" {P(0, 0)} {P(0, 100)}");
			Assert.DoesNotContain("error", output);
			Assert.Single(New<MarkerNode>(), m => CurveOf(m.RhinoId).GetBoundingBox(true).Min.Y > 50);
		}

		[Fact]
		public void DuplicateDependantKeepsBothSidesOfTheConstructionLines()
		{
			Run($"J_DepConstructionCreate {Line(0, 0, 100, 0)} {Line(0, 50, 100, 50)} Length=10 DistanceFromStart=30 BothSides=On \"\"");
			var construction = New<ConstructionLineNode>().Single();
			var dependent = New<DepConstructionNode>().Single();
			Run($"J_DuplicateDependant {construction.RhinoId} {dependent.RhinoId} \"\"");
			Assert.Equal(20, CurveOf(New<ConstructionLineNode>().Single(n => n != construction).RhinoId).GetLength(), 2);
			Assert.Equal(20, CurveOf(New<DepConstructionNode>().Single(n => n != dependent).RhinoId).GetLength(), 2);
		}
	}

	/// <summary>A property changed in the panel, dependants shown and selected.</summary>
	public class OtherPropertyTests : OtherCommandsBase
	{
		[Fact]
		public void AnOffsetChangedInThePropertyGridIsAppliedAndUndone()
		{
			var margin = Margin(Line(0, 0, 20, 0), 2);
			Rhino.UI.Panels.OpenPanel(typeof(FenreRio.UX.PatternPropertyPanelEto));
			var grid = Rhino.UI.Panels.GetPanel<FenreRio.UX.PatternPropertyPanelEto>(Doc).FindChild<Eto.Forms.PropertyGrid>("m_nodeProperties");
			Doc.Objects.Select(margin.RhinoId);
			// the user types 5 into the grid's Offset
			var properties = grid.SelectedObject;
			properties.GetType().GetProperty("Offset").SetValue(properties, 5.0);
			typeof(Eto.Forms.PropertyGrid).GetMethod("OnPropertyValueChanged", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
				.Invoke(grid, new object[] { new Eto.Forms.PropertyValueChangedEventArgs("Offset", 2.0, properties) });
			Assert.Equal(5, CurveOf(margin.RhinoId).PointAtStart.Y, 3);
			// The edit is undoable. Undo restores both the stored offset and the curve at y 2.
			PlugInHost.Run("_Undo");
			Assert.Equal(2, margin.OffsetPoints[0].Offset);
			Assert.Equal(2, CurveOf(margin.RhinoId).PointAtStart.Y, 3);
			Doc.Objects.UnselectAll();
		}

		// J_MarkerEdit as typed deselects the marker while its dialog is shown; the panel shows the selection as it is once it ends.
		[Fact]
		public void ThePropertyGridFollowsASelectionChangedDuringACommand()
		{
			var line = Line(0, 0, 100, 0);
			var margin = Margin(line, 2);
			Run($"J_MarkerCreate {line} {P(20, 0)} {P(70, 0)} BaselineOffset=0 \"\"");
			var marker = New<MarkerNode>().Single();
			Rhino.UI.Panels.OpenPanel(typeof(FenreRio.UX.PatternPropertyPanelEto));
			var grid = Rhino.UI.Panels.GetPanel<FenreRio.UX.PatternPropertyPanelEto>(Doc).FindChild<Eto.Forms.PropertyGrid>("m_nodeProperties");
			Doc.Objects.Select(marker.RhinoId);
			// The callback closes the marker dialog. While the command runs, the marker is
			// deselected.
			PlugInHost.Run("_J_MarkerEdit", w => w.Close());
			Assert.Empty(Selected());
			Doc.Objects.Select(margin.RhinoId);
			// Selecting the margin afterwards must update the grid, which then holds a collection
			// of just that node.
			Assert.Equal(new DependantNode[] { margin }, ((DependantNode.NodePropertyCollection)grid.SelectedObject).Nodes);
			Doc.Objects.UnselectAll();
		}

		// The dialog lists the line's margin; a lone line only gets a message. SelectDependant
		// selects the dependants of the dependants too.
		[Fact]
		public void ShowDependantsListsTheMarginAndSelectDependantSelectsTheWholeTree()
		{
			var line = Line(0, 0, 20, 0); var lone = Line(0, 30, 20, 30);
			var margin = Margin(line, 2);
			var outer = Margin(margin.RhinoId, 1);
			string[] listed = null;
			PlugInHost.Run($"J_ShowDependants {line}", w =>
			{
				// The tree's first root item stands for the line, and its children are the line's
				// direct dependants. The outer margin is not among them.
				var root = (FenreRio.UX.CustomTreeGridItem)PlugInHost.Field<Eto.Forms.TreeGridView>(w, "m_dependantsTree").DataStore[0];
				listed = Enumerable.Range(0, root.Count).Select(i => ((FenreRio.UX.CustomTreeGridItem)root[i]).Id).ToArray();
				w.Close();
			});
			Assert.Equal(new[] { margin.RhinoId.ToString() }, listed);
			var shown = false;
			// For a line without dependants only the message is printed, and the window callback
			// never runs.
			var output = PlugInHost.Run($"J_ShowDependants {lone}", w => shown = true);
			Assert.Contains("doesn't have dependants", output);
			Assert.False(shown);

			// Selection goes down the whole tree, so the margin's own margin is selected too,
			// while the unrelated line is not.
			Run($"J_SelectDependant {line}");
			Assert.Contains(margin.RhinoId, Selected());
			Assert.Contains(outer.RhinoId, Selected());
			Assert.DoesNotContain(lone, Selected());
			Doc.Objects.UnselectAll();
		}

		// Typed, the dialog's Export asks for the file in a save dialog: the answer on the line.
		[Fact]
		public void TypedShowDependantsExportsTheTreeToTheFileOnTheLine()
		{
			var line = Line(0, 0, 20, 0);
			var margin = Margin(line, 2);
			// A unique temp name keeps runs from reading each other's files. The finally block
			// removes the file.
			var file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dep-" + Guid.NewGuid() + ".yaml");
			try
			{
				// The quoted path on the command line answers the save dialog that Export opens
				// when the command is typed.
				PlugInHost.Run($"_J_ShowDependants {line} \"{file}\"", w => PlugInHost.Field<Eto.Forms.Button>(w, "m_exportBtn").PerformClick());
				Assert.Contains(margin.RhinoId.ToString(), System.IO.File.ReadAllText(file));
			}
			finally { System.IO.File.Delete(file); }
		}

		// The dialog's Delete deletes the dependant the user picked in the tree, its Select selects the one picked then.
		[Fact]
		public void ShowDependantsDeletesAndSelectsTheDependantPickedInTheTree()
		{
			var line = Line(0, 0, 20, 0);
			var margin = Margin(line, 2);
			var outer = Margin(margin.RhinoId, 1);
			PlugInHost.Run($"J_ShowDependants {line}", w =>
			{
				var tree = PlugInHost.Field<Eto.Forms.TreeGridView>(w, "m_dependantsTree");
				// Row 2 holds the outer margin and row 1 the margin, as the asserts below confirm.
				// After the delete, row 1 is picked again before Select is clicked.
				tree.SelectRow(2);
				PlugInHost.Field<Eto.Forms.Button>(w, "m_deleteBtn").PerformClick();
				tree.SelectRow(1);
				PlugInHost.Field<Eto.Forms.Button>(w, "m_selectBtn").PerformClick();
			});
			Assert.Null(Doc.Objects.FindId(outer.RhinoId));
			Assert.Equal(new[] { margin.RhinoId }, Selected());
			Doc.Objects.UnselectAll();
		}
	}

	/// <summary>Measuring across the grade, model quality.</summary>
	public class OtherMeasureAndQualityTests : OtherCommandsBase
	{
		// The ruler starts at the same share of length on the pinned size, then at each click.
		[Fact]
		public void MeasureAcrossGradeMeasuresFromThePinnedSize()
		{
			// The outline is 250 by 95, so its length is 2·(250 + 95) = 690, and the pick at 100,0
			// lies at a share of 100/690 along it.
			var outline = Doc.Objects.AddCurve(new Polyline(new[] { new Point3d(0, 0, 0), new Point3d(250, 0, 0), new Point3d(250, 95, 0), new Point3d(0, 95, 0), new Point3d(0, 0, 0) }).ToPolylineCurve());
			NodeRegistry.AcquireNode(Doc, Doc.Objects.FindId(outline));
			Run($"J_BoundaryCreate {outline} \"\"");
			try
			{
				PlugInHost.Run("J_GenerateGradeTable SampleSize 40 Increase 1 MinSize 38 MaxSize 42 SampleUpperLength 250 SampleUpperWidth 95 UpperLengthInc 8 UpperWidthInc 3 \"\"");
				var output = Run($"J_MeasureAcrossGrade {outline} {P(100, 0)} \"\"");
				// Before any curve is pinned, the command only reports that there are none.
				Assert.Contains("There are no pinned curves", output);
				PlugInHost.Run("J_ShowGradeCurve PinCurves=Yes 42");
				var graded = NodeRegistry.Get(Doc, outline).GetCachedCurve("42");
				// The ruler's origin is the point at the same share of length on the pinned size
				// 42 curve.
				var origin = graded.PointAtLength(graded.GetLength() * 100 / 690);
				output = Run($"J_MeasureAcrossGrade {outline} {P(100, 0)} {P(0, 0)} {P(30, 40)} \"\"");
				// The first click at 0,0 is measured from that origin, so the output shows minus
				// the origin's coordinates to three decimals.
				Assert.True(output.Contains(FormattableString.Invariant($"X:{-origin.X:F3} Y:{-origin.Y:F3}")), output + origin);
				// From 0,0 to 30,40 is a 3-4-5 triangle, giving a distance of 50.
				Assert.Contains("Measured distance: 50.000 X:30.000 Y:40.000", output);
			}
			finally
			{
				// Unpinning and clearing the grade table keep these from affecting later tests.
				PlugInHost.Run("J_UnpinGradedCurves");
				PlugInHost.Run("J_DeleteGradeTable");
				IxdeTo.Grade.GradeProcessor.Clear(Doc);
			}
		}

		[Fact]
		public void ChainAnalysisOpensTheAnalyserOnTheChainTab()
		{
			Rhino.UI.Panels.OpenPanel(typeof(FenreRio.UX.ModelQualityAnalyserPanel));
			var panel = Rhino.UI.Panels.GetPanel<FenreRio.UX.ModelQualityAnalyserPanel>(Doc);
			// The panel starts on the first tab, so the check below shows the command switched to
			// the chain tab.
			panel.SetActiveTab(0);
			Run("J_ChainAnalysis");
			Assert.Equal("chainsPage", panel.GetActiveTab().ID);
		}

		// Operation None deletes nothing, a cancel keeps the targets for the next run, and the
		// default operation deletes them.
		[Fact]
		public void ObjectsOperationDeletesTheTargetObjects()
		{
			var line = Line(0, 0, 20, 0);
			var command = FenreRio.Commands.ObjectsOperationCmd.Instance;
			// The target ids are set directly on the command's single instance.
			command.TargetObjIds = new HashSet<Guid> { line };
			// With Operation=None, Enter deletes nothing but still empties the target set.
			Run("J_ObjectsOperation Operation=None _Enter");
			Assert.NotNull(Doc.Objects.FindId(line));
			Assert.Empty(command.TargetObjIds);

			command.TargetObjIds = new HashSet<Guid> { line };
			// Run without Enter, the command ends without deleting. The targets set just before
			// are kept for the next run.
			Run("J_ObjectsOperation");
			Assert.NotNull(Doc.Objects.FindId(line));
			// Enter with the default operation deletes the line and empties the targets.
			Run("J_ObjectsOperation _Enter");
			Assert.Null(Doc.Objects.FindId(line));
			Assert.Empty(command.TargetObjIds);
		}
	}
}
