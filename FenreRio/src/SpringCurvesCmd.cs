/*
 * A Rhino command that bends ("springs") chosen curves by rotating part of each one around a
 * picked center, while other picked base curves turn rigidly with them. The user first picks the
 * rigid base curves. Then, in rounds, the user picks curves and two split points on each, which
 * mark the part that rotates and the part that stays. A center and two points then give a rotation
 * about the world Z axis. Each rotation pushes a SpringStep onto a stack built from the previous
 * step, so undo can pop back through earlier states. A PreviewDisplay conduit draws the current
 * step, and at the end the top step's curves are either added on a layer or replace the picked
 * objects.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

using IxdeTo;
// ReSharper disable UnusedVariable

namespace FenreRio
{
  [System.Runtime.InteropServices.Guid("9e35511f-d517-49bc-92b0-502860ab7a60")]
    public class SpringCurvesCmd : ExceptionSafeCommand
    {
        private static SpringCurvesCmd _instance;
        /// <summary>
        /// Preview colors: green marks the part of a curve that rotates and red the part that
        /// stays, both in the split-point prompt and in PreviewDisplay.
        /// </summary>
        static Color RotatingCurveColor = Color.DarkGreen;
        static Color FixedCurveColor = Color.DarkRed;

        /// <summary>
        /// Line width for the split-part and base-curve previews, taken from Utility.ScalePixels of
        /// 3.
        /// </summary>
        static readonly int IndicationCurveThickness = Utility.ScalePixels(3);
        public SpringCurvesCmd()
        {
            // Each construction overwrites _instance, so Instance returns the most recently
            // constructed command object.
            _instance = this;
        }

        /// <summary>
        /// Per-curve state within one step: the curve itself, its two split parameters and the
        /// trimmed pieces drawn as preview.
        /// </summary>
        internal class SpringCurve
        {
            public Curve Curve;
            /// <summary>
            /// Curve parameters of the first and second split points. Steps created by a rotation
            /// start both at -1, which marks a curve whose split points have not been picked yet in
            /// that step.
            /// </summary>
            public double RotatingParam;
            public double FixedParam;
            /// <summary>
            /// Trimmed pieces used only for drawing; SafeRun and GetSplitPoints set them to null
            /// when undo goes back to a curve.
            /// </summary>
            public Curve RotatingCurve;
            public Curve FixedCurve;
        }

        /// <summary>
        /// One entry of the undo stack in SafeRun. The top entry holds the current geometry, and
        /// each rotation pushes a new entry built from the one below it.
        /// </summary>
        internal class SpringStep
        {
            public List<SpringCurve> SpringCurves;
            /// <summary>
            /// Base curves paired with the id of the document object each came from; the id is
            /// carried through every rotation so the final curve can replace that object.
            /// </summary>
            public List<Tuple<Curve, Guid>> SpringAlong;
        }

        ///<summary>The only instance of the SpringCurvesCmd command.</summary>
        public static SpringCurvesCmd Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "J_SpringCurves"; }
        }
        protected override string CommandContextHelpUrl
        {
            get { return Utility.DocPath + "\\Utility\\springcurves.html"; }
        }
        /// <summary>
        /// Returns the closest curve parameter to pt, moved 0.2 inward when it lies within 0.01 of
        /// either domain end. For a domain of [0,10], a pick at t=9.995 gives 9.795 and a pick at
        /// t=0.005 gives 0.205; the shift is in parameter units whatever the domain length.
        /// </summary>
        static double ClampParam(Point3d pt, Curve curve)
        {
            double t;
            curve.ClosestPoint(pt, out t);
            if (RhinoMath.EpsilonEquals(t, curve.Domain.Max, 0.01)) t -= 0.2;
            if (RhinoMath.EpsilonEquals(t, curve.Domain.Min, 0.01)) t += 0.2;
            return t;
        }
        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            // Batch runs skip the question and copy. In interactive runs Yes copies, No replaces
            // the originals and Cancel ends the command.
            var copyCurves = true;
            if (mode == RunMode.Interactive)
            {
                var crv = Dialogs.ShowMessage(I18n.Tr("Do you want to copy the curves?"), I18n.Tr("Spring curve"), ShowMessageButton.YesNoCancel, ShowMessageIcon.Question);
                if (crv == ShowMessageResult.Cancel) return Result.Cancel;
                copyCurves = crv == ShowMessageResult.Yes;
            }

            var tol = doc.ModelAbsoluteTolerance;
            var originalCurvesIds = new List<Guid>();
            var originalSpringAlong = new List<Tuple<Curve, Guid>>();
            // LINQ First() on a Stack enumerates from the top, so every springSteps.First() in
            // this command reads the most recent step.
            var springSteps = new Stack<SpringStep>();
            var preview = new PreviewDisplay(doc);
            RegisterConduit(preview);
            
            using (var go = new CustomGetObject(doc, mode))
            {
                go.SetCommandPrompt(I18n.Tr("Please select the base lines of the rotation"));
                // GetMultiple(1, -1) needs at least one curve and allows any number; any other
                // outcome turns the preview off and cancels.
                if (go.GetMultiple(1, -1) != GetResult.Object)
                {
                    preview.Enabled = false;
                    return Result.Cancel;
                }

                // Each picked base curve goes into originalSpringAlong, into the first step's own
                // SpringAlong list, and into the preview's rigid curves.
                for (var i = 0; i < go.ObjectCount; i++)
                {
                    var obj = go.ObjectAt(i);
                    var crv = obj.Geometry() as Curve;

                    // Pushed on the first iteration only, so there is a single base step whatever
                    // the number of picks.
                    if (springSteps.Count == 0)
                        springSteps.Push(new SpringStep { SpringCurves = new List<SpringCurve>(), SpringAlong = new List<Tuple<Curve, Guid>>() });

                    // Kept apart from the step so that GetSplitPoints can rebuild a first step
                    // from it after undo empties the stack.
                    originalSpringAlong.Add(new Tuple<Curve, Guid>(crv, obj.ObjectId));

                    springSteps.First().SpringAlong.Add(new Tuple<Curve, Guid>(crv, obj.ObjectId));

                    preview.RigidCurves.Add(crv);
                }
            }

            doc.Objects.UnselectAll();
            doc.Views.Redraw();

            bool commandSuccess = true;
            int crvIdx = 0;
            // commandSuccess never changes, so this loop ends only through the break below or a
            // return.
            while (commandSuccess)
            {
                #region Получить линии
                // Get curves and trim them
                using (var go = new CustomGetObject(doc, mode))
                {
                    go.SetCommandPrompt(I18n.Tr("Please select curve you want to spring"));
                    
                    go.AcceptNothing(true);
                    go.AcceptUndo(true);
                    doc.Views.Redraw();

                    var keepGetting = true;
                    while (keepGetting)
                    {
                        // Each call handles at most one curve and returns false only when a prompt
                        // ends without a pick, such as Enter. Undo returns true, so the prompt
                        // continues.
                        keepGetting = GetSplitPoints(doc, go, ref crvIdx, ref springSteps, ref originalCurvesIds, originalSpringAlong, preview);
                        // After a rotation the new step already lists its curves. Once crvIdx has
                        // walked past all of them, each one has new split points and the prompt
                        // stops.
                        if (springSteps.Count > 1 && crvIdx == originalCurvesIds.Count)
                            keepGetting = false;
                    }
                    
                    if (originalCurvesIds.Count == 0)
                    {
                        RhinoApp.WriteLine(I18n.Tr("Select at least a line to spring!"));
                        preview.Enabled = false;
                        return Result.Cancel;
                    }
                    // An empty pick (Enter) with all curves already split and the index at zero
                    // means no new split was made, so the outer loop ends and the current top step
                    // is committed. The step is committed too when the prompt ends before every curve
                    // of the step has new split points, since a curve still at -1 cannot be turned.
                    if ((springSteps.First().SpringCurves.Count == originalCurvesIds.Count && crvIdx == 0) ||
                        springSteps.First().SpringCurves.Any(c => c.RotatingParam == -1))
                        break;
                }
                #endregion

                #region Задаем точки проворота
                var rotationCenter = new Point3d();
                var fstPoint = new Point3d();
                var sndPoint = new Point3d();
                // -1 means the center is missing, 0 the first point, 1 the second point, and 2
                // means all are set. The helpers step it forward on a pick and back on undo, so an
                // undo at the second point asks again only for the first point.
                var rotationDataStep = -1;
                var undo = false;
                while (rotationDataStep < 2)
                {
                    if (rotationDataStep < 0)
                    {
                        if(!GetRotationCenter(preview, ref undo, ref rotationCenter, ref rotationDataStep)) return Result.Cancel;
                        // Undo at the center leaves the rotation prompts. Below, this sends the
                        // user back to the split points of the last curve.
                        if (undo) break;
                    }

                    doc.Views.Redraw();

                    var cancel = false;
                    if (rotationDataStep < 1)
                    {
                        if(!GetFirstRotationPoint(preview, rotationCenter, ref cancel, ref fstPoint, ref rotationDataStep)) return Result.Cancel;
                        // Here cancel means undo. The helper has already stepped rotationDataStep
                        // back, so the loop asks again for the earlier input.
                        if (cancel) continue;
                    }

                    // True only while the stack holds the single base step, that is, for the first
                    // rotation of a run. The same flag is passed to the preview in
                    // GetSecondRotationPoint, so the preview matches the result.
                    var needDuplication = springSteps.Count == 1;
                    if (rotationDataStep < 2)
                    {
                        if(!GetSecondRotationPoint(preview, rotationCenter, fstPoint, springSteps, needDuplication, ref cancel, ref sndPoint, ref rotationDataStep)) return Result.Cancel;
                        if (cancel) continue;
                    }

                    #region Поворачиваем
                    if (!undo)
                    {
                        // Transform.Rotation with an angle and a center turns about the world Z
                        // axis through rotationCenter. The angle is GeometryUtility.VectorAngle of
                        // the two arms from the center.
                        var tr = Transform.Rotation(GeometryUtility.VectorAngle(fstPoint - rotationCenter, sndPoint - rotationCenter), rotationCenter);
                        var lastSpringStep = springSteps.First();
                        // After this push springSteps.First() is the new step, which is why the
                        // previous one is held in lastSpringStep.
                        springSteps.Push(new SpringStep { SpringCurves = new List<SpringCurve>(), SpringAlong = new List<Tuple<Curve, Guid>>() });
                        for (var i = 0; i < lastSpringStep.SpringCurves.Count; i++)
                        {
                            var springAlongArgs = lastSpringStep.SpringCurves;
                            var crv = GeometryUtility.SpringCurves(springAlongArgs[i].Curve,
                                springAlongArgs[i].RotatingParam, springAlongArgs[i].FixedParam,
                                tr, needDuplication);
                            if (crv != null)
                            {
                                // Both params are set to -1 so the next pass of GetSplitPoints
                                // asks for new split points on the rotated curve.
                                springSteps.First().SpringCurves.Add(new SpringCurve { Curve = crv, RotatingParam = -1, FixedParam = -1 });
                            }
                            else
                            {
                                // A null result leaves that curve out of the new step, so the step
                                // can hold fewer curves than originalCurvesIds.
                                RhinoApp.WriteLine(I18n.Tr("Cannot spring some curves. Cannot properly trim curves"));
                            }
                        }
                        for (var i = 0; i < lastSpringStep.SpringAlong.Count; i++)
                        {
                            // Base curves are duplicated before transforming so the previous step
                            // keeps its own geometry for undo; the source id is carried along.
                            var dupl = lastSpringStep.SpringAlong[i].Item1.DuplicateCurve();
                            dupl.Transform(tr);
                            springSteps.First().SpringAlong.Add(new Tuple<Curve, Guid>(dupl, lastSpringStep.SpringAlong[i].Item2));
                        }
                    }
                    #endregion
                }

                // The list is copied, but its SpringCurve items are shared with the step, so
                // clearing pieces below also clears them on the step's curve.
                preview.StepCurves = new List<SpringCurve>(springSteps.First().SpringCurves);
                preview.RigidCurves = springSteps.First().SpringAlong.Select(x => x.Item1).ToList();
                if (undo)
                {
                    // Undo returns to the last curve. Its preview pieces are cleared and crvIdx
                    // steps back, so GetSplitPoints asks for its split points again in place.
                    preview.StepCurves.Last().RotatingCurve = null;
                    preview.StepCurves.Last().FixedCurve = null;
                    crvIdx--;
                }
                else
                {
                    // After a rotation, split points are asked for again starting from the first
                    // curve of the new step.
                    crvIdx = 0;
                }
                doc.Views.Redraw();


                #endregion
            }

            // Add result
            if (copyCurves)
            {
              var layer = AcquireSpringLayer(doc);
              var attr = doc.CreateDefaultAttributes();
              attr.LayerIndex = layer;

              // Only the top step is written: sprung curves and rotated base curves become new
              // objects on the spring layer, and the picked originals stay.
              foreach (var springCrv in springSteps.First().SpringCurves)
                doc.Objects.Add(springCrv.Curve, attr);
              foreach (var trgCrv in springSteps.First().SpringAlong)
                doc.Objects.Add(trgCrv.Item1, attr);
            }
            else
            {
                // Modify along curves
                var springAlong = springSteps.First().SpringAlong;
                // Each rotated base curve replaces the document object it was picked from, found
                // by the id carried through every step.
                for (var i = 0; i < springAlong.Count; i++)
                {
                    doc.Objects.Replace(springAlong[i].Item2, springAlong[i].Item1);
                }
                
                // Modify base lines
                for (var i = 0; i < originalCurvesIds.Count; i++)
                {
                    // Pairs by position, the i-th id with the i-th curve of the top step, so this
                    // relies on both lists keeping the same order and count.
                    doc.Objects.Replace(originalCurvesIds[i], springSteps.First().SpringCurves[i].Curve);
                }
            }

            preview.Enabled = false;
            doc.Views.Redraw();

            return Result.Success;
        }

      /// <summary>
      /// Находит (или создаёт) слой для хранения результатов операции SpringCurves.
      /// Слой создаётся один раз, при следующих вызовах возвращается существующий.
      /// </summary>
      /// <param name="doc">Активный документ Rhino.</param>
      /// <returns>Индекс слоя в документе Rhino.</returns>
      private static int AcquireSpringLayer(RhinoDoc doc)
      {
        // The localized name serves both as the full path for the lookup and as the new layer's
        // name.
        var layerFullPath = I18n.Tr("Spring lines");
        
        var layerIdx = Utility.FindLayerByFullPath(doc, layerFullPath);
        // Only an index above zero is reused; any other result leads to a new layer.
        if (layerIdx > 0) return layerIdx;
        
        var layer = new Layer
        {
            Name = layerFullPath,
            Color = NodeSettings.SpringColor
        };

        // Layers.Add returns the index of the added layer, which the caller puts in the object
        // attributes.
        return doc.Layers.Add(layer);
      }
        /// <summary>
        /// Handles one curve per call. It picks a new curve when crvIdx is past the step's list, or
        /// reuses the listed curve. It then asks for the two split points, stores their params and
        /// trimmed pieces, and advances crvIdx. It returns false when a prompt ends without a pick,
        /// which ends the caller's loop, and true otherwise, undo included.
        /// </summary>
        static bool GetSplitPoints(RhinoDoc doc, CustomGetObject go, ref int crvIdx, ref Stack<SpringStep> springSteps, ref List<Guid> originalCurvesIds, List<Tuple<Curve, Guid>> originalSpringAlong, PreviewDisplay preview)
        {
            // Reached after undo has popped every step; the new first step uses
            // originalSpringAlong directly as its list.
            if (springSteps.Count == 0)
                springSteps.Push(new SpringStep { SpringCurves = new List<SpringCurve>(), SpringAlong = originalSpringAlong });
            var springCurves = springSteps.First().SpringCurves;

            SpringCurve springCurve;
            // In a step made by a rotation the curves are already listed, so the existing object
            // is updated in place without a new pick.
            if (crvIdx < springCurves.Count)
            {
                springCurve = springCurves[crvIdx];
            }
            else
            {
                springCurve = new SpringCurve();
                var res = go.Get();
                // Undo at the curve pick removes the last finished curve of this step, if there is
                // one, and steps crvIdx back.
                if (res == GetResult.Undo)
                {
                    if (crvIdx > 0)
                    {
                        springCurves.RemoveAt(springCurves.Count - 1);
                        preview.StepCurves = new List<SpringCurve>(springCurves);
                        // Ids are recorded only for curves picked in the base step, so only there
                        // is the last id removed.
                        if (springSteps.Count == 1)
                            originalCurvesIds.RemoveAt(originalCurvesIds.Count - 1);
                        crvIdx--;
                        doc.Objects.UnselectAll();
                        doc.Views.Redraw();
                    }
                    return true;
                }
                if (res != GetResult.Object)
                    return false;
                springCurve.Curve = go.Obj.Geometry as Curve;
            }

            #region Получить точки раздела
            // The domain is read once and used both by the preview lambda and by the final trims.
            var dm = springCurve.Curve.Domain;
            using (var gp = new GetPoint())
            {
                gp.SetCommandPrompt(I18n.Tr("Please select the first split point, where the curve should rotate"));
                gp.Constrain(springCurve.Curve, false);
                gp.AcceptUndo(true);
                var res = gp.Get();
                while (res == GetResult.Option) res = gp.Get();
                
                // Undo at the first split point steps back to the previous curve of this step when
                // crvIdx is above zero; at zero it pops the whole step.
                if (res == GetResult.Undo)
                {
                    if (crvIdx > 0)
                    {
                        preview.StepCurves = new List<SpringCurve>(springCurves);
                        crvIdx--;
                        preview.StepCurves[crvIdx].RotatingCurve = null;
                        preview.StepCurves[crvIdx].FixedCurve = null;
                        doc.Objects.UnselectAll();
                        doc.Views.Redraw();
                    }
                    else
                    {
                        // Popping restores the step below, together with its preview curves and
                        // rigid curves.
                        springSteps.Pop();
                        if (springSteps.Count > 0)
                        {
                            preview.StepCurves = new List<SpringCurve>(springSteps.First().SpringCurves);
                            preview.RigidCurves = springSteps.First().SpringAlong.Select(x => x.Item1).ToList();
                            // crvIdx is set past the restored step's curves, so the caller's
                            // crvIdx check decides whether a further curve is prompted for.
                            crvIdx = springSteps.First().SpringCurves.Count;
                        }
                        else
                        {
                            // With no step left the curves picked so far are gone, and so are their ids.
                            originalCurvesIds.Clear();
                            preview.StepCurves.Clear();
                            crvIdx = 0;
                        }
                        doc.Objects.UnselectAll();
                        doc.Views.Redraw();
                    }
                    return true;
                }
                if (res != GetResult.Point)
                    return false;
                springCurve.RotatingParam = ClampParam(gp.Point(), springCurve.Curve);
            }

            // Определяем какие части затворнем
            using (var gp = new GetPoint())
            {
                gp.SetCommandPrompt(I18n.Tr("Please select the second split point, green part of the curve will rotate while red part will remain fixed"));
                gp.Constrain(springCurve.Curve, false);
                gp.AcceptUndo(true);
                // On each mouse move the pieces are recomputed from the cursor. With a domain of
                // [0,10] and RotatingParam 3, a cursor at t=7 is forward: the fixed piece is
                // [7,10] and the rotating piece is [0,3]. A cursor at t=1 gives a fixed piece of
                // [0,1] and a rotating piece of [3,10].
                gp.DynamicDraw += (sender, e) =>
                {
                    var t = ClampParam(e.CurrentPoint, springCurve.Curve);
                    var forwardSpring = t > springCurve.RotatingParam;
                    var fixedCurve = forwardSpring ? springCurve.Curve.Trim(t, dm.Max) : springCurve.Curve.Trim(dm.Min, t);
                    var rotatingCurve = forwardSpring ? springCurve.Curve.Trim(dm.Min, springCurve.RotatingParam) : springCurve.Curve.Trim(springCurve.RotatingParam, dm.Max);
                    e.Display.DrawCurve(rotatingCurve, RotatingCurveColor, IndicationCurveThickness);
                    e.Display.DrawCurve(fixedCurve, FixedCurveColor, IndicationCurveThickness);
                };

                var res = gp.Get();
                while (res == GetResult.Option) res = gp.Get();
                
                // Nothing is stored yet, so the next call repeats from the curve pick for a new
                // curve, or from the first split point for a listed one.
                if (res == GetResult.Undo)
                {
                    return true;
                }
                if (res != GetResult.Point)
                    return false;
                springCurve.FixedParam = ClampParam(gp.Point(), springCurve.Curve);
            }
            #endregion

            // Same rule as the preview. With RotatingParam 3 and FixedParam 7 on [0,10], the
            // rotating piece is [0,3] and the fixed piece is [7,10].
            if (springCurve.RotatingParam < springCurve.FixedParam)
            {
                springCurve.RotatingCurve = springCurve.Curve.Trim(dm.Min, springCurve.RotatingParam);
                springCurve.FixedCurve = springCurve.Curve.Trim(springCurve.FixedParam, dm.Max);
            }
            else
            {
                springCurve.RotatingCurve = springCurve.Curve.Trim(springCurve.RotatingParam, dm.Max);
                springCurve.FixedCurve = springCurve.Curve.Trim(dm.Min, springCurve.FixedParam);
            }
            // Only a newly picked curve is appended with its id; a listed curve was already
            // updated in place.
            if (crvIdx >= springCurves.Count)
            {
                springCurves.Add(springCurve);
                originalCurvesIds.Add(go.Obj.Id);
            }
            // Here the preview takes the step's list itself rather than a copy.
            preview.StepCurves = springCurves;
            doc.Objects.UnselectAll();
            doc.Views.Redraw();
            // crvIdx counts the curves of the current step whose split points are done.
            crvIdx++;
            
            return true;
        }
        /// <summary>
        /// Loops until a point is picked; Enter and other results ask again. Undo sets
        /// backToPreviousCurve and returns true. Cancel turns off the preview and returns false, so
        /// SafeRun cancels.
        /// </summary>
        bool GetRotationCenter(PreviewDisplay preview, ref bool backToPreviousCurve, ref Point3d rotationCenter, ref int rotationDataStep)
        {
            using (var gp = new GetPoint())
            {
                gp.AcceptUndo(true);
                gp.SetCommandPrompt(I18n.Tr("Please select rotation center"));
                gp.AcceptNothing(true);
                var res = gp.Get();
                while (res != GetResult.Point)
                {
                    if (res == GetResult.Undo)
                    {
                        backToPreviousCurve = true;
                        return true;
                    }
                    if (res == GetResult.Cancel)
                    {
                        preview.Enabled = false;
                        return false;
                    }
                    res = gp.Get();
                }
                rotationCenter = gp.Point();
                rotationDataStep++;
            }

            return true;
        }
        /// <summary>
        /// Enter is ignored and asked again. Undo steps rotationDataStep back and sets undo, which
        /// is the caller's cancel flag. Any other non-point result turns off the preview and
        /// returns false.
        /// </summary>
        bool GetFirstRotationPoint(PreviewDisplay preview, Point3d rotationCenter, ref bool undo, ref Point3d fstPoint, ref int rotationDataStep)
        {
            using (var gp = new GetPoint())
            {
                gp.SetCommandPrompt(I18n.Tr("Please select first rotation point"));
                gp.AcceptUndo(true);
                gp.AcceptNothing(true);
                // Draws the center and a line from it to the cursor.
                gp.DynamicDraw += (snd, e) =>
                {
                    e.Display.DrawPoint(rotationCenter, Color.CadetBlue);
                    e.Display.DrawLine(rotationCenter, e.CurrentPoint, NodeSettings.PreviewColor);
                };

                var res = gp.Get();
                while (res == GetResult.Nothing) res = gp.Get();

                if (res == GetResult.Undo)
                {
                    rotationDataStep--;
                    undo = true;
                    return true;
                }
                if (res != GetResult.Point)
                {
                    preview.Enabled = false;
                    return false;
                }
                fstPoint = gp.Point();
                rotationDataStep++;
            }

            return true;
        }
        /// <summary>
        /// Works like GetFirstRotationPoint, but its dynamic preview shows the whole rotated result
        /// for the current cursor position.
        /// </summary>
        bool GetSecondRotationPoint(PreviewDisplay preview, Point3d rotationCenter, Point3d fstPoint, Stack<SpringStep> springSteps, bool needDuplication, ref bool undo, ref Point3d sndPoint, ref int rotationDataStep)
        {
            using (var gp = new GetPoint())
            {
                gp.SetCommandPrompt(I18n.Tr("Please select second rotation point"));
                gp.AcceptUndo(true);
                gp.AcceptNothing(true);
                gp.DynamicDraw += (sender, e) =>
                {
                    var color = NodeSettings.PreviewColor;
                    e.Display.DrawPoint(rotationCenter, Color.CadetBlue);
                    e.Display.DrawPoint(fstPoint, Color.CadetBlue);
                    e.Display.DrawLine(rotationCenter, fstPoint, color);
                    e.Display.DrawLine(rotationCenter, e.CurrentPoint, color);

                    // Each mouse move builds the rotation from the cursor and runs
                    // GeometryUtility.SpringCurves on the current step's curves with the same
                    // needDuplication as the final rotation, so the preview matches what a click
                    // would produce.
                    var springCurveArgs = springSteps.First().SpringCurves;
                    var tr = Transform.Rotation(
                    GeometryUtility.VectorAngle(fstPoint - rotationCenter, e.CurrentPoint - rotationCenter),
                    rotationCenter);

                    for (var i = 0; i < springCurveArgs.Count; i++)
                    {
                        var crvArgs = springCurveArgs[i];
                        var crv = GeometryUtility.SpringCurves(crvArgs.Curve,
                            crvArgs.RotatingParam, crvArgs.FixedParam,
                            tr, needDuplication);
                        if (crv != null)
                            e.Display.DrawCurve(crv, color);
                    }

                    foreach (var springAlong in springSteps.First().SpringAlong)
                    {
                        // Duplicated so that the preview does not move the step's base curves.
                        var dupl = springAlong.Item1.DuplicateCurve();
                        dupl.Transform(tr);
                        e.Display.DrawCurve(dupl, color);
                    }
                };

                var res = gp.Get();
                while (res == GetResult.Nothing) res = gp.Get();

                if (res == GetResult.Undo)
                {
                    rotationDataStep--;
                    undo = true;
                    return true;
                }
                if (res != GetResult.Point)
                {
                    preview.Enabled = false;
                    return false;
                }
                sndPoint = gp.Point();
                rotationDataStep++;
            }

            return true;
        }
        /// <summary>
        /// Conduit that stays enabled from construction until SafeRun turns it off; it draws
        /// whatever lists SafeRun and GetSplitPoints assign to it.
        /// </summary>
        private class PreviewDisplay : ZalmedexDisplayConduit
        {
            public List<SpringCurve> StepCurves = new List<SpringCurve>();
            public List<Curve> RigidCurves = new List<Curve>();

            public PreviewDisplay(RhinoDoc doc) : base(doc) { Enabled = true; }

            protected override void PostDrawObjects(DrawEventArgs e)
            {
                if (!IsValidDoc(e)) return;

                base.PostDrawObjects(e);
                foreach (var rigidCrv in RigidCurves)
                    e.Display.DrawCurve(rigidCrv, Color.Blue, IndicationCurveThickness);
                // For each curve it draws the green rotating piece, the red fixed piece and then
                // the whole curve as a thin blue line; null pieces are skipped.
                foreach (var curve in StepCurves)
                {
                    if (curve.RotatingCurve != null)
                        e.Display.DrawCurve(curve.RotatingCurve, RotatingCurveColor, IndicationCurveThickness);
                    if (curve.FixedCurve != null)
                        e.Display.DrawCurve(curve.FixedCurve, FixedCurveColor, IndicationCurveThickness);
                    if (curve.Curve != null)
                        e.Display.DrawCurve(curve.Curve, Color.Blue, Utility.ScalePixels(1));
                }
            }

            /// <summary>
            /// Empties only StepCurves; RigidCurves stay as they are.
            /// </summary>
            internal void Clear()
            {
                StepCurves.Clear();
            }
        }
    }
}
