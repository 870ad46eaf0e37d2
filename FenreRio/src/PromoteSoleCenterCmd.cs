/*
 * Turns one grading center into the document's sole center, or places a new center and promotes
 * it, and makes the change undoable. Exec refuses when a sole center already exists, then calls
 * ChoseOrCreateCenter. That method measures the lower boundaries, lets the user pick a point,
 * adjusts the center through a dialog or defaults, and asks the processor to promote it. The whole
 * processor state is written to byte buffers before and after the change, and node snapshots plus
 * the assigned curves' anchor rules are kept in an UndoRedoData. UndoRedo reads one buffer back,
 * restores the matching snapshots and swaps the center name in each stored anchor rule.
 */
using System.Collections.Generic;
using System.IO;
using IxdeTo;
using IxdeTo.Grade;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.UI;

namespace FenreRio
{
    [System.Runtime.InteropServices.Guid("172ec8da-f99d-4874-9eeb-1de60bd5c228")]
    public class PromoteSoleCenterCmd : GenericGradeCommand
    {
        ///<summary>The only instance of this command.</summary>
        private static PromoteSoleCenterCmd _instance;
        
        public PromoteSoleCenterCmd()
        {
            // Each construction overwrites the static reference, so Instance returns the most
            // recently built command object.
            _instance = this;
        }
        
        ///<summary>The only instance of the PromoteSoleCenterCmd command.</summary>
        public static PromoteSoleCenterCmd Instance
        {
            get { return _instance; }
        }

        /// <inheritdoc />
        public override string EnglishName
        {
            get { return "J_PromoteSoleCenter"; }
        }

        /// <inheritdoc />
        protected override string CommandContextHelpUrl
        {
            get { return Path.Combine(Utility.DocPath, "Grade", "gradeutils.html#promote"); }
        }

        /// <summary>
        /// Carries everything UndoRedo needs for one promotion: the processor, the curves whose
        /// anchor rules pointed at the center, serialized processor state from before and after,
        /// the center's name before and after, and node snapshots for undo and redo. All parameters
        /// default to null, so ChoseOrCreateCenter can start with an empty instance and fill it
        /// only on success.
        /// </summary>
        public class UndoRedoData
        {
            public GradeProcessor Processor;
            public Dictionary<BaseCurveNode, GradeAnchorRule> CurveRules;
            public byte[] OldMemory;
            public byte[] NewMemory;
            public string OldName;
            public string NewName;
            /// <summary>
            /// UndoSnapshot is empty when a new center was created or an intersection center was
            /// replaced; RedoSnapshot holds the promoted point node.
            /// </summary>
            public List<Snapshot> UndoSnapshot;
            public List<Snapshot> RedoSnapshot;

            public UndoRedoData(GradeProcessor proc = null, Dictionary<BaseCurveNode, GradeAnchorRule> curveRules = null,
                                byte[] oldMem = null, byte[] newMem = null, string oldName = null, string newName = null,
                                List<Snapshot> undo = null, List<Snapshot> redo = null)
            {
                Processor = proc;
                CurveRules = curveRules;
                OldMemory = oldMem;
                NewMemory = newMem;
                OldName = oldName;
                NewName = newName;
                UndoSnapshot = undo;
                RedoSnapshot = redo;
            }
        }

        ///<returns>command result</returns>
        protected internal override Result Exec(RhinoDoc doc, RunMode mode)
        {
            GradeProcessor processor = GradeProcessor.FromDoc(doc);
            // Only one sole center is allowed, so a second promotion fails before any state is
            // captured.
            if (processor.SoleCenter != null)
            {
                RhinoApp.WriteLine(I18n.Tr("A sole grading center exists already!"));
                return Result.Failure;
            }

            // Passing false for creating means an existing center is picked; undo is registered
            // only when the whole promotion succeeded.
            if (ChoseOrCreateCenter(doc, mode, processor, false, out UndoRedoData urdd))
            {
                RegisterUndo(doc, "Promote sole center", urdd);
                return Result.Success;
            }
            return Result.Failure;
        }

        protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
        {
            base.UndoRedo(isRedo, doc, tag);
            UndoRedoData urdd = tag as UndoRedoData;
            GradeProcessor processor = urdd.Processor;
            Dictionary<BaseCurveNode, GradeAnchorRule> curveRules = urdd.CurveRules;
            byte[] oldMemory = urdd.OldMemory;
            byte[] newMemory = urdd.NewMemory;
            string oldName = urdd.OldName;
            string newName = urdd.NewName;
            List<Snapshot> undoSnapshot = urdd.UndoSnapshot;
            List<Snapshot> redoSnapshot = urdd.RedoSnapshot;
            // Undo reloads the state serialized before the promotion, then restores node
            // snapshots.
            if (!isRedo)
            {
                using (PatternReader reader = PatternReader.FromMemory(oldMemory))
                {
                    processor.Read(reader, true, false);
                }
                for (int i = 0; i < undoSnapshot.Count; i++)
                {
                    undoSnapshot[i].Restore();
                    if (undoSnapshot[i].Node != null)
                    {
                        // After restoring, each entry is replaced with a fresh snapshot of the
                        // same node, or of the document and grade center when it has no node, so
                        // the list holds the state just restored for a later cycle.
                        undoSnapshot[i] = Snapshot.Create(undoSnapshot[i].Node);
                    }
                    else
                    {
                        undoSnapshot[i] = Snapshot.Create(doc, undoSnapshot[i].GradeCenter);
                    }
                }
                // Points every stored anchor rule back from the promoted name to the name the
                // center had before.
                foreach (var kv in curveRules)
                {
                    kv.Value.ReplaceCenter(newName, oldName);
                }
            }
            else
            {
                // Redo reloads the state serialized right after the promotion.
                using (PatternReader reader = PatternReader.FromMemory(newMemory))
                {
                    processor.Read(reader, true, false);
                }
                for (int i = 0; i < redoSnapshot.Count; i++)
                {
                    redoSnapshot[i].Restore();
                    // Redo snapshots are always recreated from their node, since
                    // ChoseOrCreateCenter builds this list only from the promoted point node.
                    redoSnapshot[i] = Snapshot.Create(redoSnapshot[i].Node);
                }
                foreach (var kv in curveRules)
                {
                    kv.Value.ReplaceCenter(oldName, newName);
                }
            }
            UX.GradeTablePanel.Refresh();
        }

        /// <summary>
        /// Runs the interactive part of a promotion and fills undoRedoData on success. It returns
        /// false on any cancel or failure, leaving undoRedoData as an empty instance. With creating
        /// true, a fresh center is placed at the picked point instead of an existing one being
        /// picked.
        /// </summary>
        public bool ChoseOrCreateCenter(RhinoDoc doc, RunMode mode, GradeProcessor processor, bool creating, out UndoRedoData undoRedoData)
        {
            undoRedoData = new UndoRedoData();
            // Union of the bounding boxes of all active lower boundaries (IsUpper false); it stays
            // null when there are none, which aborts the promotion.
            BoundingBox? boundary = null;
            foreach (BoundaryNode b in NodeRegistry.GetAllActive<BoundaryNode>(doc))
            {
                if (b.IsUpper == false)
                {
                    Curve curve = b.GetCachedCurve();
                    if (boundary == null) boundary = curve.GetBoundingBox(true);
                    else boundary = MathHelper.Union(boundary.Value, curve.GetBoundingBox(true));
                }
            }
            if (boundary == null)
            {
                RhinoApp.WriteLine(I18n.Tr("There are no object assigned to the sole"));
                return false;
            }
            GradeCenter center = null;
            
            // Snap points and center display are switched on here, and every exit path below
            // switches them back off.
            ToggleSnapPoint(true);
            CenterHideShowRedraw(doc, true);
            // Serializes the processor into a fixed 102,400-byte buffer before anything changes;
            // undo reads it back.
            byte[] oldMemory = new byte[1024 * 100];
            using (var writer = PatternWriter.FromMemory(oldMemory))
            {
                processor.Write(writer);
            }
            using (GetPoint gp = new GetPoint())
            {
                // Each existing center becomes a snap point, so the pick can land exactly on it.
                foreach (GradeCenter existCenter in processor.Centers)
                {
                    gp.AddSnapPoint(existCenter.Position);
                }
                if (creating) gp.SetCommandPrompt(I18n.Tr("Please select the position where you want to place the sole center"));
                else gp.SetCommandPrompt(I18n.Tr("Please select the point to promote to sole center"));
                
                var getpointResult = gp.Get();
                if (getpointResult != Rhino.Input.GetResult.Point)
                {
                    ToggleSnapPoint(false);
                    CenterHideShowRedraw(doc, false);
                    return false;
                }
                if (creating)
                {
                    // A new center takes the next free name and the table's upper increase as its
                    // X/Y increment.
                    center = GradeCenter.Create(processor.GetNextCenterName(), gp.Point(), doc);
                    center.Increment = new Point2d(processor.Table.UpperIncrease.X, processor.Table.UpperIncrease.Y);
                }
                else
                {
                    // Looks up the existing center at the picked point; a miss yields null and
                    // ends the promotion below.
                    center = processor.GetCenter(gp.Point(), true);
                }
            }
            ToggleSnapPoint(false);
            if (center == null)
            {
                CenterHideShowRedraw(doc, false);
                return false;
            }
            // The upper center cannot become the sole center.
            if (center.Name == GradeCenter.UpperCenterName)
            {
                RhinoApp.WriteLine(I18n.Tr("Promoting an upper center to sole center is impossible"));
                CenterHideShowRedraw(doc, false);
                return false;
            }

            // Kept before any change so that undo can map the anchor rules back to this name.
            string oldName = center.Name;
            List<Snapshot> undoList = new List<Snapshot>();
            GradeCenter newCenter = null;
            GradePointNode newNode;
            Dictionary<BaseCurveNode, GradeAnchorRule> curveRules = new Dictionary<BaseCurveNode, GradeAnchorRule>();
            // Remembers each curve assigned to the center with its current anchor rule; the rules
            // are reassigned if the center is replaced, and renamed on undo and redo.
            foreach (BaseCurveNode n in processor.GetAssignedCurve(center.Name, false))
            {
                curveRules.Add(n, n.AnchorRule);
            }
            // Width and depth of the lower boundary box, used as the default sample size
            // dimension; e.g. a box from (0,0) to (260,100) gives (260,100).
            Point2d boundaryDim = new Point2d(boundary.Value.Diagonal.X, boundary.Value.Diagonal.Y);
            // Interactive runs let the user edit the center in a dialog seeded with that size, and
            // closing it without confirming cancels. Scripted runs take the boundary size as is.
            if (mode == RunMode.Interactive)
            {
                using (PromoteSoleDialog dlg = new PromoteSoleDialog(doc, center, boundaryDim))
                {
                    if (!EtoUtils.ShowSemiModalEto(dlg, doc, null))
                    {
                        CenterHideShowRedraw(doc, false);
                        return false;
                    }
                }
            }
            else
            {
                center.SampleSizeDimension = boundaryDim;
            }
            // An intersection center is removed and replaced by a plain center with the same name,
            // position, sample size and increment. The remembered anchor rules are then assigned
            // again to their curves.
            if (center is IntersectionGradeCenter)
            {
                processor.RemoveCenter(center.Name);
                newCenter = GradeCenter.Create(center.Name, center.Position, doc);
                newCenter.SampleSizeDimension = center.SampleSizeDimension;
                newCenter.Increment = center.Increment;
                foreach (var kv in curveRules)
                {
                    BaseCurveNode node = kv.Key;
                    GradeAnchorRule rule = kv.Value;
                    node.AssignGradeAnchorRule(processor, rule);
                }

                newNode = NodeRegistry.Get(doc, newCenter.PointId) as GradePointNode;
            }
            else
            {
                newCenter = center;
                newNode = NodeRegistry.Get(doc, center.PointId) as GradePointNode;
                // For an existing plain center, the point node's state is snapshotted before
                // promotion so undo can restore it; a freshly created center gets no undo
                // snapshot.
                if (!creating)
                {
                    undoList.Add(Snapshot.Create(newNode)); 
                }
            }
            // The processor performs the promotion itself; a refusal is reported and returns
            // false.
            if (processor.PromoteCenter(newCenter, newNode) == false)
            {
                RhinoApp.WriteLine(I18n.Tr("Cannot promote center to sole center"));
                CenterHideShowRedraw(doc, false);
                return false;
            }
            // Renames the point's Rhino object to the sole center name and re-evaluates the node,
            // so the document reflects the promotion before the redo snapshot and the second
            // serialization are taken.
            RhinoObject pointObject = Utility.FindObject(doc, newNode.RhinoId);
            pointObject.Attributes.Name = GradeCenter.SoleCenterName;
            pointObject.CommitChanges();
            newNode.EvaluateNode();
            List<Snapshot> redoList = new List<Snapshot>() { Snapshot.Create(newNode) };
            // Serializes the promoted state into a second buffer of the same size for redo.
            byte[] newMemory = new byte[1024 * 100];
            using (var writer = PatternWriter.FromMemory(newMemory))
            {
                processor.Write(writer);
            }

            // newCenter.Name is the center's name as it stands after promotion; UndoRedo swaps it
            // with oldName in the stored rules.
            undoRedoData = new UndoRedoData(processor, curveRules, oldMemory, newMemory, oldName, newCenter.Name,
                                            undoList, redoList);

            UX.GradeTablePanel.Refresh();
            CenterHideShowRedraw(doc, false);
            return true;
        }
    }
}
