using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using IxdeTo;
using IxdeTo.Grade;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Runtime;
using Xunit;

namespace Tests
{
	/// <summary>Issue 9: the dialogs the edit commands open in their interactive branch are created and shown without an exception.</summary>
	public class DialogsTests : IDisposable
	{
		readonly RhinoDoc Doc = PlugInHost.Begin();
		readonly HashSet<Guid> m_before;

		public DialogsTests()
		{
			Settle();
			m_before = new HashSet<Guid>(Doc.Objects.Select(o => o.Id));
		}

		public void Dispose()
		{
			PlugInHost.Run("J_DeleteGradeTable");
			GradeProcessor.Clear(Doc);
			DeleteChecker.Get().DisableChecking();
			foreach (var o in Doc.Objects.ToList())
				if (!m_before.Contains(o.Id)) Doc.Objects.Delete(o.Id, true);
			Settle();
		}

		static void Settle()
		{
			DeleteChecker.Get().DisableChecking();
			PlugInHost.Run("_SelNone");
			DeleteChecker.Get().EnableChecking();
		}

		Guid Line(double x0, double y0, double x1, double y1) =>
			Doc.Objects.AddCurve(new LineCurve(new Point3d(x0, y0, 0), new Point3d(x1, y1, 0)));

		static string P(double x, double y) => FormattableString.Invariant($"{x},{y},0");

		string Scripted(string script)
		{
			Doc.Objects.UnselectAll();
			return PlugInHost.Run(script);
		}

		List<T> New<T>() where T : PatternNode =>
			NodeRegistry.GetAllActiveCastTo<T>(Doc).Where(n => !m_before.Contains(n.RhinoId) && Doc.Objects.FindId(n.RhinoId) != null).ToList();

		/// <summary>
		/// Runs the registered command as the user starts it (RunMode.Interactive) with <paramref name="picks"/>
		/// selected beforehand and the words after its name queued as the user's answers to its prompts;
		/// gives back the windows it showed and what the host printed.
		/// </summary>
		List<Eto.Forms.Window> Interactive(string name, Guid[] picks, out string output)
		{
			Settle();
			Doc.Objects.UnselectAll();
			foreach (var pick in picks) Doc.Objects.Select(pick);
			var runner = typeof(Command).Assembly.GetType("Rhino.Commands.ScriptRunner");
			var words = (List<string>)runner.GetMethod("Tokenize", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { name });
			var command = (Command)typeof(Command).GetMethod("Find", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { words[0] });
			Assert.NotNull(command);
			dynamic inputs = runner.GetField("s_inputs", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			var queue = Activator.CreateInstance(runner.GetNestedType("InputQueue", BindingFlags.NonPublic), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { words.Skip(1), false }, null);
			inputs.GetType().GetMethod("Push").Invoke(inputs, new[] { queue });
			var shown = new List<Eto.Forms.Window>();
			Action<Eto.Forms.Window> user = w => shown.Add(w);
			var console = Console.Out;
			var text = new StringWriter();
			HeadlessEto.WindowShown += user;
			Console.SetOut(text);
			typeof(Command).GetMethod("Push", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { command });
			try { typeof(Command).GetMethod("RunCommand", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(command, new object[] { Doc, RunMode.Interactive }); }
			finally
			{
				typeof(Command).GetMethod("Pop", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { command });
				inputs.GetType().GetMethod("Pop").Invoke(inputs, null);
				Console.SetOut(console);
				HeadlessEto.WindowShown -= user;
				Doc.Objects.UnselectAll();
			}
			output = text.ToString();
			return shown;
		}

		[Fact]
		public void EditCommandsShowTheirDialogsWithoutAnException()
		{
			var line = Line(0, 0, 100, 0);
			Scripted($"J_MarkerCreate {line} {P(20, 0)} {P(70, 0)} BaselineOffset=0 MarkerHeight=3 \"\"");
			Scripted($"J_NotchCreate {line} Sort=Distance Shape=V Width=2 Height=3 \"\" Distance=5 Hook=FromStart \"\"");
			Scripted($"J_MarginCreate {line} Offset=2 Flip=No \"\"");
			var stabLine = Line(0, 50, 100, 50);
			Scripted($"J_StabCreate {stabLine} Method=Number \"\" numberOfStabs=4 distanceFromStart=10 distanceFromEnd=10 diameter=2 offsetValue=0 \"\"");
			var a = Line(0, -50, 40, -50);
			var b = Line(0, -50, 0, -10);
			Scripted($"J_SmoothCornerCreate SmoothingType=Radius Radius=5 {a}@{P(20, -50)} {b}@{P(0, -30)}");
			var square = Doc.Objects.AddCurve(new PolylineCurve(new[] { new Point3d(200, 0, 0), new Point3d(202, 0, 0), new Point3d(202, 2, 0), new Point3d(200, 2, 0), new Point3d(200, 0, 0) }));
			Scripted($"J_DecorationCreate {square} \"\" {Line(0, 100, 100, 100)} Method=Number \"\" numberOfDecs=3 distanceFromStart=10 distanceFromEnd=10 \"\"");
			var zigzag = Doc.Objects.AddCurve(new PolylineCurve(new[] { new Point3d(200, 50, 0), new Point3d(205, 53, 0), new Point3d(210, 50, 0) }));
			Scripted($"J_GimpLineCreate {zigzag} {Line(0, 150, 100, 150)} XScaleFactor=1 YScaleFactor=1 \"\" StartDistance=0 EndDistance=0 \"\"");

			var notches = New<NotchNode>();
			Scripted($"J_NotchCreate {stabLine} Sort=Distance Shape=V Width=2 Height=3 \"\" Distance=5 Hook=FromStart \"\"");
			var multiLine = Line(0, 200, 100, 200);
			Scripted($"J_MarkerMulti {multiLine} {P(10, 200)} {P(20, 200)} \"\" Count=4 LengthPercentage=50 DistancePercentage=50 Connect=Yes \"\"");
			var multiMarker = New<MarkerNode>().First(m => m.IsMultiMarker);
			var constructionBase = Line(0, 250, 100, 250);
			Scripted($"J_ConstructionLineCreate {Line(0, 300, 100, 300)} Sort=Distance Length=20 Angle=90 \"\" Distance=30 \"\"");
			Scripted($"J_MirrorCreate {Line(210, 10, 240, 30)} {Line(200, -50, 200, 50)} \"\"");
			Scripted($"J_AnnotationCreate {P(10, 400)} width=100 height=50 \"\"");
			var construction = New<ConstructionLineNode>().Single().RhinoId;
			var outline = Doc.Objects.AddCurve(new PolylineCurve(new[] { new Point3d(300, 0, 0), new Point3d(400, 0, 0), new Point3d(400, 50, 0), new Point3d(300, 50, 0), new Point3d(300, 0, 0) }));
			Scripted($"J_BoundaryCreate {outline} \"\"");
			var boundary = New<BoundaryNode>().Single().RhinoId;
			Scripted($"J_SizeCodeCreate {boundary} {P(340, 0)} \"\"");
			Doc.Objects.Select(boundary);
			PlugInHost.Run("J_PartCreate Front");
			Scripted($"J_PrintBoxCreate {boundary} {P(350, 25)} {P(360, 25)} \"\"");
			Scripted($"J_DepConstructionCreate {Line(0, 500, 100, 500)} {Line(0, 550, 100, 550)} Length=10 Angle=90 DistanceFromStart=30 \"\"");
			Scripted($"J_TransformTranslation {Line(10, 600, 20, 600)} {P(0, 0)} {P(30, 10)}");
			var outline2 = Doc.Objects.AddCurve(new PolylineCurve(new[] { new Point3d(300, 100, 0), new Point3d(400, 100, 0), new Point3d(400, 150, 0), new Point3d(300, 150, 0), new Point3d(300, 100, 0) }));
			Scripted($"J_BoundaryCreate {outline2} \"\"");
			var boundary2 = New<BoundaryNode>().Single(n => n.RhinoId != boundary).RhinoId;
			Doc.Objects.Select(boundary2);
			PlugInHost.Run("J_PartCreate Back");
			Scripted($"J_BoundaryCreate {Doc.Objects.AddCurve(new PolylineCurve(new[] { new Point3d(300, 200, 0), new Point3d(400, 200, 0), new Point3d(400, 250, 0), new Point3d(300, 200, 0) }))} \"\"");
			var ux = typeof(FenreRio.UX.MarkerDialog).Assembly;
			PlugInHost.Run("J_GenerateGradeTable SampleSize 40 Increase 1 MinSize 38 MaxSize 42 SampleUpperLength 100 SampleUpperWidth 50 UpperLengthInc 8 UpperWidthInc 3 \"\"");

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
				("J_GenerateGradeTable", new Guid[0], typeof(FenreRio.UX.GradeTableGenDialog)),
				("J_EditGradeTable", new Guid[0], ux.GetType("FenreRio.UX.EditGradeTableDialog")),
				("J_AddGradingSize 4", new Guid[0], typeof(FenreRio.UX.AddGradingSizeDialog)),
				("J_PartEdit Front", new Guid[0], typeof(FenreRio.UX.PatternPartEtoDialog)),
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
			};
			foreach (var run in runs)
			{
				var shown = Interactive(run.Command, run.Picks, out var output);
				Assert.DoesNotContain("== An error happened while running the command", output);
				Assert.True(shown.Count > 0, run.Command + " showed no window: " + output);
				Assert.True(shown.Any(w => w.GetType() == run.Dialog), run.Command + " showed " + string.Join(", ", shown.Select(w => w.GetType().Name)) + ": " + output);
			}
		}
	}
}
