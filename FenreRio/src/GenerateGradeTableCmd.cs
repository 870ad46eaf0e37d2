/*
 * Provides a Rhino command that builds a grading size table for the document's grade processor.
 * Bounding boxes of active boundary curves, split into upper and lower (sole) groups, give the
 * starting sample sizes. The table parameters then come from a semi-modal dialog, with presets
 * kept in plugin settings, or from command-line options in scripted runs. If a valid table already
 * exists, its state and every curve's and center's grade-like group are saved to memory and
 * cleared before the new table is built. An invalid result is rolled back from that snapshot. A
 * valid one is saved again and both snapshots are registered with undo for UndoRedo to replay.
 */
namespace FenreRio
{
    using IxdeTo;
    using IxdeTo.Grade;
    using global::FenreRio.UX;
    using Rhino;
    using Rhino.Commands;
    using Rhino.FileIO;
    using Rhino.Geometry;
    using Rhino.Input;
    using Rhino.Input.Custom;
    using Rhino.UI;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using TableCreationArgs = IxdeTo.Grade.GradeTable.TableCreationArgs;



    [Guid("1be1d049-b86c-48a0-ba52-f2df3b8ee474")]
    public class GenerateGradeTableCmd : ExceptionSafeCommand
    {
        /// <summary>
        /// Each preset field is stored under the prefix, the preset index and a suffix, so preset
        /// 2's sample size lives under "preset-idx-2-sampleSize"; the count key tells LoadPreset
        /// how many indices to read.
        /// </summary>
        private const string PresetCountKey = "preset-count";
        private const string PresetKey = "preset-idx-";
        private const string PresetNameKey = "-presetName";
        private const string SampleSizeKey = "-sampleSize";
        private const string SizeIncreaseKey = "-increase";
        private const string MinSizeKey = "-minSize";
        private const string MaxSizeKey = "-maxSize";
        private const string UpperIncreaseXKey = "-upperIncreaseX";
        private const string UpperIncreaseYKey = "-upperIncreaseY";
        private const string SoleIncreaseXKey = "-soleIncreaseX";
        private const string SoleIncreaseYKey = "-soleIncreaseY";

        /// <summary>
        /// Holds the most recently constructed instance, which the Instance property returns.
        /// </summary>
        private static GenerateGradeTableCmd _instance;

        public GenerateGradeTableCmd()
        {
            _instance = this;
        }

        public static GenerateGradeTableCmd Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "J_GenerateGradeTable"; }
        }

        protected override string CommandContextHelpUrl
        {
            get { return System.IO.Path.Combine(Utility.DocPath, "Grade", "gradetable.html"); }
        }

        /// <summary>
        /// Flow: measure boundaries, gather arguments per run mode, snapshot and clear the current
        /// table, build, then either roll back on an invalid table or register undo with before and
        /// after snapshots.
        /// </summary>
        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            var processor = GradeProcessor.FromDoc(doc);

            var boundaryNodes = NodeRegistry.GetAllActive<BoundaryNode>(doc);

            BoundingBox? bbUpper = null;
            BoundingBox? bbLower = null;

            // Boundary nodes without a cached curve are skipped; each remaining curve's tight
            // bounding box is merged into the running box for its group.
            foreach (var node in boundaryNodes)
            {
                var crv = node.GetCachedCurve();
                if (crv == null)
                    continue;
                if (node.IsUpper)
                {
                    bbUpper = bbUpper.HasValue
                        ? MathHelper.Union(bbUpper.Value, crv.GetBoundingBox(true))
                        : crv.GetBoundingBox(true);
                }
                else
                {
                    bbLower = bbLower.HasValue
                        ? MathHelper.Union(bbLower.Value, crv.GetBoundingBox(true))
                        : crv.GetBoundingBox(true);
                }
            }

            // The box diagonal gives width and height, so a box from (0,0) to (120,40) yields a
            // sample size of (120,40); with no curves in a group the size stays at the origin,
            // which for the upper group fails the positive-size check further down.
            var startUpper = bbUpper.HasValue 
                ? new Point2d(bbUpper.Value.Diagonal.X, bbUpper.Value.Diagonal.Y) 
                : Point2d.Origin;
            var startSole = bbLower.HasValue 
                ? new Point2d(bbLower.Value.Diagonal.X, bbLower.Value.Diagonal.Y) 
                : Point2d.Origin;
            TableCreationArgs args = new TableCreationArgs();
            // By default a sole is generated only when at least one lower boundary curve was
            // found; the dialog can override this.
            bool generateSole = bbLower.HasValue;
            string presettemplateName = "";
            switch (mode)
            {
                case RunMode.Interactive:
                {
                    var presetDict = LoadPreset();

                    using (var dlg = new GradeTableGenDialog(startUpper, startSole, bbLower.HasValue, doc, presetDict))
                    {
                        // Any dialog result other than Ok returns Cancel without touching the
                        // table.
                        dlg.ShowSemiModalEto(doc, null);

                        if (dlg.DialogResult == Eto.Forms.DialogResult.Ok)
                        {
                            generateSole = dlg.GenerateSoleCenter;


                            // Without a selected template, the dialog's preset list is persisted
                            // and its full arguments are used; with a template, only the template
                            // name and the two sample sizes are taken, and args keeps its
                            // defaults.
                            if (dlg.SelectedTemplate == null)
                            {
                                SavePreset(dlg.PresetDict);

                                args = dlg.GetArgs();
                                startUpper = args.SampleUpperSize;
                                startSole = args.SampleSoleSize;
                            }
                            else
                            {
                                presettemplateName = dlg.SelectedTemplate;
                                startUpper = dlg.SampleUpperSize;
                                startSole = dlg.SampleSoleSize;
                            }
                            break;
                        }
                        return Result.Cancel;
                    }
                }
                // Non-interactive runs seed the command-line options with these defaults and the
                // measured sample sizes; the sole increase is zero when there is no lower
                // boundary.
                default:
                {
                    args = new TableCreationArgs
                    {
                        SampleUpperSize = startUpper,
                        SampleSoleSize = startSole,
                        SampleSize = 8.0,
                        Increase = 0.5,
                        MinSize = 3.0,
                        MaxSize = 15.0,
                        UpperIncrease = new Point2d(8.466, 3.33),
                        SoleIncrease = bbLower.HasValue
                            ? new Point2d(8.466, 2.38)
                            : new Point2d(0,0),
                    };
                    var runres = RunAsMacro(ref args, out var templateName);

                    if (!runres)
                        return Result.Failure;

                    // When a template name was typed, the template path is used with the sample
                    // sizes from the options; the other option values are then not passed to
                    // CreateTable.
                    if (templateName != null)
                    {
                        presettemplateName = templateName;
                        startUpper = args.SampleUpperSize;
                        startSole = args.SampleSoleSize;
                    }
                    break;
                }
            }
            // A zero increment is only reported and does not stop the command; only a non-positive
            // upper sample dimension returns Failure.
            if (args.Increase == 0)
            {
                Logger.Error("Trying to create grading table sizes with ZERO increment!");
                RhinoApp.WriteLine(I18n.Tr("Size increments cannot be ZERO!"));
            }
            if (startUpper.X <= 0 || startUpper.Y <= 0)
            {
                Logger.Error("Trying to create grading table sizes with ZERO measurement!");
                RhinoApp.WriteLine(I18n.Tr("Model measurement cannot be ZERO!"));

                return Result.Failure;
            }

            // These maps and the buffer make up the pre-command snapshot; the buffer is written
            // only when a valid table already exists.
            var dictResult = new Dictionary<Guid, string>();
            var centerDictResult = new Dictionary<string, string>();

            var data = new byte[1024 * 100];
            var id = Utility.GetIdFromDoc(doc);
            if (processor.IsTableValid(false))
            {
                var curves = NodeRegistry.GetAllActive<BaseCurveNode>(id);

                // Each base curve's group is recorded by its Rhino id and then cleared, so the new
                // table starts without grade-like links; Add throws if an id appears twice.
                foreach (var node in curves)
                {
                    var basecurve = node as BaseCurveNode;
                    var anchorRule = basecurve.AnchorRule;
                    dictResult.Add(basecurve.RhinoId, basecurve.GradeLikeGroup);
                    basecurve.GradeLikeGroup = "";
                }

                // Center groups are recorded by name, so two centers with the same name would make
                // Add throw.
                foreach (var center in processor.Centers)
                {
                    centerDictResult.Add(center.Name, center.GradeLike);
                    center.SetGradeLike(processor, "");
                }
                using (var pw = PatternWriter.FromMemory(data))
                {
                    processor.Write(pw);
                }
            }
            // An empty template name selects the argument-driven build; otherwise the table is
            // built from the named template and sample sizes.
            if (string.IsNullOrEmpty(presettemplateName))
            {
                processor.CreateTable(args, generateSole);
            }
            else
            {
                processor.CreateTable(presettemplateName, startUpper, startSole, generateSole);
            }

            // On an invalid result the table is cleared and the snapshot and groups are restored;
            // if no upper center exists afterwards, all grade point objects are deleted. No undo
            // record is registered and the command returns Cancel.
            if (!processor.IsTableValid(false))
            {
                processor.ClearTable();
                ExecuteUndo(doc, data, dictResult, centerDictResult);
                if (processor.UpperCenter == null)
                    foreach (var pinode in NodeRegistry.GetAllActive<GradePointNode>(doc))
                        Utility.DeleteRhinoObject(doc, pinode.RhinoId);

                GradeTablePanel.Refresh();

                if (mode == RunMode.Interactive)
                    Dialogs.ShowMessage(I18n.Tr("The generated table is not valid, check your data"), I18n.Tr("Error while generating table"));
                else
                    RhinoApp.WriteLine(I18n.Tr("The generated table is not valid, check your data"));

                return Result.Cancel;
            }                
            // The post-build state is saved so a redo can restore it without rebuilding the table.
            var saveData = new byte[1024 * 100];
            using (var pw = PatternWriter.FromMemory(saveData))
            {
                processor.Write(pw);
            }
            // Tuple order must match the casts in UndoRedo: before-state bytes, curve groups,
            // center groups, after-state bytes.
            RegisterUndo(doc, "Generate table undo", Tuple.Create(data, dictResult, centerDictResult, saveData));

            GradedLinePinningConduit.Acquire(doc).Clear();

            GradeTablePanel.Refresh();

            doc.Views.Redraw();

            return Result.Success;
        }

        /// <summary>
        /// Shows every table parameter as a command-line option seeded from args, lets the user
        /// edit them until Enter, and writes all values back into args. Option names call X
        /// "Length" and Y "Width". Returns false only on cancel; templateName stays null unless a
        /// string was entered through the TemplateName option.
        /// </summary>
        public static bool RunAsMacro(ref TableCreationArgs args, out string templateName)
        {
            templateName = null;

            var sampleSizeData = new OptionDouble(args.SampleSize);
            var increaseData = new OptionDouble(args.Increase);
            var minSizeData = new OptionDouble(args.MinSize);
            var maxSizeData = new OptionDouble(args.MaxSize);

            var upperWidthData = new OptionDouble(args.SampleUpperSize.X);
            var upperHeightData = new OptionDouble(args.SampleUpperSize.Y);

            var soleWidthData = new OptionDouble(args.SampleSoleSize.X);
            var soleHeightData = new OptionDouble(args.SampleSoleSize.Y);

            var upperWidthInc = new OptionDouble(args.UpperIncrease.X);
            var upperHeightInc = new OptionDouble(args.UpperIncrease.Y);

            var soleWidthInc = new OptionDouble(args.SoleIncrease.X);
            var soleHeightInc = new OptionDouble(args.SoleIncrease.Y);

            using (var go = new GetOption())
            {
                var templateNameIdx = go.AddOption("TemplateName", "");
                go.AddOptionDouble("SampleSize", ref sampleSizeData);
                go.AddOptionDouble("Increase", ref increaseData);

                go.AddOptionDouble("MinSize", ref minSizeData);
                go.AddOptionDouble("MaxSize", ref maxSizeData);

                go.AddOptionDouble("SampleUpperLength", ref upperWidthData);
                go.AddOptionDouble("SampleUpperWidth", ref upperHeightData);

                go.AddOptionDouble("SampleSoleLength", ref soleWidthData);
                go.AddOptionDouble("SampleSoleWidth", ref soleHeightData);

                go.AddOptionDouble("UpperLengthInc", ref upperWidthInc);
                go.AddOptionDouble("UpperWidthInc", ref upperHeightInc);

                go.AddOptionDouble("SoleLengthInc", ref soleWidthInc);
                go.AddOptionDouble("SoleWidthInc", ref soleHeightInc);

                go.AcceptNothing(true);

                // Each picked option keeps the loop going; Enter, which AcceptNothing allows, or
                // any other result ends it.
                while (GetResult.Option == go.Get())
                {
                    if (go.OptionIndex() == templateNameIdx)
                    {
                        using (var getName = new GetString())
                        {
                            getName.SetCommandPrompt("Enter the template name");
                            // Only a string result sets the name; cancelling this inner prompt
                            // leaves any earlier name and returns to the option prompt.
                            if (getName.Get() == GetResult.String)
                                templateName = getName.StringResult();
                        }
                    }
                }

                // Only Cancel aborts; Enter or any other ending result accepts the current option
                // values.
                if (go.Result() == GetResult.Cancel)
                    return false;

                args.SampleSize = sampleSizeData.CurrentValue;
                args.Increase = increaseData.CurrentValue;
                args.MinSize = minSizeData.CurrentValue;
                args.MaxSize = maxSizeData.CurrentValue;

                args.SampleUpperSize = new Point2d(upperWidthData.CurrentValue, upperHeightData.CurrentValue);
                args.SampleSoleSize = new Point2d(soleWidthData.CurrentValue, soleHeightData.CurrentValue);

                args.UpperIncrease = new Point2d(upperWidthInc.CurrentValue, upperHeightInc.CurrentValue);
                args.SoleIncrease = new Point2d(soleWidthInc.CurrentValue, soleHeightInc.CurrentValue);
            }

            return true;
        }
        
        /// <summary>
        /// Reads presets 0 to count-1 into a dictionary keyed by index; without a stored count the
        /// result is empty. Sample sizes are not part of a preset.
        /// </summary>
        private Dictionary<int, TableCreationArgs> LoadPreset()
        {
            var result = new Dictionary<int, TableCreationArgs>();
            if (Settings.TryGetInteger(PresetCountKey, out int count))
            {
                for (int i = 0; i < count; i++)
                {
                    TableCreationArgs args = new TableCreationArgs
                    {
                        PresetName = Settings.GetString(PresetKey + i + PresetNameKey),
                        SampleSize = Settings.GetDouble(PresetKey + i + SampleSizeKey),
                        Increase = Settings.GetDouble(PresetKey + i + SizeIncreaseKey),
                        MinSize = Settings.GetDouble(PresetKey + i + MinSizeKey),
                        MaxSize = Settings.GetDouble(PresetKey + i + MaxSizeKey),
                        UpperIncrease = { X = Settings.GetDouble(PresetKey + i + UpperIncreaseXKey),  Y = Settings.GetDouble(PresetKey + i + UpperIncreaseYKey)},
                        SoleIncrease = { X = Settings.GetDouble(PresetKey + i + SoleIncreaseXKey),  Y = Settings.GetDouble(PresetKey + i + SoleIncreaseYKey)},
                    };
                    result.Add(i, args);
                }
            }
            return result;
        }
        /// <summary>
        /// Writes the count first, then renumbers entries from 0 in enumeration order regardless of
        /// their dictionary keys, so LoadPreset reads them back as contiguous indices. Entries
        /// beyond a smaller new count stay in settings but are never read.
        /// </summary>
        private void SavePreset(Dictionary<int, TableCreationArgs> presetDict)
        {
            Settings.SetInteger(PresetCountKey, presetDict.Count);
            int i = 0;
            foreach (var kv in presetDict)
            {
                Settings.SetString(PresetKey + i + PresetNameKey, kv.Value.PresetName);
                Settings.SetDouble(PresetKey + i + SampleSizeKey, kv.Value.SampleSize);
                Settings.SetDouble(PresetKey + i + SizeIncreaseKey, kv.Value.Increase);
                Settings.SetDouble(PresetKey + i + MinSizeKey, kv.Value.MinSize);
                Settings.SetDouble(PresetKey + i + MaxSizeKey, kv.Value.MaxSize);
                Settings.SetDouble(PresetKey + i + UpperIncreaseXKey, kv.Value.UpperIncrease.X);
                Settings.SetDouble(PresetKey + i + UpperIncreaseYKey, kv.Value.UpperIncrease.Y);
                Settings.SetDouble(PresetKey + i + SoleIncreaseXKey, kv.Value.SoleIncrease.X);
                Settings.SetDouble(PresetKey + i + SoleIncreaseYKey, kv.Value.SoleIncrease.Y);
                i++;
            }
        }    

        /// <summary>
        /// Undo restores the pre-command snapshot and groups. Redo clears all curve and center
        /// groups and reloads the post-command snapshot. The groups captured by SafeRun were
        /// cleared before the build, so redo leaves them empty.
        /// </summary>
        protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
        {
            var data = tag as Tuple<byte[], Dictionary<Guid, string>, Dictionary<string, string>, byte[]>;
            var processor = GradeProcessor.FromDoc(doc);

            var memory = data.Item1;
            var curvesGroupDict = data.Item2;
            var centersGroupDict = data.Item3;
            var updatedMemory = data.Item4;
            
            if (!isRedo)
            {
                ExecuteUndo(doc, memory, curvesGroupDict, centersGroupDict);
            }
            else
            {
                foreach (var bcrv in NodeRegistry.GetAllActive<BaseCurveNode>(doc))
                    (bcrv as BaseCurveNode).GradeLikeGroup = "";

                foreach (var center in processor.Centers)
                    center.SetGradeLike(processor, "");

                using (var pr = PatternReader.FromMemory(updatedMemory))
                {
                    processor.Read(pr, true, false);
                }

                GradeTablePanel.Refresh();
                doc.Views.Redraw();
            }

        }

        /// <summary>
        /// Shared by undo and the invalid-table rollback. Lines are unpinned first, then the table
        /// is cleared and reloaded from memory. Groups are reassigned only after the read so that
        /// centers can be found by name; a missing curve id or center name would yield null here.
        /// </summary>
        private void ExecuteUndo(RhinoDoc doc, byte[] memory, Dictionary<Guid, string> curvesGroupDict, Dictionary<string, string> centersGroupDict)
        {
            GradedLinePinningConduit.UnpinAll(doc);

            var processor = GradeProcessor.FromDoc(doc);

            using (var pr = PatternReader.FromMemory(memory))
            {
                processor.ClearTable();
                processor.Read(pr, true, false);
            }
            foreach (var kv in curvesGroupDict)
            {
                var bcrv = NodeRegistry.Get<BaseCurveNode>(doc, kv.Key);
                (bcrv as BaseCurveNode).GradeLikeGroup = kv.Value;
            }
            foreach (var kv in centersGroupDict)
            {
                var center = processor.GetCenter(kv.Key);
                center.SetGradeLike(processor, kv.Value);
            }

            GradeTablePanel.Refresh();
            doc.Views.Redraw();
        }


    } // end of class GenerateGradeTableCmd
} // end of namespace FenreRio
