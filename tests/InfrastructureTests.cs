/*
 * Drives the plug-in through the running host and checks the results in the document, node
 * registry, part manager, grade processor and settings. Each test runs commands with
 * PlugInHost.Run, often with a callback that clicks dialog buttons fetched by field name. The
 * constructor starts from the document state ImportTests.FreshDoc gives and makes a private temp
 * folder; Dispose opens a new document and removes that folder. Tests that change global state
 * (NodeSettings values, the ProcessingManager registry, the backup interval) put it back in
 * finally blocks so later tests see the original values. The two helpers that build a base curve
 * in a part and a rectangle with a boundary are shared by several tests.
 */
using System;
using System.Collections.Generic;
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
	/// <summary>Document read/write, undo/redo, backups, load-time hooks, options page, misc.</summary>
	public class InfrastructureTests : IDisposable
	{
		/// <summary>
		/// A new Guid per instance, and xUnit makes one instance per test, so files saved by
		/// different tests never share a folder.
		/// </summary>
		readonly string m_dir = Path.Combine(Path.GetTempPath(), "infrastructure-" + Guid.NewGuid().ToString("N"));

		public InfrastructureTests()
		{
			ImportTests.FreshDoc();
			Directory.CreateDirectory(m_dir);
		}

		public void Dispose()
		{
			// A new document replaces any document opened from the folder before the folder is
			// removed. Attributes are reset because Directory.Delete fails on read-only files.
			PlugInHost.Run("_New");
			foreach (var f in Directory.GetFiles(m_dir)) File.SetAttributes(f, FileAttributes.Normal);
			Directory.Delete(m_dir, true);
		}

		/// <summary>A base curve from (x,0) to (x+40,0) in a new part of that name.</summary>
		static BaseCurveNode BaseCurveInPart(RhinoDoc doc, string partName, double x)
		{
			// The line is 40 long, so its end point is (x + 40, 0); tests check end points against
			// this, for example x = 7 gives (47, 0).
			var id = doc.Objects.AddCurve(new LineCurve(new Point3d(x, 0, 0), new Point3d(x + 40, 0, 0)));
			var node = (BaseCurveNode)NodeRegistry.AcquireNode(doc, doc.Objects.FindId(id));
			// The part is taken from the document's part manager by name and the node is added to
			// it, so the part's Nodes hold exactly this node when the part was empty.
			PartManager.AcquireFromDoc(doc).Acquire(partName).AddNode(node);
			return node;
		}

		// ---- parts and grading go through WriteDocument/ReadDocument with the document ----

		/// <summary>Saves a document holding a base curve in part "T7Saved" and a valid grade table (sizes 38-42).</summary>
		string SavePatternWithGrading()
		{
			var doc = RhinoDoc.ActiveDoc;
			BaseCurveInPart(doc, "T7Saved", 0);
			RectangleWithBoundary(doc, 250, 95);
			// MinSize 38 to MaxSize 42 with Increase 1 gives five sizes, 38 through 42, which the
			// reopen test expects. The command's output is the assert message, so a failure shows
			// what the command printed.
			var gen = PlugInHost.Run("J_GenerateGradeTable SampleSize 40 Increase 1 MinSize 38 MaxSize 42 UpperLengthInc 8 UpperWidthInc 3 \"\"");
			Assert.True(GradeProcessor.FromDoc(doc).IsTableValid(false), gen);
			var path = Path.Combine(m_dir, "saved.3dm");
			PlugInHost.Run("_SaveAs " + path);
			return path;
		}

		[Fact]
		public void PartsAndGradingComeBackWhenTheSavedDocumentIsOpened()
		{
			var doc = RhinoDoc.ActiveDoc;
			var path = SavePatternWithGrading();
			PlugInHost.Run("_Open " + path);
			var opened = RhinoDoc.ActiveDoc;
			// Opening must give a new document object; otherwise the checks below would only read
			// state left in memory.
			Assert.NotSame(doc, opened);
			var part = PartManager.AcquireFromDoc(opened).Get("T7Saved") as PatternPart;
			Assert.NotNull(part);
			var curve = (Curve)opened.Objects.FindId(Assert.Single(part.Nodes).RhinoId).Geometry;
			// BaseCurveInPart was called with x = 0, so the stored curve must end at (40, 0).
			Assert.Equal(new Point3d(40, 0, 0), curve.PointAtEnd);
			var sizes = GradeProcessor.FromDoc(opened).Table.Sizes.Select(s => s.Name).ToList();
			Assert.Equal(new[] { "38", "39", "40", "41", "42" }, sizes);
		}

		[Fact]
		public void ImportingTheSavedModelBringsItsCurvesButNotItsGrading()
		{
			var path = SavePatternWithGrading();
			PlugInHost.Run("_New");
			var doc = RhinoDoc.ActiveDoc;
			PlugInHost.Run("_Import " + path);
			Assert.Contains(doc.Objects, o => o.Geometry is Curve c && c.PointAtEnd == new Point3d(40, 0, 0));
			// Import adds the file's geometry to the current document, but the grade table must
			// not come along, so the table stays invalid.
			Assert.False(GradeProcessor.FromDoc(doc).IsTableValid(true));
		}


		/// <summary>A document saved after it was opened keeps the nodes of its boundary and margin.</summary>
		[Fact]
		public void SavingAnOpenedDocumentKeepsTheNodesOfItsDependants()
		{
			var (curve, _) = RectangleWithBoundary(RhinoDoc.ActiveDoc, 40, 20);
			PlugInHost.Run("J_MarginCreate " + curve + " Offset=2 Flip=No \"\"");
			// The second save writes a document that was itself opened from a file, so the nodes
			// of the boundary and margin must survive a read followed by a write.
			foreach (var name in new[] { "a.3dm", "b.3dm" })
			{
				PlugInHost.Run("_SaveAs " + Path.Combine(m_dir, name));
				PlugInHost.Run("_Open " + Path.Combine(m_dir, name));
			}
			var opened = RhinoDoc.ActiveDoc;
			Assert.Single(NodeRegistry.GetAllActive<BoundaryNode>(opened));
			Assert.Single(NodeRegistry.GetAllActive<MarginNode>(opened));
		}

		/// <summary>A hatch that searches its part's inner boundaries for holes (as after the hatch dialog's cancel, or from an older file) still does after save and open.</summary>
		[Fact]
		public void AHatchSearchingItsHolesKeepsThemThroughSaveAndOpen()
		{
			var doc = RhinoDoc.ActiveDoc;
			RectangleWithBoundary(doc, 100, 50);
			// A closed 20 by 10 rectangle from (40, 20) to (60, 30), inside the 100 by 50 outline,
			// to serve as the hole.
			var hole = doc.Objects.AddCurve(new Polyline(new[] { new Point3d(40, 20, 0), new Point3d(60, 20, 0), new Point3d(60, 30, 0), new Point3d(40, 30, 0), new Point3d(40, 20, 0) }).ToPolylineCurve());
			NodeRegistry.AcquireNode(doc, doc.Objects.FindId(hole));
			PlugInHost.Run("J_BoundaryCreate " + hole + " \"\"");
			// All boundaries, outer and hole, are selected so J_PartCreate puts both into the new
			// part.
			foreach (var boundary in NodeRegistry.GetAllActive<BoundaryNode>(doc)) doc.Objects.Select(boundary.RhinoId);
			PlugInHost.Run("J_PartCreate T7Hatched");
			PlugInHost.Run("J_HatchCreate Pattern Grid SelectHoles InternalBoundaries=Yes \"\" T7Hatched FF00FF00");
			// the hatch dialog's cancel puts back a copy of the hatch data, which searches the holes
			PlugInHost.Run("_J_HatchCreate", w => PlugInHost.Field<Eto.Forms.Button>(w, "m_cancelBtn").PerformClick());
			// A null InternalBoundaries is the state in which the hatch searches its part's inner
			// boundaries.
			Assert.Null(Assert.Single(NodeRegistry.GetAllActiveCastTo<HatchNode>(doc)).Data.InternalBoundaries);
			var path = Path.Combine(m_dir, "hatched.3dm");
			var output = PlugInHost.Run("_SaveAs " + path);
			PlugInHost.Run("_Open " + path);
			var hatch = Assert.Single(NodeRegistry.GetAllActiveCastTo<HatchNode>(RhinoDoc.ActiveDoc));
			Assert.True(hatch.Data.InternalBoundaries == null, output);
			Assert.True(hatch.EvaluateNode());
			// Get3dCurves(false) returns the hatch's inner loops, so exactly one means the hole
			// was found again after reopening.
			Assert.Single(((Hatch)RhinoDoc.ActiveDoc.Objects.FindId(hatch.RhinoId).Geometry).Get3dCurves(false));
		}

		/// <summary>A part keeps its processing area through save and open after that processing was deleted from the palette.</summary>
		[Fact]
		public void AProcessingAreaWhoseProcessingWasDeletedIsSavedWithItsPart()
		{
			BaseCurveInPart(RhinoDoc.ActiveDoc, "T7Saved", 0);
			var part = (PatternPart)PartManager.AcquireFromDoc(RhinoDoc.ActiveDoc).Get("T7Saved");
			var proc = ProcessingManager.CreateProcessing("T7Proc", System.Drawing.Color.Red, ProcessingSemantic.Processing);
			part.AddProcApplication(proc, "", new LineCurve(new Point3d(0, 5, 0), new Point3d(10, 5, 0)));
			// The processing is taken out of the global registry before saving, so the part's
			// application has to be written without it.
			ProcessingManager.Processings.Remove(proc.Id);
			try
			{
				var path = Path.Combine(m_dir, "procs.3dm");
				var output = PlugInHost.Run("_SaveAs " + path);
				PlugInHost.Run("_Open " + path);
				var opened = PartManager.AcquireFromDoc(RhinoDoc.ActiveDoc).Get("T7Saved") as PatternPart;
				// The save output is the assert message, so a failure shows what _SaveAs printed.
				Assert.True(opened?.GetProcApplications().Count == 1, output);
			}
			finally { ProcessingManager.Processings.Remove(proc.Id); }
		}

		/// <summary>
		/// GetBoundingBox(true) asks for an accurate box, so corner values can be compared exactly.
		/// </summary>
		static BoundingBox Box(RhinoDoc doc, Guid id) => doc.Objects.FindId(id).Geometry.GetBoundingBox(true);

		/// <summary>A closed rectangle as base curve, with a boundary built on it by the user.</summary>
		static (Guid curve, BoundaryNode boundary) RectangleWithBoundary(RhinoDoc doc, double w, double h)
		{
			// The rectangle starts at the origin, so its box runs from (0, 0) to (w, h).
			var id = doc.Objects.AddCurve(new Polyline(new[] { new Point3d(0, 0, 0), new Point3d(w, 0, 0), new Point3d(w, h, 0), new Point3d(0, h, 0), new Point3d(0, 0, 0) }).ToPolylineCurve());
			NodeRegistry.AcquireNode(doc, doc.Objects.FindId(id));
			PlugInHost.Run("J_BoundaryCreate " + id + " \"\"");
			// Assert.Single also requires that no other boundary exists yet, so call this before
			// creating further boundaries.
			return (id, (BoundaryNode)Assert.Single(NodeRegistry.GetAllActive<BoundaryNode>(doc)));
		}

		// ---- undo and redo of an edit command (snapshot pairs) ----

		[Fact]
		public void UndoAndRedoOfAnEditRestoreTheCurveAndItsDependant()
		{
			var doc = RhinoDoc.ActiveDoc;
			var (curve, boundary) = RectangleWithBoundary(doc, 40, 20);
			// Scaling 40 by 20 to 80 by 40 keeps the centre (20, 10): half sizes become 40 and 20,
			// so the box is (-20, -10) to (60, 30).
			PlugInHost.Run("J_ScalePattern " + curve + " \"\" TargetLength 80 TargetWidth 40 \"\"");
			Assert.Equal(new Point3d(60, 30, 0), Box(doc, curve).Max);
			// The boundary must follow its base curve, so it gets the same box.
			Assert.Equal(new Point3d(60, 30, 0), Box(doc, boundary.RhinoId).Max);

			PlugInHost.Run("_Undo");
			Assert.Equal(new Point3d(40, 20, 0), Box(doc, curve).Max);
			Assert.Equal(new Point3d(40, 20, 0), Box(doc, boundary.RhinoId).Max);

			PlugInHost.Run("_Redo");
			Assert.Equal(new Point3d(60, 30, 0), Box(doc, curve).Max);
			// After redo the boundary's minimum corner is also checked, so both corners of the
			// scaled box are covered.
			Assert.Equal(new Point3d(-20, -10, 0), Box(doc, boundary.RhinoId).Min);
		}

		// The default width of a flat line is 0: the scale across it stays 1, not 0/0.
		[Fact]
		public void ScalePatternOfAFlatLineOnTheDefaultWidth()
		{
			var doc = RhinoDoc.ActiveDoc;
			var line = doc.Objects.AddCurve(new LineCurve(new Point3d(0, 0, 0), new Point3d(40, 0, 0)));
			NodeRegistry.AcquireNode(doc, doc.Objects.FindId(line));
			PlugInHost.Run("J_ScalePattern " + line + " \"\" TargetLength 80 \"\"");
			// The line's centre is (20, 0); a length of 80 gives half length 40, so the end is at
			// (60, 0) and y stays 0.
			Assert.Equal(new Point3d(60, 0, 0), Box(doc, line).Max);
		}

		// ---- automatic backups and the time machine ----

		[Fact]
		public void BackupWrittenOnIdleIsReopenedByTheTimeMachine()
		{
			// A random file name keeps backups of other runs from matching SearchForBackups for
			// this path.
			var path = Path.Combine(m_dir, "t7" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".3dm");
			PlugInHost.Run("_SaveAs " + path);
			// Saving and reopening gives the active document a file path, to which the backups are
			// tied.
			PlugInHost.Run("_Open " + path);
			var doc = RhinoDoc.ActiveDoc;
			int interval = NodeSettings.AutoBackupInterval;
			string recovered = null;
			try
			{
				NodeSettings.SetNumber(NodeSettings.AutoBackupIntervalKey, 1);
				BaseCurveInPart(doc, "T7Backup", 7);
				// Waits just over a minute after setting the interval to 1 so that a backup is due
				// when the host next goes idle.
				System.Threading.Thread.Sleep(61000);
				PlugInHost.Run("_SelNone"); // the host is idle after it
				var backup = Assert.Single(AutoBackup.SearchForBackups(path));
				// The single backup is found under key 1, the number J_TimeMachine takes below.
				Assert.Equal(1, backup.Key);

				var output = PlugInHost.Run("J_TimeMachine 1");
				var opened = RhinoDoc.ActiveDoc;
				recovered = opened.Path;
				Assert.NotSame(doc, opened);
				Assert.EndsWith("RECOVERED.3dm", recovered);
				var part = PartManager.AcquireFromDoc(opened).Get("T7Backup") as PatternPart;
				Assert.True(part != null, output);
				// The part was made with x = 7, so the recovered curve must end at (47, 0).
				Assert.Equal(new Point3d(47, 0, 0), ((Curve)opened.Objects.FindId(Assert.Single(part.Nodes).RhinoId).Geometry).PointAtEnd);
			}
			finally
			{
				NodeSettings.SetNumber(NodeSettings.AutoBackupIntervalKey, interval);
				PlugInHost.Run("_New");
				// Removes each backup of this path and the recovered file; attributes are reset
				// first because File.Delete fails on read-only files.
				foreach (var f in AutoBackup.SearchForBackups(path).Values.Concat(recovered != null ? new[] { recovered } : new string[0]))
				{
					File.SetAttributes(f, FileAttributes.Normal);
					File.Delete(f);
				}
			}
		}

		// ---- the hooks set at load time: deleting an object with dependants asks first ----

		[Fact]
		public void DeletingACurveWithDependantsAsksAndDeletesOrRestoresThem()
		{
			var doc = RhinoDoc.ActiveDoc;
			var (curve, boundary) = RectangleWithBoundary(doc, 40, 20);

			doc.Objects.UnselectAll();
			doc.Objects.Select(curve);
			PlugInHost.Run("_Delete"); // the question is closed by its close box: nothing goes
			Assert.NotNull(doc.Objects.FindId(curve));
			Assert.NotNull(doc.Objects.FindId(boundary.RhinoId));

			// The curve is selected again for the second attempt, which answers the question with
			// OK.
			doc.Objects.Select(curve);
			bool asked = false;
			PlugInHost.Run("_Delete", w =>
			{
				// Other windows the command may show are left alone; only the delete question is
				// answered.
				if (w is not FenreRio.UX.DeleteCheckDialog) return;
				asked = true;
				PlugInHost.Field<Eto.Forms.Button>(w, "m_okBtn").PerformClick();
			});
			Assert.True(asked);
			Assert.Null(doc.Objects.FindId(curve));
			Assert.Null(doc.Objects.FindId(boundary.RhinoId));

			// One undo must bring back both the curve and its dependant boundary.
			PlugInHost.Run("_Undo");
			Assert.NotNull(doc.Objects.FindId(curve));
			Assert.NotNull(doc.Objects.FindId(boundary.RhinoId));
		}

		// ---- the options page ----

		[Fact]
		public void OptionsPageAppliesAndStoresTheEditedSettings()
		{
			var plugIn = FenreRio.FenreRio.Instance;
			var pages = new List<Rhino.UI.OptionsDialogPage>();
			// OptionsDialogPages is not public, so it is called by reflection to collect the pages
			// the plug-in adds.
			plugIn.GetType().GetMethod("OptionsDialogPages", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(plugIn, new object[] { pages });
			var page = Assert.Single(pages.OfType<FenreRio.UX.PatternTechOptionPage>());
			int interval = NodeSettings.AutoBackupInterval, saved = NodeSettings.AutoBackupMaxSaved;
			try
			{
				var control = page.PageControl;
				PlugInHost.Field<Eto.Forms.NumericStepper>(control, "m_backupIntervalStepper").Value = interval + 3;
				PlugInHost.Field<Eto.Forms.NumericStepper>(control, "m_maxBackupsStepper").Value = 4;
				// Lists every entry of the three private settings dictionaries except the
				// AutoBackup ones, so comparing before and after shows that applying the page
				// changed nothing else.
				string Snap() => string.Join(";", new[] { "s_nodeIntegers", "s_nodeColors", "s_nodeDoubles" }.Select(n => (System.Collections.IDictionary)typeof(NodeSettings).GetField(n, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null)).SelectMany(d => d.Keys.Cast<string>().Where(k => !k.StartsWith("AutoBackup")).Select(k => k + "=" + d[k])));
				var snapBefore = Snap();
				Assert.True(page.OnApply());
				Assert.Equal(snapBefore, Snap());
				Assert.Equal(interval + 3, NodeSettings.AutoBackupInterval);
				Assert.Equal(4, NodeSettings.AutoBackupMaxSaved);
				// The new interval must also be written to the plug-in's persistent settings, not
				// only to NodeSettings.
				Assert.Equal(interval + 3, plugIn.Settings.GetInteger(NodeSettings.AutoBackupIntervalKey));
			}
			finally
			{
				NodeSettings.SetNumber(NodeSettings.AutoBackupIntervalKey, interval);
				NodeSettings.SetNumber(NodeSettings.AutoBackupMaxSavedKey, saved);
				// Stores the restored values so the persistent settings end up as they were before
				// the test.
				NodeSettings.Store(plugIn.Settings);
			}
		}

		[Fact]
		public void OptionsCommandShowsThePageItsExportTakesTheLinesPathImportCancelsOnAMissingFileAndOkApplies()
		{
			int interval = NodeSettings.AutoBackupInterval;
			string file = Path.Combine(m_dir, "settings.jps");
			try
			{
				// The two paths answer the prompts in order: the first is the export target, the
				// second a file that does not exist for the import.
				PlugInHost.Run("_Options " + file + " " + Path.Combine(m_dir, "missing.jps"), w =>
				{
					var control = w.Children.OfType<FenreRio.UX.PatternTechOptionEtoControl>().Single();
					PlugInHost.Field<Eto.Forms.NumericStepper>(control, "m_backupIntervalStepper").Value = interval + 3;
					PlugInHost.Field<Eto.Forms.Button>(control, "m_exportBtn").PerformClick();
					// Importing from the missing file must cancel without changing the edited
					// stepper, so OK below still applies interval + 3.
					PlugInHost.Field<Eto.Forms.Button>(control, "m_importBtn").PerformClick();
					((Eto.Forms.Dialog)w).DefaultButton.PerformClick();
				});
				Assert.True(File.Exists(file));
				// The export must have written the file, and OK must have stored the edited
				// interval in the plug-in's settings.
				Assert.Equal(interval + 3, FenreRio.FenreRio.Instance.Settings.GetInteger(NodeSettings.AutoBackupIntervalKey));
			}
			finally
			{
				NodeSettings.SetNumber(NodeSettings.AutoBackupIntervalKey, interval);
				NodeSettings.Store(FenreRio.FenreRio.Instance.Settings);
			}
		}

		[Fact]
		public void ImportBringsBackTheSizeCodesTheExportWrote()
		{
			// The current size code data for "A" is kept so the test can reset it before importing
			// and restore it afterwards.
			var saved = NodeSettings.GetSizeCodeData("A");
			string file = Path.Combine(m_dir, "sizecodes.jps");
			try
			{
				NodeSettings.SetSizeCode("A", new SizeCodeNode.SizeCodeCharData { Height = 2.5, Width = 1.5, Gap = 0.3 });
				PlugInHost.Run("_Options " + file + " " + file, w =>
				{
					var control = w.Children.OfType<FenreRio.UX.PatternTechOptionEtoControl>().Single();
					PlugInHost.Field<Eto.Forms.Button>(control, "m_exportBtn").PerformClick();
					// Resetting "A" between export and import means the 2.5 height can only come
					// back from the file.
					NodeSettings.SetSizeCode("A", saved);
					PlugInHost.Field<Eto.Forms.Button>(control, "m_importBtn").PerformClick();
					((Eto.Forms.Dialog)w).DefaultButton.PerformClick();
				});
				Assert.Equal(2.5, NodeSettings.GetSizeCodeData("A").Height);
			}
			finally
			{
				NodeSettings.SetSizeCode("A", saved);
				NodeSettings.Store(FenreRio.FenreRio.Instance.Settings);
			}
		}

		// ---- pattern properties, panels, logger ----

		[Fact]
		public void PatternPropertiesAddedInTheDialogAreKeptInTheDocument()
		{
			var doc = RhinoDoc.ActiveDoc;
			PlugInHost.Run("J_PatternProperty", w =>
			{
				if (w is not FenreRio.UX.PatternPropertyEtoDialog) return;
				PlugInHost.Field<Eto.Forms.TextBox>(w, "m_newPropNameTxt").Text = "Colour";
				PlugInHost.Field<Eto.Forms.TextBox>(w, "m_newPropValueTxt").Text = "Red";
				PlugInHost.Field<Eto.Forms.Button>(w, "m_newPropAddBtn").PerformClick();
				PlugInHost.Field<Eto.Forms.TextArea>(w, "m_notesTxt").Text = "first fitting";
				PlugInHost.Field<Eto.Forms.Button>(w, "m_okButton").PerformClick();
			});
			// The added property must be readable from the document through PatternProps, and the
			// notes text must become the document's notes.
			Assert.Equal("Red", PatternProps.Read(doc)["Colour"]);
			Assert.Equal("first fitting", doc.Notes);
		}

		[Fact]
		public void TogglePanelOpensAndClosesThePartsPanel()
		{
			// The panel is identified by the Guid of its type, which is the id the Panels calls
			// take.
			var id = typeof(FenreRio.UX.PartPanelEto).GUID;
			bool before = Rhino.UI.Panels.IsPanelVisible(id);
			PlugInHost.Run("J_TogglePanel Panel Parts");
			Assert.Equal(!before, Rhino.UI.Panels.IsPanelVisible(id));
			PlugInHost.Run("J_TogglePanel Panel Parts");
			// Toggling twice must return the panel to the visibility it had before, whichever that
			// was.
			Assert.Equal(before, Rhino.UI.Panels.IsPanelVisible(id));
		}

		/// <summary>Control and one notch of the wheel over the parts grid (as Eto gives it: no horizontal movement) make the part icons 3 pixels larger.</summary>
		[Fact]
		public void ControlWheelOverThePartsGridEnlargesThePartIcons()
		{
			Rhino.UI.Panels.OpenPanel(typeof(FenreRio.UX.PartPanelEto));
			var grid = PlugInHost.Field<Eto.Forms.Control>(Rhino.UI.Panels.GetPanel<FenreRio.UX.PartPanelEto>(RhinoDoc.ActiveDoc), "m_partGridCollection");
			var size = NodeSettings.PartIconSize;
			try
			{
				// OnMouseWheel is protected, so it is invoked by reflection with the Control key
				// and a delta of (0, 1), one notch with no horizontal part.
				typeof(Eto.Forms.Control).GetMethod("OnMouseWheel", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
					.Invoke(grid, new object[] { new Eto.Forms.MouseEventArgs(Eto.Forms.MouseButtons.None, Eto.Forms.Keys.Control, Eto.Drawing.PointF.Empty, new Eto.Drawing.SizeF(0, 1)) });
				Assert.Equal(size + 3, NodeSettings.PartIconSize);
			}
			finally { NodeSettings.SetNumber(NodeSettings.PartIconSizeKey, size); }
		}

		[Fact]
		public void FlushLoggerClosesTheLogSoTheNextMessageStartsANewFile()
		{
			// Starts one second early as a margin, so a log file created at the moment the test
			// starts still passes the creation-time check.
			var start = DateTime.Now.AddSeconds(-1);
			PlugInHost.Run("J_FlushLogger");
			var logs = Directory.GetFiles(Path.GetTempPath(), "jeverolog*.log").Where(f => File.GetCreationTime(f) >= start)
				.Select(File.ReadAllText).Where(t => t.Contains("End command J_FlushLogger")).ToList();
			Assert.NotEmpty(logs);
			// Each log holding the command's end line must start with the header of a new file and
			// must not hold that command's begin line, which shows the flush closed the old file
			// and the next message opened a new one.
			Assert.All(logs, log => Assert.StartsWith("Rhino version", log));
			Assert.All(logs, log => Assert.DoesNotContain("Begin command J_FlushLogger", log));
		}
	}
}
