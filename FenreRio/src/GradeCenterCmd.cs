/*
 * Four Rhino commands that work on the grade centers held by the document's GradeProcessor and on
 * its GradedLinePinningConduit. The edit command picks a center, shows a dialog (or runs a macro
 * when not interactive) and records undo state. That state is snapshots of the center and its
 * assigned curves, plus the whole processor serialized into byte buffers before and after the
 * edit. The intersection command builds a center where two curves cross, from two preselected
 * curves or two fresh picks. The two stack commands drive the conduit: one places stacks at picked
 * points in a loop, the other ends stacking.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FenreRio.UX;
using IxdeTo;
using IxdeTo.Grade;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;

namespace FenreRio
{
    [System.Runtime.InteropServices.Guid("e2b11eaa-35c5-48e4-bb6d-a250222457ad")]
    public class GradeCenterEditCmd : GenericGradeCommand
    {
        /// <summary>
        /// Set by each constructor call, so Instance returns the most recently constructed command
        /// and is null before any construction.
        /// </summary>
        static GradeCenterEditCmd _instance;
        public GradeCenterEditCmd()
        {
            _instance = this;
        }

        ///<summary>The only instance of this command.</summary>
        public static GradeCenterEditCmd Instance => _instance;

        public override string EnglishName => "J_GradeCenterEdit";

        /// <summary>
        /// Help page under Utility.DocPath; the stack commands share one page, while the
        /// intersection command uses an anchor in this one.
        /// </summary>
        protected override string CommandContextHelpUrl => Path.Combine(Utility.DocPath, "Grade", "gradecenter.html");

        /// <summary>
        /// Lets the user pick the grade center to edit
        /// </summary>
        private GradeCenter GetGradeCenter(RhinoDoc doc, Rhino.Commands.RunMode mode, bool useGetObject, bool checkAssignedCurves = true)
        {
            // Two ways to pick: pick a point object and map its node to a center, or pick a
            // location snapped to visible centers and look the center up by position. Each cancel
            // or failed match redraws through CenterHideShowRedraw and returns null.
            GradeProcessor proc = GradeProcessor.FromDoc(doc);
            if (useGetObject)
            {
                using (var go = new CustomGetObject(doc, mode))
                {
                    // Only point objects can be picked, since a center is shown as a point.
                    go.ChangeGeometryFilter(ObjectType.Point);
                    go.SetCommandPrompt(I18n.Tr("Please select the point to move"));
                    GetResult rc = go.Get();
                    if (rc != GetResult.Object)
                    {
                        CenterHideShowRedraw(doc);
                        return null;
                    }
                    // Anything whose node is not a GradePointNode counts as no center.
                    GradePointNode c = go.GetNode(true) as GradePointNode;
                    if (c == null)
                    {
                        CenterHideShowRedraw(doc);
                        return null;
                    }
                    return c.GetCenter(proc);
                }
            }
            using (var gp = new GetPoint())
            {
                gp.SetCommandPrompt(I18n.Tr("Please select the point to move"));
                foreach (var item in proc.Centers)
                {
                    // Hidden centers get no snap point, but the user can still click anywhere;
                    // proc.GetCenter then resolves that location.
                    if (item.IsVisible)
                    {
                        gp.AddSnapPoint(item.Position);
                    }
                }
                GetResult rc = gp.Get();
                if (rc != GetResult.Point)
                {
                    CenterHideShowRedraw(doc);
                    return null;
                }
                // EditCenter, the only caller shown, passes false here, overriding the default of
                // true.
                return proc.GetCenter(gp.Point(), checkAssignedCurves);
            }
        }

        protected internal override Result Exec(RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            // The command itself always uses the snap-point pick; EditCenter is internal so other
            // code can request the object pick.
            return EditCenter(doc, mode, false);
        }

        internal Result EditCenter(RhinoDoc doc, Rhino.Commands.RunMode mode, bool useGetObject)
        {
            GradeProcessor proc = GradeProcessor.FromDoc(doc);
            // Editing needs a valid grading table; nothing is shown or changed before this check.
            if (!proc.IsTableValid(false))
            {
                RhinoApp.WriteLine(I18n.Tr("There is no valid grading table"));
                return Result.Cancel;
            }

            // The true argument is used only here, before picking; the cancel paths that follow
            // call CenterHideShowRedraw(doc) without it.
            CenterHideShowRedraw(doc, true);
            GradeCenter center = GetGradeCenter(doc, mode, useGetObject, false);
            if (center == null)
            {
                CenterHideShowRedraw(doc);
                return Result.Cancel;
            }

            // The upper and sole centers are rejected only after picking.
            if (center.Name == GradeCenter.UpperCenterName || center.Name == GradeCenter.SoleCenterName)
            {
                RhinoApp.WriteLine(I18n.Tr("Upper and sole centers cannot be edited"));
                CenterHideShowRedraw(doc);
                return Result.Cancel;
            }

            // Only the all-hidden and partly-hidden states show a message, and it is
            // informational: the edit continues either way.
            switch (proc.GetAssignedCurvesVisibility(center.Name))
            {
                case GradeProcessor.AssignedCurvesVisibility.AllHidden:
                    Rhino.UI.Dialogs.ShowMessage(I18n.Tr("All curves assigned to the selected center are hidden."), I18n.Tr("Warning"),
                        Rhino.UI.ShowMessageButton.OK, Rhino.UI.ShowMessageIcon.Information);
                    break;
                case GradeProcessor.AssignedCurvesVisibility.PartiallyHidden:
                    Rhino.UI.Dialogs.ShowMessage(I18n.Tr("Some curves assigned to the selected center are hidden."), I18n.Tr("Warning"),
                        Rhino.UI.ShowMessageButton.OK, Rhino.UI.ShowMessageIcon.Information);
                    break;
            }

            // edited holds the assigned-curve snapshots that the plain center dialog returns,
            // before holds the center as picked, and after2 holds the assigned curves once the
            // edit is done.
            List<Snapshot> edited = new List<Snapshot>();
            List<Snapshot> before = new List<Snapshot>();
            List<Snapshot> after2 = new List<Snapshot>();
            before.Add(Snapshot.Create(doc, center));
            // The processor's full state is serialized into a fixed 100 KB buffer, so undo or
            // cancel can read it back wholesale.
            byte[] procBefore = new byte[Persistency.KB(100)];
            using (PatternWriter w = PatternWriter.FromMemory(procBefore))
                proc.Write(w);
            // Filled only at the end of the table branch, after the edit is accepted.
            byte[] procAfter = new byte[Persistency.KB(100)];

            // Kept so a cancelled plain center dialog can move the center back.
            Point3d oldPosition = center.Position;
            if (proc.Table != null)
            {
                if (mode == Rhino.Commands.RunMode.Interactive)
                {
                    // Area centers have separator centers, which the area dialog can add to or
                    // mark for deletion; other centers use the simpler center dialog.
                    if (center is AoEGradeCenter aoecenter)
                    {
                        var assignedBaseCurve = proc.GetAssignedCurve(aoecenter.Name);
                        var allSeparators = aoecenter.GetSeparatorCenters();
                        // Copy of the separators taken before the dialog runs, so that afterwards
                        // the ones added during the dialog can be told apart from the existing
                        // ones.
                        HashSet<GradeCenter> previousGradeCenters = new HashSet<GradeCenter>(allSeparators);
                        using (var d = new GradeAreaDialog(aoecenter, doc, true, assignedBaseCurve, allSeparators))
                        {
                            if (!EtoUtils.ShowSemiModalEto(d, doc))
                            {
                                // Restores the picked center's snapshot and the processor from
                                // procBefore; edited is still empty on this path.
                                UndoEdit(doc, Tuple.Create(before, edited, procBefore, proc));
                                // if we had any additional separators we need to delete them
                                foreach (var item in allSeparators)
                                {
                                    if (!previousGradeCenters.Contains(item))
                                        doc.Objects.Delete(item.PointId, false);
                                }
                                // we need to show the old centers that we were going to delete, but we cannot delete the new ones
                                // because the undo operation has not finished yet which would cause a crash
                                foreach (var item in d.CentersToDeleteLater)
                                {
                                    doc.Objects.Show(item.PointId, false);
                                    // let's delete the new ones, just not the old ones
                                    if (!previousGradeCenters.Contains(item))
                                        doc.Objects.Delete(item.PointId, false);
                                }
                                return Result.Cancel;
                            }
                            // ok here, let's delete the old centers
                            foreach (var item in d.CentersToDeleteLater)
                            {
                                if (previousGradeCenters.Contains(item))
                                {
                                    doc.Objects.Show(item.PointId, false);
                                    doc.Objects.Delete(item.PointId, false);
                                }
                            }
                        }
                    }
                    else
                    {
                        using (var d = new GradeCenterDialog(center, doc))
                        {
                            if (!EtoUtils.ShowSemiModalEto(d, doc))
                            {
                                // Cancel only puts the center back at its old position; unlike the
                                // area path, the processor is not read back from procBefore.
                                proc.MoveCenter(center, oldPosition);
                                CenterHideShowRedraw(doc);
                                return Result.Cancel;
                            }

                            // These snapshots become the edited list that UndoEdit restores on
                            // undo.
                            foreach (var item in d.AssignedCurvesSnapshots)
                            {
                                edited.Add(item.Value);
                            }
                        }
                    }
                }
                else
                {
                    // Scripted runs have no dialog; GradeCenterCreateCmd.RunAsMacro applies the
                    // edit, and on failure this returns without the final redraw.
                    if (!GradeCenterCreateCmd.RunAsMacro(doc, proc, center))
                        return Result.Cancel;
                }

                // Each curve assigned to the center loses its graded cache and is snapshotted in
                // its new state for redo.
                foreach (var item in proc.GetAssignedCurve(center.Name))
                {
                    item.ClearGradedCache();
                    after2.Add(Snapshot.Create(item));
                }

                // Save the new state
                using (PatternWriter w = PatternWriter.FromMemory(procAfter))
                    proc.Write(w);
            }

            // Pinned curves may depend on the moved or changed center, so they are evaluated again
            // before the caches are cleared.
            GradedLinePinningConduit.Acquire(doc).ReevaluatePinnedCurves();

            // Clear all curve cache
            PatternUtility.ClearAllGradedCaches(doc);

            // Snapshot of the center after the edit, used as the redo counterpart of before.
            List<Snapshot> gradecenter = new List<Snapshot>();
            gradecenter.Add(Snapshot.Create(doc, center));
            // UndoRedo casts the tag to exactly this seven-item tuple: items 1 to 4 drive undo,
            // and items 5 to 7 with item 4 drive redo.
            RegisterUndo(doc, "grade center edit", Tuple.Create(before, edited, procBefore, proc, gradecenter, after2, procAfter));
            CenterHideShowRedraw(doc);
            return Result.Success;
        }

        /// <summary>
        /// Shared by cancel, undo and redo. Item 3 is whichever serialized processor state should
        /// be loaded, not only the after state. It restores each center snapshot, then each curve
        /// snapshot, then reads the processor back and clears all graded caches.
        /// </summary>
        void UndoEdit(RhinoDoc doc, Tuple<List<Snapshot>, List<Snapshot>, byte[], GradeProcessor> tuple)
        {
            List<Snapshot> before = tuple.Item1;
            List<Snapshot> edited = tuple.Item2;
            byte[] procAfter = tuple.Item3;
            GradeProcessor proc = tuple.Item4;
            for (int i = 0; i < before.Count; i++)
            {
                // Each snapshot is replaced in the same list object, so the tuple kept by the undo
                // record sees the fresh snapshot even though UndoRedo builds a new tuple around
                // the lists.
                before[i].Restore();
                // we need to update the snapshots for redo
                before[i] = Snapshot.Create(doc, before[i].GradeCenter);
            }
            for (int i = 0; i < edited.Count; i++)
            {
                edited[i].Restore();
                // we need to update the snapshots for redo
                edited[i] = Snapshot.Create(edited[i].Node);
            }
            using (PatternReader r = PatternReader.FromMemory(procAfter))
                proc.Read(r, true, false);
            PatternUtility.ClearAllGradedCaches(doc);
        }

        protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
        {
            base.UndoRedo(isRedo, doc, tag);
            // The cast yields null if the tag is not the seven-item tuple registered by
            // EditCenter.
            var tuple = tag as Tuple<List<Snapshot>, List<Snapshot>, byte[], GradeProcessor, List<Snapshot>, List<Snapshot>, byte[]>;
            if (!isRedo)
            {
                // Undo:
                var undo = Tuple.Create(tuple.Item1, tuple.Item2, tuple.Item3, tuple.Item4);
                // Undo feeds UndoEdit the before-center snapshots, the edited curve snapshots and
                // procBefore.
                UndoEdit(doc, undo);
            }
            else
            {
                // Redo:
                var redo = Tuple.Create(tuple.Item5, tuple.Item6, tuple.Item7, tuple.Item4);
                // Redo feeds the after-center snapshot in place of before, the after2 curve
                // snapshots in place of edited, and procAfter, so one routine serves both
                // directions.
                UndoEdit(doc, redo);
            }
        }

    }

    [System.Runtime.InteropServices.Guid("fb3c72dc-0893-484a-ac4a-6de70bf69e56")]
    public class GradeCenterEndStackCmd : GenericGradeCommand
    {
        static GradeCenterEndStackCmd _instance;
        public GradeCenterEndStackCmd()
        {
            _instance = this;
        }

        ///<summary>The only instance of this command.</summary>
        public static GradeCenterEndStackCmd Instance => _instance;

        public override string EnglishName => "J_GradeCenterEndStack";
        protected override string CommandContextHelpUrl => Path.Combine(Utility.DocPath, "Grade", "stackcenter.html");

        protected internal override Result Exec(RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            // The pinning conduit is looked up per document; with no curves pinned it fails, and
            // nothing is ended or redrawn.
            GradedLinePinningConduit conduit = GradedLinePinningConduit.Acquire(doc);
            if (!conduit.HasCurves)
            {
                RhinoApp.WriteLine(I18n.Tr("Nothing to stack"));
                return Result.Failure;
            }
            // Stacking ends before the pinned curves are evaluated again, so the evaluation sees
            // the ended state.
            conduit.EndStacking();
            conduit.ReevaluatePinnedCurves();
            doc.Views.Redraw();
            return Result.Success;
        }

    }


    [System.Runtime.InteropServices.Guid("e619bb36-56a7-4149-a83a-79b19d8531b2")]
    public class GradeCenterIntersectionCmd : GenericGradeCommand
    {
        static GradeCenterIntersectionCmd _instance;
        public GradeCenterIntersectionCmd()
        {
            _instance = this;
        }

        ///<summary>The only instance of this command.</summary>
        public static GradeCenterIntersectionCmd Instance => _instance;

        public override string EnglishName => "J_GradeCenterIntersection";

        protected override string CommandContextHelpUrl => Path.Combine(Utility.DocPath, "Grade", "gradecenter.html#intersection");

        protected internal override Result Exec(RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            // get proc
            GradeProcessor.FromDoc(doc);

            // preselection check
            IEnumerable<RhinoObject> preSelected = doc.Objects.GetSelectedObjects(false, false);
            List<CurveObject> curvesOut = new List<CurveObject>();
            foreach (RhinoObject rhObj in preSelected)
            {
                if (rhObj.ObjectType == ObjectType.Curve)
                {
                    CurveObject co = rhObj as CurveObject;
                    curvesOut.Add(co);
                }
            }
            Guid fst = Guid.Empty;
            Guid snd = Guid.Empty;
            int index = -1;

            // let's try an initial intersection detection
            if (curvesOut.Count == 2 && FastIntersection.CurveCurve(curvesOut[0].CurveGeometry, curvesOut[1].CurveGeometry, doc.ModelAbsoluteTolerance, doc.ModelAbsoluteTolerance, out CurveIntersections results) && results.Count == 1)
            {
                fst = curvesOut[0].Id;
                snd = curvesOut[1].Id;
                index = 0;
            }

            if (index > -1)
            {
                // object seems to be valid, pre-pin both curves
                NodeRegistry.AcquireNode(doc, curvesOut[0]);
                NodeRegistry.AcquireNode(doc, curvesOut[1]);
                return AddIntersectionCenter(doc, mode, fst, snd, index, Settings);
            }

            // restore our list
            curvesOut.Clear();

            // custom pick first curve
            double firstParam;
            using (var gObject = new CustomGetObject(doc, mode))
            {
                gObject.DisablePreSelect();
                gObject.SetCommandPrompt(I18n.Tr("Please select the first line to use for intersection"));
                if (gObject.Get() != GetResult.Object)
                {
                    return Result.Failure;
                }
                gObject.GetNode(true);
                // Curve parameter at the pick location, used below to choose among several
                // intersections.
                firstParam = gObject.SelectionParam;
                curvesOut.Add(gObject.Obj as CurveObject);
            }

            // custom pick second curve
            double secondParam;
            using (var gObject = new CustomGetObject(doc, mode))
            {
                gObject.DisablePreSelect();
                gObject.SetCommandPrompt(I18n.Tr("Please select the second line to use for intersection"));
                if (gObject.Get() != GetResult.Object)
                {
                    return Result.Failure;
                }
                gObject.GetNode(true);
                secondParam = gObject.SelectionParam;
                curvesOut.Add(gObject.Obj as CurveObject);
            }
            // A false return is reported as no intersections; a true return may still carry
            // several intersection events.
            if (!FastIntersection.CurveCurve(curvesOut[0].CurveGeometry, curvesOut[1].CurveGeometry, doc.ModelAbsoluteTolerance, doc.ModelAbsoluteTolerance, out CurveIntersections controlresults))
            {
                RhinoApp.WriteLine(I18n.Tr("No intersections between curves"));
                return Result.Failure;
            }

            fst = curvesOut[0].Id;
            snd = curvesOut[1].Id;
            index = 0;

            // An intersection replaces the current choice only if it is closer to both pick
            // parameters. Example: picks at A=2 and B=5, with results (A=1, B=4) then (A=2.1,
            // B=5.2): distances 1 and 1 against 0.1 and 0.2, so index becomes 1. A result closer
            // on only one curve never wins.
            for (int i = 1; i < controlresults.Count; ++i)
            {
                double firstDistance = Math.Abs(controlresults[index].ParameterA - firstParam);
                double secondDistance = Math.Abs(controlresults[i].ParameterA - firstParam);

                double firstDistance2 = Math.Abs(controlresults[index].ParameterB - secondParam);
                double secondDistance2 = Math.Abs(controlresults[i].ParameterB - secondParam);

                if (firstDistance > secondDistance && firstDistance2 > secondDistance2)
                {
                    index = i;
                }
            }

            return AddIntersectionCenter(doc, mode, fst, snd, index, Settings);
        }

        /// <summary>
        /// Creates the center with an empty name, then either lets the dialog configure it or fills
        /// it from the table. Cancelling the dialog removes the center from the processor and
        /// deletes its point object.
        /// </summary>
        internal Result AddIntersectionCenter(RhinoDoc doc, Rhino.Commands.RunMode mode, Guid fst, Guid snd, int isectIndex, PersistentSettings sets)
        {
            GradeProcessor proc = GradeProcessor.FromDoc(doc);
            IntersectionGradeCenter isecCenter = IntersectionGradeCenter.Create(doc, proc, fst, snd, isectIndex, "");
            if (mode == Rhino.Commands.RunMode.Interactive)
            {
                using (var d = new GradeCenterDialog(isecCenter, doc))
                {
                    if (!EtoUtils.ShowSemiModalEto(d, doc))
                    {
                        proc.RemoveCenter(isecCenter.Name);
                        doc.Objects.Delete(isecCenter.PointId, false);
                        return Result.Cancel;
                    }
                }
            }
            else
            {
                var table = proc.Table;
                // Without a dialog, the center takes the table's sample-size upper length and
                // width as its dimensions and the table's upper increase as its increment.
                isecCenter.SampleSizeDimension = new Point2d(table.GetSampleSizeItem().UpperLength, table.GetSampleSizeItem().UpperWidth);
                isecCenter.Increment = table.UpperIncrease;
            }
            // The undo record holds the center itself; undo removes it by name and redo adds the
            // same object back.
            RegisterUndo(doc, "Grade intersection create", Tuple.Create(isecCenter));
            return Result.Success;
        }

        protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
        {
            base.UndoRedo(isRedo, doc, tag);
            var tuple = tag as Tuple<IntersectionGradeCenter>;
            GradeProcessor proc = GradeProcessor.FromDoc(doc);
            IntersectionGradeCenter isec = tuple.Item1;
            if (!isRedo)
                proc.RemoveCenter(isec.Name);
            else
                proc.AddCenter(isec);
        }
    }

    [System.Runtime.InteropServices.Guid("455b9952-1ba8-4e5e-9b72-7d8d7b5d3dd3")]
    public class GradeCenterStackCmd : GenericGradeCommand
    {
        static GradeCenterStackCmd _instance;
        public GradeCenterStackCmd()
        {
            _instance = this;
        }

        ///<summary>The only instance of this command.</summary>
        public static GradeCenterStackCmd Instance => _instance;

        public override string EnglishName => "J_GradeCenterStack";
        protected override string CommandContextHelpUrl => Path.Combine(Utility.DocPath, "Grade", "stackcenter.html");

        protected internal override Result Exec(RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            GradedLinePinningConduit conduit = GradedLinePinningConduit.Acquire(doc);
            // Two preconditions: some curves must be pinned, and the grading table must be valid;
            // the first fails with Failure, the second with Cancel.
            if (!conduit.HasCurves)
            {
                RhinoApp.WriteLine(I18n.Tr("Nothing to stack"));
                return Result.Failure;
            }

            if (!GradeProcessor.FromDoc(doc).IsTableValid(false))
            {
                RhinoApp.WriteLine(I18n.Tr("There is no valid grading table"));
                return Result.Cancel;
            }

            // Turned on for the stacking picks and off again after the loop; the early returns
            // above happen before it is turned on.
            ToggleSnapPoint(true);

            // Drawing color picked from the viewport background so the target points stay visible.
            var forecolor = Utility.GetForeColorFromBack(Rhino.ApplicationSettings.AppearanceSettings.ViewportBackgroundColor);

            using (GetPoint pt = new GetPoint())
            {
                pt.SetCommandPrompt(I18n.Tr("Select point to stack"));
                pt.EnableTransparentCommands(false);
                var targetpoints = conduit.PrepareStacking().ToArray();

                pt.AddSnapPoints(targetpoints);
                // The lambda captures the targetpoints variable, not the array, so after it is
                // reassigned in the loop the new points are drawn.
                pt.DynamicDraw += (sender, evt) =>
                {
                    foreach (var visPt in targetpoints)
                    {
                        evt.Display.DrawPoint(visPt, forecolor);
                    }
                };

                GetResult rc = pt.Get();
                // Each picked point is stacked and the target points are then rebuilt, since
                // stacking changes them. An option result just rebuilds them, and any other result
                // (such as cancel) ends the loop and still returns Success.
                while (rc == GetResult.Point || rc == GetResult.Option)
                {
                    if (rc == GetResult.Point)
                    {
                        conduit.StackAtPoint(doc, pt.Point());
                        doc.Views.Redraw();
                    }
                    targetpoints = conduit.PrepareStacking().ToArray();
                    pt.ClearSnapPoints();
                    pt.AddSnapPoints(targetpoints);
                    rc = pt.Get();
                }
            }

            ToggleSnapPoint(false);
            doc.Views.Redraw();
            return Result.Success;
        }
    }

}
