/*
 * Lets the user select curves, optionally work on blue copies of them, mark some of their grips as
 * fixed, and then rotate every other grip about a picked center, repeating as often as wanted,
 * with each curve rebuilt from its grips. SafeRun runs the steps in order: pick curves, back up or
 * copy them, register grips and take a first grip snapshot, collect locked locations, run the
 * Rotate loop, and finally restore or keep the result. The fields hold the state that these steps
 * share. Rotate, GetPoint and ApplyRotationStep each push a grip snapshot per curve, which the
 * Undo option pops. SpringConduit draws the locked locations and the rotation centers while the
 * command runs.
 */
using IxdeTo;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FenreRio
{
    /// <summary>
    /// ScriptRunner style lets the command be started from scripts and macros; the non-interactive
    /// branch of GetLockedGrips reads locked points as text for that case.
    /// </summary>
    [CommandStyle(Style.ScriptRunner)]
    public class SpringLikeCrispinCmd : ExceptionSafeCommand
    {
        /// <summary>
        /// Curves being edited; after the copy answer these are the copies, so every later step
        /// works on whichever objects hold the result.
        /// </summary>
        private List<CurveObject> m_curveObjs = new List<CurveObject>();

        /// <summary>
        /// Locked grips are stored by location rather than by grip id, and are always compared with
        /// a 0.01 tolerance through IsLocked or ToggleLockedGrip, not by set lookup.
        /// </summary>
        private HashSet<Point3d> m_lockedGripLocations = new HashSet<Point3d>();

        /// <summary>
        /// Curve geometry per object id, put back by FinalizeCommand when the command is cancelled
        /// and checked before an undo replaces a curve.
        /// </summary>
        private Dictionary<Guid, Curve> m_backupCurves = new Dictionary<Guid, Curve>();

        /// <summary>
        /// Per-curve stack of grip positions; SafeRun pushes the starting state and every applied
        /// rotation pushes the state before it, so an undo at step 0 pops back one rotation.
        /// </summary>
        private Dictionary<Guid, Stack<List<Point3d>>> m_gripSnapshots = new Dictionary<Guid, Stack<List<Point3d>>>();

        /// <summary>
        /// Key under which the AddRotationCenters choice is kept in the command's persistent
        /// settings, so it carries over between runs.
        /// </summary>
        private const string AddRotationCentersKey = "add-rot-centers-key";

        /// <summary>
        /// True when the user chose to copy, telling FinalizeCommand to delete the copies on cancel
        /// instead of leaving them.
        /// </summary>
        private bool m_copied = false;

        private static SpringLikeCrispinCmd _instance;

        /// <summary>
        /// Each construction overwrites the static field, so Instance returns the most recently
        /// built command object.
        /// </summary>
        public SpringLikeCrispinCmd()
        {
            _instance = this;
        }

        ///<summary>The only instance of the PluginCommand command.</summary>
        public static SpringLikeCrispinCmd Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "J_Spring"; }
        }

        protected override Rhino.Commands.Result SafeRun(RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            // Grips left on from other work would be pickable as locked grips and would clutter
            // the preview, so all are turned off first.
            DisableAllGrips(doc);
        
            // The fields persist between runs of the same command object, so every run starts by
            // emptying them.
            m_gripSnapshots.Clear();
            m_lockedGripLocations.Clear();
            m_backupCurves.Clear();
            m_copied = false;

            // Null means the selection ended without objects (cancel, Enter or error), and the
            // command does nothing.
            m_curveObjs = GetCurves(doc, mode);
            if (m_curveObjs == null)
                return Rhino.Commands.Result.Nothing;

            // Remembers each selected curve's geometry under its id so a cancel can put it back.
            foreach (var curveObj in m_curveObjs)
            {
                if (curveObj.Geometry is Curve curve)
                {
                    if (m_backupCurves.ContainsKey(curveObj.Id))
                        m_backupCurves[curveObj.Id] = curve;
                    else
                        m_backupCurves.Add(curveObj.Id, curve);
                }
            }

            doc.Objects.UnselectAll();
            var message = IxdeTo.I18n.Tr("Do you want to copy the curves?");
            ShowMessageResult resp = Dialogs.ShowMessage(message, IxdeTo.I18n.Tr("Spring curve"), ShowMessageButton.YesNoCancel, ShowMessageIcon.Question);
            // Yes works on blue copies, No edits the originals in place, and Cancel stops before
            // anything has changed.
            if (resp == ShowMessageResult.Yes)
            {
                m_copied = true;
                // With copies, the originals are never touched, so only the new objects need a
                // backup.
                m_backupCurves.Clear();

                for (int i = 0; i < m_curveObjs.Count; i++)
                {
                    // Copies come from the selected objects' geometry, and each entry of
                    // m_curveObjs is swapped for its copy so that later steps never edit the
                    // original.
                    var guid = doc.Objects.Add(m_curveObjs[i].CurveGeometry);
                    if (doc.Objects.FindId(guid) is CurveObject newObj)
                    {
                        newObj.Attributes.ColorSource = ObjectColorSource.ColorFromObject;
                        newObj.Attributes.ObjectColor = System.Drawing.Color.Blue;
                        newObj.CommitChanges();

                        m_curveObjs[i] = newObj;

                        if (newObj.Geometry is Curve curve)
                        {
                            if (m_backupCurves.ContainsKey(newObj.Id))
                                m_backupCurves[newObj.Id] = curve;
                            else
                                m_backupCurves.Add(newObj.Id, curve);
                        }
                    }
                }

            }
            else if (resp == ShowMessageResult.Cancel)
                return Result.Cancel;

            // Grips must be registered before SaveOldGripsLocation reads them, and this first
            // snapshot is the state that an undo at step 0 finally returns to.
            foreach (var curveObj in m_curveObjs)
            {
                BaseCurveGripContainer.RegisterGrips(curveObj);
                SaveOldGripsLocation(curveObj);
            }

            doc.Views.Redraw();
            // Disposing the conduit only sets Enabled to false, so the locked-point and center
            // drawing ends when this block is left, after FinalizeCommand.
            using (var gripConduit = new SpringConduit(doc))
            {
                gripConduit.Enabled = true;
                // Starts from the stored setting; the AddRotationCenters option in GetPoint can
                // change it later.
                gripConduit.ShowRotationCenters = Settings.GetBool(AddRotationCentersKey, false);

                GetLockedGrips(doc, mode, m_curveObjs, gripConduit);
                doc.Views.Redraw();

                // Rotate only returns Cancel or Success, and only Cancel makes FinalizeCommand
                // roll the curves back.
                var result = Rotate(doc, gripConduit);
                FinalizeCommand(doc, gripConduit, result == Result.Cancel);
                return result;
            }

        }

        /// <summary>
        /// Restore the curves if requested, add the rotation centers as point objects and turn the grips off
        /// </summary>
        /// <param name="doc">The rhino document where changes will occur</param>
        /// <param name="conduit">A class where the locked grip locations will be drawn</param>
        private void FinalizeCommand(RhinoDoc doc, SpringConduit conduit, bool restore)
        {
            // On cancel, each backed-up id gets its stored geometry again; with copies the backups
            // belong to the copies, which are then deleted.
            if (restore)
            {
                foreach (var pair in m_backupCurves)
                {
                    doc.Objects.Replace(pair.Key, pair.Value);
                }
                if (m_copied)
                {
                    foreach(var curveObj in m_curveObjs)
                    {
                        doc.Objects.Delete(curveObj.Id, true);
                    }
                }
            }
            // The centers are added as points even on cancel when the option is on, one point per
            // center still on the stack.
            if (conduit.ShowRotationCenters)
            {
                doc.Objects.AddPoints(conduit.RotationCenters);
            }

            doc.Objects.UnselectAll();
            // Grips go off last and the curves are reselected, so the command leaves the edited
            // (or restored) curves selected.
            DisableAllGrips(doc);

            foreach (var curveObj in m_curveObjs)
                doc.Objects.Select(curveObj.Id);
        }


        /// <summary>
        /// Records each grip's OriginalLocation in grip index order; the undo code in GetPoint
        /// relies on this order to put position i back on grip i.
        /// </summary>
        private void SaveOldGripsLocation(CurveObject crvObj)
        {
            var grips = BaseCurveGripContainer.GetContainer(crvObj.Id);

            var oldGriplocations = new List<Point3d>();
            for (int i = 0; i < grips.GripCount; i++)
            {
                oldGriplocations.Add(grips.Grip(i).OriginalLocation);
            }

            // Creates the stack on first use for a curve, so SafeRun and ApplyRotationStep can
            // both just push.
            if (!m_gripSnapshots.ContainsKey(crvObj.Id))
            {
                m_gripSnapshots.Add(crvObj.Id, new Stack<List<Point3d>>());
            }
            m_gripSnapshots[crvObj.Id].Push(oldGriplocations);
        }

        /// <summary>
        /// Returns the picked curve objects, or null when no objects came back.
        /// </summary>
        private List<CurveObject> GetCurves(RhinoDoc doc, RunMode mode)
        {
            var optCopy = new OptionToggle(true, "No", "Yes");

            using (var go = new CustomGetObject(doc, mode))
            {
                go.SetCommandPrompt(I18n.Tr("Select the curves to spring"));

                // Minimum 1 and maximum 0 means one or more objects; an Option result just asks
                // again.
                var getResult = go.GetMultiple(1, 0);
                while (getResult == GetResult.Option)
                {
                    getResult = go.GetMultiple(1, 0);
                }

                if (getResult != GetResult.Object)
                    return null;

                return go.ObjectList;
            }
        }


        /// <summary>
        /// Fills m_lockedGripLocations and the conduit's points, either from picked grips or, when
        /// not interactive, from typed coordinates.
        /// </summary>
        private void GetLockedGrips(RhinoDoc doc, RunMode mode, List<CurveObject> curves, SpringConduit conduit)
        {
            // In interactive mode a single grip pick decides the locked set; ending it without
            // objects leaves nothing locked.
            if (mode == RunMode.Interactive)
            {
                using (var go = new GetObject())
                {
                    go.GeometryFilter = ObjectType.Grip;
                    go.SetCommandPrompt(I18n.Tr("Select which points should not move"));
                    if (go.GetMultiple(1, 0) != GetResult.Object)
                        return;

                    for (int i = 0; i < go.ObjectCount; i++)
                    {
                        var gripObj = go.Object(i).Object() as GripObject;
                        m_lockedGripLocations.Add(gripObj.CurrentLocation);
                        conduit.Points.Add(gripObj.CurrentLocation);
                    }
                }
            }
            else
            {
                // Script mode reads lines until Enter (Nothing) or Cancel; each string may hold
                // several points, and any non-string result simply asks again.
                using (var gr = new GetString())
                {
                    gr.AcceptNothing(true);
                    var getResult = gr.Get();
                    while (getResult != GetResult.Nothing && getResult != GetResult.Cancel)
                    {
                        if (getResult != GetResult.String)
                        {
                            getResult = gr.Get();
                            continue;
                        }

                        // Points are separated by '|' and coordinates by ',', parsed with the
                        // invariant culture so '.' is always the decimal mark: "1.5,2|3,4,5" gives
                        // (1.5,2,0) and (3,4,5).
                        string[] points = gr.StringResult().Split('|');
                        foreach (var pointStr in points)
                        {
                            // Entries with fewer than two numbers are skipped; Z is read only when
                            // there are exactly three parts, so "1,2,3,4" gives (1,2,0).
                            var strs = pointStr.Split(',');
                            if (strs.Length >= 2 &&
                                double.TryParse(strs[0],
                                NumberStyles.Number,
                                CultureInfo.InvariantCulture,
                                out double x) &&
                                double.TryParse(strs[1],
                                NumberStyles.Number,
                                CultureInfo.InvariantCulture,
                                out double y))
                            {
                                Point3d pnt = new Point3d(x, y, 0);
                                if (strs.Length == 3 && double.TryParse(strs[2],
                                    NumberStyles.Number,
                                    CultureInfo.InvariantCulture,
                                    out double z))
                                {
                                    pnt.Z = z;
                                }

                                m_lockedGripLocations.Add(pnt);
                                conduit.Points.Add(pnt);
                            }
                        }

                        // Force visibility of locked grips as if they are selected
                        foreach (var curveObj in curves)
                        {
                            // Grips within 0.01 of any locked location are selected, which covers
                            // typed points that only roughly match a grip.
                            var grips = curveObj.GetGrips();
                            foreach (var grip in grips)
                            {
                                if (IsLocked(grip))
                                {
                                    doc.Objects.Select(grip.Id);
                                }
                            }
                        }

                        getResult = gr.Get();
                    }
                }
            }
        }

        /// <summary>
        /// Get the three points for rotating the profile:<br/>
        /// <br/>1. Point to rotate around.<br/>
        /// 2. Start of the rotation arc.<br/>
        /// 3. End of the rotation arc; the unlocked grips are rotated around the first point<br/>
        /// </summary>
        private Result Rotate(RhinoDoc doc, SpringConduit conduit)
        {
            // Holds the center, start point and end point; GetPoint writes them by step index and
            // they stay filled between rounds.
            Point3d[] points =
            {
                Point3d.Unset, Point3d.Unset,
                Point3d.Unset
            };

            // GetPoint moves i through the ref argument: forward after a point, back on Undo, and
            // from 2 to 0 after the third point, so the loop only ends by Enter at step 0 or by
            // Cancel.
            for (int i = 0; i < 3;)
            {
                switch (i)
                {
                case 0:
                    // Enter at the center prompt finishes the command; NoResult, Undo and option
                    // results leave i as GetPoint set it and the prompt repeats.
                    var resultGetPoint = GetPoint(doc, ref i, points, conduit);
                    if (resultGetPoint == GetResult.Nothing)
                        i = 3;

                    if (resultGetPoint == GetResult.Cancel)
                        return Result.Cancel;

                    break;
                // Enter at the start-point prompt returns Nothing without changing the step, so
                // the same prompt just comes back.
                case 1:
                    if (GetPoint(doc, ref i, points, conduit) == GetResult.Cancel)
                        return Result.Cancel;

                    break;
                case 2:
                    // Only a picked end point applies the rotation; by then GetPoint has already
                    // reset i to 0, while points still holds all three values.
                    var result = GetPoint(doc, ref i, points, conduit);
                    if (result == GetResult.Cancel)
                        return Result.Cancel;

                    if (result == GetResult.Point)
                        ApplyRotationStep(doc, points);
                    break;
                }
            }

            return Result.Success;
        }

        /// <summary>
        /// Preview for the current step: step 1 shows the radius circle and line, step 2 the arc
        /// swept so far and the rotated grips, and every step redraws each curve rebuilt from its
        /// grips.
        /// </summary>
        private void DrawRotatePreview(RhinoDoc doc, GetPointDrawEventArgs args, Point3d[] points, int step)
        {
            Transform trans = Transform.Identity;

            switch (step)
            {
            case 1:
                // The circle's radius follows the cursor, showing how far the start point will lie
                // from the center.
                var dist = points[0].DistanceTo(args.CurrentPoint);
                args.Display.DrawCircle(new Circle(points[0], dist), System.Drawing.Color.Blue, IxdeTo.Utility.ScalePixels(1));
                args.Display.DrawLine(points[0], args.CurrentPoint, System.Drawing.Color.Blue, IxdeTo.Utility.ScalePixels(1));
                break;
            case 2:
                // Angle measured in the world XY plane from center-to-start to center-to-cursor;
                // the grips use this same value, so the preview matches ApplyRotationStep for that
                // cursor.
                var angle2 = Vector3d.VectorAngle(points[1] - points[0], args.CurrentPoint - points[0], Plane.WorldXY);
                var dist1 = points[1].DistanceTo(points[0]);
                var circle = new Circle(points[0], dist1);
                // The arc starts on the circle's X axis, so rotating it back by the start
                // direction's angle from world X makes it begin at the start point: with start
                // direction along Y, the arc is turned by 90 degrees.
                var angle3 = Vector3d.VectorAngle(points[1] - points[0], new Vector3d(1, 0, 0), Plane.WorldXY);
                var arc = new Arc(circle, angle2);
                arc.Transform(Transform.Rotation(-angle3, new Vector3d(0, 0, 1), points[0]));
                args.Display.DrawArc(arc, System.Drawing.Color.Blue, IxdeTo.Utility.ScalePixels(1));
                args.Display.DrawLine(points[0], points[1], System.Drawing.Color.Blue, IxdeTo.Utility.ScalePixels(1));
                args.Display.DrawLine(points[0], args.CurrentPoint, System.Drawing.Color.Blue, IxdeTo.Utility.ScalePixels(1));

                // Rotation about a Z-parallel axis through the center; in steps 0 and 1 the
                // transform stays identity and the grips are shown where they are.
                trans = Transform.Rotation(angle2, points[0]);

                break;
            }

            var id = Guid.Empty;
            foreach (var curveObj in m_curveObjs)
            {
                id = curveObj.Id;
                var downsampleCurve = doc.Objects.Find(id) as CurveObject;
                var grips = BaseCurveGripContainer.GetContainer(id);
                for (int i = 0; i < grips.GripCount; i++)
                {
                    if (grips.Grip(i) is BaseCurveGrip grip)
                    {
                        var point = grip.OriginalLocation;

                        // Each frame starts from OriginalLocation, so the preview rotation never
                        // builds up from frame to frame; locked grips stay put.
                        if (!IsLocked(grip) && !trans.IsIdentity)
                            point.Transform(trans);

                        grip.CurrentLocation = point;
                        grip.Draw(args.Display, System.Drawing.Color.Green);
                    }
                }
                // Builds a curve from the grips' current locations so the preview shows the shape
                // that committing would give.
                var curve = grips.NewCurve();

                args.Display.DrawCurve(curve, System.Drawing.Color.Green, IxdeTo.Utility.ScalePixels(1));
            }
        }

        /// <summary>
        /// Rotates every unlocked grip of every curve by the angle from points[1] to points[2]
        /// about points[0], then rebuilds each curve from its grips; example: center (0,0,0), start
        /// (1,0,0), end (0,1,0) gives 90 degrees and moves a grip at (2,0,0) to (0,2,0).
        /// </summary>
        private void ApplyRotationStep(RhinoDoc doc, Point3d[] points)
        {
            var angle = Vector3d.VectorAngle(points[1] - points[0], points[2] - points[0], Plane.WorldXY);

            var trans = Transform.Rotation(angle, points[0]);

            foreach (var curveObj in m_curveObjs)
            {
                // The snapshot has to be taken before any grip moves, so that an undo returns to
                // exactly this state.
                SaveOldGripsLocation(curveObj);

                var grips = BaseCurveGripContainer.GetContainer(curveObj.Id);
                for (int i = 0; i < grips.GripCount; i++)
                {
                    var grip = grips.Grip(i) as BaseCurveGrip;
                    if (!IsLocked(grip))
                    {
                        grip.Move(trans);
                    }
                    // Locked grips are committed too, so every grip ends with a committed position
                    // before the curve is rebuilt.
                    grip.CommitChanges();
                }

                // GripUpdate writes the moved grips back into the document object, replacing the
                // curve with one rebuilt from them.
                var downsampleCurve = doc.Objects.Find(curveObj.Id);
                if (downsampleCurve is not null)
                {
                    downsampleCurve = doc.Objects.GripUpdate(downsampleCurve, true);
                }
            }

            doc.Views.Redraw();
        }

        /// <summary>
        /// Runs one point prompt for the given step; returns Point (step advanced), Undo (step
        /// lowered or a rotation undone), Nothing, Cancel, NoResult for handled options, or
        /// ToggleGrips' result.
        /// </summary>
        private GetResult GetPoint(RhinoDoc doc, ref int step, Point3d[] points, SpringConduit gripConduit)
        {
            using (var gp = new GetPoint())
            {
                gp.AcceptUndo(true);
                gp.AcceptNothing(true);

                // A ref parameter cannot be used inside an anonymous method, so the preview
                // captures a copy of the step as it was when the prompt opened.
                int localStep = step;
                gp.DynamicDraw += delegate (object s, GetPointDrawEventArgs e) { DrawRotatePreview(doc, e, points, localStep); };

                // The toggle is rebuilt from the stored setting on every prompt, so it always
                // shows the last chosen value.
                var cmdLine = new OptionToggle(Settings.GetBool(AddRotationCentersKey, false), "No", "Yes");
                var rotationCenterIdx = gp.AddOptionToggle("AddRotationCenters", ref cmdLine);

                // Stays -1 at steps 1 and 2, where the toggle option is not added, so the check
                // below does not match any option there.
                int togGripIndex = -1;
                switch (step)
                {
                case 0:
                    togGripIndex = gp.AddOption("ToggleLockedGrips");
                    gp.SetCommandPrompt(I18n.Tr("Pick rotation center"));
                    break;
                case 1:
                    gp.SetCommandPrompt(I18n.Tr("Pick first rotation point"));
                    break;
                case 2:
                    gp.SetCommandPrompt(I18n.Tr("Pick second rotation point"));
                    break;
                }

                // Get the point
                var result = gp.Get();
                if (result == GetResult.Cancel)
                    return GetResult.Cancel;

                if (result == GetResult.Nothing)
                    return GetResult.Nothing;

                // After toggling, a Nothing result (the grip pick ended with Enter) becomes
                // NoResult so the center prompt repeats; Cancel passes through and ends the
                // command.
                if (result == GetResult.Option && gp.OptionIndex() == togGripIndex)
                {
                    var newResult = ToggleGrips(doc, gripConduit);
                    if (newResult != GetResult.Nothing)
                        return newResult;

                    return GetResult.NoResult;
                }

                // The new choice is shown at once and stored; the result is then handled as
                // NoResult below, so the same prompt repeats.
                if (result == GetResult.Option && gp.OptionIndex() == rotationCenterIdx)
                {
                    gripConduit.ShowRotationCenters = cmdLine.CurrentValue;
                    Settings.SetBool(AddRotationCentersKey, cmdLine.CurrentValue);
                }

                // step backwards
                if (result == GetResult.Undo)
                {
                    // In the middle of a rotation, Undo just steps back one prompt; going back to
                    // step 0 also drops the center pushed when it was picked.
                    if (step > 0)
                    {
                        step--;
                        // At step 0 there is no rotation in progress, so Undo restores each curve
                        // from its latest snapshot, removes that snapshot and drops the last
                        // center.
                        if (step == 0 && gripConduit.RotationCenters.Count > 0)
                        {
                            gripConduit.RotationCenters.Pop();
                        }
                    }
                    else
                    {
                        foreach (var curveObj in m_curveObjs)
                        {

                            // Curves with an empty stack are skipped, so repeated undos past the
                            // first state change nothing.
                            if (m_gripSnapshots.ContainsKey(curveObj.Id) && m_gripSnapshots[curveObj.Id].Count > 0)
                            {
                                var lastGripSnapshot = m_gripSnapshots[curveObj.Id].Peek();
                                var grips = BaseCurveGripContainer.GetContainer(curveObj.Id);

                                for (int i = 0; i < grips.GripCount; i++)
                                {
                                    var grip = grips.Grip(i);
                                    // Both locations are set so that later previews, which start
                                    // from OriginalLocation, begin at the restored state.
                                    grip.OriginalLocation = lastGripSnapshot[i];
                                    grip.CurrentLocation = lastGripSnapshot[i];
                                    grip.CommitChanges();
                                }

                                // Update for source objects
                                var downsampleCurve = doc.Objects.Find(curveObj.Id);
                                if (downsampleCurve is not null)
                                {
                                    downsampleCurve = doc.Objects.GripUpdate(downsampleCurve, true);
                                }

                                // Any failure returns Undo before the snapshot is popped, so that
                                // curve's snapshot stays for another try.
                                if (downsampleCurve == null)
                                    return GetResult.Undo;

                                var updatedCurve = downsampleCurve as CurveObject;
                                updatedCurve.CommitChanges();

                                if (updatedCurve == null)
                                    return GetResult.Undo;


                                // Only curves recorded in m_backupCurves have their document
                                // geometry replaced.
                                if (!m_backupCurves.ContainsKey(updatedCurve.Id))
                                    return GetResult.Undo;

                                var newCurve = updatedCurve.Geometry as Curve;
                                // We replace the source curve to make sure all consequent commands will work with it and not the original
                                if (newCurve is null || !doc.Objects.Replace(updatedCurve.Id, newCurve))
                                    return GetResult.Undo;

                                // Popped only after the replace has succeeded.
                                m_gripSnapshots[curveObj.Id].Pop();
                            }
                        }

                        if (gripConduit.RotationCenters.Count > 0)
                        {
                            gripConduit.RotationCenters.Pop();
                        }

                        doc.Views.Redraw();
                    }

                    return GetResult.Undo;
                }

                // Any other result, such as the AddRotationCenters option, asks the caller to show
                // the same prompt again.
                if (result != GetResult.Point)
                    return GetResult.NoResult;

                points[step] = gp.Point();

                // Each picked center is pushed at step 0, which gives the conduit and
                // FinalizeCommand one center per rotation.
                if (step == 0)
                    gripConduit.RotationCenters.Push(gp.Point());

                // After the third point this wraps to 0, which starts the next rotation.
                step = (step + 1) % 3;
                return GetResult.Point;
            }
        }

        /// <summary>
        /// Lets the user pick grips whose locked state flips; returns Cancel, or the pick result
        /// after the flips.
        /// </summary>
        private GetResult ToggleGrips(RhinoDoc doc, SpringConduit gripConduit)
        {
            using (var go = new GetObject())
            {
                go.SetCommandPrompt(I18n.Tr("Select grips to toggle") + ". " + I18n.Tr("Press Enter to finish"));
                go.GeometryFilter = ObjectType.Grip;
                // Preselection is turned off so grips that GetLockedGrips selected for display are
                // not taken as picks here.
                go.DisablePreSelect();
                go.AcceptNothing(true);
                var gripResult = go.GetMultiple(1, 0);
                if (gripResult == GetResult.Cancel)
                {
                    return gripResult;
                }

                // The grip's point location is used as its key, so picking it again later unlocks
                // it.
                foreach (var objRef in go.Objects())
                {
                    var pnt = objRef.Point().Location;
                    ToggleLockedGrip(pnt, gripConduit);
                    doc.Objects.UnselectAll();
                }

                doc.Views.Redraw();
                return gripResult;
            }
        }

        /// <summary>
        /// A grip counts as locked when its OriginalLocation is within 0.01 of any stored location
        /// on each coordinate; a grip moved away from a stored location no longer matches.
        /// </summary>
        private bool IsLocked(GripObject gripObj)
        {
            foreach (var locGripLoc in m_lockedGripLocations)
            {
                if (gripObj.OriginalLocation.EpsilonEquals(locGripLoc, 0.01))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Goes over every object in the document, not only the picked curves.
        /// </summary>
        private void DisableAllGrips(RhinoDoc doc)
        {
            foreach (RhinoObject obj in doc.Objects)
            {
                obj.GripsOn = false;
            }
        }

        /// <summary>
        /// Removes the first stored location within 0.01 of the point, or adds the point when none
        /// matches; example: with (1,1,0) stored, toggling (1.005,1,0) removes it.
        /// </summary>
        private void ToggleLockedGrip(Point3d pnt, SpringConduit gripConduit)
        {
            // Removing from the set inside the loop is followed at once by return, so the loop
            // never goes on after the set has changed.
            foreach (var locGripLoc in m_lockedGripLocations)
            {
                if (locGripLoc.EpsilonEquals(pnt, 0.01))
                {
                    m_lockedGripLocations.Remove(locGripLoc);
                    gripConduit.RemovePoint(locGripLoc);
                    return;
                }
            }

            m_lockedGripLocations.Add(pnt);
            gripConduit.Points.Add(pnt);
        }

        /// <summary>
        /// Draws the locked locations as magenta control points and, when enabled, the rotation
        /// centers, on top of the document's objects.
        /// </summary>
        private class SpringConduit : IxdeTo.ZalmedexDisplayConduit, IDisposable
        {
            /// <summary>
            /// Kept in step with m_lockedGripLocations by every add and remove, so it draws the
            /// locked locations.
            /// </summary>
            public List<Point3d> Points { get; private set; } = new List<Point3d>();

            public bool ShowRotationCenters;
            /// <summary>
            /// A stack so that undo can remove the most recent center.
            /// </summary>
            public Stack<Point3d> RotationCenters = new Stack<Point3d>();

            public SpringConduit(RhinoDoc doc) : base(doc)
            {
            }

            /// <summary>
            /// Removes only the first point within 0.01 and reports whether one was found.
            /// </summary>
            public bool RemovePoint(Point3d pnt)
            {
                for (int i = 0; i < Points.Count; i++)
                {
                    if (pnt.EpsilonEquals(Points[i], 0.01))
                    {
                        Points.RemoveAt(i);
                        return true;
                    }
                }
                return false;
            }


            /// <summary>
            /// Draws nothing when IsValidDoc rejects the event, otherwise first lets the base class
            /// draw.
            /// </summary>
            protected override void PostDrawObjects(DrawEventArgs e)
            {
                if (!IsValidDoc(e))
                    return;

                base.PostDrawObjects(e);

                // Size 6 magenta control-point markers for every locked location.
                e.Display.DrawPoints(Points, PointStyle.ControlPoint, 6, System.Drawing.Color.Magenta);
                if (ShowRotationCenters)
                {
                    foreach (var center in RotationCenters)
                    {
                        e.Display.DrawPoint(center);
                    }
                }
            }

            /// <summary>
            /// Disposing only disables the conduit, which stops its drawing.
            /// </summary>
            public void Dispose()
            {
                Enabled = false;
            }
        }

    }

}
