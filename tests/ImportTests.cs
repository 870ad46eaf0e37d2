/*
 * Tests import pattern data into Rhino documents through the plug-in's file reader, its import
 * commands, selective import of saved models, DXF rebuild, YAML import and scan images, and check
 * the curves, nodes and parts that result. The constructor gives each test a fresh document and
 * its own temporary folder, and Dispose opens a new document and deletes the folder. The input
 * files are written by the tests themselves: as text, through netDxf, as a compound file through
 * OpenMcdf, or by the plug-in's YAML exporter. Imported geometry is checked by the distance of
 * chosen points from some curve, not by exact shape.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IxdeTo;
using IxdeTo.Parts;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace Tests
{
	/// <summary>Importing files (the JPatternImport plug-in, selective import, DXF rebuild, YAML, scans).</summary>
	public class ImportTests : IDisposable
	{
		/// <summary>
		/// The document the test starts in; tests that run _New work on RhinoDoc.ActiveDoc
		/// afterwards, since that is a different document.
		/// </summary>
		readonly RhinoDoc m_doc;
		/// <summary>
		/// A folder unique to this test instance, removed with its contents in Dispose.
		/// </summary>
		readonly string m_dir = Path.Combine(Path.GetTempPath(), "import-" + Guid.NewGuid().ToString("N"));

		/// <summary>Each test works in a fresh document (deletions left pending by earlier tests are checked first).</summary>
		public ImportTests()
		{
			m_doc = FreshDoc();
			Directory.CreateDirectory(m_dir);
		}

		/// <summary>
		/// Static and internal, so other test classes can start from a new document in the same
		/// way.
		/// </summary>
		internal static RhinoDoc FreshDoc()
		{
			PlugInHost.Begin();
			// A NullReferenceException from _SelNone is ignored, so _New still runs and the test
			// gets its document.
			try { PlugInHost.Run("_SelNone"); } catch (NullReferenceException) { }
			PlugInHost.Run("_New");
			return RhinoDoc.ActiveDoc;
		}

		public void Dispose()
		{
			// Opens a new document before deleting the folder, so the test's document is no longer
			// the active one.
			PlugInHost.Run("_New");
			Directory.Delete(m_dir, true);
		}

		/// <summary>
		/// Every curve in the active document, not only new ones; the tests start from fresh
		/// documents, so these are the imported curves.
		/// </summary>
		List<Curve> NewCurves() => RhinoDoc.ActiveDoc.Objects.Select(o => o.Geometry as Curve).Where(c => c != null).ToList();

		/// <summary>A curve of the document passes through all these points.</summary>
		bool NewCurveThrough(params Point3d[] points) =>
			NewCurves().Any(c => points.All(p => c.ClosestPoint(p, out double t) && c.PointAt(t).DistanceTo(p) < 1e-3));

		string Write(string name, string text)
		{
			// Files with the same name in one test overwrite each other, as each test has its own
			// folder.
			var path = Path.Combine(m_dir, name);
			File.WriteAllText(path, text);
			return path;
		}

		static Point3d P(double x, double y) => new Point3d(x, y, 0);

		// ---- the file-import plug-in, reached through the host's import by extension ----

		[Fact]
		public void ImportOfEachFileKindAddsItsCurvesAndParts()
		{
			// .die: a run of points becomes a polyline, a drill of type 6 a circle of radius 1.
			var die = Write("a.die", "num_of_points=3\npoint=0 0\npoint=10 0\npoint=10 5\nnum_of_drills=1\ndrill=50 50 0 6 1\n");
			// _Import picks the plug-in by the file's extension.
			PlugInHost.Run("_Import " + die);
			Assert.True(NewCurveThrough(P(0, 0), P(10, 0), P(10, 5)));
			// The drill centred at (50,50) with radius 1 passes through (51,50), (50,51) and
			// (49,50).
			Assert.True(NewCurveThrough(P(51, 50), P(50, 51), P(49, 50)));

			// .xgeom: a graded part with a line (svg y turned up) lands in part "Vamp_40F".
			var xgeom = Write("b.xgeom", "<Model><Properties><Property name=\"NoSizes\" value=\"1\"/></Properties><GradedSets>"
				+ "<GradedSet size=\"40\" fitting=\"F\"><GradedPart name=\"Vamp\"><PartGeometry>"
				+ "<LineGeom><svg><path d=\"M 100,10 C 110,10 120,10 130,10\"/></svg></LineGeom>"
				+ "</PartGeometry></GradedPart></GradedSet></GradedSets></Model>");
			PlugInHost.Run("_Import " + xgeom);
			// The path from (100,10) to (130,10) arrives as (100,-10) to (130,-10), its y negated.
			Assert.True(NewCurveThrough(P(100, -10), P(130, -10)));
			// The part name joins the part name, the size and the fitting: Vamp, 40 and F give
			// "Vamp_40F".
			Assert.True(PartManager.AcquireFromDoc(m_doc).Contains("Vamp_40F"));

			// .pcut: one part in one size, a reference line and a closed boundary made of bezier pieces.
			var pcut = Write("c.pcut", string.Join("\n", "sizes", "parts", "notch", ".", "1", "1", "Sole", "S1", "0",
				"$$PART$$", "$$SIZE$$", "none", "$dat", "$end$",
				"$ref", "7", "200,0,210,0,220,0,230,0", "$end$",
				"$notch", "$end$",
				"$bnd", "1,0,0,0",
				"200,20,210,20,220,20,230,20", "230,20,230,30,230,40,230,50", "230,50,220,50,210,50,200,50", "200,50,200,40,200,30,200,20",
				"$end$", "$$END$$", "$$PART$$END", ""));
			PlugInHost.Run("_Import " + pcut);
			Assert.True(NewCurveThrough(P(200, 0), P(230, 0)));
			// The four bezier pieces close a rectangle from (200,20) to (230,50).
			Assert.True(NewCurveThrough(P(200, 20), P(230, 20), P(230, 50), P(200, 50)));
			// The part name joins the part and the size, Sole and S1.
			var sole = PartManager.AcquireFromDoc(m_doc).Get("Sole_S1") as PatternPart;
			Assert.NotNull(sole);
			// The boundary may be read as external or internal; either one counts.
			Assert.NotNull(sole.GetExternalBoundary() ?? sole.GetInternalBoundaries().FirstOrDefault());

			// .pat: a base line with a corner point becomes a polyline through its points.
			var pat = Write("d.pat", PatText(300));
			PlugInHost.Run("_Import " + pat);
			// The corner flag at (330,0) keeps the polyline's sharp turn, so all three points lie
			// on one curve.
			Assert.True(NewCurveThrough(P(300, 0), P(330, 0), P(330, 60)));

			// .shoe: the same pattern packed in the "pattern" storage of a compound file.
			PlugInHost.Run("_Import " + Shoe(600));
			// The file is shifted to x0 = 600, so its curve is told apart from the .pat curve at
			// 300.
			Assert.True(NewCurveThrough(P(600, 0), P(630, 0), P(630, 60)));
		}

		/// <summary>
		/// Writes PatText(x0) as UTF-8 into the stream "pattern.pat" inside the storage "pattern";
		/// the using blocks dispose the stream and then the root, and the file is complete only
		/// after that.
		/// </summary>
		string Shoe(int x0)
		{
			var shoe = Path.Combine(m_dir, "e.shoe");
			using (var root = OpenMcdf.RootStorage.Create(shoe))
			using (var stream = root.CreateStorage("pattern").CreateStream("pattern.pat"))
			{
				var bytes = System.Text.Encoding.UTF8.GetBytes(PatText(x0));
				stream.Write(bytes, 0, bytes.Length);
			}
			return shoe;
		}

		[Fact]
		public void ImportPatternAndImportShoeReadTheFileTypedOnTheLine()
		{
			// The file name on the command line answers the command's open prompt.
			PlugInHost.Run("_J_ImportPattern " + Write("d.pat", PatText(300)));
			Assert.True(NewCurveThrough(P(300, 0), P(330, 0), P(330, 60)));
			PlugInHost.Run("_J_ImportShoe " + Shoe(600));
			Assert.True(NewCurveThrough(P(600, 0), P(630, 0), P(630, 60)));
		}

		/// <summary>A pattern file with one base line (0,0)-(30,0)-(30,60) moved by x0 (digit sums kept at 0 mod 3, so the reader's shift leaves them).</summary>
		static string PatText(int x0) =>
			"<Pattern formatVersion=\"1\"><BaseLines><BaseLine key=\"1\">"
			+ $"<BasePoint x=\"{x0}\" y=\"0\"/><BasePoint x=\"{x0 + 30}\" y=\"0\" corner=\"y\"/><BasePoint x=\"{x0 + 30}\" y=\"60\"/>"
			+ "</BaseLine></BaseLines></Pattern>";

		[Fact]
		public void XgeomPrintBoxTurnedClockwiseKeepsTheSignOfItsTurn()
		{
			// The box's left side runs from (20,20) up to (25,28.66): turned 30 degrees clockwise.
			string Seg(string d) => "<path d=\"M " + d + "\"/>";
			var xgeom = Write("b.xgeom", "<Model><GradedSets><GradedSet size=\"40\" fitting=\"F\"><GradedPart name=\"Vamp\"><PartGeometry>"
				+ "<ExternalBoundaryGeom><WithoutSizeCodeGeometry><svg>" + Seg("0,0 C 30,0 60,0 100,0") + Seg("100,0 C 100,-30 100,-60 100,-100")
				+ Seg("100,-100 C 60,-100 30,-100 0,-100") + Seg("0,-100 C 0,-60 0,-30 0,0") + "</svg></WithoutSizeCodeGeometry></ExternalBoundaryGeom>"
				+ "<PrintBox><Properties><Property name=\"Date\"/></Properties><svg><polyline points=\"20,-20 25,-28.660254 42.320508,-18.660254 37.320508,-10 20,-20\"/></svg></PrintBox>"
				+ "</PartGeometry></GradedPart></GradedSet></GradedSets></Model>");
			PlugInHost.Run("_Import " + xgeom);
			// Assert.Single fails unless the part has exactly one print box.
			var box = Assert.Single(((PatternPart)PartManager.AcquireFromDoc(m_doc).Get("Vamp_40F")).GetPrintBoxes());
			// A clockwise turn is negative: 30 degrees clockwise is -π/6, about -0.523599,
			// compared to 6 decimal places.
			Assert.Equal(-Math.PI / 6, box.Rotation, 6);
		}

		[Fact]
		public void PatDirectivesBeforeTheBaseLinesLeaveThemRead()
		{
			// A Directives element is put in front of BaseLines; the base line must still be read
			// as in the plain file.
			var pat = Write("d.pat", PatText(300).Replace("<BaseLines>", "<Directives><Coords xmin=\"0\"/></Directives><BaseLines>"));
			PlugInHost.Run("_Import " + pat);
			Assert.True(NewCurveThrough(P(300, 0), P(330, 0), P(330, 60)));
		}

		[Fact]
		public void FileOfAnotherTypeIsRefusedAndACancelledFileChoiceReadsNothing()
		{
			// A two-point .die file, read once so the host knows the plug-in's file types.
			var die = Write("a.die", "num_of_points=2\npoint=0 0\npoint=10 0\n");
			PlugInHost.Run("_Import " + die); // the host lists the plug-in's file types
			int count = NewCurves().Count;
			var plugIn = JPatternImport.JPatternImportPlugIn.Instance;
			// The private ReadFile is called directly with the path, a file type index, the
			// document and read options.
			var readFile = plugIn.GetType().GetMethod("ReadFile", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
			// index 1 is the .pcut type: a .die file under it is not read.
			Assert.False((bool)readFile.Invoke(plugIn, new object[] { die, 1, m_doc, new Rhino.FileIO.FileReadOptions() }));
			Assert.Equal(count, NewCurves().Count);
			// The file dialog of the commands is cancelled: they end cancelled and nothing is read.
			var results = new List<Rhino.Commands.Result>();
			// Records each command's result as it ends; the handler is removed in the finally.
			EventHandler<Rhino.Commands.CommandEventArgs> ended = (s, e) => results.Add(e.CommandResult);
			Rhino.Commands.Command.EndCommand += ended;
			// With no file typed, each command stops at its open dialog.
			try { PlugInHost.Run("J_ImportPattern"); PlugInHost.Run("J_ImportShoe"); }
			finally { Rhino.Commands.Command.EndCommand -= ended; }
			// Results are joined in the order the commands ended, so two cancelled runs give
			// exactly "Cancel Cancel".
			Assert.Equal("Cancel Cancel", string.Join(" ", results));
			Assert.Equal(count, NewCurves().Count);
		}

		// ---- selective import of parts and base curves from a .3dm file ----

		[Fact]
		public void SelectiveImportBringsThePartsAndTheirCurvesFromASavedModel()
		{
			// SaveHeelModel leaves a new, empty document active, which is why the document is read
			// after it.
			var path = SaveHeelModel();
			var doc = RhinoDoc.ActiveDoc;
			// The trailing "" accepts the default options.
			var output = PlugInHost.Run("J_SelectiveImport " + path + " \"\"");
			var part = PartManager.AcquireFromDoc(doc).Get("T7Heel") as PatternPart;
			Assert.True(part != null, output);
			// Assert.Single requires the part to hold exactly its one node, the base curve.
			var curve = (Curve)doc.Objects.FindId(Assert.Single(part.Nodes).RhinoId).Geometry;
			Assert.Equal(P(0, 0), curve.PointAtStart);
			Assert.Equal(P(40, 10), curve.PointAtEnd);
		}

		[Fact]
		public void SelectiveImportWithEverythingTurnedOffImportsNothing()
		{
			var path = SaveHeelModel();
			// All three options are turned off on the line, so nothing is selected for import.
			var output = PlugInHost.Run("J_SelectiveImport " + path + " BaseCurve=No PartNames=No PartContent=No \"\"");
			Assert.Contains("Nothing to import", output);
			Assert.Empty(NewCurves());
			Assert.Empty(PartManager.AcquireFromDoc(RhinoDoc.ActiveDoc).GetPatternParts());
		}

		/// <summary>Saves a model with a base curve (0,0)-(40,10) in part "T7Heel", then opens a new document.</summary>
		string SaveHeelModel()
		{
			// Builds the model in the test's own document.
			var path = Path.Combine(m_dir, "source.3dm");
			var id = m_doc.Objects.AddCurve(new LineCurve(P(0, 0), P(40, 10)));
			var node = NodeRegistry.AcquireNode(m_doc, m_doc.Objects.FindId(id));
			PartManager.AcquireFromDoc(m_doc).Acquire("T7Heel").AddNode(node);
			// Saves the model, then opens a new document, so the import goes into an empty one.
			PlugInHost.Run("_SaveAs " + path);
			PlugInHost.Run("_New");
			return path;
		}

		// ---- DXF rebuild ----

		static string WriteDxf(string path)
		{
			// A closed 60 x 30 rectangle on the layer "Toe" in ACI green.
			var dxf = new netDxf.DxfDocument(netDxf.Header.DxfVersion.AutoCad2000);
			dxf.Entities.Add(new netDxf.Entities.Polyline2D(new[] { new netDxf.Vector2(0, 0), new netDxf.Vector2(60, 0), new netDxf.Vector2(60, 30), new netDxf.Vector2(0, 30) })
			{ IsClosed = true, Layer = new netDxf.Tables.Layer("Toe"), Color = netDxf.AciColor.Green });
			dxf.Save(path);
			return path;
		}

		[Fact]
		public void DxfRebuildMakesAPartPerLayerAndColourWithItsOutlineAsBoundary()
		{
			var path = WriteDxf(Path.Combine(m_dir, "toe.dxf"));
			var output = PlugInHost.Run("J_DxfRebuild " + path + " \"\"");
			// One part per layer and colour: layer "Toe" with ACI colour 3 (green) gives the name
			// "Toe-3".
			var part = PartManager.AcquireFromDoc(m_doc).Get("Toe-3") as PatternPart;
			Assert.True(part != null, output);
			Assert.True(NewCurveThrough(P(0, 0), P(60, 0), P(60, 30), P(0, 30)));
			var boundary = Assert.Single(part.Nodes.OfType<BoundaryNode>());
			// The closed outline becomes the part's single boundary.
			Assert.True(boundary.GetCachedCurve("").IsClosed);

			// Undo of the rebuild must also remove the part it made.
			PlugInHost.Run("_Undo");
			Assert.False(PartManager.AcquireFromDoc(m_doc).Contains("Toe-3"));
		}

		[Fact]
		public void DxfRebuildIntoTheDocumentItCameFromLeavesItsPartsAsTheyWere()
		{
			var id = m_doc.Objects.AddCurve(new Polyline(new[] { P(0, 0), P(60, 0), P(60, 30), P(0, 30), P(0, 0) }).ToPolylineCurve());
			var baseNode = NodeRegistry.AcquireNode(m_doc, m_doc.Objects.FindId(id));
			PlugInHost.Run("J_BoundaryCreate " + id + " \"\"");
			var toe = PartManager.AcquireFromDoc(m_doc).Acquire("Toe");
			toe.AddNode(baseNode);
			// The part "Toe" holds the base rectangle and its boundary before the export.
			toe.AddNode(Assert.Single(NodeRegistry.GetAllActive<BoundaryNode>(m_doc)));
			var path = Path.Combine(m_dir, "toe.dxf");
			// The path is quoted on the command line, so a path with spaces stays one answer.
			PlugInHost.Run($"J_ExportData DXF.dxf \"{path}\"");
			var output = PlugInHost.Run("J_DxfRebuild " + path + " \"\"");
			// After the rebuild the document holds two parts, "Toe" and the one the rebuild made.
			Assert.True(PartManager.AcquireFromDoc(m_doc).GetPatternParts().Count == 2, output);
			// The existing part still has exactly one boundary, so the rebuild added none to it.
			Assert.Single(toe.Nodes.OfType<BoundaryNode>());
		}

		[Fact]
		public void DxfOlderThanR14IsRefused()
		{
			// A minimal DXF whose $ACADVER is AC1009, a release older than R14.
			var path = Write("old.dxf", string.Join("\n", "0", "SECTION", "2", "HEADER", "9", "$ACADVER", "1", "AC1009", "0", "ENDSEC", "0", "EOF", ""));
			var output = PlugInHost.Run("J_DxfRebuild " + path + " \"\"");
			Assert.Contains("Only AutoCadR14 and higher", output);
			Assert.Empty(PartManager.AcquireFromDoc(m_doc).GetPatternParts());
			// No curve and no part are left behind by the refused file.
			Assert.Empty(NewCurves());
		}

		// ---- YAML import ----

		[Fact]
		public void YamlWrittenFromAPatternImportsItsCurvesNodesAndParts()
		{
			var source = m_doc;
			var id = source.Objects.AddCurve(new Polyline(new[] { P(0, 0), P(80, 0), P(80, 40), P(0, 40), P(0, 0) }).ToPolylineCurve());
			var baseNode = NodeRegistry.AcquireNode(source, source.Objects.FindId(id));
			PlugInHost.Run("J_BoundaryCreate " + id + " \"\"");
			var boundary = Assert.Single(NodeRegistry.GetAllActive<BoundaryNode>(source));
			PartManager.AcquireFromDoc(source).Acquire("T7Yaml").AddNode(baseNode);
			PartManager.AcquireFromDoc(source).Acquire("T7Yaml").AddNode(boundary);
			var path = Path.Combine(m_dir, "pattern.yaml");
			// The base node and the boundary are exported together with their part "T7Yaml".
			Assert.True(new IxdeTo.PostProcess.YAMLExporter().ExportSelected(path, source, null, new List<PatternNode> { baseNode, boundary }));

			PlugInHost.Run("_New");
			var doc = RhinoDoc.ActiveDoc;
			// typed: the open dialog takes the file from the line
			var output = PlugInHost.Run("_J_ImportYaml " + path);
			Assert.True(NewCurveThrough(P(0, 0), P(80, 0), P(80, 40), P(0, 40)), output);
			var imported = Assert.Single(NodeRegistry.GetAllActive<BoundaryNode>(doc));
			Assert.True(imported.GetCachedCurve("").IsClosed);
			var part = PartManager.AcquireFromDoc(doc).Get("T7Yaml") as PatternPart;
			Assert.NotNull(part);
			Assert.Contains(part.Nodes, n => n is BoundaryNode);
		}

		// YAML read back into the document it came from sets the margin's offset points again, not adds them twice.
		[Fact]
		public void YamlReadOverItsOwnMarginKeepsItsOffsetPoints()
		{
			var id = m_doc.Objects.AddCurve(new LineCurve(P(0, 0), P(50, 0)));
			var baseNode = NodeRegistry.AcquireNode(m_doc, m_doc.Objects.FindId(id));
			// J_MarginCreate with Offset=2 gives the margin two offset points, the count checked
			// after the read.
			PlugInHost.Run($"J_MarginCreate {id} Offset=2 Flip=No \"\"");
			var margin = Assert.Single(NodeRegistry.GetAllActiveCastTo<MarginNode>(m_doc));
			var path = Path.Combine(m_dir, "margin.yaml");
			Assert.True(new IxdeTo.PostProcess.YAMLExporter().ExportSelected(path, m_doc, null, new List<PatternNode> { baseNode, margin }));

			// The file is read back into the same document, over the margin it was written from.
			var output = PlugInHost.Run("J_ImportYaml " + path);
			Assert.True(margin.OffsetPoints.Count == 2, output + margin.OffsetPoints.Count);
		}

		// The boundary's cut start is set again from the YAML read back into its document, once however often it is read.
		[Fact]
		public void YamlReadOverItsOwnBoundarySetsItsCutStartOnce()
		{
			var id = m_doc.Objects.AddCurve(new Polyline(new[] { P(0, 0), P(80, 0), P(80, 40), P(0, 40), P(0, 0) }).ToPolylineCurve());
			var baseNode = NodeRegistry.AcquireNode(m_doc, m_doc.Objects.FindId(id));
			PlugInHost.Run("J_BoundaryCreate " + id + " \"\"");
			var boundary = Assert.Single(NodeRegistry.GetAllActiveCastTo<BoundaryNode>(m_doc));
			// The cut start is set from two points, giving one entry in CuttingStarts.
			boundary.SetCuttingInfo(P(40, 0), P(50, 0));
			Assert.Single(boundary.CuttingStarts);
			var path = Path.Combine(m_dir, "cut.yaml");
			Assert.True(new IxdeTo.PostProcess.YAMLExporter().ExportSelected(path, m_doc, null, new List<PatternNode> { baseNode, boundary }));

			// The cut start is removed after the export, so only the YAML can bring it back.
			boundary.RemoveCuttingStartAt(0);
			PlugInHost.Run("J_ImportYaml " + path);
			// The second read must not add a second start.
			var output = PlugInHost.Run("J_ImportYaml " + path);
			Assert.True(boundary.CuttingStarts.Count == 1, output + boundary.CuttingStarts.Count);
		}

		[Fact]
		public void UndoOfAFreshImportTakesItsCurvesAndNodesAway()
		{
			var id = m_doc.Objects.AddCurve(new Polyline(new[] { P(0, 0), P(80, 0), P(80, 40), P(0, 40), P(0, 0) }).ToPolylineCurve());
			var baseNode = NodeRegistry.AcquireNode(m_doc, m_doc.Objects.FindId(id));
			PlugInHost.Run("J_BoundaryCreate " + id + " \"\"");
			var path = Path.Combine(m_dir, "undo.yaml");
			Assert.True(new IxdeTo.PostProcess.YAMLExporter().ExportSelected(path, m_doc, null, new List<PatternNode> { baseNode, Assert.Single(NodeRegistry.GetAllActive<BoundaryNode>(m_doc)) }));

			PlugInHost.Run("_New");
			// The import into the new document must be undone as a whole by a single _Undo.
			PlugInHost.Run("J_ImportYaml " + path);
			Assert.Single(NodeRegistry.GetAllActive<BoundaryNode>(RhinoDoc.ActiveDoc));
			var output = PlugInHost.Run("_Undo");
			Assert.True(NewCurves().Count == 0, output);
			Assert.Empty(NodeRegistry.GetAllActive<BoundaryNode>(RhinoDoc.ActiveDoc));
		}

		[Fact]
		public void ACurveListedTwiceInTheYamlIsBuiltOnceAndTheOtherReportedAsSkipped()
		{
			var id = m_doc.Objects.AddCurve(new LineCurve(P(0, 0), P(25, 5)));
			var node = NodeRegistry.AcquireNode(m_doc, m_doc.Objects.FindId(id));
			PartManager.AcquireFromDoc(m_doc).Acquire("T7Twice").AddNode(node);
			var path = Path.Combine(m_dir, "twice.yaml");
			Assert.True(new IxdeTo.PostProcess.YAMLExporter().ExportSelected(path, m_doc, null, new List<PatternNode> { node }));
			var text = File.ReadAllText(path);
			// Everything after the header line "zalmedex_data:" is appended once more, so the file
			// lists the same curve twice.
			File.WriteAllText(path, text + text.Substring(text.IndexOf("zalmedex_data:\n") + "zalmedex_data:\n".Length));

			PlugInHost.Run("_New");
			var output = PlugInHost.Run("J_ImportYaml " + path);
			// The second copy is skipped and reported with this message.
			Assert.Contains("Couldn't read some data. 1 entities will be skipped", output);
			var part = (PatternPart)PartManager.AcquireFromDoc(RhinoDoc.ActiveDoc).Get("T7Twice");
			var curve = (Curve)RhinoDoc.ActiveDoc.Objects.FindId(Assert.Single(part.Nodes).RhinoId).Geometry;
			// The one curve kept is the line (0,0)-(25,5) from the file.
			Assert.Equal(P(25, 5), curve.PointAtEnd);
		}

		[Fact]
		public void YamlKeepsTheStartAndEndDistancesOfStabsAndConstructionLines()
		{
			var line = m_doc.Objects.AddCurve(new LineCurve(P(0, 0), P(100, 0)));
			var stabLine = m_doc.Objects.AddCurve(new LineCurve(P(0, 50), P(100, 50)));
			var nodes = new List<PatternNode> { NodeRegistry.AcquireNode(m_doc, m_doc.Objects.FindId(line)), NodeRegistry.AcquireNode(m_doc, m_doc.Objects.FindId(stabLine)) };
			PlugInHost.Run($"J_ConstructionLineCreate {line} Sort=Distance Length=20 Angle=90 \"\" Distance=30 \"\"");
			// The stabs keep 10 from the start and 20 from the end, values the read must keep.
			PlugInHost.Run($"J_StabCreate {stabLine} Method=Number \"\" numberOfStabs=4 distanceFromStart=10 distanceFromEnd=20 diameter=2 offsetValue=0 \"\"");
			nodes.Add(Assert.Single(NodeRegistry.GetAllActiveCastTo<ConstructionLineNode>(m_doc)));
			nodes.Add(Assert.Single(NodeRegistry.GetAllActiveCastTo<StabNode>(m_doc)));
			var path = Path.Combine(m_dir, "distances.yaml");
			Assert.True(new IxdeTo.PostProcess.YAMLExporter().ExportSelected(path, m_doc, null, nodes));

			PlugInHost.Run("_New");
			var output = PlugInHost.Run("J_ImportYaml " + path);
			// The construction line was made at 30 from the start.
			Assert.True(Assert.Single(NodeRegistry.GetAllActiveCastTo<ConstructionLineNode>(RhinoDoc.ActiveDoc)).DistanceFromStart == 30, output);
			var stab = Assert.Single(NodeRegistry.GetAllActiveCastTo<StabNode>(RhinoDoc.ActiveDoc));
			Assert.Equal(10, stab.DistanceFromStart, 6);
			Assert.Equal(20, stab.DistanceFromEnd, 6);
		}

		[Fact]
		public void YamlKeepsAnArcThatCrossesTheHalfTurn()
		{
			// A radius 10 arc from 3.0 to 3.3 radians crosses π ≈ 3.1416. Its length is 10 × 0.3 =
			// 3, so the bound of 4 below rules out the long way round, which would be about 59.8.
			var arc = new ArcCurve(new Arc(new Circle(P(0, 0), 10), new Interval(3.0, 3.3)));
			var id = m_doc.Objects.AddCurve(arc);
			var node = NodeRegistry.AcquireNode(m_doc, m_doc.Objects.FindId(id));
			var path = Path.Combine(m_dir, "arc.yaml");
			Assert.True(new IxdeTo.PostProcess.YAMLExporter().ExportSelected(path, m_doc, null, new List<PatternNode> { node }));

			PlugInHost.Run("_New");
			var output = PlugInHost.Run("J_ImportYaml " + path);
			var curve = Assert.Single(NewCurves());
			Assert.True(curve.GetLength() < 4, output + curve.GetLength());
			Assert.True(NewCurveThrough(arc.PointAtStart, arc.PointAtNormalizedLength(0.5), arc.PointAtEnd), output);
		}

		// ---- scan import and tracing ----

		[Fact]
		public void TypedImportScanAddsTheImageFileOnTheLine()
		{
			var png = Path.Combine(m_dir, "scan.png");
			// A blank 100 x 100 image; only its import and its row are checked.
			using (var bmp = new System.Drawing.Bitmap(100, 100)) bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
			// Enter opens the scan dialog, its Add asks for the image (the file on the line), Enter places it as it is
			PlugInHost.Run($"_J_ImportScan \"\" {png} \"\"", w =>
			{
				// Only the scan dialog is acted on; other windows shown during the run are left
				// alone.
				if (!(w is FenreRio.UX.ScanManagementDialog)) return;
				PlugInHost.Field<Eto.Forms.Button>(w, "m_addBtn").PerformClick();
				// then renames it in its row
				var row = PlugInHost.Field<System.Collections.IList>(w, "m_scanItems")[0];
				// The row's Name property is set by reflection, as the row type is only reached
				// through the list.
				row.GetType().GetProperty("Name").SetValue(row, "Renamed");
			});
			Assert.Equal("Renamed", Assert.Single(ImageScanManagerBase.AcquireFromDoc<ImageScanManagerMacOS>(m_doc).GetCurrentImageLayers()).Name);
		}

		/// <summary>A 1100 px white picture with a black square of 440 px in its middle.</summary>
		string ScanPng()
		{
			var png = Path.Combine(m_dir, "scan.png");
			using (var bmp = new System.Drawing.Bitmap(1100, 1100))
			using (var g = System.Drawing.Graphics.FromImage(bmp))
			{
				g.Clear(System.Drawing.Color.White);
				// The square spans 330 to 770 px, so its side is 440 / 1100 = 0.4 of the image and
				// it is centred.
				g.FillRectangle(System.Drawing.Brushes.Black, 330, 330, 440, 440);
				bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
			}
			return png;
		}

		[Fact]
		public void ScanImageShowsOnItsLayerIsSwitchedByImportScanAndTracesIntoCurves()
		{
			// What the scan dialog does once the user has picked the file and placed it 100 to the right.
			var scans = ImageScanManagerBase.AcquireFromDoc<ImageScanManagerMacOS>(m_doc);
			var layer = scans.CreateOrReplaceLayer();
			var mesh = scans.CreateMeshFromImage(ScanPng(), layer, out var material);
			// Moves the image 100 to the right, so its centre lands at (100,0).
			scans.ImageScanRemappings.Add(layer, new ImageScanRemappingData(new Vector3d(100, 0, 0)));
			scans.FinalizeAndAddMeshImage(layer, material, mesh);
			Assert.Equal(layer.Name, Assert.Single(scans.GetCurrentImageLayers()).Name);
			Assert.Single(m_doc.Objects.FindByLayer(layer), o => o.Geometry is Mesh);
			Assert.True(scans.IsMeshActive(layer.Name));

			// Index=0 picks the only scan layer, and Active=No turns its mesh off.
			PlugInHost.Run("J_ImportScan Index=0 Active=No \"\"");
			Assert.False(scans.IsMeshActive(layer.Name));

			// The trace dialog: the user waits for the preview, changes the resolution, waits (the UI loop
			// runs) until it is traced again, and accepts it.
			var dialog = new FenreRio.UX.AutoTraceDialog(m_doc, layer, scans);
			// CurveList holds the traced preview; its reference is replaced on each new trace,
			// which the wait loops below rely on.
			var curveList = typeof(FenreRio.UX.AutoTraceDialog).GetField("CurveList", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
			object first = null;
			Action<Eto.Forms.Window> user = w =>
			{
				// Waits up to 200 × 100 ms, 20 s, for the first preview.
				for (int i = 0; i < 200 && ((List<Curve>)curveList.GetValue(dialog)).Count == 0; i++) System.Threading.Thread.Sleep(100);
				first = curveList.GetValue(dialog);
				PlugInHost.Field<Eto.Forms.NumericStepper>(dialog, "m_resolutionStepper").Value = 3;
				// The UI loop has to run for the new trace to arrive; the loop waits until
				// CurveList is a different list, again at most 20 s.
				for (int i = 0; i < 200 && curveList.GetValue(dialog) == first; i++) { Eto.Forms.Application.Instance.RunIteration(); System.Threading.Thread.Sleep(100); }
				var ok = PlugInHost.Field<Eto.Forms.Button>(dialog, "m_okBtn");
				ok.PerformClick();
			};
			PlugInHost.WhileUser(user, () => EtoUtils.ShowModalEto(dialog, null));
			// A different list means the change of resolution traced the image again before OK.
			Assert.NotSame(first, curveList.GetValue(dialog));

			var traced = NewCurves();
			Assert.NotEmpty(traced);
			var box = BoundingBox.Empty;
			foreach (var c in traced) box.Union(c.GetBoundingBox(true));
			// The traced square lies on the image: 440 of its 1100 px.
			double side = 0.4 * mesh.GetBoundingBox(true).Diagonal.X;
			// The centre must lie within 5 % of the side from (100,0), and each extent within 10 %
			// of the side.
			Assert.True(box.Center.DistanceTo(P(100, 0)) < 0.05 * side, box.ToString());
			Assert.InRange(box.Diagonal.X, 0.9 * side, 1.1 * side);
			Assert.InRange(box.Diagonal.Y, 0.9 * side, 1.1 * side);
		}

		// The scan dialog's trace, brushed over the left side of the traced square: the brushed curve is fitted and replaces it.
		[Fact]
		public void BrushingATracedCurveReplacesItByItsFittedCurve()
		{
			var scans = ImageScanManagerBase.AcquireFromDoc<ImageScanManagerMacOS>(m_doc);
			var layer = scans.CreateOrReplaceLayer();
			var mesh = scans.CreateMeshFromImage(ScanPng(), layer, out var material);
			scans.ImageScanRemappings.Add(layer, new ImageScanRemappingData(new Vector3d(100, 0, 0)));
			scans.FinalizeAndAddMeshImage(layer, material, mesh);
			// The square's left edge lies 0.2 of the image width left of its centre, at 100 − 0.2
			// × width.
			double left = 100 - 0.2 * mesh.GetBoundingBox(true).Diagonal.X;
			List<Curve> traced = null, brushed = null;
			Action<Eto.Forms.Window> user = w =>
			{
				if (w is FenreRio.UX.ScanManagementDialog)
				{
					var row = PlugInHost.Field<System.Collections.IList>(w, "m_scanItems")[0];
					w.GetType().GetMethod("OnAutoTraceItemClicked", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
						.Invoke(w, new object[] { null, new Eto.Forms.GridCellMouseEventArgs(null, 0, 0, row, Eto.Forms.MouseButtons.Primary, Eto.Forms.Keys.None, Eto.Drawing.PointF.Empty) });
					return;
				}
				// In the trace dialog: waits up to 20 s for the traced curves, copies them, then
				// brushes and copies the result.
				for (int i = 0; i < 200 && PlugInHost.Field<List<Curve>>(w, "CurveList").Count == 0; i++) System.Threading.Thread.Sleep(100);
				traced = new List<Curve>(PlugInHost.Field<List<Curve>>(w, "CurveList"));
				w.GetType().GetMethod("OnBrushBtnClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(w, new object[] { null, EventArgs.Empty });
				brushed = new List<Curve>(PlugInHost.Field<List<Curve>>(w, "CurveList"));
				PlugInHost.Field<Eto.Forms.Button>(w, "m_cancelBtn").PerformClick();
			};
			// Enter opens the scan dialog; the brush is dragged down the square's left side, and Enter ends it
			PlugInHost.Run($"_J_ImportScan \"\" {left},1,0 {left},0,0 {left},-1,0 \"\"", user);
			Assert.NotEmpty(traced);
			// At least one traced curve is gone after the brush, replaced by its fitted curve.
			Assert.True(traced.Except(brushed).Any(), traced.Count + " traced, " + brushed.Count + " after the brush");
		}

		[Fact]
		public void ScriptedImportScanAddsTheImageOnANewLayerAndDeleteTakesItAway()
		{
			var scans = ImageScanManagerBase.AcquireFromDoc<ImageScanManagerMacOS>(m_doc);
			var output = PlugInHost.Run("J_ImportScan Operation=Add " + ScanPng() + " \"\"");
			var layer = scans.GetCurrentImageLayers().SingleOrDefault();
			Assert.True(layer != null, output);
			var mesh = Assert.Single(m_doc.Objects.FindByLayer(layer), o => o.Geometry is Mesh).Geometry;
			// Added through the script with no move, the image's mesh is centred on the origin.
			Assert.True(mesh.GetBoundingBox(true).Center.DistanceTo(P(0, 0)) < 1e-6);
			Assert.True(scans.IsMeshActive(layer.Name));

			PlugInHost.Run("J_ImportScan Operation=Delete Index=0 \"\"");
			Assert.Empty(scans.GetCurrentImageLayers());
			// Deleting the only scan takes both its layer and its mesh away.
			Assert.DoesNotContain(m_doc.Objects, o => o.Geometry is Mesh);
		}

		[Fact]
		public void ScriptedImportScanOfAMissingImageAddsNoLayerAndReplacesNothing()
		{
			var scans = ImageScanManagerBase.AcquireFromDoc<ImageScanManagerMacOS>(m_doc);
			var missing = Path.Combine(m_dir, "missing.png");
			var output = PlugInHost.Run("J_ImportScan Operation=Add " + missing + " \"\"");
			Assert.DoesNotContain("An error happened", output);
			// No "Background image" layer was created for the missing file.
			Assert.Equal(-1, m_doc.Layers.FindByFullPath("Background image", -1));

			PlugInHost.Run("J_ImportScan Operation=Add " + ScanPng() + " \"\"");
			// Replacing the added image with the missing file leaves its layer and its one mesh in
			// place.
			PlugInHost.Run("J_ImportScan Operation=Replace Index=0 " + missing + " \"\"");
			Assert.Single(m_doc.Objects.FindByLayer(Assert.Single(scans.GetCurrentImageLayers())), o => o.Geometry is Mesh);
		}
	}
}
