/*
 * Tests drive the plug-in's commands through the headless host and check that the Eto dialogs they
 * open are created and shown, and that a few dialog actions change the pattern as expected. Each
 * test builds its own geometry, nodes and parts in the active document. The constructor records
 * which objects and part names already existed, and Dispose removes only what the test added,
 * along with the grade table and the grade processor state. Scripted runs a typed command with
 * nothing selected. Interactive runs a command with chosen picks and collects every window it
 * shows. Through User, the s_opens table presses the buttons that open nested dialogs, looked up
 * by the dialog's type name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using IxdeTo;
using IxdeTo.Grade;
using IxdeTo.Parts;
using IxdeTo.PostProcess;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Runtime;
using Xunit;

namespace Tests
{
	/// <summary>The dialogs the commands open in their interactive branch are created and shown without an exception.</summary>
	public class DialogsTests : IDisposable
	{
		/// <summary>
		/// Read on each use, so after a test runs _Open or _New, later calls see the document that
		/// is active then.
		/// </summary>
		static RhinoDoc Doc => RhinoDoc.ActiveDoc;
		/// <summary>
		/// Ids of objects present before the test; Dispose deletes only the others, and
		/// New&lt;T&gt; ignores nodes whose Rhino object was already here.
		/// </summary>
		readonly HashSet<Guid> m_before;
		/// <summary>
		/// Names of the pattern parts present before the test; Dispose removes any part whose name
		/// is not in this set.
		/// </summary>
		readonly HashSet<string> m_partsBefore;

		public DialogsTests()
		{
			PlugInHost.Begin();
			PlugInHost.Settle();
			// Both snapshots are taken after the host has been started and settled, so whatever
			// the document holds at that point counts as pre-existing and survives Dispose.
			m_before = new HashSet<Guid>(Doc.Objects.Select(o => o.Id));
			m_partsBefore = new HashSet<string>(PartManager.AcquireFromDoc(Doc).GetPatternParts().Select(p => p.Name));
		}

		public void Dispose()
		{
			// The grade table and the grade processor state that the tests set up are cleared on
			// their own, before parts and objects, since the object deletion at the end covers
			// only document objects.
			PlugInHost.Run("J_DeleteGradeTable");
			GradeProcessor.Clear(Doc);
			// Parts are compared by name, so a part created by the test under a name that already
			// existed is kept.
			foreach (var p in PartManager.AcquireFromDoc(Doc).GetPatternParts())
				if (!m_partsBefore.Contains(p.Name)) PartManager.AcquireFromDoc(Doc).Remove(p.Name);
			// Deletes every object whose id is not in m_before.
			PlugInHost.DeleteAdded(Doc, m_before);
		}

		/// <summary>
		/// Adds a straight line in the z = 0 plane and returns its id, which the scripts then pass
		/// as a pick.
		/// </summary>
		Guid Line(double x0, double y0, double x1, double y1) =>
			Doc.Objects.AddCurve(new LineCurve(new Point3d(x0, y0, 0), new Point3d(x1, y1, 0)));

		/// <summary>
		/// Formats a point for the command line with the invariant culture, e.g. P(20, -50) gives
		/// "20,-50,0", so the decimal separator is a dot on any machine.
		/// </summary>
		static string P(double x, double y) => FormattableString.Invariant($"{x},{y},0");

		/// <summary>
		/// The selection is cleared first, so only the ids and words in the script answer the
		/// command's prompts.
		/// </summary>
		string Scripted(string script)
		{
			Doc.Objects.UnselectAll();
			return PlugInHost.Run(script);
		}

		/// <summary>
		/// Active nodes of type T created by this test whose Rhino object still exists; e.g. after
		/// the second J_NotchCreate, New&lt;NotchNode&gt;() holds both notches.
		/// </summary>
		List<T> New<T>() where T : PatternNode =>
			NodeRegistry.GetAllActiveCastTo<T>(Doc).Where(n => !m_before.Contains(n.RhinoId) && Doc.Objects.FindId(n.RhinoId) != null).ToList();

		/// <summary>
		/// Runs the command as the user starts it (interactive) with <paramref name="picks"/> selected beforehand
		/// and the words after its name as the user's answers to its prompts; gives back the windows it showed
		/// and what the host printed.
		/// </summary>
		List<Eto.Forms.Window> Interactive(string name, Guid[] picks, out string output)
		{
			// The picks are selected just before the run, and the finally clears the selection
			// even if the run throws, so the next run starts with nothing selected.
			PlugInHost.Settle();
			Doc.Objects.UnselectAll();
			foreach (var pick in picks) Doc.Objects.Select(pick);
			// Receives every window the run shows, in order, including nested dialogs opened by
			// the s_opens actions.
			var shown = new List<Eto.Forms.Window>();
			// The leading "_" runs the command under its English name; User is called with each
			// window the host shows during the run.
			try { output = PlugInHost.Run("_" + name, w => User(shown, w)); }
			finally { Doc.Objects.UnselectAll(); }
			return shown;
		}

		/// <summary>
		/// Finds the named button field of the window and fires its click, as a user's press would.
		/// </summary>
		static void Click(Eto.Forms.Window window, string button) => PlugInHost.Field<Eto.Forms.Button>(window, button).PerformClick();

		/// <summary>What the user does in a dialog to open the dialog nested in it (a run then expects the nested one).</summary>
		static readonly Dictionary<string, Action<Eto.Forms.Window>> s_opens = new Dictionary<string, Action<Eto.Forms.Window>>
		{
			["ExportDataDialog"] = w => Click(w, "m_customBtn"), ["BatchExportDataDialog"] = w => Click(w, "m_customBtn"),
			["CustomPdfConfigDialog"] = w => Click(w, "m_fontBtn"), ["PdfReportConfigDialog"] = w => Click(w, "m_fontBtn"),
			["PatternPartEtoDialog"] = w => Click(w, "m_materialManagerBtn"),
			// a preset can be saved from the "Custom" entry only
			["GradeTableGenDialog"] = w => { PlugInHost.Field<Eto.Forms.DropDown>(w, "m_presetDropdown").SelectedIndex = 0; Click(w, "m_savePresetBtn"); },
		};

		/// <summary>
		/// Records the window, then performs the s_opens action for its type name, if there is one.
		/// The match is on the simple class name, so nested windows are looked up the same way once
		/// shown.
		/// </summary>
		static void User(List<Eto.Forms.Window> shown, Eto.Forms.Window window)
		{
			shown.Add(window);
			if (s_opens.TryGetValue(window.GetType().Name, out var open)) open(window);
		}

		/// <summary>
		/// Builds every node the edit commands need with scripted runs, then runs each entry of
		/// runs interactively and checks that it shows its dialog without the host's error banner.
		/// </summary>
		[Fact]
		public void CommandsShowTheirDialogsWithoutAnException()
		{
			var line = Line(0, 0, 100, 0);
			// A marker on the 100-long line from x = 20 to x = 70; the empty "" answers end the
			// option prompts.
			Scripted($"J_MarkerCreate {line} {P(20, 0)} {P(70, 0)} BaselineOffset=0 MarkerHeight=3 \"\"");
			// One V notch, 5 from the line's start, the only notch until the second J_NotchCreate
			// below.
			Scripted($"J_NotchCreate {line} Sort=Distance Shape=V Width=2 Height=3 \"\" Distance=5 Hook=FromStart \"\"");
			Scripted($"J_MarginCreate {line} Offset=2 Flip=No \"\"");
			var stabLine = Line(0, 50, 100, 50);
			// The stabs go on their own line at y = 50, which the second notch also uses later.
			Scripted($"J_StabCreate {stabLine} Method=Number \"\" numberOfStabs=4 distanceFromStart=10 distanceFromEnd=10 diameter=2 offsetValue=0 \"\"");
			var a = Line(0, -50, 40, -50);
			var b = Line(0, -50, 0, -10);
			// Each pick is written as id@point, pairing a line with a point on it: the two lines
			// meet at (0,-50) and are picked at (20,-50) and (0,-30).
			Scripted($"J_SmoothCornerCreate SmoothingType=Radius Radius=5 {a}@{P(20, -50)} {b}@{P(0, -30)}");
			// A closed 2 x 2 square, used as the decoration shape that is repeated along the line
			// at y = 100.
			var square = Doc.Objects.AddCurve(new PolylineCurve(new[] { new Point3d(200, 0, 0), new Point3d(202, 0, 0), new Point3d(202, 2, 0), new Point3d(200, 2, 0), new Point3d(200, 0, 0) }));
			Scripted($"J_DecorationCreate {square} \"\" {Line(0, 100, 100, 100)} Method=Number \"\" numberOfDecs=3 distanceFromStart=10 distanceFromEnd=10 \"\"");
			// An open zigzag, used as the gimp pattern along the line at y = 150.
			var zigzag = Doc.Objects.AddCurve(new PolylineCurve(new[] { new Point3d(200, 50, 0), new Point3d(205, 53, 0), new Point3d(210, 50, 0) }));
			Scripted($"J_GimpLineCreate {zigzag} {Line(0, 150, 100, 150)} XScaleFactor=1 YScaleFactor=1 \"\" StartDistance=0 EndDistance=0 \"\"");

			// Captured before the second notch exists, so it holds the first notch only; the
			// J_NotchEdit entry needs one notch, while the multi-notch entry below asks New again
			// and gets both.
			var notches = New<NotchNode>();
			Scripted($"J_NotchCreate {stabLine} Sort=Distance Shape=V Width=2 Height=3 \"\" Distance=5 Hook=FromStart \"\"");
			var multiLine = Line(0, 200, 100, 200);
			Scripted($"J_MarkerMulti {multiLine} {P(10, 200)} {P(20, 200)} \"\" Count=4 LengthPercentage=50 DistancePercentage=50 Connect=Yes \"\"");
			// First with IsMultiMarker picks the marker made by J_MarkerMulti, since the single
			// marker of J_MarkerCreate is also new.
			var multiMarker = New<MarkerNode>().First(m => m.IsMultiMarker);
			// Left without a node, so the interactive J_ConstructionLineCreate in runs gets a bare
			// base line.
			var constructionBase = Line(0, 250, 100, 250);
			Scripted($"J_ConstructionLineCreate {Line(0, 300, 100, 300)} Sort=Distance Length=20 Angle=90 \"\" Distance=30 \"\"");
			Scripted($"J_MirrorCreate {Line(210, 10, 240, 30)} {Line(200, -50, 200, 50)} \"\"");
			Scripted($"J_AnnotationCreate {P(10, 400)} width=100 height=50 \"\"");
			// Single holds because only one construction line exists here; the interactive one is
			// made later, inside the runs.
			var construction = New<ConstructionLineNode>().Single().RhinoId;
			var outline = Doc.Objects.AddCurve(new PolylineCurve(new[] { new Point3d(300, 0, 0), new Point3d(400, 0, 0), new Point3d(400, 50, 0), new Point3d(300, 50, 0), new Point3d(300, 0, 0) }));
			Scripted($"J_BoundaryCreate {outline} \"\"");
			var boundary = New<BoundaryNode>().Single().RhinoId;
			// The size code is placed at (340,0), a point on the bottom edge of the boundary.
			Scripted($"J_SizeCodeCreate {boundary} {P(340, 0)} \"\"");
			// Run is used here instead of Scripted, which would clear the selection: J_PartCreate
			// takes the selected boundary for part "Front".
			Doc.Objects.Select(boundary);
			PlugInHost.Run("J_PartCreate Front");
			Scripted($"J_PrintBoxCreate {boundary} {P(350, 25)} {P(360, 25)} \"\"");
			Scripted($"J_DepConstructionCreate {Line(0, 500, 100, 500)} {Line(0, 550, 100, 550)} Length=10 Angle=90 DistanceFromStart=30 \"\"");
			Scripted($"J_TransformTranslation {Line(10, 600, 20, 600)} {P(0, 0)} {P(30, 10)}");
			var outline2 = Doc.Objects.AddCurve(new PolylineCurve(new[] { new Point3d(300, 100, 0), new Point3d(400, 100, 0), new Point3d(400, 150, 0), new Point3d(300, 150, 0), new Point3d(300, 100, 0) }));
			Scripted($"J_BoundaryCreate {outline2} \"\"");
			// New<BoundaryNode> now holds both boundaries, so the filter picks the new one.
			var boundary2 = New<BoundaryNode>().Single(n => n.RhinoId != boundary).RhinoId;
			Doc.Objects.Select(boundary2);
			PlugInHost.Run("J_PartCreate Back");
			// A third boundary, a closed triangle, which is given no part.
			Scripted($"J_BoundaryCreate {Doc.Objects.AddCurve(new PolylineCurve(new[] { new Point3d(300, 200, 0), new Point3d(400, 200, 0), new Point3d(400, 250, 0), new Point3d(300, 200, 0) }))} \"\"");
			// The dialog assembly; dialogs that are not named by typeof are fetched from it by
			// full type name.
			var ux = typeof(FenreRio.UX.MarkerDialog).Assembly;
			PlugInHost.Run("J_GenerateGradeTable SampleSize 40 Increase 1 MinSize 38 MaxSize 42 SampleUpperLength 100 SampleUpperWidth 50 UpperLengthInc 8 UpperWidthInc 3 \"\"");
			// Read after the table exists; the anchor runs use this position as their first point.
			var upper = GradeProcessor.FromDoc(Doc).UpperCenter.Position;
			Scripted("J_GradeCenterCreate -1200,-1200,0 \"\"");
			PlugInHost.Run("J_GradeGroupCreate Kids");
			// The override centre at (-1300,-1300); SetGradeLike then ties it to the "Kids" group
			// created just before.
			Scripted("J_GradeCenterCreate -1300,-1300,0 IsOverride=Yes OverrideLength 100 OverrideWidth 50 OverrideIncX 10 OverrideIncY 0 \"\"");
			GradeProcessor.FromDoc(Doc).GetCenter(new Point3d(-1300, -1300, 0)).SetGradeLike(GradeProcessor.FromDoc(Doc), "Kids");
			// Adds a line far to the left at height y and registers it as a node, so each anchor
			// run gets its own base node.
			Guid BaseLine(double y) { var id = Line(-1000, y, -900, y); NodeRegistry.AcquireNode(Doc, Doc.Objects.FindId(id)); return id; }
			var chainLines = new List<Guid>();
			// Inserts three new lines at the front of chainLines, so indexes 0 to 2 are always the
			// latest set, and returns the picks. E.g. Picks(-2000) makes verticals at x = -2000
			// and x = -1980 and a horizontal at y = 10 from -2005 to -1975, picked at (-2000,5),
			// (-1990,10) and (-1980,5).
			string Picks(double x)
			{
				chainLines.InsertRange(0, new[] { Line(x, -5, x, 15), Line(x - 5, 10, x + 25, 10), Line(x + 20, 15, x + 20, -5) });
				return $"{chainLines[0]}@{P(x, 5)} {chainLines[1]}@{P(x + 10, 10)} {chainLines[2]}@{P(x + 20, 5)} \"\"";
			}
			Scripted($"J_ChainCreate {Picks(-2000)}");
			// The exact type test matches the plain chain only, not nodes whose type derives from
			// ChainCurveNode.
			var chain = New<ChainCurveNode>().Single(n => n.GetType() == typeof(ChainCurveNode)).RhinoId;
			// The last line of the first chain; the later Picks calls push it further down the
			// list, so its id is kept here for the broken-chain check at the end.
			var chainEnd = chainLines[2];
			Scripted($"J_ConstrainedChainCreate {Picks(-2100)} Start=Yes End=Yes \"\"");
			Scripted($"J_StabIntersectionCreate {Line(-2200, 0, -2100, 0)} {Line(-2150, -20, -2150, 20)} \"\" Diameter=3 Offset=0 \"\"");
			var sole = Doc.Objects.AddCurve(new PolylineCurve(new[] { new Point3d(-1500, 0, 0), new Point3d(-1400, 0, 0), new Point3d(-1400, 50, 0), new Point3d(-1500, 0, 0) }));
			Scripted($"J_BoundaryCreate {sole} \"\"");
			// Other boundaries exist by now, so the sole's boundary is found as the one with the
			// outline among its ancestors.
			Doc.Objects.Select(New<BoundaryNode>().Single(n => n.GatherAncestors().Any(o => o.RhinoId == sole)).RhinoId);
			PlugInHost.Run("J_PartCreate Type Sole SolePart");

			((PatternPart)PartManager.AcquireFromDoc(Doc).Get("Front")).IsActive = true;
			// Each run is the command line, the objects selected before it and the dialog type
			// that must be among the windows shown. All node lookups, Line, BaseLine and Picks
			// calls in the entries are evaluated once, when the array is built, before any run;
			// objects made by earlier runs therefore do not change which nodes are picked.
			var runs = new (string Command, Guid[] Picks, Type Dialog)[]
			{
				("J_MarkerEdit", new[] { New<MarkerNode>().Single(m => !m.IsMultiMarker).RhinoId }, typeof(FenreRio.UX.MarkerDialog)),
				("J_NotchEdit", new[] { notches.Single().RhinoId }, typeof(FenreRio.UX.NotchDialog)),
				("J_MarginEdit", new[] { New<MarginNode>().Single().RhinoId }, typeof(FenreRio.UX.MarginDialog)),
				("J_StabEdit", new[] { New<StabNode>().Single().ObjectIdList[1] }, typeof(FenreRio.UX.StabDialog)),
				("J_SmoothCornerEdit", new[] { New<SmoothCornerNode>().Single().RhinoId }, typeof(FenreRio.UX.SmoothCornerDialog)),
				("J_DecorationEdit", new[] { New<DecorationNode>().Single().ObjectIdList[0] }, typeof(FenreRio.UX.DecorationDialog)),
				("J_GimpLineEdit", new[] { New<GimpNode>().Single().RhinoId }, typeof(FenreRio.UX.GimpDialog)),
				("J_MarkerEdit", new[] { multiMarker.RhinoId }, typeof(FenreRio.UX.MarkerMultiDialog)),
				("J_NotchEdit", New<NotchNode>().Select(n => n.RhinoId).ToArray(), typeof(FenreRio.UX.NotchMultiDialog)),
				("J_ConstructionLineCreate", new[] { constructionBase }, typeof(FenreRio.UX.ConstructionDialog)),
				("J_ConstructionLineEdit", new[] { construction }, typeof(FenreRio.UX.ConstructionDialog)),
				("J_MirrorEdit", new[] { New<MirrorNode>().Single().RhinoId }, typeof(FenreRio.UX.MirrorDialog)),
				("J_AnnotationEdit", new[] { New<AnnotationNode>().Single().RhinoId }, typeof(FenreRio.UX.AnnotationDialog)),
				("J_SizeCodeEdit", new[] { New<SizeCodeNode>().Single().RhinoId }, typeof(FenreRio.UX.SizeCodeDialog)),
				("J_PrintBoxEdit", new[] { New<PrintBoxNode>().Single().RhinoId }, typeof(FenreRio.UX.PrintBoxDialog)),
				("J_DepConstructionEdit", new[] { New<DepConstructionNode>().Single().RhinoId }, typeof(FenreRio.UX.DepConstructionDialog)),
				("J_TransformEdit", new[] { New<TransformNode>().Single().RhinoId }, typeof(FenreRio.UX.TransformEditDialog)),
				("J_MarginBothSides", new[] { Line(0, 650, 100, 650) }, typeof(FenreRio.UX.MarginBothSidesDialog)),
				("J_StabIntersectionCreate", new[] { Line(0, 700, 100, 700), Line(40, 680, 40, 720) }, typeof(FenreRio.UX.StabIntersectionDialog)),
				("J_HatchCreate", new Guid[0], typeof(FenreRio.UX.HatchCreateDialog)),
				("J_PartCreate", new[] { Line(0, 750, 100, 750) }, typeof(FenreRio.UX.PatternPartEtoDialog)),
				("J_GenerateGradeTable", new Guid[0], typeof(FenreRio.UX.SavePresetDialog)),
				("J_EditGradeTable", new Guid[0], ux.GetType("FenreRio.UX.EditGradeTableDialog")),
				("J_AddGradingSize 4", new Guid[0], typeof(FenreRio.UX.AddGradingSizeDialog)),
				("J_PartEdit Front", new Guid[0], typeof(FenreRio.UX.MaterialManagerDialog)),
				("J_SizeCodeCreate " + P(360, 0), new[] { boundary }, typeof(FenreRio.UX.SizeCodeDialog)),
				("J_PrintBoxCreate " + P(350, 125) + " " + P(360, 125), new[] { boundary2 }, typeof(FenreRio.UX.PrintBoxDialog)),
				("J_AddIncrementToSizes", new Guid[0], ux.GetType("FenreRio.UX.AddIncrementDialog")),
				("J_GradeCenterCreate " + P(300, 300), new Guid[0], typeof(FenreRio.UX.GradeCenterDialog)),
				("J_ShowGradeCurve", new Guid[0], ux.GetType("FenreRio.UX.ShowGradingDialog")),
				("J_PartPerBoundary", new Guid[0], typeof(FenreRio.UX.SetPartNamesDialog)),
				("J_ScalePattern", new[] { outline }, typeof(FenreRio.UX.ScalePatternDialog)),
				("J_SetLineType", new[] { Line(0, 900, 100, 900) }, typeof(FenreRio.UX.CustomSetLineTypeDialog)),
				("J_MarginMulti", new[] { Line(0, 950, 100, 950) }, typeof(FenreRio.UX.MarginMultiDialog)),
				("J_AdaptiveRebuildCurve", new[] { Line(0, 1000, 100, 1000) }, typeof(FenreRio.UX.AdaptiveRebuildDialog)),
				("J_GradeGroupAssign", new Guid[0], typeof(FenreRio.UX.GradeGroupAssignmentDialog)),
				("J_AllowanceCreate", new[] { boundary }, typeof(FenreRio.UX.AllowanceDialog)),
				("J_SetStartCuttingPoint", new[] { boundary2 }, typeof(FenreRio.UX.StartCuttingPointDialog)),
				($"J_DepConstructionCreate {Line(0, 800, 100, 800)} {Line(0, 850, 100, 850)} {P(30, 800)} \"\"", new Guid[0], typeof(FenreRio.UX.DepConstructionDialog)),
				("J_MarginCreate", new[] { Line(0, 1050, 100, 1050) }, typeof(FenreRio.UX.MarginDialog)),
				("J_StabCreate", new[] { Line(0, 1100, 100, 1100) }, typeof(FenreRio.UX.StabDialog)),
				($"J_MarkerCreate {P(20, 1150)} {P(70, 1150)}", new[] { Line(0, 1150, 100, 1150) }, typeof(FenreRio.UX.MarkerDialog)),
				("J_AnnotationCreate " + P(10, 1200), new Guid[0], typeof(FenreRio.UX.AnnotationDialog)),
				($"J_MirrorCreate {Line(-100, 1250, -100, 1350)}", new[] { Line(0, 1250, 100, 1300) }, typeof(FenreRio.UX.MirrorDialog)),
				("J_NotchCreate", new[] { Line(0, 1400, 100, 1400) }, typeof(FenreRio.UX.NotchDialog)),
				("J_GradeAreaCreate", new[] { outline2 }, typeof(FenreRio.UX.GradeAreaDialog)),
				("J_AnchorBaseLine " + P(upper.X, upper.Y), new[] { BaseLine(-100) }, typeof(FenreRio.UX.AnchorPointDialog)),
				($"J_AnchorTwoCenter {P(upper.X, upper.Y)} {P(-980, -200)} {P(-1200, -1200)} {P(-920, -200)}", new[] { BaseLine(-200) }, typeof(FenreRio.UX.AnchorToTwoCenterDialog)),
				($"J_MultipleCentersAnchor {P(upper.X, upper.Y)} {P(-980, -300)} 1 {P(-1200, -1200)} {P(-920, -300)} 0.5 \"\"", new[] { BaseLine(-300) }, typeof(FenreRio.UX.MultiCenterAnchorDialog)),
				("J_CombinePart Front", new Guid[0], typeof(FenreRio.UX.CombinePartDialog)),
				("J_AutoPartCreate", new Guid[0], typeof(FenreRio.UX.AutoPartDialog)),
				("J_ChangeGenLines", new[] { New<MarginNode>().Single().RhinoId, New<MarkerNode>().Single(m => !m.IsMultiMarker).RhinoId }, typeof(FenreRio.UX.ChangeAncestorDialog)),
				("J_MultiIncrementAssign", new[] { New<MarginNode>().Single().RhinoId }, ux.GetType("FenreRio.UX.MarginIncrementAssignDialog")),
				("J_MultiIncrementAssign", new[] { notches.Single().RhinoId }, ux.GetType("FenreRio.UX.NotchIncrementAssignDialog")),
				("J_MultiIncrementAssign", new[] { New<StabNode>().Single().ObjectIdList[1] }, ux.GetType("FenreRio.UX.StabIncrementAssignDialog")),
				("J_MultiIncrementAssign", new[] { New<StabIntersectionNode>().Single().RhinoId }, ux.GetType("FenreRio.UX.StabIsectIncrementAssignDialog")),
				("J_MultiIncrementAssign", new[] { New<DecorationNode>().Single().ObjectIdList[0] }, ux.GetType("FenreRio.UX.DecoIncrementAssignDialog")),
				("J_MultiIncrementAssign", new[] { New<SmoothCornerNode>().Single().RhinoId }, ux.GetType("FenreRio.UX.CornerIncrementAssignDialog")),
				("J_FreeTextCreate", new Guid[0], typeof(FenreRio.UX.FreeTextEtoDialog)),
				("J_ShowFittings", new Guid[0], typeof(FenreRio.UX.GradeFittingsDialog)),
				("J_GradeGroupPartAssign", new Guid[0], typeof(FenreRio.UX.GradeGroupPartAssignmentDialog)),
				($"J_MarginFromTemplate {outline} \"\" {line} \"\"", new Guid[0], typeof(FenreRio.UX.MarginTemplateDialog)),
				("J_PartPreview", new Guid[0], typeof(FenreRio.UX.PartPreviewDialog)),
				("J_PromoteSoleCenter -1200,-1200,0", new Guid[0], ux.GetType("FenreRio.UX.PromoteSoleDialog")),
				("J_ImportScan \"\"", new Guid[0], typeof(FenreRio.UX.ScanManagementDialog)),
				($"J_SmoothCornerCreate {chain}@{P(-2000, 5)} \"\"", new Guid[0], typeof(FenreRio.UX.SmoothCornerMultiDialog)),
				($"J_NotchConstrainedCreate {Picks(-2300)} \"\" First=No Last=No \"\"", new Guid[0], typeof(FenreRio.UX.NotchConstrainedDialog)),
				("J_ConstrainedChainEdit", new[] { New<ConstrainedChainNode>().Single().RhinoId }, typeof(FenreRio.UX.ConstrainedChainDialog)),
				("J_MarginCreate", new[] { Line(-2400, 0, -2300, 0), Line(-2400, 50, -2300, 50) }, typeof(FenreRio.UX.MultiCurveMarginDialog)),
				("J_ChangeSampleSize 42 Scale=Yeah", new Guid[0], typeof(FenreRio.UX.AskUpdateOverrideDialog)),
				("J_PrintBoxMultiCreate", new Guid[0], typeof(FenreRio.UX.PrintboxMultiDialog)),
				("J_PrintBoxMultiEdit", new Guid[0], typeof(FenreRio.UX.PrintboxMultiDialog)),
			};
			// The runs share one document, so each one sees everything the earlier runs created or
			// changed.
			foreach (var run in runs)
			{
				var shown = Interactive(run.Command, run.Picks, out var output);
				// The host prints this banner when a command throws, so its absence means the
				// command ran without an exception.
				Assert.DoesNotContain("== An error happened while running the command", output);
				Assert.True(shown.Count > 0, run.Command + " showed no window: " + output);
				// The message lists the type names of all the windows shown, to tell a wrong
				// dialog from a missing one.
				Assert.True(shown.Any(w => w.GetType() == run.Dialog), run.Command + " showed " + string.Join(", ", shown.Select(w => w.GetType().Name)) + ": " + output);
			}
			// the end of the chain moved off it: the grading asks first, then goes on when that dialog is closed
			Doc.Objects.Replace(chainEnd, new LineCurve(new Point3d(-1990, 20, 0), new Point3d(-1960, 20, 0)));
			// The sequence must be exactly these two names, so an extra or missing window fails
			// the check as well as a wrong order.
			var broken = Interactive("J_ShowGradeCurve", new Guid[0], out var text);
			Assert.True(broken.Select(w => w.GetType().Name).SequenceEqual(new[] { "BrokenChainDialog", "ShowGradingDialog" }), text);
		}

		/// <summary>
		/// J_ExportData, J_BatchExportData, J_WriteReport and J_SelectiveImport first ask for their file in a WinForms
		/// file dialog, which nothing answers headlessly (it blocks); the Eto dialogs they open next (and those their
		/// buttons open) are created and shown here as the commands do, from a document with a part.
		/// </summary>
		[Fact]
		public void DialogsAfterTheFileDialogsShowWithoutAnException()
		{
			// A closed triangle turned into a boundary and then into the part "Exported", so the
			// export and report dialogs have a part to list.
			var outline = Doc.Objects.AddCurve(new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(100, 0, 0), new Point3d(100, 50, 0), new Point3d(0, 0, 0) }));
			Scripted($"J_BoundaryCreate {outline} \"\"");
			Doc.Objects.Select(New<BoundaryNode>().Single().RhinoId);
			PlugInHost.Run("J_PartCreate Exported");
			var parts = PartManager.AcquireFromDoc(Doc).GetPatternParts();
			// A unique temporary path; each exporter's file name below reuses its stem with the
			// exporter's own extension.
			var file = Path.Combine(Path.GetTempPath(), "Dialogs" + Guid.NewGuid().ToString("N") + ".3dm");
			// The saved model is what SelectiveImportDialog reads later in this test.
			Assert.True(Doc.Write3dmFile(file, new Rhino.FileIO.FileWriteOptions()));
			var ux = typeof(FenreRio.UX.MarkerDialog).Assembly;
			var shown = new List<Eto.Forms.Window>();
			// These dialogs are shown outside PlugInHost.Run, so windows are recorded through the
			// HeadlessEto.WindowShown event instead of a run hook.
			Action<Eto.Forms.Window> user = w => User(shown, w);
			var console = Console.Out;
			var text = new StringWriter();
			HeadlessEto.WindowShown += user;
			// Console output is captured so that any "Error showing a dialog" message can be
			// checked once the dialogs are closed; the finally restores the console and unhooks
			// the event.
			Console.SetOut(text);
			try
			{
				foreach (var exporter in PostProcessor.Exporters.Values)
				{
					var name = Path.ChangeExtension(file, exporter.FileExtension);
					// ExportDataDialog is created from its type in the dialog assembly with the
					// document, the exporter, the file name and 0 as its arguments.
					EtoUtils.ShowSemiModalEto((RestorableDialog)Activator.CreateInstance(ux.GetType("FenreRio.UX.ExportDataDialog"), Doc, exporter, name, 0), Doc, null);
					// The .l2n exporter gets no batch dialog; the expected list below leaves it
					// out in the same way.
					if (exporter.FileExtension != ".l2n") EtoUtils.ShowSemiModalEto(new FenreRio.UX.BatchExportDataDialog(Doc, exporter, name), Doc);
				}
				// The report writer's static InfoDict field is read by reflection and handed to
				// the RTF options dialog.
				var infos = (Dictionary<string, string>)ux.GetType("FenreRio.RTFReportWriter").GetField("InfoDict").GetValue(null);
				EtoUtils.ShowModalEto(new FenreRio.UX.RTFReportOptEtoDialog(Doc, infos));
				EtoUtils.ShowModalEto(new FenreRio.UX.PdfOptionsDialog(Doc, parts, new PdfReporter.PdfReportOptions()));
				EtoUtils.ShowSemiModalEto(new FenreRio.UX.PdfReportConfigDialog(Doc, parts.Select(p => p.Name).ToList(), new FenreRio.PDFUtils.Config { PartsToExport = parts.Select(p => p.Name).ToList() }, true), Doc);
				EtoUtils.ShowModalEto(new FenreRio.UX.RTFReportOptEtoDialog(Doc, FenreRio.XLSTechPackWriter.InfoDict, true));
				// a curve shorter than 0.01 in an exported part
				FenreRio.UX.UXUtils.CheckShortCurves(new[] { NodeRegistry.AcquireNode(Doc, Doc.Objects.FindId(Line(0, 0, 0.001, 0))) }, RunMode.Interactive, out _, out _);
				// Reads back the model saved above, giving the import dialog the parts of a real
				// file.
				EtoUtils.ShowModalEto(new FenreRio.UX.SelectiveImportDialog(PartManager.AcquireFromDoc(Doc), Rhino.FileIO.File3dm.Read(file)));
				// the WinForms forms of J_DxfRebuild (after its file dialog) and J_RunCosting, with the commands' arguments;
				// shown modeless, as nothing answers a modal WinForms form headlessly
				var dxf = new netDxf.DxfDocument(netDxf.Header.DxfVersion.AutoCad2000);
				// A closed triangle on the layer "Toe" in green, saved next to the model as a
				// .dxf.
				dxf.Entities.Add(new netDxf.Entities.Polyline2D(new[] { new netDxf.Vector2(0, 0), new netDxf.Vector2(60, 0), new netDxf.Vector2(60, 30) }) { IsClosed = true, Layer = new netDxf.Tables.Layer("Toe"), Color = netDxf.AciColor.Green });
				dxf.Save(Path.ChangeExtension(file, ".dxf"));
				using (var import = new FenreRio.UX.ImportDxfForm(Path.ChangeExtension(file, ".dxf")))
				{
					import.Show();
					// The form's selected parts are the layer names of the file, the default layer
					// "0" and "Toe".
					Assert.Equal(new[] { "0", "Toe" }, import.SelectedParts);
					import.Close();
				}
				using (var costing = new FenreRio.UX.CostingRunSettingsForm(false, true))
				{
					costing.Show();
					Assert.True(costing.Visible);
					costing.Close();
				}
			}
			finally
			{
				Console.SetOut(console);
				HeadlessEto.WindowShown -= user;
				// Both temporary files are deleted even when an assertion in the try fails.
				File.Delete(file);
				File.Delete(Path.ChangeExtension(file, ".dxf"));
			}
			// the settings button opens the exporter's own settings dialog (in the batch one for the first three only)
			var ids = new[] { "DXF.dxf", "ATOM.die", "PDF.pdf", "HPGL.plt", "RHINO.3dm", "SVG.svg" };
			var configs = new[] { "Dxf", "Die", "Pdf", "HPGL", "Rhino", "Svg" };
			IEnumerable<string> Config(IExporter e, int editors) => Array.IndexOf(ids, e.Identifier) is var i && i >= 0 && i < editors
				? new[] { "Custom" + configs[i] + "ConfigDialog" }.Concat(i == 2 ? new[] { "CustomFontDialog" } : new string[0]) : new string[0];
			// Per exporter, in the order of PostProcessor.Exporters: ExportDataDialog and its
			// settings, then, unless the exporter writes .l2n, BatchExportDataDialog and its
			// settings.
			var exports = PostProcessor.Exporters.Values.SelectMany(e => new[] { "ExportDataDialog" }.Concat(Config(e, 6))
				.Concat(e.FileExtension == ".l2n" ? new string[0] : new[] { "BatchExportDataDialog" }.Concat(Config(e, 3))));
			// The report dialogs follow in the order they were shown above; CustomFontDialog comes
			// from the font button of PdfReportConfigDialog.
			Assert.Equal(exports.Concat(new[] { "RTFReportOptEtoDialog", "PdfOptionsDialog", "PdfReportConfigDialog", "CustomFontDialog", "RTFReportOptEtoDialog", "ExportCheckDegenerateDialog", "SelectiveImportDialog" }),
				shown.Select(w => w.GetType().Name));
			Assert.DoesNotContain("Error showing a dialog", text.ToString());
		}

		/// <summary>Runs the command as typed with <paramref name="picks"/> selected, <paramref name="user"/> acting in its dialogs.</summary>
		string Interactive(string script, Guid[] picks, Action<Eto.Forms.Window> user)
		{
			// Unlike the other overload, this one does not settle the host or collect windows;
			// user is called with each window shown and does whatever the test needs in it.
			Doc.Objects.UnselectAll();
			foreach (var pick in picks) Doc.Objects.Select(pick);
			try { return PlugInHost.Run("_" + script, user); }
			finally { Doc.Objects.UnselectAll(); }
		}

		/// <summary>A cancelled pick of an intersecting object leaves the notch on its distance, so Flip then reverses it.</summary>
		[Fact]
		public void NotchEditFlipAfterACancelledIntersectingPickReversesTheNotch()
		{
			Scripted($"J_NotchCreate {Line(0, 0, 100, 0)} Sort=Distance Shape=V Width=2 Height=3 \"\" Distance=5 Hook=FromStart \"\"");
			var notch = New<NotchNode>().Single();
			// Flip is read before the edit, to compare with it afterwards.
			var flip = notch.Flip;
			// Clicks the intersection pick, then Flip and OK, in that order, all in the one
			// dialog.
			var output = Interactive("J_NotchEdit", new[] { notch.RhinoId }, w => { Click(w, "m_intersectionBtn"); Click(w, "m_flipBtn"); Click(w, "m_okBtn"); });
			// The kind stays Distance, so the unanswered intersection pick did not switch the
			// notch to another sort.
			Assert.Equal(NotchNode.Sort.Distance, notch.Kind);
			Assert.NotEqual(flip, notch.Flip);
			Assert.DoesNotContain("error", output, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>Marker groups put back from a snapshot, as J_MarkerEdit does on cancel, still lie on their curve.</summary>
		[Fact]
		public void MarkerGroupsRestoredFromASnapshotKeepTheirCurve()
		{
			// J_MarkerMulti with Count=4 makes four markers in one multi-marker group.
			Scripted($"J_MarkerMulti {Line(0, 0, 100, 0)} {P(10, 0)} {P(20, 0)} \"\" Count=4 LengthPercentage=50 DistancePercentage=50 Connect=Yes \"\"");
			var groups = new FenreRio.UX.MarkerGroupsManager();
			groups.AddGroup(new FenreRio.UX.MarkerGroupHelper(Doc, New<MarkerNode>().First(m => m.IsMultiMarker)));
			var snapshot = groups.CreateSnapshot();
			// Removes one marker after the snapshot, so the group holds three until it is
			// restored.
			groups.AllGroups[0].RemoveAt(0);
			groups.RestoreSnapshot(snapshot);
			// All four geometries are back after the restore.
			Assert.Equal(4, groups.AllGroups[0].GetGeometries().Count);
		}

		/// <summary>The scale chosen in J_PrintBoxMultiCreate, even the smallest offered, is kept for the next run and is the print box's scale.</summary>
		[Fact]
		public void PrintBoxMultiCreateGivesTheBoxTheSmallestScaleOffered()
		{
			var outline = Doc.Objects.AddCurve(new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(100, 0, 0), new Point3d(100, 50, 0), new Point3d(0, 0, 0) }));
			Scripted($"J_BoundaryCreate {outline} \"\"");
			Doc.Objects.Select(New<BoundaryNode>().Single().RhinoId);
			PlugInHost.Run("J_PartCreate Boxed");
			// The command's stored settings; the old scale (2 when none is stored) is put back in
			// the finally, so later runs in the same host are not affected.
			var settings = FenreRio.PrintBoxMultiCreateCmd.Instance.Settings;
			var scale = settings.GetInteger("scale", 2);
			double chosen = 0;
			try
			{
				Interactive($"J_PrintBoxMultiCreate {P(50, 10)} {P(60, 10)}", new Guid[0], w =>
				{
					var stepper = PlugInHost.Field<CustomEtoNumericStepper>(w, "m_scaleStepper");
					// The stepper's minimum is chosen, the edge case of the range, and kept in
					// chosen for the checks.
					stepper.Value = chosen = stepper.MinValue;
					Click(w, "m_okBtn");
				});
				// The default -1 makes a missing stored value fail the comparison.
				Assert.Equal(chosen, settings.GetInteger("scale", -1));
			}
			finally { settings.SetInteger("scale", scale); }
			// Guards the Assert.All below, which would pass on an empty list.
			Assert.NotEmpty(New<PrintBoxNode>());
			Assert.All(New<PrintBoxNode>(), box => Assert.Equal(chosen, box.ScaleFactor));
		}

		/// <summary>The smallest scale J_PrintBoxEdit's dialog offers is the print box's scale.</summary>
		[Fact]
		public void PrintBoxEditGivesTheBoxTheSmallestScaleOffered()
		{
			var outline = Doc.Objects.AddCurve(new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(100, 0, 0), new Point3d(100, 50, 0), new Point3d(0, 0, 0) }));
			Scripted($"J_BoundaryCreate {outline} \"\"");
			var boundary = New<BoundaryNode>().Single().RhinoId;
			Doc.Objects.Select(boundary);
			PlugInHost.Run("J_PartCreate Boxed");
			Scripted($"J_PrintBoxCreate {boundary} {P(50, 10)} {P(60, 10)} \"\"");
			var box = New<PrintBoxNode>().Single();
			double chosen = 0;
			Interactive("J_PrintBoxEdit", new[] { box.RhinoId }, w =>
			{
				var stepper = PlugInHost.Field<CustomEtoNumericStepper>(w, "m_scaleFactorUpDown");
				// As in the multi-create test, the lowest value the stepper offers is set before
				// OK.
				stepper.Value = chosen = stepper.MinValue;
				Click(w, "m_okBtn");
			});
			Assert.Equal(chosen, box.ScaleFactor);
		}

		/// <summary>The report options take the page size chosen and, for a stored layout the orientation lacks, its first layout.</summary>
		[Fact]
		public void PdfOptionsTakeThePageSizeChosenAndALayoutOfTheOrientation()
		{
			// Portrait with 4 parts per page; per the expectation below, 4 is a stored layout that
			// the portrait orientation lacks.
			var options = new PdfReporter.PdfReportOptions { ExportPortrait = true, PartsPerPage = 4 };
			var dialog = new FenreRio.UX.PdfOptionsDialog(Doc, new List<PatternPart>(), options);
			// WhileUser runs the action in the dialog that the second argument shows modally.
			PlugInHost.WhileUser(w =>
			{
				PlugInHost.Field<Eto.Forms.DropDown>(w, "m_pageSizeCombo").SelectedKey = "Letter";
				Click(w, "m_okBtn");
			}, () => EtoUtils.ShowModalEto(dialog));
			Assert.Equal("Letter", options.PaperSize.ToString());
			// The options fall back to the orientation's first layout, which is expected to be 1
			// part per page.
			Assert.Equal(1, options.PartsPerPage);
		}

		/// <summary>The open dialog is cancelled when the file typed does not exist, so J_ImportShoe imports nothing.</summary>
		[Fact]
		public void AnOpenDialogAnsweredWithAMissingFileIsCancelled()
		{
			var output = PlugInHost.Run("_J_ImportShoe missing.shoe");
			Assert.DoesNotContain("failed", output);
			// The document holds exactly the objects it held before the test, so nothing was
			// imported.
			Assert.True(m_before.SetEquals(Doc.Objects.Select(o => o.Id)), output);
		}

		/// <summary>J_TimeMachine lists the backups of the saved document in its dialog (those with a preview, as every written file has).</summary>
		[Fact]
		public void TimeMachineShowsTheBackupsOfTheSavedDocument()
		{
			// A short unique file name, 8 hex digits after "Dialogs".
			var path = Path.Combine(Path.GetTempPath(), "Dialogs" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".3dm");
			PlugInHost.Run("_SaveAs " + path);
			// Saving and reopening gives the active document this path, which the backup search
			// below is given.
			PlugInHost.Run("_Open " + path);
			// The private GetCurrentBackupFilePath of the document's AutoBackup returns where its
			// backup goes; the saved file copied there serves as a backup whose preview the dialog
			// can show.
			var backup = (string)typeof(AutoBackup).GetMethod("GetCurrentBackupFilePath", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(AutoBackup.GetFromDocId(Utility.GetIdFromDoc(Doc)), null);
			File.Copy(path, backup);
			try
			{
				// Exactly one backup is found before the dialog is opened, so the one thumbnail
				// below is that file.
				Assert.Single(AutoBackup.SearchForBackups(path));
				var shown = Interactive("J_TimeMachine", new Guid[0], out var output);
				Assert.True(shown.SingleOrDefault() is FenreRio.UX.TimeMachineEtoDialog, output);
				Assert.Single(PlugInHost.Field<Eto.Forms.ListBox>(shown[0], "m_thumbnails").Items);
			}
			finally
			{
				// A new document is opened before the files are deleted, so the saved file is no
				// longer the active document.
				PlugInHost.Run("_New");
				File.Delete(backup);
				File.Delete(path);
			}
		}
	}
}
