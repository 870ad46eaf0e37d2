/*
 * Sets where cutting starts on the boundaries of pattern parts, either through a dialog or, when
 * not interactive, by naming parts and picking two points on each of their boundaries. The command
 * stops early when the document has no pattern parts. Each changed boundary gets an undo snapshot
 * taken before the change and a redo snapshot taken after it. A cancelled dialog restores its
 * snapshots, and chain thickness is set to 0 while the dialog is open, then put back.
 */
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using IxdeTo.Parts;
using FenreRio.UX;
using Rhino;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Collections.Generic;
using Command = Rhino.Commands.Command;

namespace FenreRio
{
    public class SetStartCuttingPoint : NodeEditCommand
    {
        public SetStartCuttingPoint()
        {
            _instance = this;
        }

        public static SetStartCuttingPoint Instance => _instance;

        static SetStartCuttingPoint _instance;

        public override string EnglishName => "J_SetStartCuttingPoint";

        protected override string CommandContextHelpUrl => IxdeTo.Utility.DocPath + "\\Utility\\chainutils.html#start_cut";

        protected internal override Result Exec(RhinoDoc doc, RunMode mode)
        {
            PartManager partMan = PartManager.AcquireFromDoc(doc);
            List<PatternPart> parts = partMan.GetPatternParts();
            if (parts.Count == 0)
            {
                RhinoApp.WriteLine(I18n.Tr("No pattern parts in this document"));
                return Result.Cancel;
            }

            if (mode == RunMode.Interactive)
            {
                // The old thickness is kept so it can be restored on both the cancel and the
                // accept path.
                int oldThickness = NodeSettings.ChainThickness;
                NodeSettings.SetNumber(NodeSettings.ChainThicknessKey, 0);
                using (StartCuttingPointDialog dialog = new StartCuttingPointDialog(doc, parts))
                {
                    var result = EtoUtils.ShowSemiModalEto(dialog, doc, Rhino.UI.RhinoEtoApp.MainWindow);
                    // The dialog's snapshots become the undo set; on cancel they are restored
                    // here, so the boundaries go back to their state before the dialog.
                    UndoSnapshot = dialog.Snapshots;
                    if (!result)
                    {
                        NodeSettings.SetNumber(NodeSettings.ChainThicknessKey, oldThickness);
                        if (UndoSnapshot is not null)
                        {
                            foreach (var s in UndoSnapshot)
                            {
                                s.Restore();
                            }
                        }
                        return Result.Cancel;
                    }

                    // After the dialog is accepted, each snapshotted node is captured again in its
                    // new state so that redo can reapply the edit.
                    foreach (var s in UndoSnapshot)
                    {
                        PatternNode node = s.Node;
                        RedoSnapshot.Add(Snapshot.Create(node));
                    }
                }
                NodeSettings.SetNumber(NodeSettings.ChainThicknessKey, oldThickness);
            }
            else
            {
                bool cont = true;
                // Keeps asking for part names until the string prompt is cancelled; names that
                // don't resolve to a pattern part just ask again.
                while (cont)
                {
                    PatternPart part;
                    using (var go = new GetString())
                    {
                        go.SetCommandPrompt("Insert the names of the parts to set cutting point");
                        if (go.Get() == GetResult.Cancel)
                        {
                            cont = false;
                            continue;
                        }

                        var name = go.StringResult();
                        part = partMan.Get(name) as PatternPart;
                        if (part is null)
                            continue;
                    }

                    foreach (BoundaryNode boundary in part.GetBoundaries())
                    {
                        using (var go = new GetPoint())
                        {
                            go.SetCommandPrompt("Set start cutting point for boundaries in " + part.Name + " part");
                            go.AcceptNothing(true);
                            // Constraining to the boundary's cached curve keeps both picked points
                            // on that boundary.
                            go.Constrain(boundary.GetCachedCurve( ""), true);

                            Point3d[] cuttingPt = new Point3d[2];
                            bool skip = false;

                            // Two points are asked for each boundary; Cancel skips the boundary
                            // without changing it, and a point is stored only on a Point result.
                            for (int i = 0; i < 2; i++)
                            {
                                GetResult get = go.Get();
                                if (get == GetResult.Cancel)
                                {
                                    skip = true;
                                    break;
                                }
                                if (get == GetResult.Point)
                                    cuttingPt[i] = go.Point();
                            }
                            if (skip)
                                continue;

                            // The undo snapshot is taken only the first time a boundary is edited,
                            // so undo returns to the state before the command even if the same
                            // boundary is set again in a later loop.
                            if (UndoSnapshot.Find(x => x.Node == boundary) is null)
                                UndoSnapshot.Add(Snapshot.Create(boundary));
                            boundary.SetCuttingInfo(cuttingPt[0], cuttingPt[1], 20d);
                            // The boundary is evaluated before the redo snapshot below is created.
                            boundary.EvaluateNode("");

                            // Any earlier redo snapshot of this boundary is replaced, so redo
                            // holds only its latest state.
                            Snapshot redo = RedoSnapshot.Find(x => x.Node == boundary);
                            if (redo is not null)
                                RedoSnapshot.Remove(redo);
                            RedoSnapshot.Add(Snapshot.Create(boundary));
                        }
                    }
                }
            }

            return Result.Success;
        }
    }
}
