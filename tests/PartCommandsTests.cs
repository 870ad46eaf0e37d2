/*
 * Xunit tests that drive the plug-in through PlugInHost.Run with typed command lines and through
 * its Eto panels and dialogs, where buttons and grids are reached as private fields by name, then
 * check part order, node membership, areas and document objects. Each test class gets a document
 * from PlugInHost.Begin, empties its PartManager and records the object ids already present with
 * PartsPattern.Start, and on Dispose closes the parts panel, removes all parts and deletes every
 * object added since. PartsPattern builds rectangles as boundaries through J_BoundaryCreate and
 * single-boundary parts through J_PartCreate, so nearly every test also depends on those two
 * commands. Callbacks given to Run receive each window the command shows, and several of them
 * return early on windows of other types.
 */
using System;
using System.Linq;
using IxdeTo;
using IxdeTo.Parts;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace Tests
{
	/// <summary>Part management, with the parts panel driving its commands.</summary>
	public class PartManagementTests : IDisposable
	{
		/// <summary>
		/// Field initializers run before the constructor body, so the document exists before
		/// AcquireFromDoc is called on it.
		/// </summary>
		readonly RhinoDoc m_doc = PlugInHost.Begin();
		readonly PartManager m_parts;
		/// <summary>
		/// Ids of the objects present before the test; Clean deletes everything else, so objects
		/// the test adds never reach the next test.
		/// </summary>
		readonly Guid[] m_before;

		public PartManagementTests()
		{
			m_parts = PartManager.AcquireFromDoc(m_doc);
			// Must follow the AcquireFromDoc call, because Start empties the manager it is given.
			m_before = PartsPattern.Start(m_doc, m_parts);
		}

		/// <summary>
		/// Xunit makes a new instance for each test and disposes it afterwards, so cleanup runs
		/// once per test even when an assertion fails.
		/// </summary>
		public void Dispose() => PartsPattern.Clean(m_doc, m_parts, m_before);

		[Fact]
		public void PartCreateEditMultiCreateAndDeleteChangeThePartList()
		{
			// A 100 x 50 rectangle at the origin, whose area of 5000 is checked below.
			var boundary = PartsPattern.Boundary(m_doc, 0, 0, 100, 50);
			// J_PartCreate takes its content from the selection, so the selection is reset to just
			// this boundary.
			m_doc.Objects.UnselectAll();
			m_doc.Objects.Select(boundary.RhinoId);
			// Sets the Sole type and then names the part Front.
			PlugInHost.Run("J_PartCreate Type Sole Front");
			var front = m_parts.Get("Front") as PatternPart;
			Assert.NotNull(front);
			Assert.Contains(boundary, front.Nodes);
			Assert.Equal(PatternPart.Semantic.Sole, front.PartSemantic);
			Assert.Equal(5000, front.GetArea(), 0);

			// The edit renames Front to Vamp as well as changing its type, so the old name no
			// longer finds a part.
			PlugInHost.Run("J_PartEdit Front Type Upper Vamp");
			Assert.Null(m_parts.Get("Front"));
			Assert.Equal(PatternPart.Semantic.Upper, ((PatternPart)m_parts.Get("Vamp")).PartSemantic);

			// The two new parts are appended after Vamp, and each gets the same selected boundary,
			// so one node belongs to all three parts.
			PlugInHost.Run("J_PartMultiCreate 2");
			Assert.Equal(new[] { "Vamp", "Part 1", "Part 2" }, m_parts.Select(p => p.Name).ToArray());
			Assert.All(m_parts, p => Assert.Contains(boundary, p.Nodes));

			// Deletes two parts by name; the empty quoted entry follows the last name, and Part 2
			// is left.
			PlugInHost.Run("J_PartDelete \"Part 1\" Vamp \"\"");
			Assert.Equal(new[] { "Part 2" }, m_parts.Select(p => p.Name).ToArray());
		}

		[Fact]
		public void PartsPanelListsThePartsAndItsButtonsMoveAndDeleteTheSelectedOne()
		{
			// Parts 200 apart, each 100 wide, so their rectangles never overlap.
			foreach (var (name, x) in new[] { ("Front", 0), ("Back", 200), ("Side", 400) })
				PartsPattern.Part(m_doc, name, x, 0, 100, 50);
			PlugInHost.Run("J_TogglePartPanel");
			// Null here would mean the toggle did not open a parts panel for this document.
			var panel = Rhino.UI.Panels.GetPanel<FenreRio.UX.PartPanelEto>(m_doc);
			Assert.NotNull(panel);
			// The grid's type is not referenced directly, so its Items, SelectedIndex and item
			// Text are all read by reflection.
			var grid = PlugInHost.Field<object>(panel, "m_partGridCollection");
			// Lists the Text of each grid item in display order, for comparison with the order of
			// the manager.
			string[] Listed() => ((System.Collections.IEnumerable)grid.GetType().GetProperty("Items").GetValue(grid))
				.Cast<object>().Select(i => (string)i.GetType().GetProperty("Text").GetValue(i)).ToArray();
			Assert.Equal(new[] { "Front", "Back", "Side" }, Listed());

			// Find: the user types part of a name in the host's edit box
			PlugInHost.WhileUser(w => PlugInHost.TypeInEditBox(w, "sid"), () => PlugInHost.Field<Eto.Forms.Button>(panel, "m_findBtn").PerformClick());
			Assert.Equal(2, grid.GetType().GetProperty("SelectedIndex").GetValue(grid));

			// Selecting Side and pressing Up swaps it with Back; the manager and the grid must
			// both show the new order.
			grid.GetType().GetProperty("SelectedIndex").SetValue(grid, 2);
			PlugInHost.Field<Eto.Forms.Button>(panel, "m_upBtn").PerformClick();
			Assert.Equal(new[] { "Front", "Side", "Back" }, m_parts.Select(p => p.Name).ToArray());
			Assert.Equal(new[] { "Front", "Side", "Back" }, Listed());

			// Row 0 is Front, so Delete leaves Side and Back.
			grid.GetType().GetProperty("SelectedIndex").SetValue(grid, 0);
			PlugInHost.Field<Eto.Forms.Button>(panel, "m_deletePartBtn").PerformClick();
			Assert.Equal(new[] { "Side", "Back" }, m_parts.Select(p => p.Name).ToArray());
			Assert.Equal(new[] { "Side", "Back" }, Listed());
		}

		[Fact]
		public void ThePanelMovesEverySelectedRowAndSelectsAllRows()
		{
			foreach (var (name, x) in new[] { ("Front", 0), ("Back", 200), ("Side", 400), ("Toe", 600) })
				PartsPattern.Part(m_doc, name, x, 0, 100, 50);
			PlugInHost.Run("J_TogglePartPanel");
			var panel = Rhino.UI.Panels.GetPanel<FenreRio.UX.PartPanelEto>(m_doc);
			var grid = PlugInHost.Field<object>(panel, "m_partGridCollection");
			// SelectedIndices holds a multiple selection as a HashSet of row indices.
			var selection = grid.GetType().GetProperty("SelectedIndices");

			// Rows 0 and 1 (Front, Back) move down one together: Front, Back, Side, Toe becomes
			// Side, Front, Back, Toe.
			selection.SetValue(grid, new System.Collections.Generic.HashSet<int> { 0, 1 });
			PlugInHost.Field<Eto.Forms.Button>(panel, "m_downBtn").PerformClick();
			Assert.Equal(new[] { "Side", "Front", "Back", "Toe" }, m_parts.Select(p => p.Name).ToArray());
			// Up restores the first order only if the selection followed the moved rows to 1 and
			// 2; a selection left at 0 and 1 would give Front, Side, Back, Toe.
			PlugInHost.Field<Eto.Forms.Button>(panel, "m_upBtn").PerformClick();
			Assert.Equal(new[] { "Front", "Back", "Side", "Toe" }, m_parts.Select(p => p.Name).ToArray());

			PlugInHost.Field<Eto.Forms.Button>(panel, "m_selectAllBtn").PerformClick();
			// A HashSet has no fixed order, so the indices are sorted before comparison.
			Assert.Equal(new[] { 0, 1, 2, 3 }, ((System.Collections.Generic.HashSet<int>)selection.GetValue(grid)).OrderBy(i => i));
		}

		[Fact]
		public void DuplicatingFromThePanelLeavesTheSelectedSourceAsItWas()
		{
			var front = PartsPattern.Part(m_doc, "Front", 0, 0, 100, 50);
			PlugInHost.Run("J_TogglePartPanel");
			var panel = Rhino.UI.Panels.GetPanel<FenreRio.UX.PartPanelEto>(m_doc);
			var grid = PlugInHost.Field<object>(panel, "m_partGridCollection");
			// Selecting the row is what makes Front active, as the next assertion checks.
			grid.GetType().GetProperty("SelectedIndex").SetValue(grid, 0);
			Assert.True(front.IsActive);

			// The menu item is found by its text; Single throws if no item or more than one has
			// it.
			PlugInHost.Field<Eto.Forms.ContextMenu>(panel, "m_contextMenu").Items.OfType<Eto.Forms.ButtonMenuItem>()
				.Single(i => i.Text == "Duplicate part").PerformClick();

			// The copy takes the source name plus " (1)" and is placed after it.
			Assert.Equal(new[] { "Front", "Front (1)" }, m_parts.Select(p => p.Name).ToArray());
			// The source keeps its 5000 area, so duplicating did not alter its geometry.
			Assert.Equal(5000, front.GetArea(), 0);
			Assert.Equal(5000, ((PatternPart)m_parts.Get("Front (1)")).GetArea(), 0);
		}

		[Fact]
		public void PartNamesStayUniqueAndDuplicatesAreNamedAndPlacedAfterTheirSource()
		{
			// A part already named Part 1 makes MultiCreate skip to the next free name, Part 2.
			var front = PartsPattern.Part(m_doc, "Part 1", 0, 0, 100, 50);
			PlugInHost.Run("J_PartMultiCreate 1");
			Assert.Equal(new[] { "Part 1", "Part 2" }, m_parts.Select(p => p.Name).ToArray());

			// Renaming Part 2 to the taken name Part 1 leaves both names as they were.
			PlugInHost.Run("J_PartEdit \"Part 2\" \"Part 1\"");
			Assert.Equal(new[] { "Part 1", "Part 2" }, m_parts.Select(p => p.Name).ToArray());

			// Each duplicate is inserted right after its source, so the second, Part 1 (2), lands
			// ahead of the first, Part 1 (1).
			PlugInHost.Run("J_PartDuplicate \"Part 1\"");
			PlugInHost.Run("J_PartDuplicate \"Part 1\"");
			Assert.Equal(new[] { "Part 1", "Part 1 (2)", "Part 1 (1)", "Part 2" }, m_parts.Select(p => p.Name).ToArray());
			var copy = (PatternPart)m_parts.Get("Part 1 (1)");
			// The copy has its own Rhino objects and does not share the source's.
			Assert.NotEqual(front.Nodes[0].RhinoId, copy.Nodes[0].RhinoId);
			Assert.Equal(5000, copy.GetArea(), 0);

			// With these arguments the part at index 0 ends at index 2, the two after it move up
			// one, and Part 2 keeps its place.
			PlugInHost.Run("J_PartSwap 1 0 2");
			Assert.Equal(new[] { "Part 1 (2)", "Part 1 (1)", "Part 1", "Part 2" }, m_parts.Select(p => p.Name).ToArray());
		}

		[Fact]
		public void PartPerBoundaryMakesOnePartForEachBoundaryNotYetInAPart()
		{
			// Front already holds its boundary, and b1 and b2 belong to no part.
			var front = PartsPattern.Part(m_doc, "Front", 0, 0, 100, 50);
			var b1 = PartsPattern.Boundary(m_doc, 200, 0, 100, 50);
			var b2 = PartsPattern.Boundary(m_doc, 400, 0, 50, 50);
			PlugInHost.Run("J_PartPerBoundary");
			// The boundary already in Front gets no second part.
			Assert.Equal(new[] { "Front" }, front.Nodes[0].GetPartNames());
			// Assert.Single returns the one part name, so each free boundary got exactly one part.
			var p1 = Assert.Single(b1.GetPartNames());
			var p2 = Assert.Single(b2.GetPartNames());
			Assert.NotEqual(p1, p2);
			Assert.StartsWith("Part ", p1);
			// Each new part holds only its own boundary.
			Assert.Equal(new PatternNode[] { b1 }, m_parts.Get(p1).Nodes);
			Assert.Equal(new PatternNode[] { b2 }, m_parts.Get(p2).Nodes);
		}

		[Fact]
		public void RenameAllPartsKeepsNamesUniqueAndUndoGivesThemBack()
		{
			PartsPattern.Part(m_doc, "Front", 0, 0, 100, 50);
			PartsPattern.Part(m_doc, "Back", 200, 0, 100, 50);
			var output = PlugInHost.Run("J_RenameAllParts", window =>
			{
				// Only the rename dialog is driven; other windows pass unchanged.
				if (!(window is FenreRio.UX.RenamePartsDialog)) return;
				// Column 2 of each row holds the new name; both rows are given Toe to make a
				// clash.
				var rows = PlugInHost.Field<Eto.Forms.GridView>(window, "m_dataGridView").DataStore.Cast<Eto.Forms.GridItem>().ToList();
				rows[0].Values[2] = "Toe";
				rows[1].Values[2] = "Toe";
				PlugInHost.Field<Eto.Forms.Button>(window, "m_okBtn").PerformClick();
			});
			// The first rename is applied and the second refused with an error, so Back keeps its
			// name and the names stay unique.
			Assert.Contains("Error during rename", output);
			Assert.Equal(new[] { "Toe", "Back" }, m_parts.Select(p => p.Name).ToArray());

			// A single Undo restores Front, so the whole rename is one undoable step.
			PlugInHost.Run("_Undo");
			Assert.Equal(new[] { "Front", "Back" }, m_parts.Select(p => p.Name).ToArray());
		}

		// The dialog of an interactive J_PartEdit shows the part's category (a name it offers), and OK keeps it.
		[Fact]
		public void InteractivePartEditKeepsTheCategoryItShows()
		{
			PartsPattern.Part(m_doc, "Front", 0, 0, 100, 50);
			// A null category leaves the combo box as the dialog filled it, so the second call
			// checks what OK stores from the shown text alone.
			void Edit(string category) => PlugInHost.Run("_J_PartEdit Front", window =>
			{
				if (category != null) PlugInHost.Field<Eto.Forms.ComboBox>(window, "m_catInput").Text = category;
				PlugInHost.Field<Eto.Forms.Button>(window, "m_okBtn").PerformClick();
			});
			Edit("Upper");
			Edit(null);
			Assert.Equal("Upper", ((PatternPart)m_parts.Get("Front")).Category);
		}
	}

	/// <summary>Part content, on the parts active in the parts panel.</summary>
	public class PartContentTests : IDisposable
	{
		readonly RhinoDoc m_doc = PlugInHost.Begin();
		readonly PartManager m_parts;
		readonly Guid[] m_before;

		public PartContentTests()
		{
			m_parts = PartManager.AcquireFromDoc(m_doc);
			m_before = PartsPattern.Start(m_doc, m_parts);
		}

		public void Dispose() => PartsPattern.Clean(m_doc, m_parts, m_before);

		[Fact]
		public void ObjectsMovedIntoTheActivePartAreSelectedWithItAndRemovedAgain()
		{
			var front = PartsPattern.Part(m_doc, "Front", 0, 0, 100, 50);
			PartsPattern.Part(m_doc, "Back", 200, 0, 100, 50);
			// A line lying inside the Front rectangle (0..100 by 0..50).
			var line = m_doc.Objects.AddCurve(new LineCurve(new Point3d(10, 10, 0), new Point3d(90, 10, 0)));

			// Activates the part owning the given boundary object; only Front ends up active.
			PlugInHost.Run("J_PartActivateFromObject " + front.Nodes[0].RhinoId + " \"\"");
			Assert.Equal(new[] { "Front" }, m_parts.GetActiveParts().Select(p => p.Name).ToArray());

			// The line goes into the active part only, not into Back.
			PlugInHost.Run("J_PartMoveObject " + line + " \"\"");
			Assert.Contains(front.Nodes, n => n.RhinoId == line);
			Assert.DoesNotContain(m_parts.Get("Back").Nodes, n => n.RhinoId == line);

			m_doc.Objects.UnselectAll();
			// Selects the objects of the active part, which must include both the moved line and
			// Front's boundary.
			PlugInHost.Run("J_PartSelectObject");
			var selected = m_doc.Objects.GetSelectedObjects(false, false).Select(o => o.Id).ToList();
			Assert.Contains(line, selected);
			Assert.Contains(front.Nodes[0].RhinoId, selected);

			m_doc.Objects.UnselectAll();
			PlugInHost.Run("J_PartRemoveObject " + line + " \"\"");
			Assert.DoesNotContain(front.Nodes, n => n.RhinoId == line);
		}

		[Fact]
		public void ObjectMovedIntoASolePartTurnsSoleAndUndoTurnsItBack()
		{
			var boundary = PartsPattern.Boundary(m_doc, 0, 0, 100, 50);
			m_doc.Objects.Select(boundary.RhinoId);
			// Sets the Sole type and names the part Sole.
			PlugInHost.Run("J_PartCreate Type Sole Sole");
			var sole = (PatternPart)m_parts.Get("Sole");
			var line = m_doc.Objects.AddCurve(new LineCurve(new Point3d(10, 10, 0), new Point3d(90, 10, 0)));
			// Wraps the new curve as a node; outside a sole part it reports IsUpper.
			var node = NodeRegistry.AcquireNode(m_doc, m_doc.Objects.FindId(line));
			Assert.True(node.IsUpper);

			m_doc.Objects.UnselectAll();
			PlugInHost.Run("J_PartActivateFromObject " + boundary.RhinoId + " \"\"");
			PlugInHost.Run("J_PartMoveObject " + line + " \"\"");
			Assert.Contains(node, sole.Nodes);
			// Joining the sole part clears IsUpper on the node.
			Assert.False(node.IsUpper);

			// One Undo reverses both the membership and the IsUpper flag.
			PlugInHost.Run("_Undo");
			Assert.DoesNotContain(node, sole.Nodes);
			Assert.True(node.IsUpper);
		}
	}

	/// <summary>Part display.</summary>
	public class PartDisplayTests : IDisposable
	{
		readonly RhinoDoc m_doc = PlugInHost.Begin();
		readonly PartManager m_parts;
		readonly Guid[] m_before;

		public PartDisplayTests()
		{
			m_parts = PartManager.AcquireFromDoc(m_doc);
			m_before = PartsPattern.Start(m_doc, m_parts);
		}

		public void Dispose() => PartsPattern.Clean(m_doc, m_parts, m_before);

		[Fact]
		public void HidingAPartHidesItsObjectsAndShowPartBringsThemBack()
		{
			var front = PartsPattern.Part(m_doc, "Front", 0, 0, 100, 50);
			var back = PartsPattern.Part(m_doc, "Back", 200, 0, 100, 50);
			var frontId = front.Nodes[0].RhinoId;

			// Hides Front's objects only; Back's object stays shown.
			PlugInHost.Run("J_PartToggleVisibility Visibility=Hide Front");
			Assert.False(front.IsVisible);
			Assert.True(m_doc.Objects.FindId(frontId).IsHidden);
			Assert.False(m_doc.Objects.FindId(back.Nodes[0].RhinoId).IsHidden);

			PlugInHost.Run("J_ShowPart Front");
			Assert.True(front.IsVisible);
			Assert.False(m_doc.Objects.FindId(frontId).IsHidden);

			// Show then Hide sets the flag both ways.
			PlugInHost.Run("J_PartToggleGeneratingLines Toggle=Show");
			Assert.True(m_parts.ShowGeneratingLines);
			PlugInHost.Run("J_PartToggleGeneratingLines Toggle=Hide");
			Assert.False(m_parts.ShowGeneratingLines);
			// A second Hide changes nothing, so the Undo after it leaves the lines hidden, as they
			// were before that command.
			PlugInHost.Run("J_PartToggleGeneratingLines Toggle=Hide");
			PlugInHost.Run("_Undo");
			Assert.False(m_parts.ShowGeneratingLines);
		}

		[Fact]
		public void OnlyAShellPartIsIsolatedAndThenOnlyItsObjectsAreShown()
		{
			// Records the objects visible at the start, hidden ones excluded, so the finally block
			// can show each of them again after isolation hides objects the test did not make.
			var shown = PartsPattern.All(m_doc).Where(o => !o.IsHidden).Select(o => o.Id).ToList();
			try
			{
				var front = PartsPattern.Part(m_doc, "Front", 0, 0, 100, 50);
				var boundary = PartsPattern.Boundary(m_doc, 200, 0, 100, 50);
				m_doc.Objects.Select(boundary.RhinoId);
				// Makes a Shell-type part named Shell from the selected boundary.
				PlugInHost.Run("J_PartCreate Type Shell Shell");

				// Isolating Front, which is not a shell part, hides nothing.
				PlugInHost.Run("J_IsolateShell Front");
				Assert.False(m_doc.Objects.FindId(boundary.RhinoId).IsHidden);
				Assert.False(m_doc.Objects.FindId(front.Nodes[0].RhinoId).IsHidden);

				// Isolating the shell part hides Front's boundary and keeps its own.
				PlugInHost.Run("J_IsolateShell Shell");
				Assert.False(m_doc.Objects.FindId(boundary.RhinoId).IsHidden);
				Assert.True(m_doc.Objects.FindId(front.Nodes[0].RhinoId).IsHidden);
			}
			finally
			{
				foreach (var id in shown) m_doc.Objects.Show(id, true);
			}
		}
	}

	/// <summary>Materials and the start of the cut.</summary>
	public class MaterialsTests : IDisposable
	{
		readonly RhinoDoc m_doc = PlugInHost.Begin();
		readonly PartManager m_parts;
		readonly Guid[] m_before;

		public MaterialsTests()
		{
			m_parts = PartManager.AcquireFromDoc(m_doc);
			m_before = PartsPattern.Start(m_doc, m_parts);
		}

		/// <summary>
		/// Processing ids present before the processing test; it stays null in other tests, so
		/// Dispose then leaves processings alone.
		/// </summary>
		System.Collections.Generic.List<Guid> m_processings;

		public void Dispose()
		{
			// Materials are written to a file outside the document, so any Felt entry is removed
			// and the file rewritten; ToList copies the values before the dictionary is changed.
			foreach (var m in MaterialManager.Materials.Values.Where(m => m.Name == "Felt").ToList())
				MaterialManager.Materials.Remove(m.Id);
			MaterialManager.WriteToFile();
			if (m_processings != null)
			{
				// Removes only processings added since m_processings was recorded, then saves the
				// file.
				foreach (var id in ProcessingManager.Processings.Keys.Except(m_processings).ToList())
					ProcessingManager.Processings.Remove(id);
				ProcessingManager.WriteToFile();
			}
			PartsPattern.Clean(m_doc, m_parts, m_before);
		}

		[Fact]
		public void MaterialAddedInTheDialogIsStoredAndGivenToAPart()
		{
			// Adds a material, selects the last row (the new one), names it Felt and confirms.
			PlugInHost.Run("J_MaterialEdit", window =>
			{
				PlugInHost.Field<Eto.Forms.Button>(window, "m_addMaterialBtn").PerformClick();
				var grid = PlugInHost.Field<Eto.Forms.GridView>(window, "m_materialsListBox");
				grid.SelectRow(((System.Collections.ICollection)grid.DataStore).Count - 1);
				PlugInHost.Field<Eto.Forms.TextBox>(window, "m_nameTxt").Text = "Felt";
				PlugInHost.Field<Eto.Forms.Button>(window, "m_okBtn").PerformClick();
			});
			// Clearing the in-memory table and reading the file again proves OK saved Felt.
			MaterialManager.Materials.Clear();
			Assert.True(MaterialManager.ReadFromFile());
			var felt = MaterialManager.GetMaterialByName("Felt");
			Assert.NotNull(felt);

			var boundary = PartsPattern.Boundary(m_doc, 0, 0, 100, 50);
			m_doc.Objects.Select(boundary.RhinoId);
			// SetMaterial=True makes the command take a material name, Felt, after the part name
			// Front.
			PlugInHost.Run("J_PartCreate SetMaterial=True Front Felt");
			Assert.Equal(felt.Id, ((PatternPart)m_parts.Get("Front")).GetMaterial().Id);
		}

		[Fact]
		public void MaterialDialogRefusesARepeatedName()
		{
			// Loads the file so the count is the number of stored materials before the dialog.
			MaterialManager.ReadFromFile();
			var count = MaterialManager.Materials.Count;
			// Stays true unless the material dialog is shown and checked.
			var closed = true;
			PlugInHost.Run("J_MaterialEdit", window =>
			{
				if (!(window is FenreRio.UX.MaterialManagerDialog)) return;
				PlugInHost.Field<Eto.Forms.Button>(window, "m_addMaterialBtn").PerformClick();
				var grid = PlugInHost.Field<Eto.Forms.GridView>(window, "m_materialsListBox");
				grid.SelectRow(((System.Collections.ICollection)grid.DataStore).Count - 1);
				// The default material's name plus a trailing space; the dialog is expected to
				// take it as the same name.
				PlugInHost.Field<Eto.Forms.TextBox>(window, "m_nameTxt").Text = MaterialManager.GetDefaultMaterial().Name + " ";
				PlugInHost.Field<Eto.Forms.Button>(window, "m_okBtn").PerformClick();
				// A dialog still visible after OK means OK was refused.
				closed = !window.Visible;
			});
			Assert.False(closed);
			MaterialManager.ReadFromFile();
			// The file holds the same number of materials, so nothing was saved.
			Assert.Equal(count, MaterialManager.Materials.Count);
		}

		// Typed, the processing area imported in the dialog is applied to the part, and the dialog's report is
		// saved to the file on the line (after its options dialog's OK).
		[Fact]
		public void ProcessingAreaImportedInTheDialogIsAppliedToThePartAndReportedToTheFileOnTheLine()
		{
			var front = PartsPattern.Part(m_doc, "Front", 0, 0, 100, 50);
			// A closed 20 x 20 square from (20,10) to (40,30), inside Front.
			var hole = m_doc.Objects.AddCurve(new PolylineCurve(new[] { new Point3d(20, 10, 0), new Point3d(40, 10, 0), new Point3d(40, 30, 0), new Point3d(20, 30, 0), new Point3d(20, 10, 0) }));
			m_processings = ProcessingManager.Processings.Keys.ToList();
			// A unique temp path, deleted in the finally block.
			var pdf = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "areas-" + Guid.NewGuid() + ".pdf");
			try
			{
				var output = PlugInHost.Run($"_J_PartProcessingAreas {hole} \"{pdf}\"", window =>
				{
					// The PDF options dialog is confirmed as is, and any other window but the
					// processing dialog returns.
					if (window is FenreRio.UX.PdfOptionsDialog) PlugInHost.Field<Eto.Forms.Button>(window, "m_okBtn").PerformClick();
					if (!(window is FenreRio.UX.ProcessingAreasDialog)) return;
					PlugInHost.Field<Eto.Forms.Button>(window, "m_addProcessingBtn").PerformClick();
					var parts = PlugInHost.Field<Eto.Forms.GridView>(window, "m_partsGrid");
					// Only row 0 stays selected before the import.
					parts.UnselectAll();
					parts.SelectRow(0);
					PlugInHost.Field<Eto.Forms.Button>(window, "m_importBtn").PerformClick();
					PlugInHost.Field<Eto.Forms.CheckBox>(window, "m_selectAllPartsChk").Checked = true;
					PlugInHost.Field<Eto.Forms.Button>(window, "m_reportBtn").PerformClick();
					// Waits at most 300 x 100 ms = 30 s while the report progress bar is visible.
					for (int i = 0; i < 300 && PlugInHost.Field<Eto.Forms.ProgressBar>(window, "m_reportProgressBar").Visible; i++) System.Threading.Thread.Sleep(100);
					PlugInHost.Field<Eto.Forms.Button>(window, "m_okBtn").PerformClick();
				});
				// The command output is the failure message if the report file is missing.
				Assert.True(System.IO.File.Exists(pdf), output);
				var applied = front.GetProcApplications(ProcessingSemantic.Processing);
				Assert.Single(applied);
				// The applied area's box must match the square's corners to the nearest unit.
				var box = applied[0].Geometry.GetBoundingBox(true);
				Assert.Equal(20, box.Min.X, 0);
				Assert.Equal(10, box.Min.Y, 0);
				Assert.Equal(40, box.Max.X, 0);
				Assert.Equal(30, box.Max.Y, 0);
			}
			finally { System.IO.File.Delete(pdf); }
		}

		/// <summary>The area rectangle and a grip drawn on the dialog's canvas through a transform stay where they are stored.</summary>
		[Fact]
		public void ProcessingAreaRectangleDrawnThroughATransformKeepsItsCorners()
		{
			// Origin (10,10) and top right (20,30) set the stored corners.
			var rect = new FenreRio.UX.RectDrawable { Origin = new Eto.Drawing.PointF(10, 10) };
			rect.SetTopRightCorner(20, 30);
			// Clone keeps a separate snapshot, so a change made to the Corners array in place
			// would still show in the comparison.
			var corners = (Eto.Drawing.PointF[])rect.Corners.Clone();
			var grip = new FenreRio.UX.GripDrawable { Origin = new Eto.Drawing.PointF(40, 40) };
			// The 100 x 100 bitmap is only a surface to draw on.
			using (var bmp = new Eto.Drawing.Bitmap(100, 100, Eto.Drawing.PixelFormat.Format32bppRgba))
			using (var g = new Eto.Drawing.Graphics(bmp))
			{
				// Each draw goes through a 5-unit shift in x, and stored corners and the grip
				// origin must stay where they were.
				rect.Draw(g, Eto.Drawing.Colors.Red, Transform.Translation(5, 0, 0));
				rect.DrawMask(g, Transform.Translation(5, 0, 0));
				grip.Draw(g, Eto.Drawing.Colors.Red, Transform.Translation(5, 0, 0));
				grip.DrawMask(g, Transform.Translation(5, 0, 0));
			}
			Assert.Equal(corners, rect.Corners);
			Assert.Equal(new Eto.Drawing.PointF(40, 40), grip.Origin);
		}

		/// <summary>An area outline given a point, or losing one, after its grips were made has one grip per point.</summary>
		[Fact]
		public void ProcessingAreaOutlineKeepsOneGripPerPoint()
		{
			var outline = new FenreRio.UX.PolylineDrawable();
			outline.AddPoint(0, 0);
			outline.AddPoint(10, 0);
			// Grips are keyed by point index; after the third point the next update adds grip 2 at
			// (10,10).
			outline.UpdateGrips();
			outline.AddPoint(10, 10);
			outline.UpdateGrips();
			Assert.Equal(new Eto.Drawing.PointF(10, 10), outline.Grips[2].Origin);
			// Removing index 0 twice leaves one point, and the update must leave only grip 0.
			outline.RemovePointAt(0);
			outline.RemovePointAt(0);
			outline.UpdateGrips();
			Assert.Equal(new[] { 0 }, outline.Grips.Keys);
		}

		/// <summary>The seam moves to the picked point, the curve turns when the direction point lies back along it; undo takes both back.</summary>
		[Fact]
		public void StartCuttingPointMovesTheSeamOfTheBoundaryCurve()
		{
			var front = PartsPattern.Part(m_doc, "Front", 0, 0, 100, 50);
			// The first ancestor of the boundary node is the curve the boundary was made from,
			// whose seam the command moves.
			var source = ((BoundaryNode)front.Nodes[0]).GatherAncestors()[0].RhinoId;
			Curve Source() => (Curve)m_doc.Objects.FindId(source).Geometry;
			// Start point (50,0) on the bottom edge, direction point (100,25) on the right edge,
			// ahead along the curve.
			PlugInHost.Run("J_SetStartCuttingPoint Front 50,0,0 100,25,0");
			Assert.Equal(50, Source().PointAtStart.X, 3);
			Assert.Equal(0, Source().PointAtStart.Y, 3);
			PlugInHost.Run("_Undo");
			// Undo restores the seam to (0,0), the rectangle's first point.
			Assert.Equal(new Point3d(0, 0, 0), Source().PointAtStart);
			// Going up the left edge from (0,0) runs back along the counterclockwise rectangle
			// (0,0 to 100,0 to 100,50 to 0,50), so the curve is reversed to clockwise.
			PlugInHost.Run("J_SetStartCuttingPoint Front 0,0,0 0,25,0");
			Assert.Equal(CurveOrientation.Clockwise, Source().ClosedCurveOrientation());
			PlugInHost.Run("_Undo");
			Assert.Equal(CurveOrientation.CounterClockwise, Source().ClosedCurveOrientation());
		}
	}

	/// <summary>Material efficiency of a part, by nesting six copies.</summary>
	public class AssessmentTests : IDisposable
	{
		readonly RhinoDoc m_doc = PlugInHost.Begin();
		readonly PartManager m_parts;
		readonly Guid[] m_before;

		public AssessmentTests()
		{
			m_parts = PartManager.AcquireFromDoc(m_doc);
			m_before = PartsPattern.Start(m_doc, m_parts);
		}

		public void Dispose()
		{
			// Leaves assessment before the objects are deleted, even when a test fails.
			PlugInHost.Run("J_PartExitAssessment");
			PartsPattern.Clean(m_doc, m_parts, m_before);
		}

		[Fact]
		public void AssessPartNestsSixCopiesOnItsAssessmentLayer()
		{
			PartsPattern.Part(m_doc, "Front", 0, 0, 100, 50);
			// The callback waits out the blocking progress dialog before Run returns.
			PlugInHost.Run("J_AssessPart Front", PartsPattern.WaitWhileBusy);
			var assesser = m_parts.GetPartAssesser("Front");
			Assert.NotNull(assesser);
			Assert.InRange(assesser.CurrentMaxEfficiency, 99, 100);
			// -1 means the assesser has no layer in this document.
			var layer = assesser.GetLayerIndex(m_doc);
			Assert.NotEqual(-1, layer);
			// The copies are the closed curves on that layer with area 5000 within 1.
			var copies = m_doc.Objects.FindByLayer(m_doc.Layers[layer]).Select(o => o.Geometry as Curve)
				.Where(c => c != null && c.IsClosed && Math.Abs(Math.Abs(MathHelper.CurveArea(c)) - 5000) < 1).ToList();
			Assert.Equal(6, copies.Count);
			// side by side, none over another
			var union = Curve.CreateBooleanUnion(copies, 0.01);
			// Six 5000 copies give a union of 30000 only if none overlaps another.
			Assert.Equal(30000, union.Sum(c => Math.Abs(MathHelper.CurveArea(c))), 0);
		}

		[Fact]
		public void ChangedAllowanceMakesTheAssessmentOutdatedAndAssessAllRedoesIt()
		{
			var front = PartsPattern.Part(m_doc, "Front", 0, 0, 100, 50);
			PlugInHost.Run("J_AssessPart Front", PartsPattern.WaitWhileBusy);
			PlugInHost.Run("J_PartExitAssessment");
			Assert.True(front.IsCurrentAssessValid());

			// Changing the allowance marks the stored assessment outdated.
			PlugInHost.Run("J_SetPartAllowance Front 2");
			Assert.False(front.IsCurrentAssessValid());

			// With the allowance, the efficiency is about 5000 / (104 x 54) = 5000 / 5616, about
			// 89 %.
			PlugInHost.Run("J_PartAssessAll");
			m_parts.WaitForAssessment(m_doc, "Front");
			Assert.True(front.IsCurrentAssessValid());
			// each copy now takes 104 x 54 for its 100 x 50
			Assert.InRange(m_parts.GetPartAssesser("Front").CurrentMaxEfficiency, 85, 90);
		}
	}

	/// <summary>Die combination.</summary>
	public class CombineTests : IDisposable
	{
		readonly RhinoDoc m_doc = PlugInHost.Begin();
		readonly PartManager m_parts;
		readonly Guid[] m_before;

		public CombineTests()
		{
			m_parts = PartManager.AcquireFromDoc(m_doc);
			m_before = PartsPattern.Start(m_doc, m_parts);
		}

		public void Dispose() => PartsPattern.Clean(m_doc, m_parts, m_before);

		[Fact]
		public void CombinePartMakesACombinedPartOfTwoCopiesAndTheirOutline()
		{
			PartsPattern.Part(m_doc, "Front", 0, 0, 100, 50);
			// Rotated mode with external allowance 2 and internal allowance 1; the result is named
			// Front_combined.
			PlugInHost.Run("J_CombinePart Front Mode=Rotated ExtAllowance=2 IntAllowance=1 \"\"", PartsPattern.WaitWhileBusy);
			var combined = m_parts.Get("Front_combined") as PatternPart;
			Assert.NotNull(combined);
			// two copies 2 apart (internal allowance 1 each), and their outline 2 outside them
			var areas = combined.GetBoundaries().Select(b => Math.Abs(MathHelper.CurveArea(b.GetCachedCurve("")))).OrderBy(a => a).ToArray();
			// Three boundaries: the two copies and their outline.
			Assert.Equal(3, areas.Length);
			Assert.Equal(5000, areas[0], 0);
			Assert.Equal(5000, areas[1], 0);
			// Copies stacked 2 apart span 100 x 102, and the outline 2 outside gives at most 104 x
			// 106; the lower bound drops 4 - pi per corner for four rounded corners of radius 2,
			// less 5 more.
			Assert.InRange(areas[2], 104 * 106 - 4 * (4 - Math.PI) - 5, 104 * 106);
		}

		[Fact]
		public void APartWithoutAllowanceCombinesWithNoGapAndLeavesTheOtherActivePartAlone()
		{
			PartsPattern.Part(m_doc, "Front", 0, 0, 100, 50);
			// A second, 60 x 40 part is also active, and combining Front must not change it.
			var back = PartsPattern.Part(m_doc, "Back", 200, 0, 60, 40);
			back.IsActive = true;

			PlugInHost.Run("J_CombinePart Front Mode=Rotated ExtAllowance=2 \"\"", PartsPattern.WaitWhileBusy);

			// 60 x 40 = 2400, so Back's area is unchanged.
			Assert.Equal(2400, back.GetArea(), 0);
			var curves = ((PatternPart)m_parts.Get("Front_combined")).GetBoundaries().Select(b => b.GetCachedCurve(""))
				.OrderBy(c => Math.Abs(MathHelper.CurveArea(c))).ToArray();
			Assert.Equal(3, curves.Length);
			// the copies touch (side by side or one above the other), and their outline lies 2 outside them
			var box = BoundingBox.Union(curves[0].GetBoundingBox(true), curves[1].GetBoundingBox(true)).Diagonal;
			Assert.Equal(10000, box.X * box.Y, 0);
			// The outline 2 outside adds 4 to each side length of that box.
			var outside = (box.X + 4) * (box.Y + 4);
			Assert.InRange(Math.Abs(MathHelper.CurveArea(curves[2])), outside - 4 * (4 - Math.PI) - 5, outside);
		}

		[Fact]
		public void CombiningAgainGivesANewNameAndLeavesTheSourceInactive()
		{
			var front = PartsPattern.Part(m_doc, "Front", 0, 0, 100, 50);
			front.IsActive = true;
			// The first run uses Mirrored mode and the second no mode; each makes a new combined
			// part.
			PlugInHost.Run("J_CombinePart Front Mode=Mirrored \"\"", PartsPattern.WaitWhileBusy);
			PlugInHost.Run("J_CombinePart Front \"\"", PartsPattern.WaitWhileBusy);
			// The second result takes the next free name, Front_combined (1).
			Assert.Equal(new[] { "Front", "Front_combined", "Front_combined (1)" }, m_parts.Select(p => p.Name).ToArray());
			Assert.False(front.IsActive);
		}
	}

	/// <summary>Builds the small patterns the tests work on.</summary>
	static class PartsPattern
	{
		/// <summary>A rectangle boundary made by J_BoundaryCreate from a closed curve.</summary>
		public static BoundaryNode Boundary(RhinoDoc doc, double x, double y, double w, double h)
		{
			// A closed rectangle, counterclockwise from (x,y).
			var rect = new Polyline(new[] { new Point3d(x, y, 0), new Point3d(x + w, y, 0), new Point3d(x + w, y + h, 0), new Point3d(x, y + h, 0), new Point3d(x, y, 0) });
			var id = doc.Objects.AddCurve(new PolylineCurve(rect));
			// The empty quoted entry follows the curve id.
			PlugInHost.Run("J_BoundaryCreate " + id + " \"\"");
			// The boundary is a separate node, found as the active boundary whose ancestors
			// include the curve.
			var boundary = NodeRegistry.GetAllActive<BoundaryNode>(doc).FirstOrDefault(b => ((BoundaryNode)b).GatherAncestors().Any(a => a.RhinoId == id)) as BoundaryNode;
			Assert.NotNull(boundary);
			return boundary;
		}

		/// <summary>A part made by J_PartCreate of one rectangle boundary.</summary>
		public static PatternPart Part(RhinoDoc doc, string name, double x, double y, double w, double h)
		{
			var boundary = Boundary(doc, x, y, w, h);
			// The selection is cleared first so the part gets only this boundary, and cleared
			// again after so it does not carry into the next command.
			doc.Objects.UnselectAll();
			doc.Objects.Select(boundary.RhinoId);
			PlugInHost.Run("J_PartCreate \"" + name + "\"");
			doc.Objects.UnselectAll();
			// Parts are looked up by name, so a name J_PartCreate did not use fails the cast or
			// returns null.
			return (PatternPart)PartManager.AcquireFromDoc(doc).Get(name);
		}

		/// <summary>The user waits while a blocking dialog shows the progress of its work, until it closes.</summary>
		public static void WaitWhileBusy(Eto.Forms.Window window)
		{
			// Only blocking dialogs are waited on, for up to 120000 ms (two minutes), and the test
			// fails if one is still shown.
			if (window is FenreRio.UX.BlockingDialog)
				Assert.True(System.Threading.SpinWait.SpinUntil(() => !window.Visible, 120000), "still busy");
		}


		/// <summary>Starts with no parts; gives the objects already there, to be kept.</summary>
		public static Guid[] Start(RhinoDoc doc, PartManager parts)
		{
			while (parts.Count > 0) parts.RemoveAt(0);
			// The returned ids are the objects to keep, hidden ones included.
			doc.Objects.UnselectAll();
			return All(doc).Select(o => o.Id).ToArray();
		}

		/// <summary>The objects of the document, hidden ones included.</summary>
		public static Rhino.DocObjects.RhinoObject[] All(RhinoDoc doc) =>
			doc.Objects.FindByFilter(new Rhino.DocObjects.ObjectEnumeratorSettings { HiddenObjects = true });

		/// <summary>
		/// Undoes the setup of a test: closes the parts panel if a test opened it, removes all
		/// parts, and deletes every object whose id is not in before.
		/// </summary>
		public static void Clean(RhinoDoc doc, PartManager parts, Guid[] before)
		{
			var panelId = FenreRio.UX.JPanels.PanelGuids[FenreRio.UX.JPanels.PanelType.Parts];
			if (Rhino.UI.Panels.IsPanelVisible(panelId)) Rhino.UI.Panels.ClosePanel(panelId);
			while (parts.Count > 0) parts.RemoveAt(0);
			// deleted outside a command: the delete check would ask at the next command's end (and put
			// them back), so a command is ended here with the check off
			DeleteChecker.Get().DisableChecking();
			foreach (var obj in All(doc).Where(o => !before.Contains(o.Id))) doc.Objects.Delete(obj, true);
			PlugInHost.Settle();
		}
	}
}
