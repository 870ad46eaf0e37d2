using System;
using System.Collections.Generic;
using System.Linq;
using IxdeTo;
using IxdeTo.Grade;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace Tests
{
	/// <summary>Faults mended: options read and never applied, a guide list emptied per guide, a change not reported.</summary>
	public class MendedFaultTests : IDisposable
	{
		readonly RhinoDoc Doc = PlugInHost.Begin();
		readonly HashSet<Guid> m_before;
		readonly bool m_hadSpringLayer;

		public MendedFaultTests()
		{
			m_before = new HashSet<Guid>(Doc.Objects.Select(o => o.Id));
			m_hadSpringLayer = Doc.Layers.FindName("Spring lines") != null;
			Doc.Objects.UnselectAll();
		}

		public void Dispose()
		{
			FenreRio.CurveEditWithPreviewCmd.Instance?.HideGripsAndStartingCurve(null, EventArgs.Empty);
			PlugInHost.Run("J_DeleteGradeTable");
			GradeProcessor.Clear(Doc);
			foreach (var o in Doc.Objects.ToList())
				if (!m_before.Contains(o.Id)) Doc.Objects.Delete(o.Id, true);
			if (!m_hadSpringLayer && Doc.Layers.FindName("Spring lines") != null) Doc.Layers.Delete(Doc.Layers.FindName("Spring lines"), true);
		}

		Guid Line(double x0, double y0, double x1, double y1)
		{
			var id = Doc.Objects.AddCurve(new LineCurve(new Point3d(x0, y0, 0), new Point3d(x1, y1, 0)));
			NodeRegistry.AcquireNode(Doc, Doc.Objects.FindId(id), true);
			Doc.Objects.UnselectAll();
			return id;
		}

		static void Near(double x, double y, Point3d p) => Assert.True(p.DistanceTo(new Point3d(x, y, 0)) < 1e-3, "expected " + x + "," + y + ", got " + p);

		// The scripted Mode option is given to every anchor of the rule (it was read and dropped).
		[Fact]
		public void MultipleCentersAnchorGivesTheModeToTheAnchors()
		{
			var outline = Doc.Objects.AddCurve(new Polyline(new[] { new Point3d(0, 0, 0), new Point3d(250, 0, 0), new Point3d(250, 95, 0), new Point3d(0, 95, 0), new Point3d(0, 0, 0) }).ToPolylineCurve());
			NodeRegistry.AcquireNode(Doc, Doc.Objects.FindId(outline));
			PlugInHost.Run("J_BoundaryCreate " + outline + " \"\"");
			var line = Line(20, 10, 230, 10);
			PlugInHost.Run("J_GenerateGradeTable SampleSize 40 Increase 1 MinSize 38 MaxSize 42 SampleUpperLength 250 SampleUpperWidth 95 UpperLengthInc 8 UpperWidthInc 3 \"\"");
			PlugInHost.Run("J_GradeCenterCreate 0,0,0 IsOverride=Yes OverrideLength 100 OverrideWidth 50 OverrideIncX 10 OverrideIncY 0 \"\"");
			Doc.Objects.UnselectAll();
			PlugInHost.Run($"J_MultipleCentersAnchor {line} 125,47.5,0 20,10,0 1 0,0,0 230,10,0 0.5 \"\" Mode=AnchorX");
			var rule = Assert.IsType<MultipleCenterRule>(NodeRegistry.Get<BaseCurveNode>(Doc, line).AnchorRule);
			Assert.Equal(new[] { AnchorMode.AnchorX, AnchorMode.AnchorX }, rule.AnchorCenterPairs.Keys.Select(a => a.Mode).ToArray());
		}

		// The EditStyle option picks the grips (it was read and the global style always used).
		[Fact]
		public void CurveEditWithPreviewUsesTheEditStyleOption()
		{
			var style = NodeSettings.EditCurveStyle;
			try
			{
				var line = Line(0, 0, 10, 0);
				PlugInHost.Run($"J_CurveEditWithPreview EditStyle=ControlPoints {line} \"\"");
				Assert.IsType<FenreRio.ControlPointsGripContainer>(FenreRio.BaseCurveGripContainer.GetContainer(line));
				FenreRio.CurveEditWithPreviewCmd.Instance.HideGripsAndStartingCurve(null, EventArgs.Empty);
				PlugInHost.Run($"J_CurveEditWithPreview EditStyle=EditPoints {line} \"\"");
				Assert.IsType<FenreRio.EditPointsGripContainer>(FenreRio.BaseCurveGripContainer.GetContainer(line));
			}
			finally { NodeSettings.SetNumber(NodeSettings.EditCurveStyleKey, (int)style); }
		}

		// After an undo at the first split point both guides still turn (only the last one did).
		[Fact]
		public void SpringCurvesKeepsEveryGuideAfterAnUndo()
		{
			var g1 = Line(20, -5, 20, 5);
			var g2 = Line(30, -5, 30, 5);
			var id = Doc.Objects.AddPolyline(Enumerable.Range(0, 7).Select(i => new Point3d(5 * i, 0, 0)));
			NodeRegistry.AcquireNode(Doc, Doc.Objects.FindId(id), true);
			Doc.Objects.UnselectAll();
			var output = PlugInHost.Run($"J_SpringCurves {g1} {g2} \"\" {id} Undo {id} 15,0,0 10,0,0 \"\" 20,0,0 30,0,0 20,10,0 \"\"");
			var guides = Doc.Objects.Where(o => !m_before.Contains(o.Id) && o.Geometry is LineCurve && o.Id != g1 && o.Id != g2)
				.Select(o => (Curve)o.Geometry).OrderBy(c => c.PointAtStart.Y).ToList();
			Assert.True(guides.Count == 2, output);
			Near(25, 0, guides[0].PointAtStart);
			Near(25, 10, guides[1].PointAtStart);
		}

		// A checkbox click on a row of a multi-row selection toggles the selection and tells the subscribers (it told them only of clicks outside it).
		[Fact]
		public void CheckBoxGridReportsAClickInsideItsSelection()
		{
			var grid = new CheckBoxGrid { Items = new List<CheckBoxGridItem> { new CheckBoxGridItem(false, "a"), new CheckBoxGridItem(false, "b") } };
			grid.SelectRow(0);
			grid.SelectRow(1);
			ItemsCheckedChangedEventArgs raised = null;
			grid.CheckedItemsChanged += (s, e) => raised = e;
			// rows are 20 high: the click is on the checkbox of the second row
			typeof(Eto.Forms.Control).GetMethod("OnMouseUp", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
				.Invoke(grid, new object[] { new Eto.Forms.MouseEventArgs(Eto.Forms.MouseButtons.Primary, Eto.Forms.Keys.None, new Eto.Drawing.PointF(5, 25)) });
			Assert.Equal(new[] { true, true }, grid.Items.Select(i => i.Checked));
			Assert.NotNull(raised);
			Assert.Equal(new bool?[] { true, true }, new[] { raised.GetNewValue(0), raised.GetNewValue(1) });
		}
	}
}
