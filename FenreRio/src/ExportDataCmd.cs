/*
 * Writes the document's pattern parts to a file through one of the exporters in
 * PostProcessor.Exporters. SafeRun first gets the exporter and the target path, from a save dialog
 * in interactive mode or from command-line strings and options in scripted mode. It then gathers
 * the pattern parts and checks them for short curves and non-planar geometry. Interactive runs
 * hand the exporter and path to ExportDataDialog and remember the configuration chosen for each
 * exporter. Scripted runs build the size-to-parts map, adjust the selected ExportConfig from the
 * options and call the exporter's Export themselves.
 */
#pragma warning disable 1591
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using IxdeTo;
using IxdeTo.Grade;
using IxdeTo.Parts;
using IxdeTo.PostProcess;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace FenreRio
{
    [System.Runtime.InteropServices.Guid("7dbea34e-1d8e-4011-ab5a-120ae198b8af")]
    [CommandStyle(Style.ScriptRunner)]
    public class ExportDataCmd : ExceptionSafeCommand
    {
        private static ExportDataCmd _instance;
        public ExportDataCmd()
        {
            _instance = this;
        }

        ///<summary>The only instance of the ExportDataCmd command.</summary>
        public static ExportDataCmd Instance => _instance;

        public override string EnglishName => "J_ExportData";

        protected override string CommandContextHelpUrl => Utility.DocPath + @"\Utility\exportdata.html";

        /// <summary>
        /// Keyed by exporter Identifier, holds the configuration index last picked in
        /// ExportDataDialog; it lives on the command object, so it carries over between runs for as
        /// long as that object exists.
        /// </summary>
        private Dictionary<string, int> m_selectedConfig = new Dictionary<string, int>();

        /// <summary>
        /// Settings key for the save dialog's 1-based filter index, so the last chosen format is
        /// preselected on the next run.
        /// </summary>
        private const string SelectedFilterKey = "selected-filter-index";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            string filePath = "";
            int confIndex = -1;
            var filters = new List<string>();
            bool exportSizeCode = true;
            bool exportPrintBox = true;
            bool layoutParts = false;
            bool layoutSizes = false;
            bool pinnedOnly = false;
            // default to by configuration
            var exportLines = ExportLinesOptEnum.ByConfiguration;
            // Null means the UseEntityColor option was never touched, so the configuration's own
            // setting is left alone.
            bool? useEntityColor = null;
            // The order of filters fixes both the dialog's filter string and the index-to-exporter
            // mapping below, so both must come from this one list.
            foreach (var pair in IxdeTo.PostProcessor.Exporters)
            {
                filters.Add(pair.Key);
            }
            uint docId = Utility.GetIdFromDoc(doc);
            IExporter exporter = null;
            if (mode == RunMode.Interactive)
            {
                using(var saveFile = new System.Windows.Forms.SaveFileDialog())
                {
                    StringBuilder filefilter = new StringBuilder();
                    saveFile.FileName = Path.GetFileNameWithoutExtension(doc.Name);
                    // Each exporter's FileFilter is joined with "|", so the 1-based filter index n
                    // corresponds to filters[n - 1]; with three exporters, choosing the second
                    // filter selects filters[1].
                    for (int i = 0; i < filters.Count; i++)
                    {
                        filefilter.Append(IxdeTo.PostProcessor.Exporters[filters[i]].FileFilter);
                        if (i < filters.Count - 1)
                            filefilter.Append("|");
                    }
                    saveFile.Filter = filefilter.ToString();
                    saveFile.FilterIndex = Settings.GetInteger(SelectedFilterKey, 1);
                    if(saveFile.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    {
                        return Result.Cancel;
                    }
                    filePath = saveFile.FileName;
                    var lid = saveFile.FilterIndex - 1;
                    Settings.SetInteger(SelectedFilterKey, saveFile.FilterIndex);
                    exporter = IxdeTo.PostProcessor.Exporters[filters[lid]];
                    confIndex = lid;
                }
            }
            else
            {
                string extId = "";
                using (var getFormat = new GetString())
                {
                    getFormat.SetCommandPrompt(I18n.Tr("Please select the format you would like to export to"));
                    if (getFormat.Get() != GetResult.String)
                    {
                        return Result.Cancel;
                    }
                    extId = getFormat.StringResult();
                }
                // The typed format must be an exact key of Exporters; any other text cancels.
                if (!IxdeTo.PostProcessor.Exporters.ContainsKey(extId))
                {
                    return Result.Cancel;
                }
                exporter = IxdeTo.PostProcessor.Exporters[extId];
                using (var getFile = new GetString())
                {
                    OptionInteger configIndexOptInt = new OptionInteger(0);
                    OptionToggle exportSzCode = new OptionToggle(true, "No", "Yes");
                    OptionToggle exportPrtBox = new OptionToggle(true, "No", "Yes");
                    OptionToggle layoutPart = new OptionToggle(false, "No", "Yes");
                    OptionToggle layoutSizeTog = new OptionToggle(false, "No", "Yes");
                    OptionToggle pinnedOnlyTog = new OptionToggle(false, "No", "Yes");

                    getFile.SetCommandPrompt(I18n.Tr("Please type the path where to save the file"));
                    getFile.AddOptionInteger("ConfigIndex", ref configIndexOptInt);
                    getFile.AddOptionToggle("ExportSizeCode", ref exportSzCode);
                    getFile.AddOptionToggle("ExportPrintBox", ref exportPrtBox);
                    getFile.AddOptionToggle("LayoutParts", ref layoutPart);
                    getFile.AddOptionToggle("LayoutSizes", ref layoutSizeTog);
                    getFile.AddOptionToggle("PinnedOnly", ref pinnedOnlyTog);
                    // The list index returned by Option() is cast to ExportLinesOptEnum, so the
                    // enum's member order must match the order of this list.
                    int ExportLinesIndex = getFile.AddOptionEnumList("ExportLines", ExportLinesOptEnum.ByConfiguration);
                    OptionToggle useEntityColorTog = new OptionToggle(false, "No", "Yes");
                    int useEntityColorOptionIndex = getFile.AddOptionToggle("UseEntityColor", ref useEntityColorTog);
                    var result = getFile.Get();
                    // Keeps prompting while options are being changed or the string is empty, and
                    // only a non-empty string leaves the loop; any result other than a string or
                    // an option cancels.
                    while (result != GetResult.String || string.IsNullOrEmpty(getFile.StringResult()))
                    {
                        if(result == GetResult.Option)
                        {
                            // ExportLines and UseEntityColor are captured as they change:
                            // ExportLines has no option object to read afterwards, and
                            // useEntityColor must stay null unless its option was used. The plain
                            // toggles are read once after the loop.
                            if(getFile.OptionIndex() == ExportLinesIndex )
                            {
                                exportLines = (ExportLinesOptEnum)getFile.Option().CurrentListOptionIndex;
                            }
                            else if(getFile.OptionIndex() == useEntityColorOptionIndex)
                            {
                                useEntityColor = useEntityColorTog.CurrentValue;
                            }
                            result = getFile.Get();
                        }
                        else
                        {
                            return Result.Cancel;
                        }
                    }
                    filePath = getFile.StringResult();
                    confIndex = configIndexOptInt.CurrentValue;
                    exportSizeCode = exportSzCode.CurrentValue;
                    exportPrintBox = exportPrtBox.CurrentValue;
                    layoutParts = layoutPart.CurrentValue;
                    layoutSizes = layoutSizeTog.CurrentValue;
                    pinnedOnly = pinnedOnlyTog.CurrentValue;
                }
            }
            if(exporter == null || string.IsNullOrEmpty(filePath))
            {
                return Result.Cancel;
            }
            var patternParts = new List<PatternPart>();
            // Parts are gathered only when a part manager already exists for the document id;
            // otherwise the list stays empty.
            if (IxdeTo.Parts.PartManager.ExistsForDoc(docId))
            {
                var manager = IxdeTo.Parts.PartManager.AcquireFromDocId(docId);
                patternParts.AddRange(manager.GetPatternParts());
            }
            bool degenerateFound = false;
            // Checking stops at the first part that reports short curves or non-planar geometry,
            // and an abort from the short-curve check fails the command. degenerateFound keeps the
            // value from the last part checked and later sets ExportDegenerate.
            foreach (var p in patternParts)
            {
                if (UXUtils.CheckShortCurves(p.Nodes, mode, out bool abort, out degenerateFound).Count != 0)
                {
                    if (!abort)
                    {
                        break;
                    }
                    else
                    {
                        return Result.Failure;
                    }
                }
                if (GeometryUtility.AlertIfNonPlanar(p.Nodes, false))
                {
                    break;
                }
            }
            if (mode == RunMode.Interactive)
            {
                // Falls back to configuration 0 for an exporter not yet used on this command
                // object.
                int nextSelection = m_selectedConfig.ContainsKey(exporter.Identifier)? m_selectedConfig[exporter.Identifier] : 0;
                using (var form = new ExportDataDialog(doc, exporter, filePath, nextSelection))
                {
                    // This branch makes no Export call itself, and it returns Cancel when
                    // ShowSemiModalEto returns false.
                    if (!EtoUtils.ShowSemiModalEto(form, doc, null))
                    {
                        return Result.Cancel;
                    }
                    m_selectedConfig[exporter.Identifier] = form.ConfigIndex;
                }
            }
            else
            {
                var confs = exporter.GetConfigurations();
                // first get all sizes
                HashSet<string> allSizes = new HashSet<string>();
                // With PinnedOnly set and pinned curves present, sizes come from the pinned lines,
                // and the part list is rebuilt from the distinct pattern parts that own pinned
                // curves; without pinned curves, sizes stay empty and every part is kept.
                if (pinnedOnly)
                {
                    var pinnedLines = GradedLinePinningConduit.Acquire(doc);
                    if (pinnedLines.HasCurves)
                    {
                        allSizes = pinnedLines.GetPinnedSizes();
                        // here we remove the parts that don't have pinned lines
                        patternParts.Clear();
                        var partManager = IxdeTo.Parts.PartManager.AcquireFromDoc(doc);
                        foreach (var vals in pinnedLines.GetPinnedCurvesPerSizeAndPart())
                        {
                            foreach (var part in vals.Value)
                            {
                                if (partManager.Get(part.Key) is PatternPart pp && !patternParts.Contains(pp))
                                {
                                    patternParts.Add(pp);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // use the sizes of the grade table if it is valid
                    GradeProcessor processor = GradeProcessor.FromDoc(doc);
                    // Grade table sizes are used only when the table is valid; otherwise no sizes
                    // are set.
                    if (processor.IsTableValid())
                    {
                        allSizes = new HashSet<string>(processor.Table.Sizes.Select(x => x.Name));
                    }
                }
                
                // populate a per part configuration of all sizes
                var sizeParts = new Dictionary<string, List<PatternPart>>();
                // With no sizes, all parts go under the empty key; otherwise every size maps to
                // the same list object. Example: sizes S and M give {"S": parts, "M": parts}.
                if (allSizes.Count == 0)
                {
                    sizeParts.Add("", patternParts);
                }
                else
                {
                    foreach (var sizeStr in allSizes)
                    {
                        sizeParts.Add(sizeStr, patternParts);
                    }
                }
                    
                // An index past the exporter's configurations falls back to a NullConfig; with two
                // configurations, ConfigIndex 2 uses NullConfig.
                ExportConfig currConfig = confIndex < confs.Count ? confs[confIndex] : new ExportConfManager.NullConfig();
                // apply configuration
                currConfig.ExportSizeCode = exportSizeCode;
                currConfig.ExportPrintBox = exportPrintBox;
                currConfig.LayoutParts = layoutParts;
                currConfig.LayoutSizes = layoutSizes;
                // Degenerate export is switched off when the short-curve check reported degenerate
                // geometry.
                currConfig.ExportDegenerate = !degenerateFound;
                // export lines
                if (exportLines != ExportLinesOptEnum.ByConfiguration)
                {
                    var exportLinesValue = exportLines == ExportLinesOptEnum.Yes;
                    if (currConfig is ExportConfManager.SvgConfig)
                    {
                        (currConfig as ExportConfManager.SvgConfig).ExportLines = exportLinesValue;
                    }
                    else if (currConfig is ExportConfManager.DxfConfig)
                    {
                        (currConfig as ExportConfManager.DxfConfig).ExportLines = exportLinesValue;
                    }
                    else if (currConfig is ExportConfManager.HPGLConfig)
                    {
                        (currConfig as ExportConfManager.HPGLConfig).ExportLines = exportLinesValue;
                    }
                }
                // The entity-colour choice is applied only to DXF, PDF, SVG and HPGL
                // configurations.
                if (useEntityColor != null)
                {
                    if (currConfig is ExportConfManager.DxfConfig)
                    {
                        (currConfig as ExportConfManager.DxfConfig).UseEntityColors = useEntityColor.Value;
                    }
                    else if (currConfig is ExportConfManager.PdfConfig)
                    {
                        (currConfig as ExportConfManager.PdfConfig).UseEntityColors = useEntityColor.Value;
                    }
                    else if (currConfig is ExportConfManager.SvgConfig)
                    {
                        (currConfig as ExportConfManager.SvgConfig).UseEntityColors = useEntityColor.Value;
                    }
                    else if (currConfig is ExportConfManager.HPGLConfig)
                    {
                        (currConfig as ExportConfManager.HPGLConfig).UseEntityColors = useEntityColor.Value;
                    }
                }
                // Only the file name is passed through SanitizeFileName; the directory is kept as
                // given before the two are recombined.
                var fileNameToWrite = Path.GetFileName(filePath);
                string sanitized = Utility.SanitizeFileName(fileNameToWrite);
                var dirName = Path.GetDirectoryName(filePath);
                string fullname = Path.Combine(dirName, sanitized);
                // A false return from Export is reported on the command line and ends the command
                // with Failure.
                if (!exporter.Export(fullname, doc, currConfig, sizeParts))
                {
                    RhinoApp.WriteLine(I18n.Tr("Cannot export to given file"));
                    return Result.Failure;
                }
            }
            return Result.Success;
        }

        /// <summary>
        /// Member values 0, 1 and 2 line up with the entries of the ExportLines list option, which
        /// the cast in the option handler relies on.
        /// </summary>
        private enum ExportLinesOptEnum
        {
            ByConfiguration,
            Yes,
            No,
        }
    }
}
