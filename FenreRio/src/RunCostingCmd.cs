/*
 * Exports the document's pattern parts to a temporary file and starts an external costing program
 * on that file. SafeRun first checks that the program exists, that it is not already running, and
 * that the document has parts. In interactive mode it asks for active-only, sample-size-only and a
 * default allowance, and saves the two flags to settings. Parts are mapped to grade sizes; when a
 * default allowance was given, each part's allowance is overridden for the export and restored
 * afterwards. The command does not wait for the started process.
 */
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using IxdeTo.PostProcess;
using IxdeTo.Parts;
using static IxdeTo.PostProcess.ExportConfManager;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using IxdeTo.Grade;
using FenreRio.UX;

namespace FenreRio
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "Run")]
    public class RunCostingCmd : ExceptionSafeCommand
    {
        // ReSharper disable once InconsistentNaming
        static RunCostingCmd _instance;
        /// <summary>
        /// Settings keys that keep the two checkbox choices between runs.
        /// </summary>
        const string OnlyActiveKey = "costing-export-only-active-parts";
        const string OnlySampleKey = "costing-export-only-sample-size";
        public RunCostingCmd()
        {
            _instance = this;
        }
        // ReSharper disable once UnusedMember.Global, ConvertToAutoPropertyWithPrivateSetter
        public static RunCostingCmd Instance => _instance;

        public override string EnglishName => "J_RunCosting";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            var costingEngine = Utility.CostingPath;
            if (!File.Exists(costingEngine))
            {
                RhinoApp.WriteLine(I18n.Tr("Couldn't find costing tool"));
                return Result.Failure;
            }

            // Running processes are matched by the program's file name without its extension.
            var procs = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(costingEngine));
            if (procs != null && procs.Length > 0)
            {
                RhinoApp.WriteLine(I18n.Tr("Costing tool is already running, please close it and try again"));
                return Result.Failure;
            }
            var docId = doc.GetIdFromDoc();

            if (!PartManager.ExistsForDoc(docId))
            {
                RhinoApp.WriteLine(I18n.Tr("Current document has no parts"));
                return Result.Cancel;
            }

            // -1.0 means no default allowance was chosen. Scripted runs keep this value, so their
            // allowances are never overridden.
            var defaultAllowance = -1.0;
            var onlyActiveParts = false;
            // In scripted runs these stored flags are used as they are.
            Settings.TryGetBool(OnlyActiveKey, out onlyActiveParts);
            var onlySample = false;
            Settings.TryGetBool(OnlySampleKey, out onlySample);

            if (mode == RunMode.Interactive)
            {
                using (var settingsForm = new CostingRunSettingsForm(onlyActiveParts, onlySample))
                {
                    if (settingsForm.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        onlyActiveParts = settingsForm.OnlyActive;
                        onlySample = settingsForm.OnlySample;
                        defaultAllowance = settingsForm.DefaultAllowance;
                    }
                    else
                    {
                        return Result.Cancel;
                    }
                }

                Settings.SetBool(OnlyActiveKey, onlyActiveParts);
                Settings.SetBool(OnlySampleKey, onlySample);
            }

            var sizeStringMap = new Dictionary<string, List<PatternPart>>();
            var partManager = PartManager.AcquireFromDocId(docId);
            // Either the active parts or all pattern parts; every size entry below shares this one
            // list.
            var patternParts = onlyActiveParts ? partManager.GetActiveParts() : partManager.GetPatternParts();

            if (patternParts.Count == 0)
            {
                RhinoApp.WriteLine(I18n.Tr("No part selected for costing"));
                return Result.Cancel;
            }

            var partAllowance = new Dictionary<PatternPart, string>();
            // Each part's current allowance string is saved before the default is written, so the
            // loop after the export can put it back.
            if (defaultAllowance != -1.0)
            {
                foreach (var patternPart in patternParts)
                {
                    partAllowance[patternPart] = patternPart.Properties.GetValue(PatternPart.AllowancePropName);
                    patternPart.Properties.Set(PatternPart.AllowancePropName, defaultAllowance.ToInvariantString());
                }
            }

            // With a grade table, either only the sample size or every size maps to the part list.
            // Without a table, a single entry with an empty size name is added below.
            if (GradeProcessor.ExistsForDocId(docId))
            {
                var gradeProcessor = GradeProcessor.FromDocId(docId);

                if (onlySample && gradeProcessor.Table != null)
                {
                    sizeStringMap.Add(gradeProcessor.Table.SampleSizeName, patternParts);
                }
                else if (gradeProcessor.Table != null)
                {
                    foreach (var size in gradeProcessor.Table.Sizes)
                    {
                        sizeStringMap.Add(size.Name, patternParts);
                    }
                }
            }

            if (sizeStringMap.Count == 0)
            {
                sizeStringMap.Add("", patternParts);
            }

            var solution = PostProcessor.Exporters["PECUNIA.jcp"];

            // GetTempFileName creates an empty file. ChangeExtension only alters the path string,
            // so the export writes to a new path carrying the exporter's extension.
            var temporaryFile = Path.GetTempFileName();
            temporaryFile = Path.ChangeExtension(temporaryFile, solution.FileExtension);

            var exported = solution != null && solution.Export(temporaryFile, doc, new NullConfig(), sizeStringMap);

            // Original allowances are put back after the export, whether it succeeded or failed.
            if (defaultAllowance != -1.0)
            {
                foreach (var ap in partAllowance)
                {
                    ap.Key.Properties.Set(PatternPart.AllowancePropName, ap.Value);
                }
            }

            if (!exported)
            {
                RhinoApp.WriteLine(I18n.Tr("Export of Zalmedex data to costing failed"));
                return Result.Failure;
            }

            // The file path is quoted so paths with spaces stay one argument; with UseShellExecute
            // false the executable is started directly.
            var process = new Process { StartInfo = { FileName = costingEngine, Arguments = "\"" + temporaryFile + "\" " + Utility.TemporaryFilesArgument, UseShellExecute = false } };
            // Success means only that the process started; its outcome is not awaited.
            if (process.Start())
            {
                RhinoApp.WriteLine(I18n.Tr("Costing tool started, you can close Rhinoceros if you want"));
                return Result.Success;
            }
            RhinoApp.WriteLine(I18n.Tr("Couldn't start costing tool"));
            return Result.Failure;
        }
    }
}
