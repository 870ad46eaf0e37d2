/*
 * Displays the model graded in all or selected sizes and can pin graded curves of visible parts.
 * Exec needs an upper grading center, resets the pinning conduit, and in interactive runs warns
 * about broken chains before grading. A grading conduit is then active while the command runs.
 * Interactively a dialog drives it and remembers two display toggles in the command settings.
 * Scripted runs read a PinCurves option and a '|'-separated size list, switch those sizes on and
 * optionally pin curves for each visible part. Undo unpins every curve.
 */
using System.IO;
using IxdeTo;
using IxdeTo.Grade;
using IxdeTo.Parts;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Collections.Generic;
using Rhino.Display;
using Rhino.UI.Controls;

namespace FenreRio
{
    [System.Runtime.InteropServices.Guid("657fd8f0-cfc9-44ee-9ed1-ca038bdf11cf")]
    [CommandStyle(Style.ScriptRunner)]
    public class ShowGradeCurveCmd : GenericGradeCommand
    {
        ///<summary>The only instance of this command.</summary>
        private static ShowGradeCurveCmd _instance;
        /// <summary>
        /// Settings keys under which the dialog's generating-lines and base-curves toggles are
        /// remembered between runs.
        /// </summary>
        private const string ShowGeneratingLinesKey = "showgradecurve.showgen";
        private const string ShowBaseCurvesKey = "showgradecurve.showbase";

        public ShowGradeCurveCmd()
        {
            _instance = this;
        }
        
        ///<summary>The only instance of the ShowGradeCurveCmd command.</summary>
        public static ShowGradeCurveCmd Instance
        {
            get { return _instance; }
        }

        /// <inheritdoc />
        public override string EnglishName
        {
            get
            {
                return "J_ShowGradeCurve";
            }
        }

        /// <inheritdoc />
        protected override string CommandContextHelpUrl
        {
            get { return Path.Combine(Utility.DocPath, "Grade", "showgradecurves.html"); }
        }

        ///<returns>command result</returns>
        protected internal override Result Exec(RhinoDoc doc, RunMode mode)
        {
            GradeProcessor processor = GradeProcessor.FromDoc(doc);
            // Grading needs the upper center; without it nothing is shown.
            if (processor.UpperCenter == null)
            {
                RhinoApp.WriteLine(I18n.Tr("The model has no upper grading center, cannot grade"));
                return Result.Failure;
            }
            GradedLinePinningConduit pinConduit = GradedLinePinningConduit.Acquire(doc);
            // Each run starts from an empty pinning conduit.
            pinConduit.Clear();
            pinConduit.GradeLayoutStackUsed = false;
            // Check for broken chains
            if (mode == RunMode.Interactive)
            {
                // Counts active chain nodes that report creation errors; the warning appears only
                // when at least one exists and the notify setting is on.
                int brokenChainCount = 0;
                foreach (PatternNode node in NodeRegistry.GetAllActive<ChainCurveNode>(doc))
                {
                    if ((node as ChainCurveNode).HasCreationErrors)
                        brokenChainCount++;
                }
                if (brokenChainCount > 0 && NodeSettings.NotifyBrokenChains)
                {
                    string msg = I18n.Tr("{0} broken boundaries/chains have been detected", brokenChainCount) 
                        + ".\n" 
                        + I18n.Tr("Are you sure you want to proceed with the grading?");
                    using (BrokenChainDialog dlg = new BrokenChainDialog(I18n.Tr("Broken chains detected"), msg))
                    {
                        bool result = EtoUtils.ShowModalEto(dlg);
                        // Cancel stops the command, and Abort runs the chain analysis command and
                        // rescans the model quality panel instead of grading; any other close
                        // proceeds.
                        if (result == false && dlg.DialogResult == Eto.Forms.DialogResult.Cancel)
                        {
                            return Result.Failure;
                        }
                        if (result == false && dlg.DialogResult == Eto.Forms.DialogResult.Abort)
                        {
                            RhinoApp.RunScript("_" + ChainAnalysisCmd.Instance.EnglishName, false);
                            Rhino.UI.Panels.GetPanel<ModelQualityAnalyserPanel>(doc).RescanIssues(null, null);
                            return Result.Failure;
                        }
                        // Choosing not to be asked again stores 0 under the notify key, which
                        // turns the warning off for later runs.
                        if (dlg.DontAskAgain) NodeSettings.SetNumber(NodeSettings.NotifyBrokenChainsKey, 0);
                    }
                }
            }
            PartManager pm = PartManager.AcquireFromDoc(doc);

            // The conduit exists only inside this block, so grading is drawn while the dialog or
            // the scripted steps run.
            using (var conduit = new ShowGradingDialog.GradingConduit(processor, doc))
            {
                doc.Views.Redraw();
                // Graded dialog box

                if (mode == RunMode.Interactive)
                {
                    // When nothing is stored yet, generating lines default to the part manager's
                    // current setting and base curves to off.
                    bool showGen = base.Settings.GetBool(ShowGeneratingLinesKey, pm.ShowGeneratingLines);
                    bool showBase = base.Settings.GetBool(ShowBaseCurvesKey, false);
                    using (ShowGradingDialog dlg = new ShowGradingDialog(doc, conduit, processor, showGen, showBase))
                    {
                        EtoUtils.ShowSemiModalEto(dlg, doc);
                        // The toggles are saved after the dialog closes, however it was closed.
                        base.Settings.SetBool(ShowGeneratingLinesKey, dlg.ShowGen);
                        base.Settings.SetBool(ShowBaseCurvesKey, dlg.ShowBase);
                    }
                }
                else
                {
                    /***************************  SCRIPTABLE PART *****************************/
                    HashSet<string> sizeList = new HashSet<string>();
                    // Toggle shown as No/Yes, starting at No.
                    OptionToggle pinCurveOption = new OptionToggle(false, "No", "Yes");
                    using (GetString gs = new GetString())
                    {
                        gs.AddOptionToggle("PinCurves", ref pinCurveOption);
                        var result = gs.Get();
                        // Each option click returns Option, so the loop keeps prompting until a
                        // string or another result arrives.
                        while (result == GetResult.Option)
                        {
                            result = gs.Get();
                        }
                        if (result == GetResult.String)
                        {
                            string slist = gs.StringResult();
                            // Sizes are separated by '|', e.g. "S|M|L" gives S, M and L; with no
                            // string entered the set stays empty.
                            string[] sizes = slist.Split('|');
                            foreach (string s in sizes)
                            {
                                sizeList.Add(s);
                            }
                        }
                    }
                    // As the dialog does: the nodes outside the visible parts are gathered before sizes are shown.
                    VirtualPart.Acquire(doc).SetNodesNotInParts(pm.GetPatternParts(PartManager.VisibleState.Visible).FindAll(pp => pp.IsVisible));
                    foreach (SizeItem sizes in processor.Table.Sizes)
                    {
                        // An empty set shows every size in the table; otherwise only the listed
                        // names are shown, and names not in the table match nothing.
                        if (sizeList.Count == 0 || sizeList.Contains(sizes.Name))
                            conduit.SetSizeVisibility(sizes.Name, true);
                    }
                    // Each visible part is pinned with the chosen sizes. The virtual part is then
                    // cleared, refilled with the nodes outside those parts and pinned too.
                    if (pinCurveOption.CurrentValue)
                    {
                        pinConduit.Enabled = true;
                        List<PatternPart> visParts = pm.GetPatternParts(PartManager.VisibleState.Visible);
                        List<PatternPart> partsFilled = new List<PatternPart>();
                        foreach (PatternPart pp in visParts)
                        {
                            if (pp.IsVisible)
                            {
                                pinConduit.AddPart(pp.Name, new List<string>(sizeList));
                                partsFilled.Add(pp);
                            }
                        }
                        VirtualPart vp = VirtualPart.Acquire(doc);
                        vp.Clear();
                        vp.SetNodesNotInParts(partsFilled);
                        pinConduit.AddPart(vp.Name, new List<string>(sizeList));
                    }
                }
                // The tag records whether pinning is enabled; UndoRedo does not read it.
                RegisterUndo(doc, "Pin curves undo", pinConduit.Enabled);
                Logger.Info("Graded all sizes");
            }
            /************************ END OF GRADING *****************************/
            doc.Views.Redraw();
            return Result.Success;
        }

        protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
        {
            // Only undo acts here, by unpinning every curve; redo does nothing.
            if (!isRedo)
            {
                GradedLinePinningConduit.UnpinAll(doc);
            }
        }
    }
}
