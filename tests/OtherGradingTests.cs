/*
 * Runs the plug-in's grading commands through the host's command line against GradingBase's
 * outline and grade processor, then checks the size table, group mappings, centres and the cached
 * graded curve of size 42. Each test starts from the fixture's state: the constructor notes how
 * many parts the document holds, and Dispose trims the parts back to that count before the base
 * teardown. Panel tests open the grade panel with its toggle command and close it again in a
 * finally block. They drive the panel's Eto controls through private fields fetched by name, or by
 * calling Eto callbacks directly. Dialogs that a command opens are answered by a callback handed
 * to PlugInHost.WhileUser or PlugInHost.Run.
 */
using System;
using System.Linq;
using Eto.Forms;
using IxdeTo;
using IxdeTo.Grade;
using IxdeTo.Parts;
using Rhino.Geometry;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Grade table and sizes, grade groups, grade centres: the commands GradingTests does not run,
	/// on its 250 x 95 outline with sizes 38 to 42 (sample 40).
	/// </summary>
	public class OtherGradingTests : GradingBase, IDisposable
	{
		readonly PartManager m_parts;
		/// <summary>
		/// Part count at construction; Dispose removes every part beyond it, so parts made by
		/// SolePart or J_PartCreate do not carry into later tests.
		/// </summary>
		readonly int m_partsBefore;

		public OtherGradingTests()
		{
			m_parts = PartManager.AcquireFromDoc(Doc);
			m_partsBefore = m_parts.Count;
		}

		/// <summary>
		/// Removes parts from the end until the count is back to the constructor's, which relies on
		/// parts made during a test being appended. The class lists IDisposable again, so xUnit's
		/// IDisposable.Dispose call maps to this method rather than the base's.
		/// </summary>
		public new void Dispose()
		{
			while (m_parts.Count > m_partsBefore) m_parts.RemoveAt(m_parts.Count - 1);
			// The parts go first, while the base's document and processor are still in place.
			base.Dispose();
		}

		/// <summary>
		/// Names in table order, so assertions check both the membership and the order of sizes.
		/// </summary>
		string[] SizeNames => Proc.Table.Sizes.Select(s => s.Name).ToArray();


		/// <summary>The outline's boundary made a sole part, so it counts for the sole.</summary>
		void SolePart()
		{
			// Single throws unless exactly one active boundary descends from the fixture's
			// outline.
			var boundary = NodeRegistry.GetAllActiveCastTo<BoundaryNode>(Doc).Single(b => b.GatherAncestors().Any(a => a.RhinoId == Outline));
			// J_PartCreate acts on the selection, so the boundary is selected first and unselected
			// after, leaving later commands with no selection.
			Doc.Objects.Select(boundary.RhinoId);
			PlugInHost.Run("J_PartCreate Type Sole SolePart");
			Doc.Objects.UnselectAll();
			// Once it is a sole part, the boundary no longer counts as upper.
			Assert.False(boundary.IsUpper);
		}

		[Fact]
		public void DeletedSizesLeaveTheTableAndItsGroupsUntilUndoButTheSampleStays()
		{
			// A group is created so that the deletion can be seen in its mapping as well as in the
			// table.
			PlugInHost.Run("J_GradeGroupCreate Kids");

			// In table order 38 to 42, indices 4 and 0 are 42 and 38, the two ends, which leaves
			// 39, 40 and 41.
			PlugInHost.Run("J_DeleteGradingSize 2 4 0");
			Assert.Equal(new[] { "39", "40", "41" }, SizeNames);
			Assert.Equal(new[] { "39", "40", "41" }, Proc.Table.Groups[0].MappingKeys.OrderBy(k => k));

			// Undo restores the two sizes and the group's mapping of 42 onto the sample 40.
			PlugInHost.Run("Undo");
			Assert.Equal(new[] { "38", "39", "40", "41", "42" }, SizeNames);
			Assert.Equal("40", Proc.Table.Groups[0].GetMappedSize("42"));

			// Index 2 is 40, the sample, so the command refuses and all five sizes stay.
			Assert.Contains("Can't delete sample size", PlugInHost.Run("J_DeleteGradingSize 1 2"));
			Assert.Equal(5, Proc.Table.Sizes.Count);
		}

		[Fact]
		public void RenamingTheSampleSizeCarriesTheSampleAndGroupMappingsButNotOntoATakenName()
		{
			PlugInHost.Run("J_GradeGroupCreate Kids");

			// Renaming the sample carries the sample name and the group mapping that pointed at
			// 40.
			PlugInHost.Run("J_RenameGradingSize 40 M");
			Assert.Equal(new[] { "38", "39", "M", "41", "42" }, SizeNames);
			Assert.Equal("M", Proc.Table.SampleSizeName);
			Assert.Equal("M", Proc.Table.Groups[0].GetMappedSize("42"));
			// Size 42 is two steps above the sample, so with increments of 8 and 3 the curve
			// measures 250 + 16 = 266 by 95 + 6 = 101.
			AssertSize(266, 101, OutlineNode.GetCachedCurve("42"));

			// 41 is taken, so the rename is refused and the order is unchanged.
			PlugInHost.Run("J_RenameGradingSize 39 41");
			Assert.Equal(new[] { "38", "39", "M", "41", "42" }, SizeNames);
		}

		[Fact]
		public void ThePanelMenuAddsASizeBeforeAndAfterTheSelectedRow()
		{
			PlugInHost.Run("J_ToggleGradePanel");
			try
			{
				var panel = FenreRio.UX.GradeTablePanel.Instance;
				var grid = PlugInHost.Field<GridView>(panel, "m_tableView");
				var menu = PlugInHost.Field<ContextMenu>(panel, "m_contextMenu");
				// each entry opens the add-size dialog, where the user types the new size's name
				void Click(int row, string item, string name)
				{
					// Stands in for the user in the add-size dialog: it types the name into the
					// private text box and presses OK.
					Action<Window> user = w =>
					{
						PlugInHost.Field<TextBox>(w, "m_text").Text = name;
						PlugInHost.Field<Button>(w, "m_okBtn").PerformClick();
					};
					// The menu items act on the selected row, so the row is set before the click.
					grid.SelectedRow = row;
					PlugInHost.WhileUser(user, () => menu.Items.OfType<ButtonMenuItem>().Single(i => i.Text == item).PerformClick());
				}
				// Row 2 is 40, so 39.5 goes in before it.
				Click(2, "Add size before", "39.5");
				// After the first insert the rows are 38, 39, 39.5, 40, so row 3 is still 40 and
				// 40.5 follows it.
				Click(3, "Add size after", "40.5");

				var names = new[] { "38", "39", "39.5", "40", "40.5", "41", "42" };
				Assert.Equal(names, SizeNames);
				// The grid's rows must be refreshed to match the table, not just the table itself.
				Assert.Equal(names, grid.DataStore.Cast<FenreRio.UX.GradeTablePanel.GradePanelSizeGridItem>().Select(i => i.SizeName));
				Assert.Equal("40", Proc.Table.SampleSizeName);
			}
			finally { PlugInHost.Run("J_ToggleGradePanel"); }
		}

		[Fact]
		public void TypingInThePanelsNameAndCodeCellsRenamesTheSizeAndSetsItsCode()
		{
			PlugInHost.Run("J_ToggleGradePanel");
			try
			{
				var grid = PlugInHost.Field<GridView>(FenreRio.UX.GradeTablePanel.Instance, "m_tableView");
				// the grid puts the cell's box on the row, the user types into it, then leaves the cell
				void Type(int row, int column, string text)
				{
					// The row's data item, which the cell binds to in the same way the grid's own
					// editing does.
					var item = grid.DataStore.Cast<object>().ElementAt(row);
					var cell = (CustomCell)grid.Columns[column].DataCell;
					var cellCallback = (CustomCell.ICallback)((Eto.ICallbackSource)cell).Callback;
					var args = new CellEventArgs(grid, cell, row, column, item, CellStates.Editing, null);
					// The name and code columns are custom cells whose editor is a TextBox.
					var box = (TextBox)cellCallback.OnCreateCell(cell, args);
					cellCallback.OnConfigureCell(cell, args, box);
					box.Text = text;
					((Control.ICallback)((Eto.ICallbackSource)box).Callback).OnKeyUp(box, new KeyEventArgs(Keys.L, KeyEventType.KeyUp));
					((Grid.ICallback)((Eto.ICallbackSource)grid).Callback).OnCellEdited(grid, new GridViewCellEventArgs(grid.Columns[column], row, column, item));
				}
				// Row 4, column 0 is the name of 42.
				Type(4, 0, "XL");
				// Column 1 holds the code, so 38 keeps its name and takes S38.
				Type(0, 1, "S38");

				Assert.Equal(new[] { "38", "39", "40", "41", "XL" }, SizeNames);
				Assert.Equal("S38", Proc.Table.Sizes[0].Code);

				// an empty name is refused by the rename: the row shows the size's name again and takes a code
				Type(1, 0, "");
				Type(1, 1, "S39");
				// After the refused rename the row shows 39 again, and the code edit on the same
				// row still applies.
				Assert.Equal("39", grid.DataStore.Cast<FenreRio.UX.GradeTablePanel.GradePanelSizeGridItem>().ElementAt(1).SizeName);
				Assert.Equal("S39", Proc.Table.GetSizeItem("39").Code);
			}
			finally { PlugInHost.Run("J_ToggleGradePanel"); }
		}

		// The panel's delete-group button runs the command, whose list box the user answers by choosing the group.
		[Fact]
		public void ThePanelsDeleteGroupButtonDeletesTheGroupChosenInItsListBox()
		{
			PlugInHost.Run("J_GradeGroupCreate Kids");
			PlugInHost.Run("J_GradeGroupCreate Adults");
			PlugInHost.Run("J_ToggleGradePanel");
			try
			{
				// OnMouseUp is protected on Control, so the test invokes it by reflection to press
				// the button as a mouse release would.
				var button = PlugInHost.Field<Control>(FenreRio.UX.GradeTablePanel.Instance, "m_groupDeleteBtn");
				PlugInHost.WhileUser(w =>
				{
					// The delete dialog has one list box and one button; choosing Kids and
					// pressing the button deletes that group.
					w.Children.OfType<ListBox>().Single().SelectedValue = "Kids";
					w.Children.OfType<Button>().Single().PerformClick();
				}, () => typeof(Control).GetMethod("OnMouseUp", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
					.Invoke(button, new object[] { new MouseEventArgs(MouseButtons.Primary, Keys.None, Eto.Drawing.PointF.Empty) }));
			}
			finally { PlugInHost.Run("J_ToggleGradePanel"); }
			// Checked after the panel is closed, in case closing it had changed the groups.
			Assert.Equal("Adults", Assert.Single(Proc.Table.Groups).Name);
		}

		[Fact]
		public void RenamingAGroupOntoATakenNameNumbersItAndItsCurvesFollow()
		{
			PlugInHost.Run("J_GradeGroupCreate Kids");
			PlugInHost.Run("J_GradeGroupCreate Adults");
			// The trailing empty argument ends the command's input.
			PlugInHost.Run("J_GradeGroupAssign Kids " + Outline + " \"\"");

			// Adults is taken, so Kids is renamed with a number added and keeps its place first in
			// the list.
			PlugInHost.Run("J_GradeGroupRename Kids Adults");

			Assert.Equal(new[] { "Adults 0", "Adults" }, Proc.Table.Groups.Select(g => g.Name));
			// The outline's group reference follows the rename.
			Assert.Equal("Adults 0", OutlineNode.GradeLikeGroup);
			// The group maps 42 onto the sample 40, so the outline graded like it keeps 250 by 95.
			AssertSize(250, 95, OutlineNode.GetCachedCurve("42"));
		}

		[Fact]
		public void APartIsAssignedToAGroupOnlyWhenOneExistsAndTheInputIsEnded()
		{
			Doc.Objects.Select(Outline);
			PlugInHost.Run("J_PartCreate Front");
			Doc.Objects.UnselectAll();
			// Assigning is refused while no grading group exists.
			Assert.Contains("There is no grading group", PlugInHost.Run("J_GradeGroupPartAssign Front Kids \"\""));

			PlugInHost.Run("J_GradeGroupCreate Kids");
			// Without the empty argument that ends the input, nothing is assigned.
			PlugInHost.Run("J_GradeGroupPartAssign Front Kids");
			Assert.Equal("", OutlineNode.GradeLikeGroup);

			PlugInHost.Run("J_GradeGroupPartAssign Front Kids \"\"");
			Assert.Equal("Kids", OutlineNode.GradeLikeGroup);
			// Graded like Kids, size 42 maps to the sample and keeps its sample measure.
			AssertSize(250, 95, OutlineNode.GetCachedCurve("42"));
		}

		[Fact]
		public void EditingACenterSetsItsOverrideButTheUpperCenterIsRefused()
		{
			Doc.Objects.Select(Outline);
			// A plain centre grades the selected outline with the default increments, hence 266 by
			// 101.
			PlugInHost.Run("J_GradeCenterCreate 0,0,0 \"\"");
			AssertSize(266, 101, OutlineNode.GetCachedCurve("42"));

			// The sample length of 100 becomes 120 at size 42 (two steps of 10), and the width of
			// 50 stays put. 300 by 95 matches 250 × 1.2 and 95 × 1.
			PlugInHost.Run("J_GradeCenterEdit 0,0,0 IsOverride=Yes OverrideLength 100 OverrideWidth 50 OverrideIncX 10 OverrideIncY 0 \"\"");
			Assert.True(Proc.GetCenter(Point3d.Origin, false).IsOverride);
			AssertSize(300, 95, OutlineNode.GetCachedCurve("42"));
			PlugInHost.Run("Undo");
			AssertSize(266, 101, OutlineNode.GetCachedCurve("42"));

			var upper = Proc.UpperCenter.Position;
			// The invariant format keeps a dot as the decimal separator in the typed point.
			var output = PlugInHost.Run(FormattableString.Invariant($"J_GradeCenterEdit {upper.X},{upper.Y},0 IsOverride=Yes \"\""));
			Assert.Contains("Upper and sole centers cannot be edited", output);
			// The refusal leaves the upper centre unchanged.
			Assert.False(Proc.UpperCenter.IsOverride);
			Assert.False(GradeProcessor.ShowDuringAssignment); // the centres shown for the pick are hidden again
		}

		[Fact]
		public void TransferringAnOverriddenCenterCarriesItsSampleMeasure()
		{
			Doc.Objects.Select(Outline);
			// The overridden centre is created with the outline selected, so the outline is
			// assigned to it.
			PlugInHost.Run("J_GradeCenterCreate 0,0,0 IsOverride=Yes OverrideLength 100 OverrideWidth 50 OverrideIncX 10 OverrideIncY 0 \"\"");
			Doc.Objects.UnselectAll();
			// The second centre is created with nothing selected, so it starts with no curves.
			PlugInHost.Run("J_GradeCenterCreate 250,0,0 \"\"");

			// Recorded before the transfer, which changes the snap settings for its picks and must
			// put them back.
			var snapModes = Rhino.ApplicationSettings.ModelAidSettings.OsnapModes;

			PlugInHost.Run("J_GradeCenterTransfer 0,0,0 250,0,0");

			// The outline is now anchored on the target centre.
			Assert.Equal(Proc.GetCenter(new Point3d(250, 0, 0)).Name, OutlineNode.AnchorRule.Center);
			// The target grades like the source did, so the source's override measure went with
			// the outline.
			AssertSize(300, 95, OutlineNode.GetCachedCurve("42"));
			// the centres shown and the point snap set for the picks are put back after a transfer and after a miss
			Assert.False(GradeProcessor.ShowDuringAssignment);
			Assert.Equal(snapModes, Rhino.ApplicationSettings.ModelAidSettings.OsnapModes);
			Assert.DoesNotContain("target", PlugInHost.Run("J_GradeCenterTransfer 100,100,0")); // no centre there: it fails at the first pick
			Assert.False(GradeProcessor.ShowDuringAssignment);
			Assert.Equal(snapModes, Rhino.ApplicationSettings.ModelAidSettings.OsnapModes);
		}

		[Fact]
		public void ACenterAtADistanceAlongACurveFollowsTheGradedCurve()
		{
			PlugInHost.Run("J_GradeCenterDistance " + Outline + " 125,0,0");

			var center = Assert.IsType<IntersectionGradeCenter>(Proc.Centers.Last());
			Assert.Equal(0, center.Position.DistanceTo(new Point3d(125, 0, 0)), 6);
			// The sample measure is the outline's full 250 by 95.
			Assert.Equal(new Point2d(250, 95), center.SampleSizeDimension);
			// The increments are 8 and 3 per size. Size 42 grows the height by 6, so the bottom
			// edge, 47.5 below the upper centre, moves 3 down to y = -3.
			Assert.Equal(new Point2d(8, 3), center.Increment);
			// on the bottom edge of size 42, graded about the upper centre at (125, 47.5)
			Assert.Equal(-3, center.GetGradedPosition(Proc, "42").Y, 6);
		}

		[Fact]
		public void AnAreaWithAHalfSeparatorGradesItsCurveHalfway()
		{
			// One separator at scaling 0.5, picked at 125,50.
			PlugInHost.Run("J_GradeAreaCreate " + Outline + " \"\" 0.5 125,50,0 \"\"");

			var area = Assert.IsType<AoEGradeCenter>(Proc.GetCenter(OutlineNode.AnchorRule.Center));
			Assert.IsType<AoEAnchorRule>(OutlineNode.AnchorRule);
			var separator = Assert.Single(area.GetSeparatorCenters());
			Assert.Equal(area.Name, separator.MasterCenterName);
			Assert.Equal(0.5, area.GetSeparatorScaling(separator));
			// the curve is resampled between its anchors, so the sizes hold to the unit
			var size = Size(OutlineNode.GetCachedCurve("42"));
			// Half the full growth: 250 + 16 × 0.5 = 258 and 95 + 6 × 0.5 = 98.
			Assert.Equal(258, size.X, 0);
			Assert.Equal(98, size.Y, 0);
		}

		[Fact]
		public void AnAreaWithTwoSeparatorsGradesTheCurveBetweenThem()
		{
			// the outline lies wholly in the strip between the two separators, so it is graded halfway
			PlugInHost.Run("J_GradeAreaCreate " + Outline + " \"\" 0.5 125,-2,0 0.5 125,97,0 \"\"");

			var area = Assert.IsType<AoEGradeCenter>(Proc.GetCenter(OutlineNode.AnchorRule.Center));
			Assert.Equal(2, area.GetSeparatorCenters().Count);
			var size = Size(OutlineNode.GetCachedCurve("42"));
			Assert.Equal(258, size.X, 0);
			Assert.Equal(98, size.Y, 0);
		}

		// Turned horizontal, the two separators would share x = 125: the area keeps its orientation and both separators.
		[Fact]
		public void AnAreaWhoseSeparatorsShareTheOtherCoordinateKeepsItsOrientation()
		{
			var output = PlugInHost.Run("J_GradeAreaCreate " + Outline + " \"\" 0.5 125,-2,0 0.5 125,97,0 Orientation=Horizontal \"\"");

			var area = Assert.IsType<AoEGradeCenter>(Proc.GetCenter(OutlineNode.AnchorRule.Center));
			// The command's output is passed as the failure message.
			Assert.True(area.IsVertical, output);
			Assert.Equal(2, area.GetSeparatorCenters().Count);
		}

		[Fact]
		public void ManagingCentersSelectsTheCurvesOfTheChosenCenter()
		{
			// A second curve at y = 40, registered as a node so that a centre can be made on it.
			var line = Doc.Objects.AddCurve(new LineCurve(new Point3d(20, 40, 0), new Point3d(40, 40, 0)));
			NodeRegistry.AcquireNode(Doc, Doc.Objects.FindId(line));
			Doc.Objects.Select(line);
			// The centre at the line's midpoint takes the selected line, not the outline.
			PlugInHost.Run("J_GradeCenterCreate 30,40,0 \"\"");
			Doc.Objects.UnselectAll();
			string[] listed = null;

			// the dialog opens on the upper centre: it lists the curves of no other centre
			PlugInHost.Run("J_ManageGradeCenters", w =>
			{
				listed = PlugInHost.Field<ListBox>(w, "m_curvesListBox").Items.Select(i => i.Text).ToArray();
				w.Children.OfType<Button>().Single(b => b.Text == "Select curve").PerformClick();
			});

			// The upper centre's list holds one curve, the outline.
			Assert.Single(listed);
			Assert.Equal(new[] { Outline }, Doc.Objects.GetSelectedObjects(false, false).Select(o => o.Id));
		}

		[Fact]
		public void PromotingACenterToSoleNeedsASolePartAndNoSoleCenterAndNotTheUpperCenter()
		{
			// The increments of 5 and 2 are what the promoted sole centre will grade with.
			PlugInHost.Run("J_GradeCenterCreate 10,10,0 OverrideIncX 5 OverrideIncY 2 \"\"");
			Assert.Contains("There are no object assigned to the sole", PlugInHost.Run("J_PromoteSoleCenter 10,10,0"));
			SolePart();
			var upper = Proc.UpperCenter.Position;
			Assert.Contains("Promoting an upper center to sole center is impossible",
				PlugInHost.Run(FormattableString.Invariant($"J_PromoteSoleCenter {upper.X},{upper.Y},0")));
			// Both refusals leave no sole centre.
			Assert.Null(Proc.SoleCenter);

			PlugInHost.Run("J_PromoteSoleCenter 10,10,0");

			Assert.Equal(GradeCenter.SoleCenterName, Proc.SoleCenter.Name);
			Assert.Equal(0, Proc.SoleCenter.Position.DistanceTo(new Point3d(10, 10, 0)), 9);
			// the sole part measures the sample size; the centre's increments grade it
			var size = Proc.Table.GetSizeItem("42");
			// Two steps from the sample: 250 + 2 × 5 = 260 and 95 + 2 × 2 = 99.
			Assert.Equal(260, size.SoleLength, 6);
			Assert.Equal(99, size.SoleWidth, 6);
			// A second promotion is refused once a sole centre exists.
			Assert.Contains("A sole grading center exists already!", PlugInHost.Run("J_PromoteSoleCenter 10,10,0"));
		}

		[Fact]
		public void ASoleCenterIsCreatedWithTheUpperIncreaseAndUndoneAgain()
		{
			SolePart();

			PlugInHost.Run("J_CreatePromoteSoleCenter 10,10,0");

			var sole = Proc.SoleCenter;
			Assert.Equal(0, sole.Position.DistanceTo(new Point3d(10, 10, 0)), 9);
			// The new sole centre copies the upper centre's increments and measures the sole part
			// at the sample.
			Assert.Equal(new Point2d(8, 3), sole.Increment);
			Assert.Equal(new Point2d(250, 95), sole.SampleSizeDimension);

			PlugInHost.Run("Undo");
			// Undo removes the sole centre entirely.
			Assert.Null(Proc.SoleCenter);
		}
	}
}
