/*
 * Creates an area grade center whose rectangle encloses a set of user-picked curves, then anchors
 * those curves to it. Before anything changes, the processor state is serialised into a byte
 * buffer and each picked curve node is snapshotted. Separators are then added either through a
 * dialog in interactive mode or through a point-picking loop in scripted mode. At the end a second
 * buffer and a second set of snapshots capture the new state. Both pairs go into the undo tag, and
 * UndoRedo hands one pair or the other to UndoCreate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Eto.Forms;
using IxdeTo;
using IxdeTo.Grade;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace FenreRio
{
    public class GradeAreaCreateCmd : GenericGradeCommand
    {
        /// <summary>
        /// Set by the constructor, so Instance returns the most recently constructed command
        /// object, or null before any exists.
        /// </summary>
        static GradeAreaCreateCmd _instance;

        public GradeAreaCreateCmd()
        {
            _instance = this;
        }

        public static GradeAreaCreateCmd Instance
        {
            get { return _instance; }
        }

        public override string EnglishName => "J_GradeAreaCreate";

        protected override string CommandContextHelpUrl => Path.Combine(Utility.DocPath, "Grade", "areagrade.html");

        protected internal override Result Exec(RhinoDoc doc, RunMode mode)
        {
            Rectangle3d area;
            var processedCurves = new List<RhinoObject>();
            var curveNodes = new List<BaseCurveNode>();
            var snapShots = new List<Snapshot>();

            // The processor state from before the command is written here so that a cancelled
            // dialog, or a later undo, can read it back. The buffer is a fixed Persistency.KB(100)
            // bytes.
            var restoreArr = new byte[Persistency.KB(100)];
            using (var archive = PatternWriter.FromMemory(restoreArr))
            {
                m_processor.Write(archive);
            }

            // While the locker is alive, only BaseCurveNode objects stay pickable. Its using block
            // also encloses the center creation and undo registration, so the lock lasts until the
            // undo is recorded.
            using (var locker = NodeLocker.AllExcept<BaseCurveNode>(doc))
            {
                using (var obj = new CustomGetObject(doc, mode))
                {
                    obj.SetCommandPrompt(I18n.Tr("Select the curves contained in the area"));
                    // GetMultiple(1, 0) asks for at least one object with no upper limit. Any
                    // other result cancels before the processor has been changed.
                    if (obj.GetMultiple(1, 0) != GetResult.Object)
                    {
                        return Result.Cancel;
                    }

                    var boundingBox = BoundingBox.Empty;
                    // Every picked object is kept in processedCurves, but only objects that
                    // resolve to a BaseCurveNode add a snapshot and widen the bounding box.
                    foreach (CurveObject curveObject in obj.ObjectList)
                    {
                        processedCurves.Add(curveObject);
                        var node = NodeRegistry.AcquireNode(doc, curveObject, false) as BaseCurveNode;
                        if (node != null)
                        {
                            curveNodes.Add(node);
                            snapShots.Add(Snapshot.Create(node));
                            boundingBox = BoundingBox.Union(boundingBox, curveObject.Geometry.GetBoundingBox(false));
                        }
                    }

                    // Inflate grows the box by 5 units on every side. For example, a box from
                    // (0,0) to (10,4) becomes (-5,-5) to (15,9), and those corners define the
                    // WorldXY rectangle.
                    boundingBox.Inflate(5);
                    area = new Rectangle3d(Plane.WorldXY, boundingBox.Min, boundingBox.Max);
                }

                var centers = new List<GradeCenter>();
                AoEGradeCenter areaCenter = null;

                // The center is added to the processor right away so that the dialog or the
                // separator loop can attach separators to it.
                areaCenter = AoEGradeCenter.Create(m_processor.GetNextCenterName(true), area, true);
                m_processor.AddCenter(areaCenter);
                centers.Add(areaCenter);

                if (mode == RunMode.Interactive)
                {
                    var dialogCenters = new List<GradeCenter>();

                    using (var dialog = new GradeAreaDialog(areaCenter, doc, false, curveNodes, dialogCenters))
                    {
                        // On cancel, node snapshots and processor state are rolled back from the
                        // buffers taken earlier. Then the point objects of centers the dialog
                        // created, and of those it queued for removal, are deleted. No undo is
                        // registered on this path.
                        if (!dialog.ShowSemiModalEto(doc, null))
                        {
                            UndoCreate(doc, Tuple.Create(
                                snapShots,
                                restoreArr,
                                m_processor));

                            foreach (var center in dialogCenters)
                            {
                                doc.Objects.Delete(center.PointId, false);
                            }

                            foreach (var center in dialog.CentersToDeleteLater)
                            {
                                doc.Objects.Show(center.PointId, true);
                                doc.Objects.Delete(center.PointId, false);
                            }

                            return Result.Cancel;
                        }

                        // On accept, the points the dialog queued for removal are also shown and
                        // deleted, just as on the cancel path.
                        foreach (var center in dialog.CentersToDeleteLater)
                        {
                            doc.Objects.Show(center.PointId, true);
                            doc.Objects.Delete(center.PointId, false);
                        }
                    }
                }
                else
                {
                    using (var getPoint = new GetPoint())
                    {
                        // Pressing Enter with no input ends the loop and keeps the center. A typed
                        // number is stored as the split value for the next picked point.
                        getPoint.AcceptNothing(true);
                        getPoint.AcceptNumber(true, false);

                        // The toggle starts at true, which selects the "Vertical" label. Choosing
                        // the option passes its current value straight to SetIsVertical.
                        var orientationOption = new OptionToggle(true, "Horizontal", "Vertical");
                         int orientationDepth = getPoint.AddOptionToggle("Orientation", ref orientationOption);

                        // Holds a typed split value until a point consumes it. A point becomes a
                        // separator only if a number was typed first and CheckSeparator accepts
                        // it. The value is then cleared, so for example typing 20 and picking a
                        // point adds one separator at split 20, while a second pick with no new
                        // number is ignored.
                        double? xSplit = null;

                        var getResult = getPoint.Get();
                        while (true)
                        {
                            if (getResult == GetResult.Cancel)
                            {
                                // Scripted cancel only removes the center from the processor. It
                                // does not read the snapshots or the saved buffer.
                                m_processor.RemoveCenter(areaCenter.Name);
                                return Result.Cancel;
                            }
                            else if (getResult == GetResult.Nothing)
                            {
                                break;
                            }
                            else if (getResult == GetResult.Option)
                            {
                                if (getPoint.OptionIndex() == orientationDepth)
                                {
                                    areaCenter.SetIsVertical(orientationOption.CurrentValue);
                                }
                            }
                            else if (getResult == GetResult.Number)
                            {
                                xSplit = getPoint.Number();
                            }
                            else if (getResult == GetResult.Point)
                            {
                                var point = getPoint.Point();
                                if (xSplit != null && CheckSeparator(areaCenter, point))
                                {
                                    // The new separator center sits at the picked point, is
                                    // registered with the area center using the typed split value,
                                    // and names the area center as its master.
                                    var separatorCenter = GradeCenter.Create(m_processor.GetNextCenterName(), getPoint.Point(), doc);
                                    areaCenter.AddSeparator(doc, separatorCenter, xSplit.Value);
                                    separatorCenter.SetMasterCenter(doc, areaCenter.Name);

                                    xSplit = null;
                                }
                            }

                            getResult = getPoint.Get();
                        }
                    }
                }

                var newSnapshots = new List<Snapshot>();
                // Each picked curve is fetched again after the dialog or loop and given an
                // AoEAnchorRule that points at the area center. Snapshots taken after this
                // assignment make up the redo state.
                foreach (var curveObject in processedCurves)
                {
                    var curveNode = NodeRegistry.AcquireNode(doc, curveObject, false) as BaseCurveNode;
                    if (curveNode != null)
                    {
                        var rule = curveNode.AnchorRule;
                        curveNode.AssignGradeAnchorRule(m_processor, new AoEAnchorRule(areaCenter));
                        newSnapshots.Add(Snapshot.Create(curveNode));
                    }
                }
                // The area was last computed from the separators alone; it now covers the assigned curves too.
                areaCenter.RecomputeArea(m_processor);

                var areaGradePoint = GradePointNode.CreateFromCenter(areaCenter, doc);
                // The grade point node for the area center is registered only if it evaluates
                // successfully. If it does not, the command still succeeds without it.
                if (areaGradePoint.EvaluateNode(String.Empty))
                {
                    NodeRegistry.RegisterNode(areaGradePoint, true);
                }

                // The processor state after all changes, used by redo.
                var newRestoreArr = new byte[Persistency.KB(100)];
                using (var archive = PatternWriter.FromMemory(newRestoreArr))
                {
                    m_processor.Write(archive);
                }

                // Items 1 to 3 describe the state before the command and items 4 and 5 the state
                // after it. The processor object in item 3 is shared by both directions.
                RegisterUndo(doc, "Create Area Grading", Tuple.Create(
                    snapShots,
                    restoreArr,
                    m_processor,
                    newSnapshots,
                    newRestoreArr));
            }

            return Result.Success;
        }

        /// <summary>
        /// Restores node snapshots first, then reads the buffer into the processor. It serves both
        /// cancel and undo/redo, depending on which snapshot list and buffer are passed in.
        /// </summary>
        private void UndoCreate(RhinoDoc doc, Tuple<List<Snapshot>, byte[], GradeProcessor> tuple)
        {
            var snapShots = tuple.Item1;
            var restoreArr = tuple.Item2;
            var restoreProcessor = tuple.Item3;

            // Restore the nodes affected by the creation of the area grade center
            for (int i = 0; i < snapShots.Count; i++)
            {
                snapShots[i].Restore();
            }

            // Restore GradeProcessor, override already existing
            using (var archive = PatternReader.FromMemory(restoreArr))
            {
                restoreProcessor.Read(archive, true, false);
            }
        }

        protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
        {
            base.UndoRedo(isRedo, doc, tag);

            // Undo restores items 1 and 2, and redo restores items 4 and 5. Both read into the
            // processor held in item 3.
            Tuple<List<Snapshot>, byte[], GradeProcessor, List<Snapshot>, byte[]> tuple = tag as Tuple<List<Snapshot>, byte[], GradeProcessor, List<Snapshot>, byte[]>;
            if (!isRedo)
            {
                var undoTuple = Tuple.Create(tuple.Item1, tuple.Item2, tuple.Item3);

                UndoCreate(doc, undoTuple);
                return;
            }

            var redoTuple = Tuple.Create(tuple.Item4, tuple.Item5, tuple.Item3);

            UndoCreate(doc, redoTuple);
        }

        /// <summary>
        /// Rejects a point whose coordinate matches an existing separator exactly: Y when the
        /// center is vertical, X otherwise. Because the comparison is exact on doubles, 10.0
        /// against 10.0001 passes. It prints a message and returns false on the first clash, and
        /// returns true when there are no separators.
        /// </summary>
        public static bool CheckSeparator(AoEGradeCenter areaGradeCenter, Point3d point)
        {
            foreach (var center in areaGradeCenter.GetSeparatorCenters())
            {
                if (areaGradeCenter.IsVertical)
                {
                    if (center.Position.Y == point.Y)
                    {
                        var message = I18n.Tr("Centers must be chosen with different y coordinates");
                        RhinoApp.WriteLine(message);
                        return false;
                    }
                }
                if (!areaGradeCenter.IsVertical)
                {
                    if (center.Position.X == point.X)
                    {
                        var message = I18n.Tr("Centers must be chosen with different x coordinates");
                        RhinoApp.WriteLine(message);
                        return false;
                    }
                }

            }
            return true;
        }
    }
}
