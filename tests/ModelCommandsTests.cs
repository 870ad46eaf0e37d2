/*
 * Runs pattern commands end to end through PlugInHost.Run with scripted input, then checks the
 * document, the node registry and the part manager. Every test class derives from
 * ModelCommandsBase. Its constructor records the object ids and the part count found when a test
 * begins, and its Dispose deletes objects and removes parts added after that point. Helpers add
 * straight lines registered as nodes, build rectangle boundaries through J_BoundaryCreate, and
 * list only the nodes the test created. Commands that open a dialog get a callback that finds the
 * dialog's private controls by field name, sets them and clicks its buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxdeTo;
using IxdeTo.Parts;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Eto.Forms;
using FenreRio.UX;
using Rhino.UI;
using Xunit;

namespace Tests
{
	/// <summary>Shared set-up: a small pattern in the document, removed afterwards with any parts.</summary>
	public abstract class ModelCommandsBase : IDisposable
	{
		/// <summary>
		/// Field initializers run before the constructor body, so the constructor can already use
		/// Doc to fetch Parts.
		/// </summary>
		protected readonly RhinoDoc Doc = PlugInHost.Begin();
		protected readonly PartManager Parts;
		/// <summary>
		/// Ids of every object present when the test began; Dispose and New&lt;T&gt; use it to tell
		/// the test's own additions from older objects.
		/// </summary>
		readonly HashSet<Guid> m_before;
		/// <summary>
		/// Dispose removes parts from the end of the list until this count is reached, which
		/// assumes that new parts are appended.
		/// </summary>
		readonly int m_partsBefore;

		protected ModelCommandsBase()
		{
			Parts = PartManager.AcquireFromDoc(Doc);
			m_partsBefore = Parts.Count;
			// Clearing the selection before the snapshot keeps objects selected earlier from
			// becoming input to commands that act on the selection.
			Doc.Objects.UnselectAll();
			m_before = new HashSet<Guid>(Doc.Objects.Select(o => o.Id));
		}

		public virtual void Dispose()
		{
			while (Parts.Count > m_partsBefore) Parts.RemoveAt(Parts.Count - 1);
			// ToList copies the table first, so objects are not deleted while the table itself is
			// being enumerated.
			foreach (var o in Doc.Objects.ToList())
				if (!m_before.Contains(o.Id)) Doc.Objects.Delete(o.Id, true);
			Doc.Objects.UnselectAll();
		}

		/// <summary>
		/// Uses the invariant culture so the decimal separator is a dot on any machine; a comma
		/// separator would split one coordinate into two. For example, P(40, 0) gives "40,0,0".
		/// </summary>
		protected static string P(double x, double y) => FormattableString.Invariant($"{x},{y},0");

		/// <summary>
		/// Registers the new line as a node so that commands accept it as a pattern curve. Unlike
		/// the first file's helper, it leaves the line selected or unselected as the document had
		/// it.
		/// </summary>
		protected Guid Line(double x0, double y0, double x1, double y1)
		{
			var id = Doc.Objects.AddCurve(new LineCurve(new Point3d(x0, y0, 0), new Point3d(x1, y1, 0)));
			NodeRegistry.AcquireNode(Doc, Doc.Objects.FindId(id), true);
			return id;
		}

		/// <summary>A rectangle boundary made by J_BoundaryCreate from a closed curve.</summary>
		protected BoundaryNode Boundary(double x, double y, double w, double h)
		{
			// Repeats the first corner at the end so the polyline is closed, which a boundary
			// needs.
			var rect = new Polyline(new[] { new Point3d(x, y, 0), new Point3d(x + w, y, 0), new Point3d(x + w, y + h, 0), new Point3d(x, y + h, 0), new Point3d(x, y, 0) });
			var id = Doc.Objects.AddCurve(new PolylineCurve(rect));
			// The trailing empty string ends the command's object picking.
			PlugInHost.Run("J_BoundaryCreate " + id + " \"\"");
			// J_BoundaryCreate makes a new node derived from the rectangle, so the boundary is
			// found among the new nodes by looking for the rectangle's id among its ancestors.
			var boundary = New<BoundaryNode>().FirstOrDefault(b => b.GatherAncestors().Any(a => a.RhinoId == id));
			Assert.NotNull(boundary);
			Doc.Objects.UnselectAll();
			return boundary;
		}

		/// <summary>The nodes of type T added since the test began (with their object in the document).</summary>
		protected List<T> New<T>() where T : PatternNode =>
			NodeRegistry.GetAllActiveCastTo<T>(Doc).Where(n => !m_before.Contains(n.RhinoId) && Doc.Objects.FindId(n.RhinoId) != null).ToList();

		/// <summary>
		/// Gives null when the id is no longer in the document or its geometry is not a curve.
		/// </summary>
		protected Curve CurveOf(Guid id) => Doc.Objects.FindId(id)?.Geometry as Curve;
	}

	/// <summary>Size codes and print boxes.</summary>
	public class SizeCodeTests : ModelCommandsBase
	{
		[Fact]
		public void SizeCodeAndPrintBoxAreAddedToABoundaryAndItsPart()
		{
			// A 100 by 50 boundary whose bottom edge runs from 0,0 to 100,0.
			var boundary = Boundary(0, 0, 100, 50);
			// The point 40,0 lies on the bottom edge, 40 units from the boundary's start.
			var output = PlugInHost.Run($"J_SizeCodeCreate {boundary.RhinoId} {P(40, 0)} \"\"");
			var code = Assert.Single(New<SizeCodeNode>());
			// The precision argument rounds both values to one decimal place before comparing
			// them.
			Assert.Equal(40, code.Distance, 1);
			Assert.Equal(boundary.RhinoId, code.BoundaryId);
			var box = CurveOf(code.RhinoId).GetBoundingBox(true);
			Assert.True(box.IsValid, output);
			// The code's bounding box is expected to sit around the picked point, 40,0, rather
			// than elsewhere on the outline.
			Assert.InRange(box.Center.X, 30, 60);
			Assert.InRange(box.Center.Y, -10, 10);

			// The selected boundary becomes the content of the part that J_PartCreate names Front.
			Doc.Objects.Select(boundary.RhinoId);
			output = PlugInHost.Run("J_PartCreate Front");
			var part = (PatternPart)Parts.Get("Front");
			Assert.True(part != null, output);
			// The print box needs the part created just above; its ScaleFactor option is expected
			// to reach the node unchanged.
			output = PlugInHost.Run($"J_PrintBoxCreate {boundary.RhinoId} {P(50, 25)} {P(60, 25)} ScaleFactor 3 \"\"");
			var printBox = Assert.Single(New<PrintBoxNode>());
			Assert.True(part.HasPrintBox(), output);
			Assert.Equal(3, printBox.ScaleFactor);
			Assert.Contains(printBox, part.Nodes);
		}
	}

	/// <summary>A print box needs a part of the boundary that has none yet.</summary>
	public class PrintBoxRefusalTests : ModelCommandsBase
	{
		[Fact]
		public void PrintBoxCreateRefusesABoundaryOutsidePartsAndAPartThatHasABox()
		{
			var boundary = Boundary(0, 0, 100, 50);
			// No part exists yet, so the first attempt must be refused and must add no node.
			var output = PlugInHost.Run($"J_PrintBoxCreate {boundary.RhinoId} {P(50, 25)} {P(60, 25)} \"\"");
			Assert.Contains("Selected curve is not contained in any part", output);
			Assert.Empty(New<PrintBoxNode>());

			Doc.Objects.Select(boundary.RhinoId);
			PlugInHost.Run("J_PartCreate Front");
			// This first print box for the new part succeeds. The next call must then be refused,
			// because the part already has one.
			PlugInHost.Run($"J_PrintBoxCreate {boundary.RhinoId} {P(50, 25)} {P(60, 25)} \"\"");
			output = PlugInHost.Run($"J_PrintBoxCreate {boundary.RhinoId} {P(50, 25)} {P(60, 25)} \"\"");
			Assert.Contains("All selected curve's parts already contain a printbox", output);
			Assert.Single(New<PrintBoxNode>());
		}
	}

	/// <summary>Hatches.</summary>
	public class HatchTests : ModelCommandsBase
	{
		[Fact]
		public void HatchCreateFillsThePartBoundaryAndHatchToggleHidesIt()
		{
			var boundary = Boundary(0, 0, 100, 50);
			Doc.Objects.Select(boundary.RhinoId);
			PlugInHost.Run("J_PartCreate Front");
			// The colour is given as hex text; the assertion below expects it to read as opaque
			// green, ARGB 255, 0, 255, 0.
			var output = PlugInHost.Run("J_HatchCreate Pattern Grid Front FF00FF00");
			var hatch = Assert.Single(New<HatchNode>());
			Assert.Equal("Front", hatch.Data.PartName);
			Assert.Equal(System.Drawing.Color.FromArgb(255, 0, 255, 0).ToArgb(), hatch.Data.ObjectColor.ToArgb());
			var obj = Doc.Objects.FindId(hatch.RhinoId);
			Assert.IsType<Hatch>(obj.Geometry);
			Assert.Equal("Grid", Doc.HatchPatterns[((Hatch)obj.Geometry).PatternIndex].Name);
			var box = obj.Geometry.GetBoundingBox(true);
			// The hatch is expected to fill the whole 100 by 50 boundary of the part.
			Assert.Equal(100, box.Max.X - box.Min.X, 1);
			Assert.Equal(50, box.Max.Y - box.Min.Y, 1);
			Assert.Contains(hatch, ((PatternPart)Parts.Get("Front")).Nodes);
			// A second J_HatchCreate for the same part must report no error and leave the single
			// hatch node unchanged.
			output = PlugInHost.Run("J_HatchCreate Front");
			Assert.DoesNotContain("error", output);
			Assert.Equal(hatch, Assert.Single(New<HatchNode>()));

			// Two toggles must return both the part manager's flag and the hatch object's
			// visibility to their starting state.
			bool shown = Parts.ShowHatches;
			PlugInHost.Run("J_HatchToggle");
			Assert.Equal(!shown, Parts.ShowHatches);
			Assert.Equal(!shown, Doc.Objects.FindId(hatch.RhinoId).Visible);
			PlugInHost.Run("J_HatchToggle");
			Assert.Equal(shown, Doc.Objects.FindId(hatch.RhinoId).Visible);
		}

		// A hatch copied to another boundary of the part by J_TransferDependants fills that boundary (its copy had no hatch data).
		[Fact]
		public void TransferDependantsCopiesAHatchToTheOtherBoundary()
		{
			// Both boundaries are selected together, so one part, Front, contains a and b.
			var a = Boundary(0, 0, 100, 50);
			var b = Boundary(200, 0, 100, 50);
			Doc.Objects.Select(a.RhinoId);
			Doc.Objects.Select(b.RhinoId);
			PlugInHost.Run("J_PartCreate Front");
			PlugInHost.Run("J_HatchCreate Pattern Grid Front FF00FF00");
			Doc.Objects.UnselectAll();
			// The callback drives the transfer dialog: it selects the first row on the left,
			// copies it to the right and confirms with OK.
			PlugInHost.Run($"J_TransferDependants {a.RhinoId} {b.RhinoId}", w =>
			{
				PlugInHost.Field<Eto.Forms.GridView>(w, "m_leftListBox").SelectRow(0);
				PlugInHost.Field<Button>(w, "m_toRightCopyBtn").PerformClick();
				PlugInHost.Field<Button>(w, "m_okButton").PerformClick();
			});
			// Two hatches are expected on b, both spanning b's x range of 200 to 300. This shows
			// the copy taken from a was fitted to b rather than left over a.
			var onB = New<HatchNode>().Where(h => h.ParentObjectId == b.RhinoId).Select(h => Doc.Objects.FindId(h.RhinoId).Geometry.GetBoundingBox(true)).ToList();
			Assert.Equal(2, onB.Count);
			Assert.All(onB, box => Assert.True(Math.Abs(box.Min.X - 200) < 0.1 && Math.Abs(box.Max.X - 300) < 0.1, box.ToString()));
		}
	}

	/// <summary>Hatches need a named part and toggling needs hatches.</summary>
	public class HatchRefusalTests : ModelCommandsBase
	{
		[Fact]
		public void HatchCreateRefusesAnUnknownPartAndHatchToggleAModelWithoutHatches()
		{
			// Deletes hatches left by earlier tests so that the toggle's "no hatches" case can be
			// reached.
			foreach (var node in NodeRegistry.GetAllActive<HatchNode>(Doc).ToList()) Doc.Objects.Delete(node.RhinoId, true);
			var output = PlugInHost.Run("J_HatchCreate Pattern Grid Nowhere FF00FF00");
			Assert.Contains("No part with the given name", output);
			Assert.Empty(NodeRegistry.GetAllActive<HatchNode>(Doc));

			bool shown = Parts.ShowHatches;
			output = PlugInHost.Run("J_HatchToggle");
			Assert.Contains("No hatches in the model", output);
			// A refused toggle must leave the show flag as it was.
			Assert.Equal(shown, Parts.ShowHatches);
		}
	}

	/// <summary>Partial views.</summary>
	public class PartialViewTests : ModelCommandsBase
	{
		[Fact]
		public void PartializeKeepsThePickedSpanAndUnpartializeCutsOne()
		{
			var line = Line(0, 0, 100, 0);
			// Keeps the span from 20 to 70 of a 100 long line as the node's trimmed curve.
			var output = PlugInHost.Run($"J_PartializeNode {line} {P(20, 0)} {P(70, 0)} \"\"");
			var node = NodeRegistry.Get(Doc, line);
			var trimmed = node.GetCachedCurve(Constants.TrimmedWholeCacheKey);
			Assert.True(trimmed.PointAtStart.DistanceTo(new Point3d(20, 0, 0)) < 0.01, output + trimmed.PointAtStart + trimmed.PointAtEnd);
			Assert.True(trimmed.PointAtEnd.DistanceTo(new Point3d(70, 0, 0)) < 0.01);

			// Cutting 30 to 50 out of the kept 20 to 70 span must leave two spans, 20 to 30 and 50
			// to 70.
			PlugInHost.Run($"J_UnpartializeNode {line} {P(30, 0)} {P(50, 0)} \"\"");
			var spans = New<BaseCurveNode>().Select(n => n.GetCachedCurve(Constants.TrimmedWholeCacheKey)).OrderBy(c => c.PointAtStart.X).ToList();
			Assert.True(spans.Count == 2, string.Join("; ", spans.Select(c => c.PointAtStart + " - " + c.PointAtEnd)));
			// Endpoints are rounded to two decimals, so small numerical error at the cut points
			// does not fail the test.
			Assert.Equal(new[] { 20.0, 30, 50, 70 }, spans.SelectMany(c => new[] { Math.Round(c.PointAtStart.X, 2), Math.Round(c.PointAtEnd.X, 2) }).ToArray());

			var brushed = Line(0, 10, 100, 10);
			Doc.Objects.Select(brushed);
			PlugInHost.Run($"J_BrushToPartialize {P(40, 10)} {P(50, 10)} {P(60, 10)} \"\"");
			// The Y filter keeps only pieces of the line at y 10, ignoring the spans left at y 0.
			var pieces = New<BaseCurveNode>().Select(n => n.GetCachedCurve(Constants.TrimmedWholeCacheKey)).Where(c => c.PointAtStart.Y > 5).OrderBy(c => c.PointAtStart.X).ToList();
			// the brush (radius 2) sweeps 40 to 59 along the line
			Assert.Equal(2, pieces.Count);
			Assert.Equal(0, pieces[0].PointAtStart.X, 3);
			Assert.Equal(38, pieces[0].PointAtEnd.X, 1);
			Assert.Equal(61, pieces[1].PointAtStart.X, 1);
			Assert.Equal(100, pieces[1].PointAtEnd.X, 3);

			// as typed, each point is a click of the brush: the line is cut around it
			var clicked = Line(0, 20, 100, 20);
			Doc.Objects.UnselectAll();
			Doc.Objects.Select(clicked);
			PlugInHost.Run($"_J_BrushToPartialize {P(50, 20)} \"\"");
			// The Y filter above 15 keeps only the pieces of the line at y 20.
			pieces = New<BaseCurveNode>().Select(n => n.GetCachedCurve(Constants.TrimmedWholeCacheKey)).Where(c => c.PointAtStart.Y > 15).OrderBy(c => c.PointAtStart.X).ToList();
			Assert.Equal(2, pieces.Count);
			// The single click at 50 must fall inside the gap between the two pieces.
			Assert.True(pieces[0].PointAtEnd.X < 50 && pieces[1].PointAtStart.X > 50);
		}
	}

	/// <summary>Dependency graph.</summary>
	public class DependencyTests : ModelCommandsBase
	{
		[Fact]
		public void ChangeGenLinesMovesDependantsAndCopyWithDependantsCopiesThem()
		{
			var a = Line(0, 0, 100, 0);
			var b = Line(0, 10, 100, 10);
			// Markers sit between 20 and 30 and between 60 and 70 on line a, with height 3 and no
			// baseline offset.
			PlugInHost.Run($"J_MarkerCreate {a} {P(20, 0)} {P(30, 0)} BaselineOffset=0 MarkerHeight=3 \"\"");
			PlugInHost.Run($"J_MarkerCreate {a} {P(60, 0)} {P(70, 0)} BaselineOffset=0 MarkerHeight=3 \"\"");
			var markers = New<MarkerNode>();
			Assert.Equal(2, markers.Count);
			// The markers are picked, the empty entry ends that pick, and then the old line a and
			// the new line b are given.
			PlugInHost.Run($"J_ChangeGenLines {markers[0].RhinoId} {markers[1].RhinoId} \"\" {a} {b}");
			foreach (var m in markers)
			{
				Assert.Equal(b, m.GatherAncestors().Single().RhinoId);
				// After the move each marker's box is centred near y 10, the height of line b; the
				// range allows for the marker's height.
				Assert.InRange(CurveOf(m.RhinoId).GetBoundingBox(true).Center.Y, 8, 14);
			}

			// Copies b and its dependants by the vector from 0,0 to 0,50.
			PlugInHost.Run($"J_CopyWithDependants {b} \"\" {P(0, 0)} {P(0, 50)}");
			// The copy is found by its start point: b starts at 0,10, and 0,10 moved by 50 gives
			// 0,60.
			var copy = Assert.Single(New<BaseCurveNode>(), n => CurveOf(n.RhinoId).PointAtStart.DistanceTo(new Point3d(0, 60, 0)) < 1e-6);
			var copiedMarkers = New<MarkerNode>().Except(markers).ToList();
			Assert.Equal(2, copiedMarkers.Count);
			Assert.All(copiedMarkers, m => Assert.Equal(copy.RhinoId, m.GatherAncestors().Single().RhinoId));
			// The copied markers keep their positions along the line, so their centres stay at the
			// midpoints 25 and 65 of their spans.
			Assert.Equal(new[] { 25.0, 65 }, copiedMarkers.Select(m => Math.Round(CurveOf(m.RhinoId).GetBoundingBox(true).Center.X, 1)).OrderBy(x => x).ToArray());
		}

		// The dialog's Replace asks for the new line while the two picked dependants are still selected.
		[Fact]
		public void ChangeGenLinesDialogReplacesTheLineWithTheOnePickedAfterReplace()
		{
			var a = Line(0, 0, 100, 0);
			var b = Line(0, 10, 100, 10);
			PlugInHost.Run($"J_MarkerCreate {a} {P(20, 0)} {P(30, 0)} BaselineOffset=0 MarkerHeight=3 \"\"");
			PlugInHost.Run($"J_MarkerCreate {a} {P(60, 0)} {P(70, 0)} BaselineOffset=0 MarkerHeight=3 \"\"");
			var markers = New<MarkerNode>();
			Doc.Objects.UnselectAll();
			// Only the new line b is typed; the line to replace is chosen from the dialog's list
			// at index 0.
			PlugInHost.Run($"_J_ChangeGenLines {markers[0].RhinoId} {markers[1].RhinoId} \"\" {b}", w =>
			{
				PlugInHost.Field<ListBox>(w, "m_listbox").SelectedIndex = 0;
				PlugInHost.Field<Button>(w, "m_replaceBtn").PerformClick();
				PlugInHost.Field<Button>(w, "m_okBtn").PerformClick();
			});
			Assert.All(markers, m => Assert.Equal(b, m.GatherAncestors().Single().RhinoId));
		}
	}

	/// <summary>Only dependants with a common generating line are rewired.</summary>
	public class NoCommonAncestorTests : ModelCommandsBase
	{
		[Fact]
		public void ChangeGenLinesRefusesDependantsWithoutACommonLine()
		{
			var a = Line(0, 0, 100, 0);
			var b = Line(0, 10, 100, 10);
			PlugInHost.Run($"J_MarkerCreate {a} {P(20, 0)} {P(30, 0)} BaselineOffset=0 MarkerHeight=3 \"\"");
			Doc.Objects.UnselectAll();
			// This marker hangs on b while the first hangs on a, so the two share no generating
			// line.
			PlugInHost.Run($"J_MarkerCreate {b} {P(60, 10)} {P(70, 10)} BaselineOffset=0 MarkerHeight=3 \"\"");
			Doc.Objects.UnselectAll();
			var markers = New<MarkerNode>();
			var output = PlugInHost.Run($"J_ChangeGenLines {markers[0].RhinoId} {markers[1].RhinoId} \"\" {a} {b}");
			Assert.Contains("Objects have no common generating lines", output);
			// Ordering by distance along the line puts the marker at 20 on a before the one at 60
			// on b. The expected a, b then shows that each marker kept its own line.
			Assert.Equal(new[] { a, b }, markers.OrderBy(m => m.DistanceFromStart).Select(m => m.GatherAncestors().Single().RhinoId).ToArray());
		}
	}

	/// <summary>Generic edit and the property panel.</summary>
	public class GenericEditTests : ModelCommandsBase
	{
		/// <summary>
		/// Makes a marker with baseline offset 2 and finds it among the new markers by its distance
		/// along the line, within 0.01 of the start of the picked span.
		/// </summary>
		MarkerNode Marker(Guid line, double from, double to)
		{
			PlugInHost.Run($"J_MarkerCreate {line} {P(from, 0)} {P(to, 0)} BaselineOffset=2 MarkerHeight=3 \"\"");
			Doc.Objects.UnselectAll();
			return New<MarkerNode>().Single(m => Math.Abs(m.DistanceFromStart - from) < 0.01);
		}

		[Fact]
		public void GenericEditRunsTheMarkerEditAndThePanelFlipsTheSelectedMarker()
		{
			var line = Line(0, 0, 100, 0);
			var marker = Marker(line, 20, 70);
			var before = CurveOf(marker.RhinoId).GetBoundingBox(true);
			// Raises the marker height from 3 to 5 through the generic edit command.
			PlugInHost.Run($"J_GenericEdit {marker.RhinoId} MarkerHeight=5 \"\"");
			Assert.Equal(5, marker.MarkerHeight);
			var box = CurveOf(marker.RhinoId).GetBoundingBox(true);
			// The bounding box must grow by the height difference of 2.
			Assert.Equal(2, (box.Max.Y - box.Min.Y) - (before.Max.Y - before.Min.Y), 1);

			Panels.OpenPanel(typeof(PatternPropertyPanelEto));
			// The property panel follows the selection, so the marker is selected before the flip
			// button is read.
			var panel = Panels.GetPanel<PatternPropertyPanelEto>(Doc);
			Doc.Objects.UnselectAll();
			Doc.Objects.Select(marker.RhinoId);
			var flip = panel.FindChild<Button>("m_flipBtn");
			Assert.True(flip.Enabled);
			bool flipped = marker.OffsetFlip;
			double y = box.Center.Y;
			flip.PerformClick();
			Assert.Equal(!flipped, marker.OffsetFlip);
			// The base line lies on y 0, so flipping the offset mirrors the marker's centre from y
			// to minus y.
			Assert.Equal(-y, CurveOf(marker.RhinoId).GetBoundingBox(true).Center.Y, 1);

			// Info shows the marker's dependants dialog with its base line as the one parent
			FenreRio.UX.CustomTreeGridItem parents = null;
			Action<Window> user = w =>
			{
				// Takes the first item of the dialog's first tree grid as the parents entry, then
				// closes the window so the button click can return.
				parents = (w as ShowDependantsDialog)?.Children.OfType<TreeGridView>().First().DataStore[0] as FenreRio.UX.CustomTreeGridItem;
				w.Close();
			};
			PlugInHost.WhileUser(user, () => panel.FindChild<Button>("m_infoBtn").PerformClick());
			Assert.NotNull(parents);
			// One child under the parents entry means the marker has exactly one parent, its base
			// line.
			Assert.Equal(1, parents.Count);
			Doc.Objects.UnselectAll();
		}
	}

	/// <summary>Selection.</summary>
	public class SelectionTests : ModelCommandsBase
	{
		[Fact]
		public void SelectCommandsPickByTypeByAncestorAndUnused()
		{
			var a = Line(0, 0, 100, 0);
			var unused = Line(0, 20, 100, 20);
			PlugInHost.Run($"J_MarkerCreate {a} {P(20, 0)} {P(30, 0)} BaselineOffset=0 MarkerHeight=3 \"\"");
			PlugInHost.Run($"J_MarkerCreate {a} {P(60, 0)} {P(70, 0)} BaselineOffset=0 MarkerHeight=3 \"\"");
			var markers = New<MarkerNode>().Select(m => m.RhinoId).ToList();
			Doc.Objects.UnselectAll();
			// Reads the selection afresh on each call, so every assertion sees the current state.
			Func<HashSet<Guid>> selected = () => new HashSet<Guid>(Doc.Objects.GetSelectedObjects(false, false).Select(o => o.Id));

			// what the command selects stays selected, the picked object too
			PlugInHost.Run($"J_Select {markers[0]}");
			Assert.Contains(markers[0], selected());
			// Both markers are expected to be selected, while their base line, an object of
			// another type, is not.
			Assert.Contains(markers[1], selected());
			Assert.DoesNotContain(a, selected());

			Doc.Objects.UnselectAll();
			// Expected to select the picked marker and its base line a, but neither its sibling
			// marker nor the unused line.
			PlugInHost.Run($"J_SelectWithAncestor {markers[1]} \"\"");
			Assert.Contains(markers[1], selected());
			Assert.Contains(a, selected());
			Assert.DoesNotContain(markers[0], selected());
			Assert.DoesNotContain(unused, selected());

			Doc.Objects.UnselectAll();
			// Line a has dependants, so only the line without any is expected to be selected.
			PlugInHost.Run("J_SelectUnusedCurves EntitiesWithoutDependant");
			Assert.Contains(unused, selected());
			Assert.DoesNotContain(a, selected());
			Doc.Objects.UnselectAll();
		}

		[Fact]
		public void SelectWithAncestorLeavesAPlainCurvePlain()
		{
			var plain = Doc.Objects.AddCurve(new LineCurve(new Point3d(0, 40, 0), new Point3d(100, 40, 0)));
			var output = PlugInHost.Run($"J_SelectWithAncestor {plain} \"\"");
			Assert.Contains("not a pattern entity", output);
			// The plain curve must stay out of the node registry after the refusal.
			Assert.Null(NodeRegistry.Get(Doc, plain));
		}
	}

	/// <summary>Visibility, locking and colours.</summary>
	public class VisibilityTests : ModelCommandsBase
	{
		[Fact]
		public void EntityFilterPanelHidesMarkersAndLocksPicking()
		{
			var line = Line(0, 0, 100, 0);
			PlugInHost.Run($"J_MarkerCreate {line} {P(20, 0)} {P(30, 0)} BaselineOffset=0 MarkerHeight=3 \"\"");
			var marker = New<MarkerNode>().Single().RhinoId;
			Doc.Objects.UnselectAll();
			Panels.OpenPanel(typeof(EntityFilterPanel));
			var panel = EntityFilterPanel.Get(Doc);
			var showMarkers = panel.FindChild<CustomToggleButton>("m_showMarker");
			var pickAll = panel.FindChild<CustomToggleButton>("m_pickAllBtn");

			// Hiding markers must hide only the marker and leave its line visible.
			showMarkers.Checked = false;
			Assert.False(Doc.Objects.FindId(marker).Visible);
			Assert.True(Doc.Objects.FindId(line).Visible);
			showMarkers.Checked = true;
			Assert.True(Doc.Objects.FindId(marker).Visible);

			// Turning on pick-all puts the panel into picking mode and locks both the line and the
			// marker. The finally block turns it off again, so that later tests do not inherit
			// locked objects.
			pickAll.Checked = true;
			try
			{
				Assert.True(panel.IsPicking());
				Assert.True(Doc.Objects.FindId(line).IsLocked);
				Assert.True(Doc.Objects.FindId(marker).IsLocked);
			}
			finally { pickAll.Checked = false; }
			Assert.False(Doc.Objects.FindId(line).IsLocked);

			var showAll = panel.FindChild<CustomToggleButton>("m_showAllBtn");
			// Turning show-all off hides the marker too; the finally block shows everything again.
			showAll.Checked = false;
			try { Assert.False(Doc.Objects.FindId(marker).Visible); }
			finally { showAll.Checked = true; }
		}

		[Fact]
		public void EntityFilterPanelHideAllAndLockAllTakeSizeCodesToo()
		{
			var boundary = Boundary(0, 0, 100, 50);
			PlugInHost.Run($"J_SizeCodeCreate {boundary.RhinoId} {P(40, 0)} \"\"");
			var code = Assert.Single(New<SizeCodeNode>()).RhinoId;
			Doc.Objects.UnselectAll();
			Panels.OpenPanel(typeof(EntityFilterPanel));
			var panel = EntityFilterPanel.Get(Doc);
			var showAll = panel.FindChild<CustomToggleButton>("m_showAllBtn");
			var pickAll = panel.FindChild<CustomToggleButton>("m_pickAllBtn");

			// Size codes must take part in pick-all locking and show-all hiding, as markers do.
			pickAll.Checked = true;
			try { Assert.True(Doc.Objects.FindId(code).IsLocked); }
			finally { pickAll.Checked = false; }
			showAll.Checked = false;
			try { Assert.False(Doc.Objects.FindId(code).Visible); }
			finally { showAll.Checked = true; }
		}

		[Fact]
		public void LockingAndUnlockingAllLeaveTheCurveAPartialViewHidesHidden()
		{
			var boundary = Boundary(100, 0, 100, 50);
			var line = Line(100, 80, 200, 80);
			Doc.Objects.Select(boundary.RhinoId);
			PlugInHost.Run("J_PartCreate Front");
			Doc.Objects.UnselectAll();
			// Activates the part built from the boundary before the line is partialized, and after
			// that the line is expected to be hidden.
			PlugInHost.Run($"J_PartActivateFromObject {boundary.RhinoId} \"\"");
			PlugInHost.Run($"J_PartializeNode {line} {P(120, 80)} {P(160, 80)} \"\"");
			Doc.Objects.UnselectAll();
			Assert.False(Doc.Objects.FindId(line).Visible);

			// Locking and then unlocking entities must not bring the hidden partialized line back
			// into view.
			PlugInHost.Run("J_LockEntities in=268435455 out=0 text=True lock=True _Enter");
			Assert.False(Doc.Objects.FindId(line).Visible);
			PlugInHost.Run("J_LockEntities in=268435455 out=0 text=True lock=False _Enter");
			Assert.False(Doc.Objects.FindId(line).Visible);
		}

		[Fact]
		public void LineTypeAndColourCommandsSetTheObjectAttributes()
		{
			var line = Line(0, 0, 100, 0);
			PlugInHost.Run($"J_MarkerCreate {line} {P(20, 0)} {P(30, 0)} BaselineOffset=0 MarkerHeight=3 \"\"");
			var marker = New<MarkerNode>().Single();
			Doc.Objects.UnselectAll();
			// Assigns the Dashed linetype to the line; the assertions check that the object, not
			// its layer, now supplies the linetype.
			var output = PlugInHost.Run($"J_SetLineType {line} \"\" Linetype Dashed \"\"");
			var attributes = Doc.Objects.FindId(line).Attributes;
			Assert.True(attributes.LinetypeSource == ObjectLinetypeSource.LinetypeFromObject, output);
			Assert.Equal(ObjectLinetypeSource.LinetypeFromObject, attributes.LinetypeSource);
			Assert.Equal("Dashed", Doc.Linetypes[attributes.LinetypeIndex].Name);

			var obj = Doc.Objects.FindId(line);
			// Gives the line its own colour source first, so that J_AssignLayerColor has something
			// to change back to the layer.
			obj.Attributes.ColorSource = ObjectColorSource.ColorFromObject;
			obj.CommitChanges();
			PlugInHost.Run("J_AssignLayerColor");
			Assert.Equal(ObjectColorSource.ColorFromLayer, Doc.Objects.FindId(line).Attributes.ColorSource);

			// J_AssignDefaultColors is expected to give the marker its node's default colour as an
			// object colour and to set the object's name to the node name.
			PlugInHost.Run("J_AssignDefaultColors");
			attributes = Doc.Objects.FindId(marker.RhinoId).Attributes;
			Assert.Equal(ObjectColorSource.ColorFromObject, attributes.ColorSource);
			Assert.Equal(marker.GetDefaultNodeColor().ToArgb(), attributes.ObjectColor.ToArgb());
			Assert.Equal(marker.NodeName, attributes.Name);
		}
	}

	/// <summary>Measurement.</summary>
	public class MeasurementTests : ModelCommandsBase
	{
		[Fact]
		public void MeasureCurveAndDistanceReportTheLengths()
		{
			var id = Doc.Objects.AddCurve(new Polyline(new[] { new Point3d(0, 0, 0), new Point3d(100, 0, 0), new Point3d(100, 50, 0) }).ToPolylineCurve());
			// Measured along the polyline from 20,0 to 100,30: 80 to the corner plus 30 up the
			// second segment makes 110.
			var output = PlugInHost.Run($"J_MeasureCurve {id} {P(20, 0)} {P(100, 30)} \"\"");
			Assert.Contains("Length measured on the curve: 110.000", output);
			var texts = Doc.Objects.Where(o => o.Geometry is TextEntity).Select(o => ((TextEntity)o.Geometry).PlainText).ToList();
			Assert.Contains(texts, t => t.StartsWith("110.00"));

			// A 30 by 40 offset gives a 50 distance, which checks the total and both axis parts.
			output = PlugInHost.Run($"J_MeasureDistance {P(0, 0)} {P(30, 40)}");
			Assert.Contains("Measured distance: 50.000", output);
			Assert.Contains("X distance: 30.000", output);
			Assert.Contains("Y distance: 40.000", output);
		}

		[Fact]
		public void MeasureCurveTakesTheShortestWayRoundAClosedCurveOnlyWhenAsked()
		{
			var id = Doc.Objects.AddCurve(new Polyline(new[] { new Point3d(0, 0, 0), new Point3d(100, 0, 0), new Point3d(100, 50, 0), new Point3d(0, 50, 0), new Point3d(0, 0, 0) }).ToPolylineCurve());
			// On the 100 by 50 rectangle, going forward from 10,0 to 0,10 runs 90, 50, 100 and 40,
			// a total of 280. With ShortestPath the way back round the corner is 10 plus 10, which
			// is 20.
			Assert.Contains("curve: 280.000", PlugInHost.Run($"J_MeasureCurve {id} {P(10, 0)} {P(0, 10)} \"\""));
			Assert.Contains("curve: 20.000", PlugInHost.Run($"J_MeasureCurve {id} ShortestPath {P(10, 0)} {P(0, 10)} \"\""));
		}

		[Fact]
		public void MeasureOnGradedCurveMeasuresThePinnedSize()
		{
			var rectangle = new Polyline(new[] { new Point3d(0, 0, 0), new Point3d(250, 0, 0), new Point3d(250, 95, 0), new Point3d(0, 95, 0), new Point3d(0, 0, 0) });
			var outline = Doc.Objects.AddCurve(rectangle.ToPolylineCurve());
			NodeRegistry.AcquireNode(Doc, Doc.Objects.FindId(outline));
			PlugInHost.Run("J_BoundaryCreate " + outline + " \"\"");
			Doc.Objects.UnselectAll();
			try
			{
				// Sample size 40 has length 250, and each size step adds 8 to the length; the
				// table covers sizes 38 to 42.
				PlugInHost.Run("J_GenerateGradeTable SampleSize 40 Increase 1 MinSize 38 MaxSize 42 SampleUpperLength 250 SampleUpperWidth 95 UpperLengthInc 8 UpperWidthInc 3 \"\"");
				PlugInHost.Run("J_ShowGradeCurve PinCurves=Yes 42");
				var graded = NodeRegistry.Get(Doc, outline).GetCachedCurve("42").GetBoundingBox(true);
				// Size 42 is two steps above 40, so the pinned curve's length is 250 plus 2 times
				// 8, which is 266.
				Assert.Equal(266, graded.Max.X - graded.Min.X, 1);
				// From 10 along the bottom edge to 10 up the right edge: the remaining 256 of the
				// bottom plus 10 gives 266.
				var output = PlugInHost.Run($"J_MeasureOnGradedCurve {outline} {P(graded.Min.X + 10, graded.Min.Y)} {P(graded.Max.X, graded.Min.Y + 10)} \"\"");
				Assert.Contains("266.000", output);
				// typed, with two sizes pinned, the size is picked in a list: the answer on the line
				PlugInHost.Run("J_ShowGradeCurve PinCurves=Yes 38|42");
				output = PlugInHost.Run($"_J_MeasureOnGradedCurve {outline} 42 {P(graded.Min.X + 10, graded.Min.Y)} {P(graded.Max.X, graded.Min.Y + 10)} \"\"");
				Assert.Contains("266.000", output);
			}
			finally
			{
				// The finally block clears the pinned curves and the grade table, even when an
				// assertion fails, so later tests start without grading.
				PlugInHost.Run("J_UnpinGradedCurves");
				PlugInHost.Run("J_DeleteGradeTable");
				IxdeTo.Grade.GradeProcessor.Clear(Doc);
			}
		}
	}

	/// <summary>Model quality.</summary>
	public class ModelQualityTests : ModelCommandsBase
	{
		[Fact]
		public void AnalyserPanelListsAndDeletesUnusedLines()
		{
			var used = Line(0, 0, 100, 0);
			var unused = Line(0, 20, 100, 20);
			PlugInHost.Run($"J_MarkerCreate {used} {P(20, 0)} {P(30, 0)} BaselineOffset=0 MarkerHeight=3 \"\"");
			Doc.Objects.UnselectAll();
			PlugInHost.Run("J_ShowModelQualityAnalyser");
			var panel = Panels.GetPanel<ModelQualityAnalyserPanel>(Doc);
			// Selects the first tab and rescans, so the unused-lines list reflects the lines just
			// added.
			panel.FindChild<TabControl>().SelectedIndex = 0;
			panel.FindChild<Button>("m_rescanBtn").PerformClick();
			var list = panel.FindChild<GridView>("m_unusedLinesListBox");
			// The list's item type is not referenced here, so each item's RhinoId is read by
			// reflection.
			var listed = list.DataStore.Cast<object>().Select(o => (Guid)o.GetType().GetProperty("RhinoId").GetValue(o)).ToList();
			Assert.Contains(unused, listed);
			Assert.DoesNotContain(used, listed);

			panel.FindChild<Button>("m_unusedLinesDeleteBtn").PerformClick();
			Assert.Null(Doc.Objects.FindId(unused));
			Assert.NotNull(Doc.Objects.FindId(used));
		}

		[Fact]
		public void EditingABrokenChainFromTheAnalyserLeavesTheObjectsShown()
		{
			// Three lines form a path: a vertical line at x 0, a horizontal line at y 10 and a
			// vertical line at x 20; each is picked at a point on it for the chain.
			var l1 = Line(0, -5, 0, 15); var h = Line(-5, 10, 25, 10); var l2 = Line(20, 15, 20, -5);
			PlugInHost.Run($"J_ChainCreate {l1}@0,5,0 {h}@10,10,0 {l2}@20,5,0 \"\"");
			// Replacing the third line with a segment from 30,20 to 60,20 leaves it out of reach
			// of the horizontal line, which breaks the chain.
			Doc.Objects.Replace(l2, new LineCurve(new Point3d(30, 20, 0), new Point3d(60, 20, 0)));
			PlugInHost.Run("J_ShowModelQualityAnalyser");
			var panel = Panels.GetPanel<ModelQualityAnalyserPanel>(Doc);
			panel.FindChild<Button>("m_refreshChainsBtn").PerformClick();
			var grid = panel.FindChild<GridView>("m_chainsGrid");
			// The broken chain is expected to be the only row after refreshing.
			var chain = grid.DataStore.Cast<DependantNode>().Single();
			// the user double-clicks the chain's row, then leaves the edit
			typeof(Grid).GetMethod("OnCellDoubleClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
				.Invoke(grid, new object[] { new GridCellMouseEventArgs(grid.Columns[0], 0, 0, chain, MouseButtons.Primary, Keys.None, Eto.Drawing.PointF.Empty) });
			// After the edit that the double-click starts, the three lines and the chain must all
			// be visible.
			Assert.All(new[] { l1, h, l2, chain.RhinoId }, id => Assert.True(Doc.Objects.FindId(id).Visible, id.ToString()));
		}

		[Fact]
		public void MergeDuplicateDependantsKeepsOneOfTwoEqualMarkers()
		{
			var line = Line(0, 0, 100, 0);
			PlugInHost.Run($"J_MarkerCreate {line} {P(20, 0)} {P(30, 0)} BaselineOffset=0 MarkerHeight=3 \"\"");
			// The same command and points make a second marker equal to the first.
			PlugInHost.Run($"J_MarkerCreate {line} {P(20, 0)} {P(30, 0)} BaselineOffset=0 MarkerHeight=3 \"\"");
			Assert.Equal(2, New<MarkerNode>().Count);
			Doc.Objects.UnselectAll();
			var output = PlugInHost.Run("J_MergeDuplicateDependants");
			Assert.True(1 == New<MarkerNode>().Count, output);
		}

		[Fact]
		public void ProjectToXYFlattensBaseCurves()
		{
			// A line raised off the XY plane, with Z running from 5 to 10.
			var id = Doc.Objects.AddCurve(new LineCurve(new Point3d(0, 0, 5), new Point3d(100, 0, 10)));
			NodeRegistry.AcquireNode(Doc, Doc.Objects.FindId(id), true);
			PlugInHost.Run("J_ProjectToXY");
			var curve = CurveOf(id);
			Assert.Equal(0, curve.PointAtStart.Z, 6);
			Assert.Equal(0, curve.PointAtEnd.Z, 6);
			// Flattening must set Z to zero while leaving the X of the end point at 100.
			Assert.Equal(100, curve.PointAtEnd.X, 6);
		}
	}
}
