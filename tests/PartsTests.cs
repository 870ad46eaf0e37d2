using System;
using System.IO;
using System.Linq;
using IxdeTo;
using IxdeTo.Grade;
using IxdeTo.Parts;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace Tests
{
	/// <summary>Auto parts, categories, chain-up nodes, print boxes, master, preview, graded info, assessment finalizing, hardware id.</summary>
	public class PartsTests : IDisposable
	{
		readonly RhinoDoc m_doc = PlugInHost.Begin();
		readonly PartManager m_parts;
		readonly Guid[] m_before;

		public PartsTests()
		{
			m_parts = PartManager.AcquireFromDoc(m_doc);
			m_before = PartsPattern.Start(m_doc, m_parts);
		}

		public void Dispose()
		{
			PlugInHost.Run("J_DeleteGradeTable");
			GradeProcessor.Clear(m_doc);
			PartsPattern.Clean(m_doc, m_parts, m_before);
			PartManager.StoreAutoPart(FenreRio.FenreRio.Instance.Settings);
		}

		/// <summary>
		/// Nodes made during this test that still have an object in the document.
		/// </summary>
		System.Collections.Generic.List<T> New<T>() where T : PatternNode =>
			NodeRegistry.GetAllActiveCastTo<T>(m_doc).Where(n => !m_before.Contains(n.RhinoId) && m_doc.Objects.FindId(n.RhinoId) != null).ToList();

		/// <summary>Front (0,0 100 x 50) with a notch on its outline moved into it.</summary>
		(PatternPart Front, NotchNode Notch) FrontWithNotch()
		{
			var front = PartsPattern.Part(m_doc, "Front", 0, 0, 100, 50);
			var boundary = (BoundaryNode)front.Nodes[0];
			// A V notch, 2 wide and 3 high, placed 5 from the start of the source curve of Front's
			// boundary.
			PlugInHost.Run($"J_NotchCreate {boundary.GatherAncestors()[0].RhinoId} Sort=Distance Shape=V Width=2 Height=3 \"\" Distance=5 Hook=FromStart \"\"");
			m_doc.Objects.UnselectAll();
			var notch = New<NotchNode>().Single();
			PlugInHost.Run("J_PartActivateFromObject " + boundary.RhinoId + " \"\"");
			PlugInHost.Run("J_PartMoveObject " + notch.RhinoId + " \"\"");
			Assert.Contains(notch, front.Nodes);
			return (front, notch);
		}

		[Fact]
		public void AutoPartTakesTheNodesOfItsTypesIsNotAssessedAndUndoRemovesIt()
		{
			var (front, notch) = FrontWithNotch();
			PlugInHost.Run("J_AutoPartCreate Boundaries=Yes Auto");
			// Boundaries=Yes takes the boundary but not the notch.
			var auto = Assert.IsType<AutoPart>(m_parts.Get("Auto"));
			Assert.Contains(front.Nodes[0], auto.Nodes);
			Assert.DoesNotContain(notch, auto.Nodes);

			Assert.Contains("Cannot assess auto parts", PlugInHost.Run("J_PartAssessFinalize Auto"));
			PlugInHost.Run("_Undo");
			Assert.Null(m_parts.Get("Auto"));
		}

		[Fact]
		public void CategoryChosenInTheListGoesToTheActiveAndSelectedPartsAndUndoGivesTheOldOnesBack()
		{
			foreach (var (name, x) in new[] { ("Front", 0), ("Back", 200), ("Side", 400) })
				PartsPattern.Part(m_doc, name, x, 0, 100, 50).Category = "Upper";
			PlugInHost.Run("J_TogglePartPanel");
			var grid = PlugInHost.Field<object>(Rhino.UI.Panels.GetPanel<FenreRio.UX.PartPanelEto>(m_doc), "m_partGridCollection");
			// Back's row is selected and Front is active, so the new category goes to both while
			// Side keeps Upper.
			grid.GetType().GetProperty("SelectedIndex").SetValue(grid, 1);
			m_parts.Get("Front").IsActive = true;
			string[] Categories() => m_parts.Select(p => p.Category).ToArray();
			Action<Eto.Forms.Window> lining = window =>
			{
				// The dialog is found by its only combo box and its only button.
				var combo = window.Children.OfType<Eto.Forms.ComboBox>().Single();
				Assert.Contains("Upper", combo.DataStore);
				combo.Text = "Lining";
				window.Children.OfType<Eto.Forms.Button>().Single().PerformClick();
			};

			// Without a callback the dialog is never confirmed, so no category changes.
			PlugInHost.Run("J_PartAssignCat");
			Assert.Equal(new[] { "Upper", "Upper", "Upper" }, Categories());

			PlugInHost.Run("J_PartAssignCat", lining);
			Assert.Equal(new[] { "Lining", "Lining", "Upper" }, Categories());

			PlugInHost.Run("_Undo");
			Assert.Equal(new[] { "Upper", "Upper", "Upper" }, Categories());

			// the selected row goes with its part
			PlugInHost.Run("J_PartDelete Back Side \"\"");
			Assert.DoesNotContain("An error happened", PlugInHost.Run("J_PartAssignCat", lining));
			Assert.Equal(new[] { "Lining" }, Categories());
		}

		[Fact]
		public void RemoveUpNodesTakesTheNotchOutOfThePartAndUndoPutsItBack()
		{
			var (front, notch) = FrontWithNotch();
			PlugInHost.Run("J_PartRemoveUpNodes");
			// Only the boundary is left in the part; the notch object stays in the document.
			Assert.Equal(new PatternNode[] { front.Nodes[0] }, front.Nodes);
			Assert.IsType<BoundaryNode>(front.Nodes[0]);
			Assert.NotNull(m_doc.Objects.FindId(notch.RhinoId));

			PlugInHost.Run("_Undo");
			Assert.Contains(notch, front.Nodes);
		}

		[Fact]
		public void PrintBoxesAreHiddenAndSwappedBackButABoxOfAHiddenPartIsLeft()
		{
			var front = PartsPattern.Part(m_doc, "Front", 0, 0, 100, 50);
			PlugInHost.Run($"J_PrintBoxCreate {front.Nodes[0].RhinoId} 50,25,0 60,25,0 \"\"");
			var box = New<PrintBoxNode>().Single();
			bool Hidden() => m_doc.Objects.FindId(box.RhinoId).IsHidden;

			PlugInHost.Run("J_PartTogglePrintBoxes Toggle=Hide");
			Assert.False(m_parts.ShowPrintBoxes);
			Assert.True(Hidden());
			// "swap" flips the current state, here from hidden to shown.
			PlugInHost.Run("J_PartTogglePrintBoxes swap");
			Assert.True(m_parts.ShowPrintBoxes);
			Assert.False(Hidden());

			PlugInHost.Run("J_PartTogglePrintBoxes Toggle=Hide");
			PlugInHost.Run("J_PartToggleVisibility Visibility=Hide Front");
			// Showing print boxes does not reveal the box of a hidden part.
			PlugInHost.Run("J_PartTogglePrintBoxes Toggle=Show");
			Assert.True(m_parts.ShowPrintBoxes);
			Assert.True(Hidden());
		}

		[Fact]
		public void ShowMasterHidesWhatIsNotInTheActivePartsAndShowsItAgain()
		{
			// Objects hidden before the test are hidden again in finally, because the second
			// ShowMaster shows everything.
			var hidden = PartsPattern.All(m_doc).Where(o => o.IsHidden).Select(o => o.Id).ToList();
			try
			{
				var front = PartsPattern.Part(m_doc, "Front", 0, 0, 100, 50);
				var back = PartsPattern.Part(m_doc, "Back", 200, 0, 100, 50);
				var line = m_doc.Objects.AddCurve(new LineCurve(new Point3d(0, 100, 0), new Point3d(50, 100, 0)));
				front.IsActive = true;
				bool Hidden(Guid id) => m_doc.Objects.FindId(id).IsHidden;

				PlugInHost.Run("J_ShowMaster");
				Assert.True(Hidden(line));
				Assert.True(Hidden(back.Nodes[0].RhinoId));
				Assert.False(Hidden(front.Nodes[0].RhinoId));

				PlugInHost.Run("J_ShowMaster");
				Assert.False(Hidden(line));
				Assert.False(Hidden(back.Nodes[0].RhinoId));
			}
			finally
			{
				foreach (var id in hidden) m_doc.Objects.Hide(id, true);
			}
		}

		[Fact]
		public void PartPreviewPinsTheActivePartWhereTheUserMovedIt()
		{
			var front = PartsPattern.Part(m_doc, "Front", 0, 0, 100, 50);
			front.IsActive = true;
			// run as the user starts it (scripted runs cancel: the preview needs its dialog), the
			// translation picked from 0,0 to 30,10 before pinning
			PlugInHost.Run("_J_PartPreview 0,0,0 30,10,0", window =>
			{
				PlugInHost.Field<Eto.Forms.Button>(window, "m_translateBtn").PerformClick();
				PlugInHost.Field<Eto.Forms.Button>(window, "m_pinCurrentBtn").PerformClick();
			});
			var pinned = New<TransformNode>().Single();
			var box = m_doc.Objects.FindId(pinned.RhinoId).Geometry.GetBoundingBox(true);
			// The 100 x 50 part moved by (30,10) spans 30..130 by 10..60.
			Assert.Equal(new Point3d(30, 10, 0), box.Min);
			Assert.Equal(new Point3d(130, 60, 0), box.Max);
		}

		[Fact]
		public void PartInfoListsPerimeterAndAreaOfEverySizeAndNeedsATableAndAKnownPart()
		{
			PartsPattern.Part(m_doc, "Front", 0, 0, 100, 50);
			// Without a grade table the command refuses before it looks up the part.
			Assert.Contains("No valid grade table", PlugInHost.Run("J_ShowPartInfo Front"));
			// Sizes 38 to 42 around sample size 40 (100 x 50), each size 8 longer and 3 wider.
			// Size 38 is 84 x 44: perimeter 2 * (84 + 44) = 256 and area 3696.
			PlugInHost.Run("J_GenerateGradeTable SampleSize 40 Increase 1 MinSize 38 MaxSize 42 SampleUpperLength 100 SampleUpperWidth 50 UpperLengthInc 8 UpperWidthInc 3 \"\"");
			Assert.Contains("No part with the given name", PlugInHost.Run("J_ShowPartInfo Back"));

			string[] rows = null;
			PlugInHost.Run("J_ShowPartInfo Front", window => rows = PlugInHost.Field<Eto.Forms.GridView>(window, "m_infoGrid").DataStore
				.Cast<FenreRio.UX.GradedPartInfoDialog.SizeRowDataItem>().Select(r => $"{r.SizeName} {r.Perimeter} {r.Area} {r.IsSampleSize}").ToArray());
			// each size 8 longer and 3 wider than the one before
			Assert.Equal(new[] { "38 256 3696 False", "39 278 4324 False", "40 300 5000 True", "41 322 5724 False", "42 344 6496 False" }, rows);
		}

		[Fact]
		public void FinalizingTheBackgroundAssessmentDrawsTheSixCopiesOnceAndRefusesAnUnknownPart()
		{
			PartsPattern.Part(m_doc, "Front", 0, 0, 100, 50);
			PlugInHost.Run("J_PartAssessAll");
			PlugInHost.Run("J_PartAssessFinalize Front");
			var assesser = m_parts.GetPartAssesser("Front");
			// Compared to one decimal, so the copies must tile with no gap.
			Assert.Equal(100, assesser.CurrentMaxEfficiency, 1);
			var drawn = m_doc.Objects.FindByLayer(m_doc.Layers[assesser.GetLayerIndex(m_doc)]).Select(o => Math.Abs(MathHelper.CurveArea((Curve)o.Geometry))).ToList();
			// six copies and the parallelogram of two of them
			Assert.Equal(7, drawn.Count);
			Assert.Equal(6, drawn.Count(a => Math.Abs(a - 5000) < 1));
			Assert.Equal(1, drawn.Count(a => Math.Abs(a - 10000) < 1));

			Assert.Contains("No part with that name found!", PlugInHost.Run("J_PartAssessFinalize Back"));
		}

		[Fact]
		public void HardwareIdIsTheMachineUuidTheSystemReports()
		{
			// this machine's own id, as the stand-in of the macOS tool the id is read from (stubs/ioreg) reports it
			var uuid = Guid.ParseExact(File.ReadAllText("/etc/machine-id").Trim(), "N").ToString().ToUpperInvariant();
			Assert.Contains("The hardware Id of machine is: MAC-" + uuid, PlugInHost.Run("J_GetHwId"));
		}
	}
}
