using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using IxdeTo;
using IxdeTo.Parts;
using OfficeOpenXml;
using PdfSharp.Pdf.IO;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace Tests
{
	/// <summary>Cut/CAD export, reports, costing export, nesting; on small rectangular parts.</summary>
	public class OutputTests : IDisposable
	{
		readonly RhinoDoc m_doc;
		readonly string m_dir = Path.Combine(Path.GetTempPath(), "output-" + Guid.NewGuid().ToString("N"));
		readonly List<Guid> m_added = new List<Guid>();
		readonly List<string> m_parts = new List<string>();

		public OutputTests()
		{
			m_doc = PlugInHost.Begin();
			Directory.CreateDirectory(m_dir);
		}

		public void Dispose()
		{
			var parts = PartManager.AcquireFromDoc(m_doc);
			foreach (var name in m_parts) parts.Remove(name);
			foreach (var id in m_added) m_doc.Objects.Delete(id, true);
			Directory.Delete(m_dir, true);
		}

		List<Guid> NewObjects(Action action)
		{
			var before = new HashSet<Guid>(m_doc.Objects.Select(o => o.Id));
			action();
			var added = m_doc.Objects.Select(o => o.Id).Where(id => !before.Contains(id)).ToList();
			m_added.AddRange(added);
			return added;
		}

		/// <summary>A w x h rectangle drawn as a base polyline, chained into a boundary, made a part.</summary>
		PatternPart MakePart(string name, double w, double h, string type = "Upper")
		{
			var curve = NewObjects(() => PlugInHost.Run($"J_PolylineCreate 0,0,0 {w},0,0 {w},{h},0 0,{h},0 0,0,0 \"\""));
			Assert.Single(curve);
			var boundary = NewObjects(() => PlugInHost.Run($"J_BoundaryCreate {curve[0]} \"\""));
			Assert.Single(boundary);
			m_doc.Objects.UnselectAll();
			m_doc.Objects.Select(boundary[0]);
			PlugInHost.Run($"J_PartCreate Type {type} {name}");
			m_doc.Objects.UnselectAll();
			m_parts.Add(name);
			var part = PartManager.AcquireFromDoc(m_doc).Get(name) as PatternPart;
			Assert.NotNull(part);
			return part;
		}

		string FileFor(string name) => Path.Combine(m_dir, name);

		[Fact]
		public void ExportDataWritesThePartInEveryFormatAndTheFilesHoldItsOutline()
		{
			MakePart("J40Rect", 100, 50);
			foreach (var key in PostProcessor.Exporters.Keys)
			{
				var file = FileFor("out" + key);
				PlugInHost.Run($"J_ExportData {key} \"{file}\"");
				// The die export writes a folder named after the file.
				Assert.True(File.Exists(file) || Directory.Exists(Path.ChangeExtension(file, null)), key);
			}

			var dxf = netDxf.DxfDocument.Load(FileFor("outDXF.dxf"));
			var outline = dxf.Entities.Polylines3D.Single(p => p.Layer.Name == "J40Rect");
			Assert.Equal(new[] { "0,0", "100,0", "100,50", "0,50", "0,0" }, outline.Vertexes.Select(v => $"{v.X:0},{v.Y:0}"));

			using (var pdf = PdfReader.Open(FileFor("outPDF.pdf"), PdfDocumentOpenMode.Import))
				Assert.True(pdf.PageCount >= 1);

			var svg = System.Xml.Linq.XDocument.Load(FileFor("outSVG.svg"));
			var polygon = svg.Descendants().Single(e => e.Name.LocalName == "polygon");
			Assert.Equal("0,50 100,50 100,0 0,0", polygon.Attribute("points").Value.Trim());

			Assert.Contains("PD100.000000,0.000000,100.000000,50.000000,0.000000,50.000000,0.000000,0.000000;", File.ReadAllText(FileFor("outHPGL.plt")));
			Assert.Contains("point=50.000000 25.000000 0.000000", File.ReadAllText(FileFor("outATOM/J40Rect/J40Rect.die")));
		}

		// The SVG of a part named with "&" is well-formed XML, and one viewBox unit is one model unit.
		[Fact]
		public void ExportDataSvgEscapesThePartNameAndKeepsTheRealScale()
		{
			MakePart("J40Toe&Heel", 100, 50);
			PlugInHost.Run($"J_ExportData SVG.svg \"{FileFor("amp.svg")}\"");
			var svg = System.Xml.Linq.XDocument.Load(FileFor("amp.svg")).Root;
			Assert.Contains(svg.Descendants(), e => (string)e.Attribute("id") == "J40Toe&Heel");
			Assert.Equal(svg.Attribute("viewBox").Value.Split(',')[2] + "mm", svg.Attribute("width").Value);
		}

		// A part text lower than one unit (as in an inch or metre document) keeps its height as the SVG font size.
		[Fact]
		public void ExportDataSvgKeepsATextHeightBelowOneUnit()
		{
			var part = MakePart("J40SmallText", 100, 50);
			var text = m_doc.Objects.AddText("Toe", new Plane(new Point3d(10, 10, 0), Vector3d.ZAxis), 0.25, "Arial", false, false);
			m_added.Add(text);
			part.AddAnnotationObj(text);
			PlugInHost.Run($"J_ExportData SVG.svg \"{FileFor("small.svg")}\"");
			var svgText = System.Xml.Linq.XDocument.Load(FileFor("small.svg")).Descendants().Single(e => e.Name.LocalName == "text" && e.Value == "Toe");
			Assert.Equal("0.25px", svgText.Attribute("font-size").Value);
		}

		// With LayoutParts the parts, drawn on one another, are set side by side in the file, each dimension with its part.
		[Fact]
		public void ExportDataLayoutPartsSetsThePartsSideBySide()
		{
			MakePart("J40LayA", 100, 50);
			var partB = MakePart("J40LayB", 60, 40);
			var dimension = m_doc.Objects.Add(new LinearDimension(Plane.WorldXY, new Point2d(0, 0), new Point2d(60, 0), new Point2d(30, -5)));
			m_added.Add(dimension);
			partB.AddAnnotationObj(dimension);
			PlugInHost.Run($"J_ExportData DXF.dxf LayoutParts \"{FileFor("layout.dxf")}\"");
			var outlines = netDxf.DxfDocument.Load(FileFor("layout.dxf")).Entities.Polylines3D.Where(p => p.Layer.Name.StartsWith("J40Lay"))
				.Select(p => (min: p.Vertexes.Min(v => v.X), max: p.Vertexes.Max(v => v.X))).OrderBy(x => x.min).ToList();
			Assert.Equal(2, outlines.Count);
			Assert.True(outlines[0].max <= outlines[1].min, string.Join(" ", outlines));
			// The dimension's first point (codes 13, 23) is the moved part's lower left corner.
			var firstPoint = Regex.Match(File.ReadAllText(FileFor("layout.dxf")).Replace("\r\n", "\n"), @"\nDIMENSION\n(?:.*\n)*? 13\n(.*)\n");
			Assert.Equal(outlines[1].min, double.Parse(firstPoint.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), 6);
		}

		// The batch export writes only the parts named, and leaves out Lectra; an unknown format exports nothing.
		[Fact]
		public void BatchExportDataWritesTheNamedPartsOnlyAndRefusesLectra()
		{
			MakePart("J40BatchA", 100, 50);
			MakePart("J40BatchB", 30, 20);
			var file = FileFor("batch.svg");
			PlugInHost.Run($"J_BatchExportData SVG.svg \"{file}\" \"\" J40BatchB \"\" \"\"");
			var ids = System.Xml.Linq.XDocument.Load(file).Descendants().Select(e => (string)e.Attribute("id")).ToList();
			Assert.Contains("J40BatchB", ids);
			Assert.DoesNotContain("J40BatchA", ids);

			PlugInHost.Run($"J_BatchExportData LECTRA.l2n \"{FileFor("batch.l2n")}\" \"\" J40BatchB \"\" \"\"");
			PlugInHost.Run($"J_ExportData NOSUCH.fmt \"{FileFor("none.fmt")}\"");
			Assert.False(File.Exists(FileFor("batch.l2n")));
			Assert.False(File.Exists(FileFor("none.fmt")));
		}

		// The AI export writes each stab of a set, as the other exporters do.
		[Fact]
		public void ExportDataAiWritesEveryStabOfASet()
		{
			var part = MakePart("J40Stabs", 100, 50);
			var line = NewObjects(() => PlugInHost.Run("J_PolylineCreate 10,25,0 90,25,0 \"\""));
			part.IsActive = true;
			NewObjects(() => PlugInHost.Run($"J_StabCreate {line[0]} Method=Number \"\" numberOfStabs=4 distanceFromStart=10 distanceFromEnd=10 diameter=2 offsetValue=0 \"\""));
			part.IsActive = false;
			PlugInHost.Run($"J_ExportData ADOBE.ai \"{FileFor("stabs.ai")}\"");
			// Each path is its points ("x y m", then "x y L") closed by "s"; a stab is a path 2 mm (5.67 pt) wide.
			var paths = Regex.Matches(File.ReadAllText(FileFor("stabs.ai")), @"((?:\S+ \S+ [mL]\n)+)s\n").Cast<Match>()
				.Select(m => m.Groups[1].Value.Split('\n').Where(l => l != "").Select(l => double.Parse(l.Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture)).ToList());
			Assert.Equal(4, paths.Count(xs => Math.Abs(xs.Max() - xs.Min() - 2 * 72 / 25.4) < 0.1));
		}

		// The Lectra file's grain line of a part without a grain rotation lies along x.
		[Fact]
		public void ExportDataLectraWritesTheGrainLineOfAPartWithoutRotation()
		{
			MakePart("J40Grain", 100, 50);
			PlugInHost.Run($"J_ExportData LECTRA.l2n \"{FileFor("grain.l2n")}\"");
			// The line on layer "7": its start (codes 10, 20) and end (11, 21).
			var grain = Regex.Match(File.ReadAllText(FileFor("grain.l2n")).Replace("\r\n", "\n"), @"LINE\n(?:.*\n)*?  8\n7\n(?:.*\n)*? 10\n(.*)\n 20\n(.*)\n 30\n.*\n 11\n(.*)\n 21\n(.*)\n");
			Assert.Equal("50.0 25.0 60.0 25.0", string.Join(" ", grain.Groups.Cast<Group>().Skip(1).Select(g => g.Value)));
		}

		// With the lines exported, a line too short to write is skipped and the DXF file is still written.
		[Fact]
		public void ExportDataDxfWithLinesSkipsAShortLineOfThePart()
		{
			var part = MakePart("J40Short", 100, 50);
			part.IsActive = true;
			NewObjects(() => PlugInHost.Run("J_PolylineCreate 10,25,0 10.001,25,0 \"\""));
			part.IsActive = false;
			// ExportLines=Yes is kept on the stored preset: it is put back for the other tests.
			var preset = (IxdeTo.PostProcess.ExportConfManager.DxfConfig)IxdeTo.PostProcess.ExportConfManager.GetConfigs<IxdeTo.PostProcess.ExportConfManager.DxfConfig>()[0];
			var exportLines = preset.ExportLines;
			try { PlugInHost.Run($"J_ExportData DXF.dxf ExportLines=Yes \"{FileFor("short.dxf")}\" ExportWithDegenerate=Skip"); }
			finally { preset.ExportLines = exportLines; }
			Assert.Single(netDxf.DxfDocument.Load(FileFor("short.dxf")).Entities.Polylines3D, p => p.Layer.Name == "J40Short");
		}

		// The SatraSumm points are measured from the part's lower corner shifted by 10: the corner 0,0 is "10000 10000".
		[Fact]
		public void ExportDataSatraSummMeasuresThePointsFromThePartsLowerCorner()
		{
			MakePart("J40Satra", 100, 50);
			PlugInHost.Run($"J_ExportData SATRASUMM.plt \"{FileFor("satra.plt")}\"");
			Assert.Contains("\n10000 10000\n", File.ReadAllText(FileFor("satra.plt")));
		}

		[Fact]
		public void WriteReportWritesRtfPdfOnePagePdfAndXlsxTechpack()
		{
			MakePart("J41Sole", 100, 50, "Sole");
			PlugInHost.Run($"J_WriteReport \"{FileFor("report.rtf")}\"");
			PlugInHost.Run($"J_WriteReport \"{FileFor("report.pdf")}\" PartsPerPage 2 \"\"");
			PlugInHost.Run($"J_WriteReport \"{FileFor("onepage.pdfop")}\"");
			PlugInHost.Run($"J_WriteReport \"{FileFor("techpack.xlsx")}\"");

			var rtf = File.ReadAllText(FileFor("report.rtf"));
			Assert.StartsWith("{\\rtf", rtf);
			Assert.Contains("J41Sole", rtf);
			Assert.Contains("5000.000 mm2", rtf);
			using (var pdf = PdfReader.Open(FileFor("report.pdf"), PdfDocumentOpenMode.Import))
				Assert.True(pdf.PageCount >= 1);
			using (var pdf = PdfReader.Open(FileFor("onepage.pdf"), PdfDocumentOpenMode.Import))
				// A page per part, after the page of the pattern's properties.
				Assert.Equal(PartManager.AcquireFromDoc(m_doc).GetPatternParts(PartManager.VisibleState.Visible).Count + (PatternProps.AreContained(m_doc) ? 1 : 0), pdf.PageCount);
			using (var xlsx = new ExcelPackage(new FileInfo(FileFor("techpack.xlsx"))))
			{
				var sheet = xlsx.Workbook.Worksheets.First();
				var name = sheet.Cells.Single(c => c.Text == "J41Sole");
				Assert.Equal("PART AREA (sqmm)", sheet.Cells[6, name.Start.Column + 1].Text);
				Assert.Equal("5000.0000", sheet.Cells[name.Start.Row, name.Start.Column + 1].Text);
			}
		}

		// The interactive RTF and XLSX reports (the command's steps after its file dialog) write the part information the options dialog leaves ticked.
		[Fact]
		public void WriteReportFromItsOptionsDialogWritesThePartInformation()
		{
			MakePart("J41Ticked", 100, 50, "Sole");
			var command = FenreRio.WriteModelReportCmd.Instance;
			PlugInHost.WhileUser(w => PlugInHost.Field<Eto.Forms.Button>(w, "m_okBtn").PerformClick(), () =>
			{
				foreach (var (step, file) in new[] { ("WriteRTF", "ticked.rtf"), ("WriteXLSX", "ticked.xlsx") })
					command.GetType().GetMethod(step, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
						.Invoke(command, new object[] { m_doc, Rhino.Commands.RunMode.Interactive, PartManager.AcquireFromDoc(m_doc).GetPatternParts(), FileFor(file) });
			});
			Assert.Contains("5000.000 mm2", File.ReadAllText(FileFor("ticked.rtf")));
			using (var xlsx = new ExcelPackage(new FileInfo(FileFor("ticked.xlsx"))))
				Assert.Single(xlsx.Workbook.Worksheets.First().Cells, c => c.Text == "J41Ticked");
		}

		// A report file of another kind is refused and nothing is written.
		[Fact]
		public void WriteReportRefusesAnUnknownFileKind()
		{
			MakePart("J41Other", 100, 50, "Sole");
			PlugInHost.Run($"J_WriteReport \"{FileFor("report.txt")}\"");
			Assert.Empty(Directory.GetFiles(m_dir));
		}

		[Fact]
		public void RunCostingExportsTheJcpAndStartsTheCostingToolOnIt()
		{
			MakePart("J42Rect", 100, 50);
			MakePart("J42Pièce", 100, 50);
			var tool = Utility.CostingPath;
			var received = FileFor("received.jcp");
			Directory.CreateDirectory(Path.GetDirectoryName(tool));
			// The costing tool stands in as a script that keeps the file it is given.
			File.WriteAllText(tool, $"#!/bin/sh\ncp \"$1\" \"{received}\"\n");
			try
			{
				using (var chmod = System.Diagnostics.Process.Start("chmod", $"+x \"{tool}\"")) chmod.WaitForExit();
				var printed = PlugInHost.Run("J_RunCosting");
				Assert.Contains("Costing tool started", printed);
				for (int i = 0; i < 50 && !File.Exists(received); i++) Thread.Sleep(100);
				var jcp = File.ReadAllText(received);
				Assert.Contains("\"name\" : \"J42Rect\"", jcp);
				Assert.Contains("\"svgPointY\" : 50", jcp);
				Assert.Contains("\"name\" : \"J42Pièce\"", jcp);
			}
			finally { Directory.Delete(Path.GetDirectoryName(tool), true); }
		}

		// Without the costing tool installed the command fails before exporting.
		[Fact]
		public void RunCostingWithoutTheCostingToolFails()
		{
			MakePart("J42NoTool", 100, 50);
			Assert.False(File.Exists(Utility.CostingPath));
			Assert.Contains("Couldn't find costing tool", PlugInHost.Run("J_RunCosting"));
		}

		// A costing part from a file without unit names (a legacy file) keeps millimetres, so its size is not scaled.
		[Fact]
		public void ACostingPartWithoutUnitNamesReadsItsSizeInMillimetres()
		{
			var part = new WelroNor.Part(SimpleJSON.JSONNode.Parse("{\"name\":\"J43Old\",\"width\":120,\"height\":40}"), new List<string>(), out _);
			Assert.Equal(WelroNor.Units.System.Millimeters, part.WidthUnit);
			Assert.Equal(new[] { 120.0, 40.0 }, new[] { part.Width, part.Height });
		}

		[Fact]
		public void NestingManagerPlacesThePartsInsideTheSheetApart()
		{
			var a = MakePart("J43A", 100, 50);
			var b = MakePart("J43B", 60, 40);
			var manager = new NestingManager(PartManager.AcquireFromDoc(m_doc), new List<string> { "J43A", "J43B" }, "", new Eto.Drawing.Size(300, 200));
			Assert.Null(manager.CheckPartsToNest());
			var placed = manager.NestParts(out string err, 1);
			Assert.Equal("", err);
			var boxes = new[] { a, b }.Select(p =>
			{
				var box = new BoundingBox(new[] { new Point3d(0, 0, 0), new Point3d(p == a ? 100 : 60, p == a ? 50 : 40, 0) });
				box.Transform(placed[p]);
				return box;
			}).ToList();
			foreach (var box in boxes)
				Assert.True(box.Min.X >= -0.01 && box.Min.Y >= -0.01 && box.Max.X <= 300.01 && box.Max.Y <= 200.01, box.ToString());
			Assert.True(boxes[0].Max.X <= boxes[1].Min.X + 0.01 || boxes[1].Max.X <= boxes[0].Min.X + 0.01
				|| boxes[0].Max.Y <= boxes[1].Min.Y + 0.01 || boxes[1].Max.Y <= boxes[0].Min.Y + 0.01);
		}

		// A round part nests on an outline close to its own: simplified at a hundredth of its 314 perimeter.
		[Fact]
		public void NestingManagerOutlinesARoundPartCloseToItsArea()
		{
			var circle = NewObjects(() => m_doc.Objects.AddCurve(new ArcCurve(new Circle(new Point3d(50, 50, 0), 50))));
			var boundary = NewObjects(() => PlugInHost.Run($"J_BoundaryCreate {circle[0]} \"\""));
			m_doc.Objects.UnselectAll();
			m_doc.Objects.Select(boundary[0]);
			PlugInHost.Run("J_PartCreate Type Upper J43Round");
			m_doc.Objects.UnselectAll();
			m_parts.Add("J43Round");
			var manager = new NestingManager(PartManager.AcquireFromDoc(m_doc), new List<string> { "J43Round" }, "", new Eto.Drawing.Size(300, 200));
			var outline = Assert.Single(PlugInHost.Field<List<DeepNestLib.NFP>>(manager, "m_polygons"));
			// simplified at 3.14 the outline exceeds the circle by 0.03%; at the 10.5 that 30 rotations gave, by 0.3%
			Assert.InRange(Math.Abs(outline.GetArea()), Math.PI * 2500, Math.PI * 2500 * 1.001);
		}

		// Parts larger than the sheet are refused before nesting.
		[Fact]
		public void NestingManagerRefusesASheetTooSmallForTheParts()
		{
			MakePart("J43Big", 100, 50);
			var manager = new NestingManager(PartManager.AcquireFromDoc(m_doc), new List<string> { "J43Big" }, "", new Eto.Drawing.Size(60, 40));
			Assert.Contains("Sheet is too small", manager.CheckPartsToNest());
		}

		// An exporter's settings dialog saves a changed preset under the new name the user types in the host's edit box.
		[Fact]
		public void SettingsDialogSavesAPresetUnderTheNewNameTypedForIt()
		{
			var name = "J40Mine" + Guid.NewGuid().ToString("N");
			var preset = IxdeTo.PostProcess.ExportConfManager.GetConfigs<IxdeTo.PostProcess.ExportConfManager.SvgConfig>().First(c => c.DefinedBy == IxdeTo.PostProcess.ExportConfig.DefinitionType.Application).Name;
			Action<Eto.Forms.Window> user = w =>
			{
				if (w is FenreRio.UX.CustomSvgConfigDialog) PlugInHost.Field<Eto.Forms.Button>(w, "m_saveBtn").PerformClick();
				else PlugInHost.TypeInEditBox(w, name);
			};
			PlugInHost.WhileUser(user, () => EtoUtils.ShowModalEto(new FenreRio.UX.CustomSvgConfigDialog(preset)));
			Assert.True(IxdeTo.PostProcess.ExportConfManager.RemoveConfiguration<IxdeTo.PostProcess.ExportConfManager.SvgConfig>(name));
		}

		// Opened with no preset selected, the settings dialog saves under the new name typed for it.
		[Fact]
		public void SettingsDialogWithNoPresetSelectedSavesUnderTheNewNameTypedForIt()
		{
			var name = "J40None" + Guid.NewGuid().ToString("N");
			Action<Eto.Forms.Window> user = w =>
			{
				if (w is FenreRio.UX.CustomSvgConfigDialog) PlugInHost.Field<Eto.Forms.Button>(w, "m_saveBtn").PerformClick();
				else PlugInHost.TypeInEditBox(w, name);
			};
			PlugInHost.WhileUser(user, () => EtoUtils.ShowModalEto(new FenreRio.UX.CustomSvgConfigDialog("")));
			Assert.True(IxdeTo.PostProcess.ExportConfManager.RemoveConfiguration<IxdeTo.PostProcess.ExportConfManager.SvgConfig>(name));
		}
	}
}
