/*
 * Builds an RTF report of pattern parts and writes it to a file in one call. Write checks that the
 * file can be opened for writing, then adds a title and a thumbnail of the first upper part. It
 * then adds a table of pattern properties from BuildAnnotation, a section break, and the parts
 * grid from BuildPartsGrid. The grid is a series of table rows, one batch per group of `columns`
 * parts, holding names, thumbnails, info lines and optional blank lines. GetThumbnailImage turns
 * widths given in table units into pixel widths, and InfoDict supplies the translated labels for
 * the info lines.
 */
using IxdeTo;
using IxdeTo.Exchange;
using IxdeTo.Grade;
using IxdeTo.Parts;
using FenreRio.UX;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Rhino;
using Rhino.Commands;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace FenreRio;

static class RTFReportWriter {

	// Keys used in settings
	const string YieldKey = "yield";
	const string AreaKey = "area";
	const string PerimeterKey = "perimeter";
	const string MaterialKey = "material";
	const string ProcessingsKey = "processings";
	const string ExtraRowKey = "extra_row";
	internal const string GroupKey = "group";

	const int ImageSize = 256;

	/// <summary>
	/// Maps each info key to its translated label, which appears in bold followed by ": " in the
	/// info cells. The labels are translated once, when the type is first used.
	/// </summary>
	public static Dictionary<string, string> InfoDict = new Dictionary<string, string>() {
			{ YieldKey, I18n.Tr("Theoretical yield") },
			{ AreaKey, I18n.Tr("Area") },
			{ PerimeterKey, I18n.Tr("Perimeter") },
			{ MaterialKey, I18n.Tr("Material") },
			{ ProcessingsKey, I18n.Tr("Processings") },
			{ GroupKey, I18n.Tr("Group") },
			{ ExtraRowKey, I18n.Tr("Extra empty row") }
	};

	#region Support functions


	/// <summary>
	/// The parameter named rowWitdth is used as this cell's width. Cells take the same border
	/// settings as GetDefaultRow.
	/// </summary>
	static RTF.RTFCellDefinition GetDefaultCell(int rowWitdth, RTF.RTFAlignment alignment) {

		return new RTF.RTFCellDefinition(rowWitdth,
										 alignment,
										 RTF.RTFBorderSide.Default,
										 3,
										 Color.Black,
										 System.Windows.Forms.Padding.Empty);
	}


	static RTF.RTFRowDefinition GetDefaultRow(int rowWitdth, RTF.RTFAlignment alignment) {

		return new RTF.RTFRowDefinition(rowWitdth,
										alignment,
										RTF.RTFBorderSide.Default,
										3,
										Color.Black,
										System.Windows.Forms.Padding.Empty);
	}

	#endregion

	#region Main method

	/// <summary>
	/// Returns Failure if the file is locked or if writing throws, and Success otherwise. The whole
	/// report is built in memory and only written by the final WriteAllText.
	/// </summary>
	internal static Rhino.Commands.Result Write(
		RhinoDoc doc, PartManager partMan, string filename, int columnCount, List<string> partsToExport, List<string> infoToExport, RTFReportOptEtoDialog.PagingOptions pagingOption = RTFReportOptEtoDialog.PagingOptions.OnePage) {

		// Test if the file is writable
		if (Utility.IsFileLocked(filename)) {
			RhinoApp.WriteLine(I18n.Tr("The file cannot be accessed for writing. Close the file if already open."));
			return Rhino.Commands.Result.Failure;
		}

		// Main RTF builder
		var builder = new RTF.RTFBuilder(RTF.RTFFont.Arial, 22);

		// Title
		builder
			.FontSize(60)
			.FontStyle(FontStyle.Bold)
			.AppendLine(I18n.Tr("Report"));

		// Thumbnails of first layout
		var patternPartList = partMan.GetPatternPartsBySemantic(PatternPart.Semantic.Upper);

		// Only runs when at least one upper part exists, and only the first one is drawn. With
		// imageSize 60, the pixel width is 60*21/100*37.8 = 476.28, truncated to 476 before
		// ScalePixels.
		if (patternPartList.Count != 0) {

			builder.AppendPara();
			builder.AppendLine();

			const int imageSize = 60;
			Bitmap img;
			var IsProcessingsPresent = infoToExport.Contains(RTFReportWriter.ProcessingsKey);
			img = GetThumbnailImage(patternPartList[0], imageSize, IsProcessingsPresent);

			// ... and append it to the RTF
			builder
				.InsertImage(img)
				.Alignment(StringAlignment.Center);
		}

		builder.AppendPara();
		builder.AppendLine();

		builder
			.FontSize(40)
			.FontStyle(FontStyle.Bold)
			.AppendLine(I18n.Tr("Pattern properties"));
		builder.AppendPara();

		// Build annotations
		var grid = BuildAnnotation(doc);
		// The properties table is built in its own builder and spliced in as raw RTF.
		builder.AppendRTF(grid.ToString());

		// Add a page section
		builder.Append(@"\sect");

		// This heading follows the "\sect" break, so the parts grid starts a new section.
		builder
			.FontSize(40)
			.FontStyle(FontStyle.Bold)
			.AppendLine(I18n.Tr("Pattern parts"));
		builder.AppendPara();

		// Build the grid
		BuildPartsGrid(doc, builder, columnCount, partsToExport, infoToExport, pagingOption);

		// Any exception from the write is reported as the file being in use.
		try {

			System.IO.File.WriteAllText(filename, builder.ToString());

		}
		catch (Exception) {
			RhinoApp.WriteLine(I18n.Tr("Cannot write the file as it is being used."));
			return Rhino.Commands.Result.Failure;
		}

		return Rhino.Commands.Result.Success;
	}

	#endregion

	#region Layout parts functions

	/// <summary>
	/// Produces a two-column table with one row per pattern property: the key in bold, then its
	/// value. When the document has no properties, defaults are written into the document first and
	/// read back. Because of that, this call can modify the document.
	/// </summary>
	static RTF.RTFBuilder BuildAnnotation(RhinoDoc doc) {

		var grid = new RTF.RTFBuilder(RTF.RTFFont.Arial, 22);

		var dict = PatternProps.Read(doc);
		var keys = new List<string>();

		if (dict.Count == 0) {
			PatternProps.Write(doc, PatternProps.Initialize());
			dict = PatternProps.Read(doc);
		}

		foreach (var kv in dict) {
			keys.Add(kv.Key);
		}

		var fixedRow = GetDefaultRow(80, RTF.RTFAlignment.MiddleCenter);
		var fixedCell = new RTF.RTFCellDefinition[] {
			GetDefaultCell(18, RTF.RTFAlignment.MiddleLeft),
			GetDefaultCell(67, RTF.RTFAlignment.MiddleLeft)
		};

		// Layout cell and row
		for (int i = 0; i < dict.Count; i++) {

			var cells = grid.EnumerateCells(fixedRow, fixedCell);

			int j = 0;

			// j numbers the cells of the row: 0 gets the key and 1 gets the value. Any other cell
			// gets no content.
			foreach (var cell in cells) {
				if (j == 0)
					cell.FontStyle(FontStyle.Bold).Append(keys[i]);
				else if (j == 1)
					cell.FontStyle(FontStyle.Regular).Append(dict[keys[i]]);

				j++;
			}
		}

		return grid;
	}


	/// <summary>
	/// Returns at once when no part names are given.
	/// </summary>
	static void BuildPartsGrid(RhinoDoc doc, RTF.RTFBuilder mainBuilder, int columns, List<string> exportPartNames, List<string> infoToExport, RTFReportOptEtoDialog.PagingOptions pagingOption = RTFReportOptEtoDialog.PagingOptions.OnePage) {

		int remainingParts = exportPartNames.Count;
		if (remainingParts == 0)
			return;

		// Total width is 84 references (84 = 3 * 28) so
		// column width should be an integer also
		int rowWidth = 84;
		// Integer division, so the column widths add up to at most 84. For example, 3 columns give
		// 28 each, 4 give 21, and 5 give 16, leaving 4 unused.
		int columnWidth = rowWidth / columns;

		var unitName = doc.GetUnitSystemName(true, false, true, true);

		var defaultRow = GetDefaultRow(rowWidth, RTF.RTFAlignment.MiddleCenter);

		var cellDefinitions = new RTF.RTFCellDefinition[columns];
		var infoRowCellDefinitions = new RTF.RTFCellDefinition[columns];

		for (int j = 0; j < columns; j++) {
			cellDefinitions[j] = GetDefaultCell(columnWidth, RTF.RTFAlignment.MiddleCenter);
			infoRowCellDefinitions[j] = GetDefaultCell(columnWidth, RTF.RTFAlignment.MiddleLeft);
		}

		var partManager = PartManager.AcquireFromDoc(doc);

		// Keep in groups by material
		var parts = new Dictionary<Material, List<PatternPart>>();
		// Added up front so the OnePage path always has a list to fill. In OnePerMaterial mode
		// this entry is still enumerated even if no part uses it.
		parts.Add(Material.DefaultMaterial, new List<PatternPart>());

		// First build the dictionary from material to list of parts
		foreach (var name in exportPartNames) {

			var part = partManager.Get(name) as PatternPart;

			// Add to material grouping if needed
			if (pagingOption == RTFReportOptEtoDialog.PagingOptions.OnePerMaterial) {

				var material = part.GetMaterial();

				if (!parts.ContainsKey(material))
					parts.Add(material, new List<PatternPart>() { part });

				else
					parts[material].Add(part);

			}
			else {
				// Just put it on the only list
				parts[Material.DefaultMaterial].Add(part);
			}
		}

		int itr = 0;

		// In OnePerMaterial mode, every group after the first starts on a new page and gets a bold
		// heading with the material name.
		foreach (var material in parts.Keys) {

			itr++;

			if (pagingOption == RTFReportOptEtoDialog.PagingOptions.OnePerMaterial) {

				// Don't need the first paging since it is in the beginning
				if (itr > 1) {
					mainBuilder.AppendPage();
				}

				mainBuilder.AppendPara();
				mainBuilder.AppendLine();

				mainBuilder
						   .FontSize(22)
						   .FontStyle(FontStyle.Bold)
						   .AppendLine(I18n.Tr(material.Name));

				mainBuilder.AppendPara();
			}

			var listParts = parts[material];

			// remainingParts is reused here as the part count of the current group.
			remainingParts = parts[material].Count;

			bool IsGrading = partManager.HasAnyPartGroupLike();

			// Each pass covers parts i to i+columns-1. For example, 7 parts in 3 columns give
			// passes at i = 0, 3 and 6. The last pass fills one cell, and the other two stay empty
			// because j reaches 7.
			for (int i = 0; i < remainingParts; i += columns) {

				var builder = new RTF.RTFBuilder(RTF.RTFFont.Arial, 22);

				#region Parts names

				var j = i;

				foreach (var cell in builder.EnumerateCells(fixedRow: defaultRow, cells: cellDefinitions)) {

					// Uses continue rather than break, so the remaining cells of the last row are
					// still enumerated but left blank.
					if (j == remainingParts)
						continue;

					cell.FontSize(20)
						.FontStyle(FontStyle.Bold)
						.Append(listParts[j].Name);
					j++;
				}

				#endregion

				#region Parts image

				j = i;

				foreach (var cell in builder.EnumerateCells(fixedRow: defaultRow, cells: cellDefinitions)) {

					if (j == remainingParts)
						continue;

					// The -2 is there to ensure proper height fitting,
					// since we might have slightly larger images than numbers
					// and we dont want an empty row inserted

					int _cellImageHeightOffset = 2;

					// The image is 2 units narrower than the column. With columnWidth 28, that is
					// 26*21/100*37.8 = 206.388, which becomes 206 pixels before ScalePixels.
					var img = GetThumbnailImage(listParts[j], columnWidth - _cellImageHeightOffset, infoToExport.Contains(RTFReportWriter.ProcessingsKey));
					// ... and append it to the RTF

					cell.InsertImage(img);
					j++;
				}

				#endregion

				#region Paragraph-alike data

				j = i;
				// Info cells are left-aligned. Lines appear in a fixed order: yield, area,
				// perimeter, material, processings, group. Each line appears only if its key is in
				// infoToExport, whatever order that list has.
				foreach (RTF.RTFBuilderbase info in builder.EnumerateCells(fixedRow: defaultRow, cells: infoRowCellDefinitions)) {

					if (j == remainingParts)
						continue;

					var part = listParts[j];

					// First theoretical yield
					if (infoToExport.Contains(YieldKey)) {

						info.FontStyle(FontStyle.Bold)
							.Append(InfoDict[YieldKey] + ": ");

						double yield = part.GetMaxEfficiency();

						// Two decimals plus "%" are shown only when the assessment is valid and
						// the yield is positive. Otherwise the text is "Invalid".
						if (part.IsCurrentAssessValid() && yield > 0)
							info.AppendLine(yield.ToInvariantString(format: "F2") + "%");
						else
							info.AppendLine(I18n.Tr("Invalid"));
					}

					if (infoToExport.Contains(AreaKey)) {

						info.FontStyle(FontStyle.Bold)
							.Append(InfoDict[AreaKey] + ": ");

						// Area has three decimals, followed by the unit name with "2" appended.
						info.AppendLine(part.Area.ToInvariantString(format: "F3")
										+ " " + unitName + @"2");
					}

					if (infoToExport.Contains(PerimeterKey)) {

						info.FontStyle(FontStyle.Bold)
							.Append(InfoDict[PerimeterKey] + ": ");
						info.AppendLine(part.Peripheral
										.ToInvariantString(format: "F3")
										+ " " + unitName);
					}

					if (infoToExport.Contains(MaterialKey)) {

						var matName = part.Properties[PatternPart.MaterialPropName];
						var matText = matName;

						// The legacy default material name is shown as the current default name.
						// Any of the four mask names is shown as a single space.
						if (matName == Material.DefaultMaterialNameLegacy) {
							matText = Material.DefaultMaterialName;
						}

						if (matName == LayeringPreset.InternalMaskName
							|| matName == LayeringPreset.ExternalMaskName
							|| matName == LayeringPreset.InternalMaskNameLegacy
							|| matName == LayeringPreset.ExternalMaskNameLegacy) {

							matText = " ";
						}

						info.FontStyle(FontStyle.Bold)
							.Append(InfoDict[MaterialKey] + ": ");
						info.AppendLine(matText);
					}

					if (infoToExport.Contains(ProcessingsKey)) {

						var processings = part.GetProcApplications(ProcessingSemantic.QualityArea);

						if (processings.Count > 0) {

							// The set keeps each processing name once, even when several
							// applications share it. When the part has no quality-area
							// processings, the whole line is left out.
							var catNames = new HashSet<string>();

							foreach (var procApp in processings) {
								catNames.Add(procApp.Processing.Name);
							}

							var catNamesList = string.Join(", ", catNames);

							info.FontStyle(FontStyle.Bold)
								.Append(InfoDict[ProcessingsKey] + ": ");
							info.AppendLine(catNamesList);

						}
					}

					// The group line needs the key, at least one node on the part, and a
					// group-like part somewhere in the document. It shows "-" when this part is
					// not in a group.
					if (infoToExport.Contains(GroupKey) && part.Nodes.Count > 0 && IsGrading) {

						info.FontStyle(FontStyle.Bold)
							.Append(InfoDict[GroupKey] + ": ");

						string group = null;

						if (part.IsGradingLikeGroup(out group))
							info.AppendLine(group);
						else
							info.AppendLine("-");
					}

					j++;
				}

				#endregion

				// Extra empty lines in every cell
				if (infoToExport.Contains(ExtraRowKey)) {

					// Adds a further table row with five blank lines in every cell, including the
					// unused cells of the last row.
					foreach (RTF.RTFBuilderbase info in builder.EnumerateCells(fixedRow: defaultRow, cells: infoRowCellDefinitions)) {

						info.AppendLine()
							.AppendLine()
							.AppendLine()
							.AppendLine()
							.AppendLine();
					}
				}

				// Add the row to the final builder
				mainBuilder.AppendRTF(builder.ToString());

				// Close the row with a paragraph
				mainBuilder.AppendPara();
			}
		}
	}

	/// <summary>
	/// width is in table units. The pixel width is (int)(width*21/100*37.8), passed through
	/// ScalePixels, and the image uses a white background with no marks. Processings are drawn only
	/// when drawproc is true.
	/// </summary>
	static Bitmap GetThumbnailImage(PartLike part, double width, bool drawproc) {

		var pixelWidth = Utility.ScalePixels((int)(width * 21 / 100 * 37.8)); // 37.8 pixels per centimeter at 96 dpi

		var opts = new PartThumbnailOptions(pixelWidth,
											-1,
											PartThumbnailOptions.Mark.None,
											false,
											false,
											null,
											false) {
			BackgroundColor = Color.White,
			AdaptColor = true,
			Marks = PartThumbnailOptions.Mark.None,
			DrawProcessings = drawproc
		};

		part.RequiresRedraw = true;

		return part.GetThumbnailSmooth(opts);
	}

	#endregion
}
