using System;
using System.Collections.Generic;
using System.Linq;
using IxdeTo;
using IxdeTo.Grade;
using IxdeTo.Parts;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Anchoring, grade rules, graded output: the 250 x 95 outline of GradingBase with its
	/// boundary, a line from 20,10 to 230,10 inside it, sizes 38 to 42 (size 42 is 266 x 101 about the upper
	/// centre at 125,47.5) and an override centre GC_1 at the origin (size 42: at -8,-3, scaled 1.2 x 1).
	/// </summary>
	public class AnchoringTests : IDisposable
	{
		readonly RhinoDoc Doc = PlugInHost.Begin();
		readonly HashSet<Guid> m_before;
		readonly HashSet<string> m_partsBefore;
		readonly Guid Outline, Line;
		const string Upper = "125,47.5,0";

		public AnchoringTests()
		{
			m_before = new HashSet<Guid>(Doc.Objects.Select(o => o.Id));
			m_partsBefore = new HashSet<string>(Parts.Select(p => p.Name));
			var rectangle = new Polyline(new[] { new Point3d(0, 0, 0), new Point3d(250, 0, 0), new Point3d(250, 95, 0), new Point3d(0, 95, 0), new Point3d(0, 0, 0) });
			Outline = Doc.Objects.AddCurve(rectangle.ToPolylineCurve());
			NodeRegistry.AcquireNode(Doc, Doc.Objects.FindId(Outline));
			PlugInHost.Run("J_BoundaryCreate " + Outline + " \"\"");
			Line = AddLine(10);
			PlugInHost.Run("J_GenerateGradeTable SampleSize 40 Increase 1 MinSize 38 MaxSize 42 SampleUpperLength 250 SampleUpperWidth 95 UpperLengthInc 8 UpperWidthInc 3 \"\"");
			PlugInHost.Run("J_GradeCenterCreate 0,0,0 IsOverride=Yes OverrideLength 100 OverrideWidth 50 OverrideIncX 10 OverrideIncY 0 \"\"");
			Doc.Objects.UnselectAll();
		}

		PartManager Parts => PartManager.AcquireFromDoc(Doc);
		GradeProcessor Proc => GradeProcessor.FromDoc(Doc);
		BaseCurveNode Node(Guid id) => NodeRegistry.Get<BaseCurveNode>(Doc, id);
		Curve Graded(Guid id) => Node(id).GetCachedCurve("42");

		Guid AddLine(double y)
		{
			var id = Doc.Objects.AddCurve(new LineCurve(new Point3d(20, y, 0), new Point3d(230, y, 0)));
			NodeRegistry.AcquireNode(Doc, Doc.Objects.FindId(id));
			return id;
		}

		static void AssertNear(double x, double y, Point3d point) => Assert.Equal(0, point.DistanceTo(new Point3d(x, y, 0)), 4);

		public void Dispose()
		{
			PlugInHost.Run("J_UnpinGradedCurves");
			PlugInHost.Run("J_DeleteGradeTable");
			foreach (var p in Parts.ToList())
				if (!m_partsBefore.Contains(p.Name)) Parts.Remove(p.Name);
			Doc.Objects.UnselectAll();
			foreach (var o in Doc.Objects.ToList())
				if (!m_before.Contains(o.Id)) o.Select(true);
			DeleteChecker.Get().DisableChecking();
			PlugInHost.Run("Delete");
			GradeProcessor.Clear(Doc);
		}

		// The scale boxes the user clears in the dialog set the mode of that anchor.
		[Fact]
		public void TwoCenterDialogAnchorsTheEndInTheDirectionsTicked()
		{
			PlugInHost.Run($"_J_AnchorTwoCenter {Line} {Upper} 20,10,0 0,0,0 230,10,0", w =>
			{
				if (!(w is FenreRio.UX.AnchorToTwoCenterDialog)) return;
				PlugInHost.Field<Eto.Forms.CheckBox>(w, "m_scaleYChk2").Checked = false;
				PlugInHost.Field<Eto.Forms.Button>(w, "m_okBtn").PerformClick();
			});
			Assert.Equal(new[] { AnchorMode.AnchorXY, AnchorMode.AnchorX }, Node(Line).AnchorRule.AnchorPoints.Select(a => a.Mode).ToArray());
		}

		// Each end of the line follows its own centre; the rule is edited, copied and cleaned.
		[Fact]
		public void TwoCenterRuleGradesEachEndByItsCenterAndIsEditedCopiedAndCleaned()
		{
			PlugInHost.Run($"J_AnchorTwoCenter {Line} {Upper} 20,10,0 0,0,0 230,10,0 \"\"");

			var rule = Assert.IsType<AnchorToTwoCenterRule>(Node(Line).AnchorRule);
			Assert.Equal(new[] { GradeCenter.UpperCenterName, "GC_1" }, rule.GetUsedCenter());
			AssertNear(125 - 105 * 266 / 250.0, 47.5 - 37.5 * 101 / 95.0, Graded(Line).PointAtStart);
			AssertNear(-8 + 230 * 1.2, -3 + 10, Graded(Line).PointAtEnd);

			// the second anchor moves to the middle: the half after it follows GC_1 alone
			PlugInHost.Run($"J_GradeRuleEdit {Line} Index 2 0.5 \"\"");
			Assert.Equal(new[] { 0, 0.5 }, Node(Line).AnchorRule.AnchorPoints.Select(a => a.NormalParam));
			Assert.True(Graded(Line).ClosestPoint(new Point3d(-8 + 177.5 * 1.2, 7, 0), out double t));
			AssertNear(-8 + 177.5 * 1.2, 7, Graded(Line).PointAt(t));

			PlugInHost.Run("J_GradeGroupCreate Kids");
			PlugInHost.Run($"J_GradeGroupAssign Kids {Line} \"\"");
			var other = AddLine(20);
			Assert.Contains("successfully copied", PlugInHost.Run($"J_CopyGradeRule {Line} {other}"));
			Assert.IsType<AnchorToTwoCenterRule>(Node(other).AnchorRule);
			Assert.Equal(new[] { 0, 0.5 }, Node(other).AnchorRule.AnchorPoints.Select(a => a.NormalParam));
			Assert.Equal("Kids", Node(other).GradeLikeGroup);
			PlugInHost.Run("_Undo");
			Assert.Equal("", Node(other).GradeLikeGroup);
			PlugInHost.Run("_Redo");

			PlugInHost.Run($"J_CleanGrading {Line} {other} \"\"");
			foreach (var id in new[] { Line, other })
			{
				Assert.IsType<SimpleAnchorRule>(Node(id).AnchorRule);
				Assert.True(string.IsNullOrEmpty(Node(id).AnchorRule.Center));
				Assert.Equal("", Node(id).GradeLikeGroup);
			}
			AssertNear(125 + 105 * 266 / 250.0, 47.5 - 37.5 * 101 / 95.0, Graded(Line).PointAtEnd);

			PlugInHost.Run("_Undo");
			Assert.IsType<AnchorToTwoCenterRule>(Node(Line).AnchorRule);
			Assert.Equal("Kids", Node(Line).GradeLikeGroup);
		}

		// The first centre's anchor sorts second: each anchor keeps its own centre in use and through a write and read.
		[Fact]
		public void TwoCenterRuleWithTheFirstCentersAnchorLastKeepsItsPairsThroughWriteAndRead()
		{
			PlugInHost.Run($"J_AnchorTwoCenter {Line} {Upper} 230,10,0 0,0,0 20,10,0 \"\"");
			Assert.Equal(new[] { "GC_1", GradeCenter.UpperCenterName }, Node(Line).AnchorRule.GetUsedCenter());

			Snapshot.Create(Node(Line)).Restore();
			var rule = Assert.IsType<AnchorToTwoCenterRule>(Node(Line).AnchorRule);
			Assert.Equal(new[] { "GC_1", GradeCenter.UpperCenterName }, rule.AnchorCenterPairs.Values);
		}

		// Anchors to several centres, each with its scale amount; one anchor alone makes a simple rule.
		[Fact]
		public void MultipleCentersBlendScaledAnchorsAndOneCenterGivesASimpleRule()
		{
			PlugInHost.Run($"J_MultipleCentersAnchor {Line} {Upper} 20,10,0 1 0,0,0 230,10,0 0.5 \"\"");

			var rule = Assert.IsType<MultipleCenterRule>(Node(Line).AnchorRule);
			Assert.Equal(new[] { GradeCenter.UpperCenterName, "GC_1" }, rule.GetUsedCenter());
			AssertNear(125 - 105 * 266 / 250.0, 47.5 - 37.5 * 101 / 95.0, Graded(Line).PointAtStart);
			// half of GC_1's 1.2 scale
			AssertNear(-8 + 230 * 1.1, 7, Graded(Line).PointAtEnd);

			// editing the second anchor gives it the ScaleAmount option's 1
			PlugInHost.Run($"J_GradeRuleEdit {Line} Index 2 0.5 \"\"");
			Assert.Equal(new[] { 0, 0.5 }, Node(Line).AnchorRule.AnchorPoints.Select(a => a.NormalParam));
			AssertNear(-8 + 230 * 1.2, 7, Graded(Line).PointAtEnd);

			PlugInHost.Run($"J_CleanGrading {Line} \"\"");
			PlugInHost.Run($"J_MultipleCentersAnchor {Line} 0,0,0 125,10,0 1 \"\"");
			var simple = Assert.IsType<SimpleAnchorRule>(Node(Line).AnchorRule);
			Assert.Equal("GC_1", simple.Center);
			AssertNear(-8 + 20 * 1.2, 7, Graded(Line).PointAtStart);

			// a centre name moves the simple rule to that centre
			PlugInHost.Run($"J_GradeRuleEdit {Line} {GradeCenter.UpperCenterName} \"\"");
			Assert.Equal(GradeCenter.UpperCenterName, Node(Line).AnchorRule.Center);
			AssertNear(125 - 105 * 266 / 250.0, 47.5 - 37.5 * 101 / 95.0, Graded(Line).PointAtStart);
		}

		// The line keeps its distance of 10 to the outline's graded bottom edge (plain scaling gives 10.6).
		[Fact]
		public void GradeLikeMarginKeepsTheDistanceToTheGradedMaster()
		{
			PlugInHost.Run($"J_GradeLikeMargin {Line} {Outline}");

			var rule = Assert.IsType<GradeLikeMarginRule>(Node(Line).AnchorRule);
			Assert.Equal(Outline, rule.MasterCurveId);
			AssertNear(125 - 105 * 266 / 250.0, -3 + 10, Graded(Line).PointAtStart);
			AssertNear(125 + 105 * 266 / 250.0, -3 + 10, Graded(Line).PointAtEnd);

			// the master may not follow its follower
			Assert.Contains("circular dependency", PlugInHost.Run($"J_GradeLikeMargin {Outline} {Line}"));
			Assert.IsType<SimpleAnchorRule>(Node(Outline).AnchorRule);
		}

		[Fact]
		public void RulesAreRefusedOnAMissingRuleTheSameCenterTwiceOrTheLineItself()
		{
			Assert.Contains("has no grade rule assigned", PlugInHost.Run($"J_GradeRuleEdit {Line}"));

			var output = PlugInHost.Run($"J_AnchorTwoCenter {Line} {Upper} 20,10,0 {Upper}");
			Assert.Contains("Cannot select the same center twice", output);
			Assert.IsType<SimpleAnchorRule>(Node(Line).AnchorRule);

			Assert.Contains("Cannot assign a line to itself", PlugInHost.Run($"J_GradeLikeMargin {Line} {Line}"));
			Assert.IsType<SimpleAnchorRule>(Node(Line).AnchorRule);

			// a scripted run does not overwrite another rule
			PlugInHost.Run($"J_AnchorTwoCenter {Line} {Upper} 20,10,0 0,0,0 230,10,0 \"\"");
			PlugInHost.Run($"J_GradeLikeMargin {Line} {Outline}");
			Assert.IsType<AnchorToTwoCenterRule>(Node(Line).AnchorRule);

			// Index 0 wraps round to the second anchor
			Assert.DoesNotContain("An error happened", PlugInHost.Run($"J_AnchorTwoCenter {Line} Index 0 0.5 \"\""));
			Assert.Equal(new[] { 0, 0.5 }, Node(Line).AnchorRule.AnchorPoints.Select(a => a.NormalParam));
		}

		// Inspecting the line shows only the centre it grades by, then shows all again.
		[Fact]
		public void InspectingALineShowsOnlyItsCentersWhileItRuns()
		{
			PlugInHost.Run($"J_MultipleCentersAnchor {Line} 0,0,0 125,10,0 1 \"\"");
			var upperPoint = Proc.UpperCenter.PointId;
			var hidden = new List<Guid>();
			EventHandler<Rhino.DocObjects.RhinoModifyObjectAttributesEventArgs> record = (s, e) => { if (!e.NewAttributes.Visible) hidden.Add(e.RhinoObject.Id); };
			RhinoDoc.ModifyObjectAttributes += record;
			try { PlugInHost.Run($"J_InspectLineGrading {Line}"); }
			finally { RhinoDoc.ModifyObjectAttributes -= record; }

			Assert.Equal(new[] { upperPoint }, hidden);
			Assert.All(Proc.Centers, c => Assert.True(c.IsVisible));
			Assert.True(Doc.Objects.FindId(upperPoint).Attributes.Visible);

			// the anchor preview only draws; picking the line's centre and leaving changes nothing
			var output = PlugInHost.Run("J_AnchorInspect 0,0,0");
			Assert.DoesNotContain("error", output);
			Assert.All(Proc.Centers, c => Assert.True(c.IsVisible));
		}

		// One increment for size 42 given to two margins picked together; an unknown size changes nothing.
		[Fact]
		public void MultiIncrementAssignGivesPickedMarginsTheSizeIncrement()
		{
			var other = AddLine(20);
			PlugInHost.Run($"J_MarginCreate {Line} Offset=2 Flip=No \"\"");
			Doc.Objects.UnselectAll();
			PlugInHost.Run($"J_MarginCreate {other} Offset=2 Flip=No \"\"");
			var margins = NodeRegistry.GetAllActive<MarginNode>(Doc).Cast<MarginNode>().Where(m => m.ParentObjectId == Line || m.ParentObjectId == other).ToList();
			Assert.Equal(2, margins.Count);
			Doc.Objects.UnselectAll();

			PlugInHost.Run($"J_MultiIncrementAssign {margins[0].RhinoId} {margins[1].RhinoId} \"\" 42 3");

			Assert.All(margins, m => Assert.Equal(3, m.GetOffsetIncrement("42")));
			var margin = margins.Single(m => m.ParentObjectId == Line);
			Assert.Equal(5, margin.GetCachedCurve("42").PointAtStart.DistanceTo(Graded(Line).PointAtStart), 4);

			Doc.Objects.UnselectAll();
			Doc.Objects.Select(margin.RhinoId);
			Assert.Contains("doesn't exist in the grading table", PlugInHost.Run("J_MultiIncrementAssign 47 1"));
			Assert.Equal(0, margin.GetOffsetIncrement("47"));

			// a duplicate of the margin keeps its increment
			Doc.Objects.UnselectAll();
			PlugInHost.Run($"J_DuplicateDependant {margin.RhinoId} \"\"");
			var copy = NodeRegistry.GetAllActive<MarginNode>(Doc).Cast<MarginNode>().Single(m => m.ParentObjectId == Line && m != margin);
			Assert.Equal(5, copy.GetCachedCurve("42").PointAtStart.DistanceTo(Graded(Line).PointAtStart), 4);
		}

		// Pinned sizes 38 and 42 of the part are laid out one step apart, highlighted and made into parts.
		[Fact]
		public void PinnedSizesAreLaidOutHighlightedAndMadeIntoParts()
		{
			Doc.Objects.Select(Node(Outline).Dependant.First());
			PlugInHost.Run("J_PartCreate Front");
			Doc.Objects.UnselectAll();
			PlugInHost.Run("J_ShowGradeCurve PinCurves=Yes 38|42");
			var box38 = Node(Outline).GetCachedCurve("38").GetBoundingBox(true);
			var box42 = Graded(Outline).GetBoundingBox(true);

			PlugInHost.Run("J_GradeLayoutStack 0,0,0 10,5,0");

			// the sample size 40 keeps its place between them
			AssertNear(box38.Min.X - 10, box38.Min.Y - 5, Node(Outline).GetCachedCurve("38").GetBoundingBox(true).Min);
			AssertNear(box42.Min.X + 10, box42.Min.Y + 5, Graded(Outline).GetBoundingBox(true).Min);

			var error = new System.IO.StringWriter();
			var console = Console.Error;
			Console.SetError(error);
			// the highlight only draws (at 2,50 on the laid-out size 42): its drawing fails on no error
			try { Assert.DoesNotContain("error", PlugInHost.Run("J_HighlightSizes 2,50,0")); }
			finally { Console.SetError(console); }
			Assert.Equal("", error.ToString());

			PlugInHost.Run("J_AddGradingParts");

			Assert.Equal(new[] { "Front", "Front_38", "Front_42" }, Parts.Select(p => p.Name).OrderBy(n => n));
			var boundary = Assert.IsType<BoundaryNode>(Assert.Single(Parts.Get("Front_42").Nodes));
			var box = boundary.GetCachedCurve("").GetBoundingBox(true);
			AssertNear(box42.Min.X + 10, box42.Min.Y + 5, box.Min);
			Assert.Equal(266, box.Diagonal.X, 4);
			Assert.Equal(101, box.Diagonal.Y, 4);
			Assert.Single(Parts.Get("Front").Nodes);

			PlugInHost.Run("_Undo");
			Assert.Equal(new[] { "Front" }, Parts.Select(p => p.Name));
		}

		[Fact]
		public void WithoutPinnedCurvesNothingIsLaidOutOrMadeIntoParts()
		{
			Assert.Contains("Nothing to stack", PlugInHost.Run("J_GradeLayoutStack 0,0,0 10,5,0"));
			Assert.Contains("There are no pinned curves to add", PlugInHost.Run("J_AddGradingParts"));
			Assert.Equal(m_partsBefore.Count, Parts.Count);
		}

	}
}
