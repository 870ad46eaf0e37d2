/*
 * Exports pattern parts to a file through one of the exporters in PostProcessor.Exporters. SafeRun
 * picks the exporter from a save dialog, or by a typed key in scripted runs, and then switches
 * right-side markers to the normal marker for the duration of the export. Interactive runs then
 * show an options dialog. Scripted runs loop instead: each pass reads a path and the export
 * options, gathers a size-to-parts map through GetSizes and GetParts, and hands it to the
 * exporter. RestoreRightSideMarkers must run on every exit after the marker switch, so that the
 * setting and the marker nodes return to their right-side state.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;

using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.UI;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Windows.Forms;

using IxdeTo;
using IxdeTo.PostProcess;
using IxdeTo.Parts;
using IxdeTo.Grade;

namespace FenreRio
{
	public class BatchExportDataCmd : ExceptionSafeCommand
	{
		/// <summary>
		/// Set by the constructor, so Instance returns the most recently constructed command
		/// object.
		/// </summary>
		static BatchExportDataCmd _instance;
		
		/// <summary>
		/// Settings key that holds the last chosen 1-based filter index of the save dialog; it is
		/// reused as the dialog's default on the next run.
		/// </summary>
		const string SelectedFilterKey = "selected-filter-index";

		/// <summary>
		/// Values of the marker type setting: the normal (square) marker, and the line marker drawn
		/// to the right side of its curve.
		/// </summary>
		static class Marker
		{
			public const int Normal = (int)MarkerNode.ShapeType.Square;
			public const int ToRightSide = (int)MarkerNode.ShapeType.Line;
		}
		
		public BatchExportDataCmd()
		{
			_instance = this;
		}

		///<summary>The only instance of the BatchExportDataCmd command.</summary>
		public static BatchExportDataCmd Instance
		{
			get { return _instance; }
		}
		
		public override string EnglishName
		{
			get { return "J_BatchExportData"; }
		}
		
		protected override string CommandContextHelpUrl { get => Utility.DocPath + @"\Utility\exportdata.html#batch_export"; }
		
		protected override Result SafeRun(RhinoDoc doc, RunMode mode)
		{
			string fileName = "";
			int filterIndex = -1;
			
			// Holds the key of every exporter except the .l2n one. Their order fixes the order of
			// the filters in the save dialog, so a chosen filter maps back to a key by its
			// position.
			List<string> keys = new List<string>();
			foreach (KeyValuePair<string, IExporter> pair in PostProcessor.Exporters)
			{
				if (pair.Key != "LECTRA.l2n")
					keys.Add(pair.Key);
			}
			
			uint docId = Utility.GetIdFromDoc(doc);
			
			// paramerters of exports
			int configIndex = -1;
			
			bool exportSizeCode = true;
			
			bool exportPrintBox = true;
			
			bool layoutParts = false;
			
			bool layoutSizes = false;
			
			IExporter exporter = null;
			
			if (mode == RunMode.Interactive)
			{
				using (System.Windows.Forms.SaveFileDialog dialog = new System.Windows.Forms.SaveFileDialog())
				{
					StringBuilder builder = new StringBuilder();
					dialog.FileName = Path.GetFileNameWithoutExtension(doc.Name);
					// Each exporter's filter is joined to the next with '|', the separator
					// SaveFileDialog expects between filter parts.
					for (int i = 0; i < keys.Count; i++)
					{
						IExporter curExp = PostProcessor.Exporters[keys[i]];
						builder.Append(curExp.FileFilter);
						if (i < keys.Count - 1)
							builder.Append("|");
					}
					dialog.Filter = builder.ToString();
					dialog.FilterIndex = Settings.GetInteger(SelectedFilterKey, 1);
					if (dialog.ShowDialog() != DialogResult.OK)
						return Result.Cancel;
					
					fileName = dialog.FileName;
					// FilterIndex is 1-based while keys is 0-based, so choosing the second filter
					// gives FilterIndex 2 and selects keys[1].
					int index = dialog.FilterIndex - 1;
					Settings.SetInteger(SelectedFilterKey, dialog.FilterIndex);
					exporter = PostProcessor.Exporters[keys[index]];
					filterIndex = index;
				}
			}
			else
			{
				// Scripted runs take the exporter key exactly as typed. The .l2n key is not
				// excluded here; the extension check below rejects it instead.
				string exporterName = "";
				using (GetString gs = new GetString())
				{
					gs.SetCommandPrompt(I18n.Tr("Please select the format you would like to export to"));
					
					if (gs.Get() != GetResult.String)
						return Result.Cancel;
					exporterName = gs.StringResult();
				}
				
				if (PostProcessor.Exporters.ContainsKey(exporterName))
					exporter = PostProcessor.Exporters[exporterName];
				else
					return Result.Cancel;
			}
			
			// Rejects a missing exporter and any exporter that writes .l2n files, however it was
			// chosen.
			if (exporter == null || exporter.FileExtension == ".l2n")
				return Result.Cancel;
			
			// Marker node conversions
			bool halfWidthParts = false;
			// Right-side markers are switched to Normal and re-evaluated for the duration of the
			// export. The same setting and evaluation are restored at the end and on early exits.
			if (NodeSettings.MarkerType == Marker.ToRightSide)
			{
				NodeSettings.SetNumber(NodeSettings.MarkerTypeKey, (double)Marker.Normal);
				halfWidthParts = true;
				// Every document object is looked up in the node registry. Objects without a
				// MarkerNode are skipped, and each marker found is re-evaluated so that it follows
				// the changed setting.
				foreach (RhinoObject rhObj in doc.Objects)
				{
					MarkerNode marker = NodeRegistry.Get<MarkerNode>(docId, rhObj.Id);
					if (marker != null)
						marker.EvaluateNode();
				}
			}
			
			// Forces the file name to the exporter's extension, so a name typed with another
			// extension, such as 'coat.txt', keeps 'coat' and takes the exporter's extension.
			if (Path.GetExtension(fileName) != exporter.FileExtension)
			{
				Logger.Warning("Extension mismatch");
				fileName = Path.ChangeExtension(fileName, exporter.FileExtension);
			}
			
			if (mode == RunMode.Interactive)
			{
				// we open options dialog

				using (UX.BatchExportDataDialog dialog = new UX.BatchExportDataDialog(doc, exporter, fileName))
				{
					EtoUtils.ShowSemiModalEto(dialog, doc);
					// Any result other than Ok cancels the command; the marker switch has already
					// happened, so it is undone first.
					if (dialog.DialogResult != Eto.Forms.DialogResult.Ok)
					{
						if (halfWidthParts)
							RestoreRightSideMarkers(doc, docId);
						return Result.Cancel;
					}
				}
			}
			else
			{
				// we open get options

				bool keepSearch = true;
				
				// Each pass exports one file. The loop ends when the path prompt gets no string,
				// or when a pass collects no sizes and parts.
				while (keepSearch)
				{
					using (GetString gs = new GetString())
					{
						gs.SetCommandPrompt(I18n.Tr("Please type the path where to save the file"));
						
						gs.AcceptNothing(true);
						if (gs.Get() != GetResult.String)
						{
							keepSearch = false;
							continue;
						}
						fileName = gs.StringResult();
					}
					
					using (GetOption go = new GetOption())
					{
						OptionInteger configurationIndex = new OptionInteger(0); // default
						
						OptionToggle exportSize = new OptionToggle(true, "No", "Yes");
						OptionToggle exportPrint = new OptionToggle(true, "No", "Yes");
						OptionToggle layoutPts = new OptionToggle(false, "No", "Yes");
						OptionToggle layoutSz = new OptionToggle(false, "No", "Yes");
						
						go.AcceptNothing(true);
						go.SetCommandPrompt(I18n.Tr("Please select options for export"));

						go.AddOptionInteger("ConfigIndex", ref configurationIndex);

						go.AddOptionToggle("ExportSizeCode", ref exportSize);
						go.AddOptionToggle("ExportPrintBox", ref exportPrint);
						go.AddOptionToggle("LayoutParts", ref layoutPts);
						go.AddOptionToggle("LayoutSizes", ref layoutSz);

						while (go.Get( ) == GetResult.Option);   // Do while, the getter has been updated
						
						configIndex = configurationIndex.CurrentValue;
						exportSizeCode = exportSize.CurrentValue;
						exportPrintBox = exportPrint.CurrentValue;
						layoutParts = layoutPts.CurrentValue;
						layoutSizes = layoutSz.CurrentValue;
					}
					
					List<ExportConfig> configurations = exporter.GetConfigurations();
					string currentExt = exporter.FileExtension;
					
					// Maps each chosen size name to the parts exported for it; the map is rebuilt
					// for every file.
					Dictionary<string, List<PatternPart>> data = new Dictionary<string, List<PatternPart>>();
					
					bool keepGetSizes = true;
					
					// Each pass adds one group of sizes and parts. A pass that yields no sizes or
					// no parts ends the loop, and what earlier passes collected is kept.
					while (keepGetSizes)
					{
						// we open option data prompt
						
						List<string> sizes = GetSizes(doc);
						
						if (sizes.Count == 0)
						{
							keepGetSizes = false;
							continue;
						}
						
						List<PatternPart> parts = new List<PatternPart>();
						if (PartManager.ExistsForDoc(docId))
						{
							PartManager manager = PartManager.AcquireFromDocId(docId);
							parts = GetParts(manager);
						}
						
						if (parts.Count == 0)
						{
							keepGetSizes = false;
							continue;
						}
						
						foreach (string size in sizes)
						{
							// Repeated sizes merge without duplicates: entering 'S,M' with part A,
							// then 'M' with parts A and B, gives S: [A] and M: [A, B].
							if (data.ContainsKey(size))
							{
								foreach (PatternPart part in parts)
								{
									if (!data[size].Contains(part))
										data[size].Add(part);
								}
							}
							else
								data.Add(size, new List<PatternPart>(parts));
						}
					}
					
					
					if (data.Count == 0)
					{
						// no data has been chosen
						keepSearch = false;
						continue;
					}
					
					// we take configuration settings
					// we export sizes
					// export
					
					ExportConfig config = configIndex < configurations.Count ? configurations[configIndex] : new ExportConfManager.NullConfig();
					
					config.ExportSizeCode = exportSizeCode;

					config.ExportPrintBox = exportPrintBox;

					config.LayoutParts = layoutParts;

					config.LayoutSizes = layoutSizes;
					
					// Only the file-name part is sanitized; the directory is recombined unchanged.
					string path = Path.GetDirectoryName(fileName);
					string name = Path.GetFileName(fileName);
					name = Utility.SanitizeFileName(name);
					string inputPath = Path.Combine(path, name);
					
					// A failed export restores the marker type and returns right away.
					if (!exporter.Export(inputPath, doc, config, data))
					{
						RhinoApp.WriteLine(I18n.Tr("Cannot export to given file") + " " + config.Name);
						if (halfWidthParts)
							RestoreRightSideMarkers(doc, docId);
						return Result.Failure;
					}
				}
			}
			
			if (halfWidthParts)
				RestoreRightSideMarkers(doc, docId);
			return Result.Success;
		}

		/// <summary>
		/// Reverses the marker switch made in SafeRun: it sets the marker type back to the line
		/// marker and re-evaluates every MarkerNode found for the document's objects.
		/// </summary>
		void RestoreRightSideMarkers(RhinoDoc doc, uint docId)
		{
			NodeSettings.SetNumber(NodeSettings.MarkerTypeKey, (double)Marker.ToRightSide);
			foreach (RhinoObject rhObj in doc.Objects)
			{
				MarkerNode marker = NodeRegistry.Get<MarkerNode>(docId, rhObj.Id);
				if (marker != null)
					marker.EvaluateNode();
			}
		}

		/// <summary>
		/// Returns the sizes to export. With a valid grading table it prompts for comma-separated
		/// names and keeps only those the table knows; cancel or empty input returns an empty list,
		/// which ends the caller's collection loop. Names are not trimmed, so each must match
		/// exactly as typed.
		/// </summary>
		List<string> GetSizes(RhinoDoc doc)
		{
			List<string> returnTable = new List<string>();
			
			GradeProcessor processor = GradeProcessor.FromDoc(doc);
			
			// Without a valid grading table a single entry is returned. The caller's loop
			// therefore never stops for lack of sizes and ends only when no parts are given.
			if (processor.IsTableValid(false))
			{
				// we have to take grading mode sizes
				
				using (GetString gs = new GetString())
				{
					gs.SetCommandPrompt("Insert the names of the sizes to export");

					gs.AcceptNothing(true); // exit on nothing
					GetResult gsRes = gs.Get();
					
					if (gsRes == GetResult.Cancel)
						return new List<string>();
					
					if (gsRes == GetResult.String)
					{
						string[] listToCheck = gs.StringResult().Split(',');
						
						GradeTable table = processor.Table;
						
						foreach (string name in listToCheck)
						{
							if (table.GetSizeIndex(name) != -1)
								returnTable.Add(name);
						}
					}
				}
			}
			else
			{
				// grading mode is off, we export a single file
				
				returnTable.Add("");
			}
			
			return returnTable;
		}
		
		/// <summary>
		/// Prompts for comma-separated part names and returns the PatternPart objects the manager
		/// holds under them. Names the manager lacks, or entries that are not PatternPart, are
		/// skipped; cancel or empty input returns an empty list.
		/// </summary>
		List<PatternPart> GetParts(PartManager manager)
		{
			List<PatternPart> returnArr = new List<PatternPart>();
			
			using (GetString gs = new GetString())
			{
				gs.SetCommandPrompt("Insert the names of the parts to export");

				gs.AcceptNothing(true); // exit on nothing
				GetResult gsRes = gs.Get();
				
				if (gsRes == GetResult.Cancel)
					return new List<PatternPart>();
				
				if (gsRes == GetResult.String)
				{
					string[] listToCheck = gs.StringResult().Split(',');
					
					foreach (string name in listToCheck)
					{
						if (manager.Contains(name))
						{
							PatternPart p = manager.Get(name) as PatternPart;
							if (p != null)
								returnArr.Add(p);
						}
					}
				}
			}
			
			return returnArr;
		}
	}
}
