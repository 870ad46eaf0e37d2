/*
 * Drives the grading commands end to end against a live Rhino document and checks the graded
 * curves, tables, centres and files they produce. GradingBase builds the shared fixture in its
 * constructor: a 250 x 95 closed rectangle registered as a base curve, a boundary made from it,
 * and a five-size table generated by command. Every test therefore starts with sample size 40 and
 * steps of 8 in length and 3 in width. Tests read state back through Proc and OutlineNode, which
 * look it up in the document on each access, and Dispose removes the table before deleting the
 * added objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IxdeTo;
using IxdeTo.Grade;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Grading: a 250 x 95 outline (base curve and its boundary) and a table of sizes 38 to 42
	/// made by J_GenerateGradeTable (step 1, upper increments 8 x 3), so size 42 measures 266 x 101.
	/// </summary>
	public abstract class GradingBase : IDisposable
	{
		protected readonly RhinoDoc Doc = PlugInHost.Begin();
		/// <summary>
		/// Id of the rectangle curve, kept as a Guid so tests can splice it straight into command
		/// strings.
		/// </summary>
		protected Guid Outline;
		/// <summary>
		/// Ids already in the document before the fixture ran; Dispose selects and deletes
		/// everything not in this set.
		/// </summary>
		readonly HashSet<Guid> m_before;

		protected GradingBase()
		{
			m_before = new HashSet<Guid>(Doc.Objects.Select(o => o.Id));
			// Five points with the last repeating the first, so the polyline curve is closed and
			// its bounding box is exactly 250 x 95.
			var rectangle = new Polyline(new[] { new Point3d(0, 0, 0), new Point3d(250, 0, 0), new Point3d(250, 95, 0), new Point3d(0, 95, 0), new Point3d(0, 0, 0) });
			Outline = Doc.Objects.AddCurve(rectangle.ToPolylineCurve());
			// The curve must be a node here, because OutlineNode reads it back as a BaseCurveNode.
			NodeRegistry.AcquireNode(Doc, Doc.Objects.FindId(Outline));
			PlugInHost.Run("J_BoundaryCreate " + Outline + " \"\"");
			// Sizes 38 to 42 around sample 40: size 38 is 250 - 2 x 8 = 234 long, and size 42 is
			// 250 + 2 x 8 = 266 long by 95 + 2 x 3 = 101 wide.
			GenerateTable(38, 42);
			// Clears the selection so that a test's own Select calls decide what selection-based
			// commands such as J_GradeCenterCreate act on.
			Doc.Objects.UnselectAll();
		}

		/// <summary>
		/// Regenerates the whole table with the fixture's measures and increments and returns the
		/// command output; tests call it again with a narrower range to change the table.
		/// </summary>
		protected string GenerateTable(int min, int max) =>
			PlugInHost.Run("J_GenerateGradeTable SampleSize 40 Increase 1 MinSize " + min + " MaxSize " + max +
				" SampleUpperLength 250 SampleUpperWidth 95 UpperLengthInc 8 UpperWidthInc 3 \"\"");

		/// <summary>
		/// Looked up from the document on each access rather than cached, so each read follows the
		/// latest command.
		/// </summary>
		protected GradeProcessor Proc => GradeProcessor.FromDoc(Doc);
		protected BaseCurveNode OutlineNode => NodeRegistry.Get<BaseCurveNode>(Doc, Outline);

		/// <summary>Length and width of a curve's bounding box.</summary>
		protected static Vector3d Size(Curve curve) => curve.GetBoundingBox(true).Diagonal;

		/// <summary>
		/// Compares to one decimal place, so small fitting errors in graded curves still pass; X is
		/// length and Y is width.
		/// </summary>
		protected static void AssertSize(double length, double width, Curve curve)
		{
			var size = Size(curve);
			Assert.Equal(length, size.X, 1);
			Assert.Equal(width, size.Y, 1);
		}

		public void Dispose()
		{
			// deleted as the user does: the table with its centres, then the pattern without the dependants question
			PlugInHost.Run("J_DeleteGradeTable");
			Doc.Objects.UnselectAll();
			foreach (var o in Doc.Objects.ToList())
				if (!m_before.Contains(o.Id)) o.Select(true);
			DeleteChecker.Get().DisableChecking();
			PlugInHost.Run("Delete");
			// Clears the grading state held for this document, so none of it reaches the next
			// test's fixture.
			GradeProcessor.Clear(Doc);
		}
	}

	/// <summary>Grade table and sizes.</summary>
	public class GradeTableTests : GradingBase
	{
		[Fact]
		public void GenerateTableThenAddASizeAfterTheLast()
		{
			Assert.Equal(new[] { "38", "39", "40", "41", "42" }, Proc.Table.Sizes.Select(s => s.Name));
			Assert.Equal("40", Proc.Table.SampleSizeName);
			// Size 38 is two steps of 8 below the sample, 250 - 16 = 234; size 42 is two steps of
			// 3 above in width, 95 + 6 = 101.
			Assert.Equal(234, Proc.Table.Sizes[0].UpperLength, 6);
			Assert.Equal(101, Proc.Table.Sizes[4].UpperWidth, 6);

			// Position After with index 4 inserts after the fifth size, 42, so 43 lands at index 5
			// and continues the steps: 266 + 8 = 274 long and 101 + 3 = 104 wide.
			PlugInHost.Run("J_AddGradingSize Position=After 4 43");

			var added = Proc.Table.GetSizeItem("43");
			Assert.Equal(5, Proc.Table.GetSizeIndex("43"));
			Assert.Equal(274, added.UpperLength, 6);
			Assert.Equal(104, added.UpperWidth, 6);
		}

		[Fact]
		public void NewIncrementsApplyFromTheGivenSizeOnButNotFromTheFirst()
		{
			// An increment of 10 by 4 given at size 41 changes only the step from 41 to 42: 41
			// stays at 258, 42 becomes 268 long and 98 + 4 = 102 wide, and the steps up to 41 stay
			// at 8.
			PlugInHost.Run("J_AddIncrementToSizes 41 10,4,0 \"\"");
			Assert.Equal(new[] { 234.0, 242, 250, 258, 268 }, Proc.Table.Sizes.Select(s => s.UpperLength));
			Assert.Equal(102, Proc.Table.GetSizeItem("42").UpperWidth, 6);
			// the increments dialog shows the same steps, and its OK regenerates the same sizes
			PlugInHost.Run("_J_AddIncrementToSizes", w => PlugInHost.Field<Eto.Forms.Button>(w, "m_okBtn").PerformClick());
			Assert.Equal(new[] { 234.0, 242, 250, 258, 268 }, Proc.Table.Sizes.Select(s => s.UpperLength));

			// At the first size the increment is refused with a message, and the steps stay as
			// before: 38 at 234 and 39 at 242.
			var output = PlugInHost.Run("J_AddIncrementToSizes 38 1,1,0 \"\"");
			Assert.Contains("regenerate the grading table", output);
			Assert.Equal(234, Proc.Table.Sizes[0].UpperLength, 6);
			Assert.Equal(242, Proc.Table.Sizes[1].UpperLength, 6);
		}

		[Fact]
		public void ASizeAddedInsideTheTableRegradesTheCurvesOfTheSizesAfterItAndUndoBack()
		{
			AssertSize(258, 98, OutlineNode.GetCachedCurve("41"));

			// Index 3 is size 41, so 40.5 goes in before it; each later size moves one step up,
			// and 41 now grades as 42 did, to 266 x 101.
			PlugInHost.Run("J_AddGradingSize Position=Before 3 40.5");
			Assert.Equal(new[] { "38", "39", "40", "40.5", "41", "42" }, Proc.Table.Sizes.Select(s => s.Name));
			AssertSize(266, 101, OutlineNode.GetCachedCurve("41"));

			// Undo and Redo must both regrade the cached curve, not only restore the table.
			PlugInHost.Run("Undo");
			AssertSize(258, 98, OutlineNode.GetCachedCurve("41"));

			PlugInHost.Run("Redo");
			AssertSize(266, 101, OutlineNode.GetCachedCurve("41"));

			// an index past the last size is refused, not a crash
			Assert.DoesNotContain("An error happened", PlugInHost.Run("J_AddGradingSize Position=After 9 43"));
			Assert.Null(Proc.Table.GetSizeItem("43"));
		}

		[Fact]
		public void ScriptedIncrementsFromBelowTheSampleRegenerateTheSizesFromTheSample()
		{
			// Given at 39, below the sample, the step of 10 applies from the sample outward: 240,
			// then 260 and 270 above it, while the step from 39 to 38 stays 8, giving 232.
			PlugInHost.Run("J_AddIncrementToSizes 39 10,4,0 \"\"");
			Assert.Equal(new[] { 232.0, 240, 250, 260, 270 }, Proc.Table.Sizes.Select(s => s.UpperLength));
		}

		[Fact]
		public void ATableEditItsUndoAndRedoRegradeTheCurves()
		{
			AssertSize(266, 101, OutlineNode.GetCachedCurve("42"));
			// Raising the length step to 10 makes size 42 250 + 2 x 10 = 270 long, while its width
			// stays 101.
			PlugInHost.Run("J_EditGradeTable UpperLengthInc 10 \"\"");
			AssertSize(270, 101, OutlineNode.GetCachedCurve("42"));
			PlugInHost.Run("Undo");
			AssertSize(266, 101, OutlineNode.GetCachedCurve("42"));
			PlugInHost.Run("Redo");
			AssertSize(270, 101, OutlineNode.GetCachedCurve("42"));
		}

		[Fact]
		public void ATableEditedInItsDialogWithoutASoleKeepsTheSoleMeasures()
		{
			// The fixture has no sole centre, so the sole fields are set directly on the table
			// before the dialog runs; they must come through its OK unchanged.
			Assert.Null(Proc.SoleCenter);
			var sample = Proc.Table.GetSampleSizeItem();
			sample.SoleLength = 120;
			Proc.Table.SoleIncrease = new Point2d(5, 2);
			PlugInHost.Run("_J_EditGradeTable", w => PlugInHost.Field<Eto.Forms.Button>(w, "m_okBtn").PerformClick());
			Assert.Equal(120, Proc.Table.GetSampleSizeItem().SoleLength);
			Assert.Equal(new Point2d(5, 2), Proc.Table.SoleIncrease);
		}

		[Fact]
		public void AnUnknownTemplateIsRefusedAndTheTableKept()
		{
			// The random suffix means no template of that name exists; the command must report an
			// invalid table and keep size 42 at 266.
			var output = PlugInHost.Run("J_GenerateGradeTable TemplateName t4-" + Guid.NewGuid() + " SampleUpperLength 300 SampleUpperWidth 100 \"\"");

			Assert.Contains("The generated table is not valid", output);
			Assert.Equal(266, Proc.Table.GetSizeItem("42").UpperLength, 6);
		}

		[Fact]
		public void ChangingTheSampleSizeRescalesThePatternToIt()
		{
			// With Scale=Yeah, the outline itself, drawn at the old sample 40, takes the size 42
			// measure of 266 x 101, and the cached curve for 42 matches it.
			PlugInHost.Run("J_ChangeSampleSize 42 Scale=Yeah");

			Assert.Equal("42", Proc.Table.SampleSizeName);
			AssertSize(266, 101, (Curve)Doc.Objects.FindId(Outline).Geometry);
			AssertSize(266, 101, OutlineNode.GetCachedCurve("42"));
		}

		[Fact]
		public void UndoingAnUnscaledSampleSizeChangeRegradesTheCurves()
		{
			// Without scaling, the outline stays 250 x 95 as the new sample 42, so size 40 grades
			// below it to a length of 235; undo must regrade it back to 250 x 95.
			PlugInHost.Run("J_ChangeSampleSize 42 Scale=Nope");
			Assert.Equal(235, Size(OutlineNode.GetCachedCurve("40")).X, 1);

			PlugInHost.Run("Undo");
			AssertSize(250, 95, OutlineNode.GetCachedCurve("40"));
		}

		[Fact]
		public void ATableSavedAsTemplateGeneratesTheSameSizesFromANewSampleMeasure()
		{
			var name = "grading-" + Guid.NewGuid();
			PlugInHost.Run("J_SaveTableTemplate " + name);
			// The file is found in the user templates folder through the table's own folder and
			// extension constants, and it is removed in finally whatever the outcome.
			var file = Path.Combine(Utility.AcquireDirFromUserFolder(GradeTable.TemplatesFolder, false), name + GradeTable.TemplatesExtension);
			try
			{
				Assert.True(File.Exists(file));
				// The same increments from a sample of 300 by 100 give lengths 284 to 316 in steps
				// of 8, and a size 42 width of 100 + 2 x 3 = 106.
				PlugInHost.Run("J_GenerateGradeTable TemplateName " + name + " SampleUpperLength 300 SampleUpperWidth 100 \"\"");

				Assert.Equal(new[] { "38", "39", "40", "41", "42" }, Proc.Table.Sizes.Select(s => s.Name));
				Assert.Equal(new[] { 284.0, 292, 300, 308, 316 }, Proc.Table.Sizes.Select(s => s.UpperLength));
				Assert.Equal(106, Proc.Table.GetSizeItem("42").UpperWidth, 6);
			}
			finally { File.Delete(file); }
		}

		[Fact]
		public void ThePanelShowsTheSizesAndSetsTheSampleSizeFromItsMenu()
		{
			// Toggled on here and toggled off again in finally, so later tests do not start with
			// the panel open.
			PlugInHost.Run("J_ToggleGradePanel");
			try
			{
				var panel = FenreRio.UX.GradeTablePanel.Instance;
				var grid = PlugInHost.Field<Eto.Forms.GridView>(panel, "m_tableView");
				Assert.Equal(new[] { "38", "39", "40", "41", "42" }, grid.DataStore.Cast<FenreRio.UX.GradeTablePanel.GradePanelSizeGridItem>().Select(i => i.SizeName));

				// Row 4 is size 42; the context menu item acts on the selected row.
				grid.SelectedRow = 4;
				var menu = PlugInHost.Field<Eto.Forms.ContextMenu>(panel, "m_contextMenu");
				menu.Items.OfType<Eto.Forms.ButtonMenuItem>().Single(i => i.Text == "Set as sample size").PerformClick();

				Assert.Equal("42", Proc.Table.SampleSizeName);
			}
			finally { PlugInHost.Run("J_ToggleGradePanel"); }
		}

	}

	/// <summary>Grade groups.</summary>
	public class GradeGroupTests : GradingBase
	{
		[Fact]
		public void ACurveInANewGroupGradesAsTheSampleSize()
		{
			// A new group maps each size to the sample, so 42 maps to 40, and a curve in the group
			// keeps the sample measure of 250 x 95 in every size.
			PlugInHost.Run("J_GradeGroupCreate Kids");
			var group = Assert.Single(Proc.Table.Groups);
			Assert.Equal("Kids", group.Name);
			Assert.Equal("40", group.GetMappedSize("42"));

			PlugInHost.Run("J_GradeGroupAssign Kids " + Outline + " \"\"");

			Assert.Equal("Kids", OutlineNode.GradeLikeGroup);
			AssertSize(250, 95, OutlineNode.GetCachedCurve("42"));
		}

		[Fact]
		public void ATakenGroupNameGetsANumberAndAssigningTheSameGroupAgainTakesTheCurveOut()
		{
			PlugInHost.Run("J_GradeGroupCreate Kids");
			PlugInHost.Run("J_GradeGroupCreate Kids");
			Assert.Equal(new[] { "Kids", "Kids 0" }, Proc.Table.Groups.Select(g => g.Name));

			PlugInHost.Run("J_GradeGroupAssign Kids " + Outline + " \"\"");
			// Assigning the same group a second time takes the curve out: its group name becomes
			// empty and size 42 grades to 266 x 101 again.
			PlugInHost.Run("J_GradeGroupAssign Kids " + Outline + " \"\"");

			Assert.Equal("", OutlineNode.GradeLikeGroup);
			AssertSize(266, 101, OutlineNode.GetCachedCurve("42"));
		}

		// Typed, the group commands ask in dialogs (a name, a list to pick from), answered from the line.
		[Fact]
		public void TypedGroupCommandsTakeTheirDialogAnswersFromTheLine()
		{
			PlugInHost.Run("_J_GradeGroupCreate Kids");
			PlugInHost.Run("_J_GradeGroupRename Kids Adults");
			Assert.Equal(new[] { "Adults" }, Proc.Table.Groups.Select(g => g.Name));
			PlugInHost.Run("_J_GradeGroupDelete Adults");
			Assert.Empty(Proc.Table.Groups);
		}

		// The panel's new-group button runs the command, whose edit box the user answers.
		[Fact]
		public void ThePanelsNewGroupButtonTakesTheNameTypedInItsEditBox()
		{
			PlugInHost.Run("J_ToggleGradePanel");
			try
			{
				// The button is read as a Control, and its click is simulated by invoking the
				// protected OnMouseUp through reflection, while WhileUser types the name into the
				// edit box that opens.
				var button = PlugInHost.Field<Eto.Forms.Control>(FenreRio.UX.GradeTablePanel.Instance, "m_newGroupBtn");
				PlugInHost.WhileUser(w => PlugInHost.TypeInEditBox(w, "Kids"), () =>
					typeof(Eto.Forms.Control).GetMethod("OnMouseUp", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
						.Invoke(button, new object[] { new Eto.Forms.MouseEventArgs(Eto.Forms.MouseButtons.Primary, Eto.Forms.Keys.None, Eto.Drawing.PointF.Empty) }));
			}
			finally { PlugInHost.Run("J_ToggleGradePanel"); }
			// Checked after finally has closed the panel again.
			Assert.Equal("Kids", Assert.Single(Proc.Table.Groups).Name);
		}
	}

	/// <summary>Grade centres.</summary>
	public class GradeCenterTests : GradingBase
	{
		[Fact]
		public void ACenterWithOverrideGradesItsCurveByItsOwnIncrement()
		{
			// The outline is selected first so that the new centre takes it, and its anchor rule
			// then names the centre.
			Doc.Objects.Select(Outline);
			PlugInHost.Run("J_GradeCenterCreate 0,0,0 IsOverride=Yes OverrideLength 100 OverrideWidth 50 OverrideIncX 10 OverrideIncY 0 \"\"");

			// The origin centre is picked by its position, leaving out the upper centre by name.
			var center = Proc.Centers.Single(c => c.Position.DistanceTo(Point3d.Origin) < 1e-9 && c.Name != GradeCenter.UpperCenterName);
			Assert.True(center.IsOverride);
			Assert.Equal(center.Name, OutlineNode.AnchorRule.Center);
			// two sizes up: (100 + 2 * 10) / 100 in length, 50 / 50 in width
			AssertSize(300, 95, OutlineNode.GetCachedCurve("42"));
		}

		[Fact]
		public void AnIntersectionCenterFollowsItsGradedLines()
		{
			var across = Doc.Objects.AddCurve(new LineCurve(new Point3d(20, 20, 0), new Point3d(80, 20, 0)));
			var up = Doc.Objects.AddCurve(new LineCurve(new Point3d(50, 0, 0), new Point3d(50, 60, 0)));
			// Both lines cross at 50,20 and are selected before the command runs.
			Doc.Objects.Select(across);
			Doc.Objects.Select(up);
			PlugInHost.Run("J_GradeCenterIntersection");

			var center = Assert.IsType<IntersectionGradeCenter>(Proc.Centers.Last());
			Assert.Equal(0, center.Position.DistanceTo(new Point3d(50, 20, 0)), 6);
			var upper = Proc.UpperCenter.Position;
			// The expected position is the crossing scaled away from the upper centre by the size
			// 42 ratios: 266 / 250 in x and 101 / 95 in y.
			var graded = new Point3d(upper.X + (50 - upper.X) * 266 / 250, upper.Y + (20 - upper.Y) * 101 / 95, 0);
			Assert.Equal(0, center.GetGradedPosition(Proc, "42").DistanceTo(graded), 6);
		}

		[Fact]
		public void DeletingACenterFreesItsCurvesKeepsTheOthersAndNeverTakesTheUpperCenter()
		{
			Doc.Objects.Select(Outline);
			PlugInHost.Run("J_GradeCenterCreate 0,0,0 IsOverride=Yes OverrideLength 100 OverrideWidth 50 OverrideIncX 10 OverrideIncY 0 \"\"");
			PlugInHost.Run("J_GradeCenterCreate 250,95,0 \"\"");
			// A second centre, without override, at the far corner; looking it up by position must
			// return the same object after the first centre is deleted.
			var other = Proc.GetCenter(new Point3d(250, 95, 0), true);

			PlugInHost.Run("J_GradeCenterDelete 0,0,0");

			Assert.Equal(2, Proc.Centers.Count);
			Assert.Same(other, Proc.GetCenter(new Point3d(250, 95, 0), true));
			// With its centre gone, the outline grades by the table again, to 266 x 101 at size
			// 42.
			Assert.True(string.IsNullOrEmpty(OutlineNode.AnchorRule.Center));
			AssertSize(266, 101, OutlineNode.GetCachedCurve("42"));

			var upper = Proc.UpperCenter;
			// Invariant formatting keeps a decimal point in the coordinates whatever the culture;
			// deleting at the upper centre must leave the centre, its list entry and its point
			// object in place.
			PlugInHost.Run(FormattableString.Invariant($"J_GradeCenterDelete {upper.Position.X},{upper.Position.Y},0"));
			Assert.Same(upper, Proc.UpperCenter);
			Assert.Contains(upper, Proc.Centers);
			Assert.NotNull(Doc.Objects.FindId(upper.PointId));
		}

		[Fact]
		public void TransferringOntoTheCentreOfACurveAndItsUndoRegradeTheCurve()
		{
			Doc.Objects.Select(Outline);
			PlugInHost.Run("J_GradeCenterCreate 0,0,0 IsOverride=Yes OverrideLength 100 OverrideWidth 50 OverrideIncX 10 OverrideIncY 0 \"\"");
			Doc.Objects.UnselectAll();
			// Created with nothing selected, so the outline stays on the override centre and
			// grades to 300 x 95.
			PlugInHost.Run("J_GradeCenterCreate 250,0,0 \"\"");
			AssertSize(300, 95, OutlineNode.GetCachedCurve("42"));

			// After the transfer between the centres at 250,0 and 0,0, the outline no longer
			// grades by the override, so size 42 is 266 x 101; undo brings back 300 x 95.
			PlugInHost.Run("J_GradeCenterTransfer 250,0,0 0,0,0");
			AssertSize(266, 101, OutlineNode.GetCachedCurve("42"));

			PlugInHost.Run("Undo");
			AssertSize(300, 95, OutlineNode.GetCachedCurve("42"));
		}
	}

	/// <summary>Anchoring and grade rules.</summary>
	public class AnchorTests : GradingBase
	{
		[Fact]
		public void AnchorBaseLineInLengthOnlyGradesTheLength()
		{
			var upper = Proc.UpperCenter.Position;
			// Anchored at the upper centre in AnchorX mode, the outline grades in length only: 266
			// long, with its width kept at 95.
			PlugInHost.Run(FormattableString.Invariant($"J_AnchorBaseLine {Outline} \"\" {upper.X},{upper.Y},0 Mode AnchorX \"\""));

			var rule = Assert.IsType<SimpleAnchorRule>(OutlineNode.AnchorRule);
			Assert.Equal(GradeCenter.UpperCenterName, rule.Center);
			Assert.Equal(AnchorMode.AnchorX, rule.Mode);
			AssertSize(266, 95, OutlineNode.GetCachedCurve("42"));
		}

		[Fact]
		public void LockBaseLineKeepsTheDistanceToTheDrivingLineInEverySize()
		{
			var line = Doc.Objects.AddCurve(new LineCurve(new Point3d(20, 40, 0), new Point3d(40, 40, 0)));
			var lineNode = (BaseCurveNode)NodeRegistry.AcquireNode(Doc, Doc.Objects.FindId(line));
			// The line is 20 long and 40 above the bottom edge, and it is locked at 20,40 to the
			// outline at 0,40, a distance of 20.
			PlugInHost.Run("J_LockBaseLine " + line + " 20,40,0 " + Outline + " 0,40,0");

			var rule = Assert.IsType<LockDistanceAnchorRule>(lineNode.AnchorRule);
			Curve drive = OutlineNode.GetCachedCurve("42"), locked = lineNode.GetCachedCurve("42");
			// Anchor point 0 lies on the driving outline and point 1 on the locked line; each
			// normalized parameter is mapped into its own curve's domain at size 42.
			var drivePoint = drive.PointAt(drive.Domain.ParameterAt(rule.AnchorPoints[0].NormalParam));
			var lockedPoint = locked.PointAt(locked.Domain.ParameterAt(rule.AnchorPoints[1].NormalParam));
			Assert.Equal(20, drivePoint.DistanceTo(lockedPoint), 6);
			// The locked line is still graded in length: 20 x 266 / 250 = 21.28.
			Assert.Equal(20 * 266 / 250.0, locked.GetLength(), 6);
		}
	}

	/// <summary>Graded output.</summary>
	public class GradedOutputTests : GradingBase
	{
		[Fact]
		public void PinnedSizeIsBakedIntoTheModel()
		{
			PlugInHost.Run("J_ShowGradeCurve PinCurves=Yes 42");
			// Only pinned sizes are baked; the curves land in a group whose name ends in [42],
			// each with the size 42 measure.
			PlugInHost.Run("J_AddGradingToModel 0,0,0 0,200,0");

			var group = Doc.Groups.Cast<Rhino.DocObjects.Group>().Last(g => g.Name != null && g.Name.EndsWith("[42]"));
			var baked = Doc.Groups.GroupMembers(group.Index).Select(o => o.Geometry).OfType<Curve>().ToList();
			Assert.NotEmpty(baked);
			Assert.All(baked, c => AssertSize(266, 101, c));
		}

		[Fact]
		public void StackingAtACornerLaysEverySizeOnItUntilTheStackEnds()
		{
			// a line pinned once then deleted, and a table deleted and made again, come before
			var line = Doc.Objects.AddCurve(new LineCurve(new Point3d(20, 40, 0), new Point3d(40, 40, 0)));
			NodeRegistry.AcquireNode(Doc, Doc.Objects.FindId(line));
			PlugInHost.Run("J_ShowGradeCurve PinCurves=Yes 42");
			Doc.Objects.Select(line);
			PlugInHost.Run("Delete");
			PlugInHost.Run("J_DeleteGradeTable");
			GenerateTable(38, 42);

			// Position of size 42 before stacking, compared once the stack ends.
			var unstacked = OutlineNode.GetCachedCurve("42").GetBoundingBox(true).Min;
			// Pinning 38 and 42 together must not fail after the deleted line and the regenerated
			// table.
			Assert.DoesNotContain("error", PlugInHost.Run("J_ShowGradeCurve PinCurves=Yes 38|42"));

			// Stacking at the origin puts each pinned size's lower bounding-box corner on 0,0,0,
			// while each size keeps its own measure.
			PlugInHost.Run("J_GradeCenterStack 0,0,0 500,500,0");
			foreach (var size in new[] { "38", "42" })
				Assert.Equal(0, OutlineNode.GetCachedCurve(size).GetBoundingBox(true).Min.DistanceTo(Point3d.Origin), 6);
			AssertSize(266, 101, OutlineNode.GetCachedCurve("42"));

			PlugInHost.Run("J_GradeCenterEndStack");
			// Ending the stack returns size 42 to where it was before.
			Assert.Equal(0, OutlineNode.GetCachedCurve("42").GetBoundingBox(true).Min.DistanceTo(unstacked), 6);
		}

		[Fact]
		public void NothingIsBakedWithoutPinnedCurves()
		{
			// Shown without PinCurves, so baking must report that nothing is pinned and leave the
			// object count unchanged.
			PlugInHost.Run("J_ShowGradeCurve 42");
			var count = Doc.Objects.Count();

			var output = PlugInHost.Run("J_AddGradingToModel 0,0,0 0,200,0");

			Assert.Contains("There are no pinned curves to add", output);
			Assert.Equal(count, Doc.Objects.Count());
		}
	}

	/// <summary>Grading files (.jgt).</summary>
	public class GradingFileTests : GradingBase
	{
		[Fact]
		public void SavedTableLoadsBack()
		{
			var file = Path.Combine(Path.GetTempPath(), "grading-" + Guid.NewGuid() + ".jgt");
			try
			{
				PlugInHost.Run("J_SaveGradingInfo \"" + file + "\"");
				Assert.True(new FileInfo(file).Length > 0);
				// A narrower three-size table, so the loaded table can be recognised by its five
				// sizes.
				GenerateTable(39, 41);
				Assert.Equal(3, Proc.Table.Sizes.Count);

				PlugInHost.Run("J_LoadGradingInfo \"" + file + "\"");

				Assert.Equal(new[] { "38", "39", "40", "41", "42" }, Proc.Table.Sizes.Select(s => s.Name));
				Assert.Equal(266, Proc.Table.GetSizeItem("42").UpperLength, 6);
			}
			finally { File.Delete(file); }
		}

		// Saving a smaller table over a file leaves no bytes of the old one.
		[Fact]
		public void SavingOverALongerFileWritesTheSameBytesAsANewFile()
		{
			var file = Path.Combine(Path.GetTempPath(), "grading-" + Guid.NewGuid() + ".jgt");
			var fresh = Path.Combine(Path.GetTempPath(), "grading-" + Guid.NewGuid() + ".jgt");
			try
			{
				PlugInHost.Run("J_SaveGradingInfo \"" + file + "\"");
				GenerateTable(39, 41);
				PlugInHost.Run("J_SaveGradingInfo \"" + file + "\"");
				// The same three-size table written to a new file gives the expected bytes; equal
				// arrays mean the overwrite left nothing of the longer five-size file.
				PlugInHost.Run("J_SaveGradingInfo \"" + fresh + "\"");
				Assert.Equal(File.ReadAllBytes(fresh), File.ReadAllBytes(file));
			}
			finally { File.Delete(file); File.Delete(fresh); }
		}

		[Fact]
		public void LoadingATableAloneRegradesTheCurves()
		{
			var file = Path.Combine(Path.GetTempPath(), "grading-" + Guid.NewGuid() + ".jgt");
			try
			{
				PlugInHost.Run("J_SaveGradingInfo \"" + file + "\"");
				// A length step of 10 instead of 8 makes size 41 260 long; loading the saved table
				// alone must regrade it back to 258.
				PlugInHost.Run("J_GenerateGradeTable SampleSize 40 Increase 1 MinSize 38 MaxSize 42 SampleUpperLength 250 SampleUpperWidth 95 UpperLengthInc 10 UpperWidthInc 3 \"\"");
				AssertSize(260, 98, OutlineNode.GetCachedCurve("41"));

				PlugInHost.Run("J_LoadGradingInfo \"" + file + "\"");

				AssertSize(258, 98, OutlineNode.GetCachedCurve("41"));
			}
			finally { File.Delete(file); }
		}

		[Fact]
		public void LoadingWithCentersBringsBackTheSavedCentersAndFreesTheCurves()
		{
			var file = Path.Combine(Path.GetTempPath(), "grading-" + Guid.NewGuid() + ".jgt");
			try
			{
				// Made with nothing selected, before the save, so the file holds this override
				// centre besides the upper one.
				PlugInHost.Run("J_GradeCenterCreate 0,0,0 IsOverride=Yes OverrideLength 100 OverrideWidth 50 OverrideIncX 10 OverrideIncY 0 \"\"");
				var saved = Proc.Centers.Single(c => c.IsOverride).Name;
				PlugInHost.Run("J_SaveGradingInfo \"" + file + "\"");
				Doc.Objects.Select(Outline);
				// The outline is then put on a new centre at 10,10, making three centres counting
				// the upper one.
				PlugInHost.Run("J_GradeCenterCreate 10,10,0 \"\"");
				Assert.Equal(3, Proc.Centers.Count);
				Assert.False(string.IsNullOrEmpty(OutlineNode.AnchorRule.Center));

				// LoadCenters=Yes brings back the two saved centres; the outline's centre is gone,
				// so it grades by the table again.
				PlugInHost.Run("J_LoadGradingInfo LoadCenters=Yes \"" + file + "\"");

				var center = Proc.Centers.Single(c => c.IsOverride);
				Assert.Equal(saved, center.Name);
				Assert.Equal(0, center.Position.DistanceTo(Point3d.Origin), 9);
				Assert.Equal(2, Proc.Centers.Count);
				Assert.True(string.IsNullOrEmpty(OutlineNode.AnchorRule.Center));
				AssertSize(266, 101, OutlineNode.GetCachedCurve("42"));
			}
			finally { File.Delete(file); }
		}

		// Typed, the file dialogs take the file from the line, and "No" answers the question about centres.
		[Fact]
		public void TypedSaveAndLoadTakeTheFileAndTheCentresAnswerFromTheLine()
		{
			var file = Path.Combine(Path.GetTempPath(), "grading-" + Guid.NewGuid() + ".jgt");
			try
			{
				PlugInHost.Run("_J_SaveGradingInfo \"" + file + "\"");
				GenerateTable(39, 41);
				PlugInHost.Run("J_GradeCenterCreate 10,10,0 \"\"");
				var centers = Proc.Centers.Count;

				// The trailing No answers the centres question, so the five sizes come back while
				// the extra centre stays.
				PlugInHost.Run("_J_LoadGradingInfo \"" + file + "\" No");

				Assert.Equal(new[] { "38", "39", "40", "41", "42" }, Proc.Table.Sizes.Select(s => s.Name));
				Assert.Equal(centers, Proc.Centers.Count);
			}
			finally { File.Delete(file); }
		}
	}
}
