/*
 * Shows grading rules, grade centers and the links from master centers to their dependents. Then,
 * until the user cancels, each click on a grade center highlights the base curves assigned to it.
 * Exec fills an InspectionConduit with the visible base curve nodes, the chosen centers and
 * master-to-center arrows, and enables it only after all three collections are filled. A
 * PreviewConduit draws the highlighted curves. On exit it turns off snapping and the conduit, and
 * switches the generating lines back off only if this command switched them on.
 */
using IxdeTo;
using IxdeTo.Grade;
using IxdeTo.Parts;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace FenreRio
{
    [Guid("ecb698ca-0653-439e-8e1c-0486f5e82c0c")]
    public class AnchorInspectCmd : GenericGradeCommand
    {
        /// <summary>
        /// Set by each construction, so Instance returns the most recently constructed command
        /// object and stays null until one exists.
        /// </summary>
        private static AnchorInspectCmd _instance;

        public AnchorInspectCmd()
        {
            _instance = this;
        }

        ///<summary>The only instance of the AnchorInspectCmd command.</summary>
        public static AnchorInspectCmd Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// English name of command
        /// </summary>
        public override string EnglishName => "J_AnchorInspect";

        /// <summary> This url will be connected with help command </summary>
        protected override string CommandContextHelpUrl => Path.Combine(Utility.DocPath, "Grade", "anchorinspect.html");

        /// <summary>
        /// Main command code
        /// </summary>
        protected internal override Result Exec(RhinoDoc doc, RunMode mode)
        {
            GradeProcessor proc = GradeProcessor.FromDoc(doc);
            // Turn on grading lines when visibility is off
            PartManager masterPartMgr = PartManager.AcquireFromDoc(doc);
            // Ends up true only when the master part is hidden and generating lines were off,
            // which is exactly the case where this command turns them on and must turn them off
            // again at the end.
            bool isOriginalVisibility = false;
            if (!MasterPart.IsVisible(doc))
            {
                isOriginalVisibility = !masterPartMgr.ShowGeneratingLines;
                PartToggleGeneratingLinesCmd.Instance.ToggleGeneratingLines(doc, true);
            }
            List<PatternNode> availBaseCurves = NodeRegistry.GetAllActive<BaseCurveNode>(doc);
            InspectionConduit conduit = new InspectionConduit(proc, doc);
            RegisterConduit(conduit);
            GradeCenter soleCenter = proc.SoleCenter;
            // Visualize Grade Rules for each curve
            bool errorForSole = false;
            // Non-upper curves depend on the sole center. When there is no sole center they are
            // skipped, and one message is written after the loop rather than one per curve.
            foreach (var node in availBaseCurves)
            {
                if (!node.IsUpper && soleCenter == null)
                {
                    errorForSole = true;
                    continue;
                }

                if (!node.IsVisible)
                    continue;

                conduit.BaseNodes.Add(node as BaseCurveNode);
            }

            if (errorForSole)
            {
                RhinoApp.WriteLine(I18n.Tr("Some curves belong to the sole but no sole center was found."));
            }

            // Visualize Grade centers
            HashSet<string> inspectCenters = new HashSet<string>();

            // Collects the names of non-intersection centers that have visible assigned curves,
            // plus the masters returned by GetAllMasters. The HashSet drops the repeats that
            // appear when several centers share a master.
            foreach (var center in proc.Centers)
            {
                if (proc.HasAssignedCurvesVisible(center.Name) && !(center is IntersectionGradeCenter))
                {
                    inspectCenters.Add(center.Name);
                    var masterCenter = proc.GetCenter(center.MasterCenterName);
                    if (masterCenter == null)
                    {
                        // The center itself has already been added, so it is still drawn even
                        // though its master lookup failed.
                        Logger.Error($"Master center of {center.Name} was deleted but this wasn't reset");
                    }
                    else if (masterCenter.Name != center.Name)
                    {
                        inspectCenters.UnionWith(center.GetAllMasters(proc));
                    }
                }
            }
            // Add central lines and grade centers
            foreach (var centerName in inspectCenters)
            {
                GradeCenter concreteCenter = proc.GetCenter(centerName);
                GradeCenter master = proc.GetCenter(concreteCenter.MasterCenterName);
                conduit.GradeCenters.Add(concreteCenter.Name, concreteCenter.Position);
                // A center that is its own master, or whose master is missing, gets no arrow.
                if (master != null && master.Name != concreteCenter.Name)
                {
                    conduit.Arrows.Add(new Line(master.Position, concreteCenter.Position));
                }
            }
            conduit.Enabled = true;

            doc.Views.Redraw();
            ToggleSnapPoint(true);
            // Only base curves stay unlocked while previewing. The three using blocks are disposed
            // before snapping and the inspection conduit are switched off.
            using (NodeLocker.AllExcept<BaseCurveNode>(doc))
            using (var preview = new PreviewConduit(doc))
            using (var getPointAction = new GetPoint())
            {
                foreach (var center in proc.Centers)
                {
                    getPointAction.AddSnapPoint(center.Position);
                }
                getPointAction.SetCommandPrompt(I18n.Tr("Click on any point to highlight the curve associated, enter or esc to exit the preview"));
                getPointAction.EnableTransparentCommands(false);
                preview.CurveThickness = 3;
                // Any start value other than Cancel makes the loop run at least once, and only a
                // Cancel result from Get ends it.
                var result = GetResult.Option;
                while (result != GetResult.Cancel)
                {
                    result = getPointAction.Get();
                    if (result == GetResult.Point)
                    {
                        // A click that matches no center leaves the previously highlighted curves
                        // on screen.
                        var currSnapCenter = proc.GetCenter(getPointAction.Point(), true);
                        if (currSnapCenter != null)
                        {
                            List<BaseCurveNode> curves = proc.GetCurvesForCenter(currSnapCenter.Name, true);
                            List<Curve> toPreview = new List<Curve>();
                            foreach (BaseCurveNode node in curves)
                            {
                                toPreview.Add(node.GetCachedCurve());
                            }
                            preview.CurveList = toPreview;
                            doc.Views.Redraw();
                        }
                    }
                }
            }
            ToggleSnapPoint(false);
            conduit.Enabled = false;
            if (isOriginalVisibility)
            {
                PartToggleGeneratingLinesCmd.Instance.ToggleGeneratingLines(doc, false);
            }
            doc.Views.Redraw();
            return Result.Success;
        }

        /// <summary>
        /// Divides both curves by the same count, one division per 10 units of the shorter length,
        /// and links paired points that are more than 1 apart. For example, lengths 125 and 80 give
        /// min 80 and count 8.
        /// </summary>
        private static List<Line> GenerateGradeLikeMarginHelper(Curve fst, Curve snd)
        {
            int count = (int)Math.Min(fst.GetLength(), snd.GetLength());
            count /= 10;
            fst.DivideByCount(count, true, out Point3d[] firstPts);
            snd.DivideByCount(count, true, out Point3d[] sndPts);
            List<Line> lines = new List<Line>();
            for (int i = 0; i < firstPts.Length; i++)
            {
                if (firstPts[i].DistanceTo(sndPts[i]) > 1)
                {
                    lines.Add(new Line(firstPts[i], sndPts[i]));
                }
            }
            return lines;
        }

        /// <summary>
        /// Its public collections are filled by Exec before Enabled is set. PostDrawObjects reads
        /// them again on every redraw.
        /// </summary>
        private class InspectionConduit : ZalmedexDisplayConduit
        {
            private System.Drawing.Color m_gradeCenterColor;
            public List<BaseCurveNode> BaseNodes = new List<BaseCurveNode>();
            public List<Line> Arrows = new List<Line>();
            public Dictionary<string, Point3d> GradeCenters = new Dictionary<string, Point3d>();
            GradeProcessor m_proc;

            public InspectionConduit(GradeProcessor proc, RhinoDoc doc) : base(doc)
            {
                m_proc = proc;
                m_gradeCenterColor = NodeSettings.GradingCenterColor;
            }

            protected override void PostDrawObjects(DrawEventArgs e)
            {
                if (!IsValidDoc(e))
                    return;
                foreach (var node in BaseNodes)
                {
                    GradeRuleVisualizer.DrawRule(m_proc, node, e.Display);
                }
                // For each center, the marker is drawn only when the center's own visibility is
                // off, while relations are drawn for every collected center.
                foreach (var gcenter in GradeCenters)
                {
                    // The center is looked up by name on every draw, so the Point3d stored in
                    // GradeCenters is not what positions the drawing.
                    var center = m_proc.GetCenter(gcenter.Key);
                    if (!center.IsVisible)
                        GradeCenter.Draw(e.Display, center);
                    GradeCenter.DrawRelations(e.Display, m_proc, center);
                }
            }
        }
    }
}
