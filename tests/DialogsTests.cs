using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using IxdeTo;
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
		/// selected beforehand; gives back the windows it showed and what the host printed.
		/// </summary>
		List<Eto.Forms.Window> Interactive(string name, Guid[] picks, out string output)
		{
			Settle();
			Doc.Objects.UnselectAll();
			foreach (var pick in picks) Doc.Objects.Select(pick);
			var command = (Command)typeof(Command).GetMethod("Find", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { name });
			Assert.NotNull(command);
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
				("J_ConstructionLineEdit", new[] { New<ConstructionLineNode>().Single().RhinoId }, typeof(FenreRio.UX.ConstructionDialog)),
				("J_MirrorEdit", new[] { New<MirrorNode>().Single().RhinoId }, typeof(FenreRio.UX.MirrorDialog)),
				("J_AnnotationEdit", new[] { New<AnnotationNode>().Single().RhinoId }, typeof(FenreRio.UX.AnnotationDialog)),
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
