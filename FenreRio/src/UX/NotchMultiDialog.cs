/*
 * Edits several notches at once in a dialog built on NotchDialog. Distance notches are kept as arc
 * lengths from the curve start, with a parallel list of flip flags. Intersection notches are kept
 * either as IsectBasedData entries or as the existing NotchNode objects being edited. The
 * constructors fill these lists, the pick handlers add to them interactively, and the flip and
 * normal handlers change them in place. Each change ends in OnPreview, which first copies the
 * shared shape settings onto every listed notch through WriteBackNode, then installs a draw
 * callback that renders the lists. OnOk repeats the write-back before closing.
 */
using Eto.Forms;
using IxdeTo;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;

namespace FenreRio.UX
{
    public class NotchMultiDialog : NotchDialog
    {
        /// <summary>
        /// Arc lengths measured from the start of the target curve. DistanceFlipList holds the flip
        /// flag for the same index, and the two lists are always appended to together.
        /// </summary>
        public List<double> DistanceList = new List<double>();
        public List<bool> DistanceFlipList = new List<bool>();
        /// <summary>
        /// Intersection notch data. The list constructor fills it from the edited notches, but the
        /// flip, normal and preview code only uses it while m_notchList is empty.
        /// </summary>
        internal List<NotchNode.IsectBasedData> IntersectsList = new List<NotchNode.IsectBasedData>();
        /// <summary>
        /// Existing notches being edited. It is empty unless the list constructor ran, and when it
        /// is not empty it takes precedence over IntersectsList in the flip, normal and preview
        /// handling.
        /// </summary>
        internal List<NotchNode> m_notchList = new List<NotchNode>();

        /// <summary>
        /// Single-node variant: it disables the distance image and stepper and leaves all lists
        /// empty until the user picks distances or objects.
        /// </summary>
        public NotchMultiDialog(NotchNode node) : base(node)
        {
            ID = "NotchMultiDialog";
            m_distanceImage.Enabled = false;
            m_distanceStepper.Enabled = false;
        }
        /// <summary>
        /// Splits the given notches by Kind into the distance lists or IntersectsList, keeping
        /// their order. The BaseId of every intersection entry comes from m_node rather than from
        /// each notch.
        /// </summary>
        public NotchMultiDialog(List<NotchNode> notchList) : base(notchList[0])
        {
            // for the multi dialog, disable distance and intersect box. They will be use per notchNode instead
            m_distanceBox.Enabled = false;
            m_isectBox.Enabled = false;

            m_notchList = notchList;
            foreach (NotchNode notch in notchList)
            {
                if (notch.Kind == NotchNode.Sort.Distance)
                {
                    DistanceList.Add(notch.ActualDistance);
                    DistanceFlipList.Add(notch.Flip);
                }
                else
                {
                    IntersectsList.Add(new NotchNode.IsectBasedData
                    {
                        BaseId = m_node.ParentObjectId,
                        ObjId = notch.IntersectingObject,
                        IsectParam = notch.IntersectionHint,
                        Flip = notch.Flip
                    });
                }
            }

            // Flip is offered only when every notch is of one kind. Mixed kinds, or an empty list,
            // leave both flags false and the button disabled. Example: two distance notches and no
            // intersections give isAllDistance = true.
            bool isAllDistance = DistanceList.Count != 0 && IntersectsList.Count == 0;
            bool isAllIntersect = DistanceList.Count == 0 && IntersectsList.Count != 0;
            m_flipBtn.Enabled = isAllDistance || isAllIntersect;

            // Previewing at once draws the existing notches and pushes the shared settings onto
            // them before any user input.
            OnPreview();
        }


        // For when the dialog is opend by double clicking on an existing multiple notches
        public NotchMultiDialog(NotchNode fstNotch, PatternNode parentNode, List<NotchNode.IsectBasedData> isectsList) : base(fstNotch)
        {
            // Replaces the list with the caller's. m_notchList stays empty, so flip, normal and
            // preview all work on these entries.
            IntersectsList = isectsList;

            OnPreview();
        }

        protected override void LocalizeForm()
        {
            base.LocalizeForm();
            Title = I18n.Tr("Multiple notches properties");
        }

        protected override void OnPickDistance(object sender, EventArgs e)
        {
            // Runs a point pick constrained to the target curve. Each accepted point becomes the
            // arc length from the curve start to its closest parameter, and these lengths are held
            // on a stack until Enter commits them.
            PatternNodePushButton((snd, args) =>
            {
                Curve curveGeo = m_targetCurve;
                Stack<double> currentList;
                using (var getpt = new GetPoint())
                {
                    currentList = new Stack<double>();
                    getpt.AcceptNothing(true);
                    getpt.AcceptUndo(true);
                    getpt.SetCommandPrompt(I18n.Tr("Please select the points on curve where to add notches"));
                    getpt.Constrain(curveGeo, false);
                    getpt.DynamicDraw += delegate (object obj, GetPointDrawEventArgs evt)
                    {
                        // Rubber-band preview: draws the notch under the cursor plus one for every
                        // length already on the stack, all with the node's current flip.
                        if (curveGeo.ClosestPoint(evt.CurrentPoint, out double t))
                        {
                            var interval = curveGeo.Domain;
                            // Trimming the domain to [start, t] makes GetLength return the arc
                            // length up to that point. For a domain of [0, 10] and t = 4, it
                            // measures the [0, 4] portion.
                            interval.T1 = t;
                            var currentNotch = m_node.CreateDistanceBasedGeometry(curveGeo, true, curveGeo.GetLength(interval), m_node.Flip);

                            evt.Display.DrawCurve(currentNotch, NodeSettings.PreviewColor);
                            foreach (var notchCrv in currentList)
                            {
                                var newNotc = m_node.CreateDistanceBasedGeometry(m_targetCurve, true, notchCrv, m_node.Flip);
                                evt.Display.DrawCurve(newNotc, NodeSettings.PreviewColor);
                            }
                        }
                    };
                    GetResult res = getpt.Get();

                    // Go until the use pressed enter or escape.
                    // If the use pressed Backspace, delete the last point from the list (allow undo)
                    while (res == GetResult.Point || res == GetResult.Undo)
                    {
                        // Undo removes the newest stacked length, and the next Get redraws the
                        // preview without it.
                        if (res == GetResult.Undo && currentList.Count != 0)
                        {
                            currentList.Pop();
                            res = getpt.Get();
                        }
                        else
                        {
                            Point3d pt = getpt.Point();
                            if (curveGeo.ClosestPoint(pt, out double t))
                            {
                                var interval = curveGeo.Domain;
                                interval.T1 = t;
                                // Marks the base node as distance-based and measured from the
                                // start, which matches how the lengths are computed.
                                m_node.Kind = NotchNode.Sort.Distance;
                                m_node.DistanceFromStart = true;
                                currentList.Push(curveGeo.GetLength(interval));
                            }
                            m_distanceStepper.Value = m_node.ActualDistance;
                            m_intersectingObj = Guid.Empty;
                            res = getpt.Get();
                        }
                    }
                    // esc
                    if (res == GetResult.Cancel)
                    {
                        // Escape discards every point picked in this run, and DistanceList is left
                        // unchanged.
                        currentList.Clear();
                    }
                    // enter
                    if (res == GetResult.Nothing)
                    {
                        // Only if the use pressed enter we save changes
                        foreach (var notchCrv in currentList)
                        {
                            // Enumerating a Stack yields the newest item first, so the picks are
                            // appended in reverse order, each with the node's current flip flag.
                            DistanceList.Add(notchCrv);
                            DistanceFlipList.Add(m_node.Flip);
                        }
                        currentList.Clear();
                    }
                }
                // Rebuilds the preview whichever way the pick ended.
                OnPreview();
            });
        }

        protected override void OnSelectIntersecting(object sender, EventArgs args)
        {
            // Lets the user pick curves that cross the target curve. Each valid pick becomes an
            // IsectBasedData entry plus a preview curve in the conduit, and the batch joins
            // IntersectsList unless the pick is cancelled.
            PatternNodePushButton((snd, evt) =>
            {
                using (CustomGetObject getObj = new CustomGetObject(m_doc, RunMode.Interactive))
                {
                    Stack<NotchNode.IsectBasedData> currentList = new Stack<NotchNode.IsectBasedData>();
                    getObj.DisablePreSelect();
                    getObj.SetCommandPrompt(I18n.Tr("Select the intersecting objects"));
                    getObj.AcceptNothing(true);
                    getObj.AcceptUndo(true);
                    GetResult res = getObj.Get();
                    using (PreviewConduit curvePicker = new PreviewConduit(m_doc))
                    {
                        while (res == GetResult.Object || res == GetResult.Undo)
                        {
                            if (res == GetResult.Undo)
                            {
                                if (currentList.Count > 0)
                                {
                                    // User wants to remove the last intersecting object
                                    currentList.Pop();
                                    // The stack and CurveList are always pushed together, so
                                    // removing the last item of each keeps them aligned.
                                    curvePicker.CurveList.RemoveAt(curvePicker.CurveList.Count - 1);
                                }
                            }
                            else
                            {
                                RhinoObject rhobj = getObj.Obj;

                                // Restrict usage of the same object as base for intersecting
                                if (rhobj.Id == m_node.ParentObjectId)
                                {
                                    // The continue skips the shared redraw at the bottom of the
                                    // loop, so this path redraws and fetches the next result
                                    // itself.
                                    RhinoApp.WriteLine(I18n.Tr("Cannot use self intersection for notches"));
                                    m_doc.Views.Redraw();
                                    res = getObj.Get();
                                    continue;
                                }

                                var testCurve = rhobj.Geometry as Curve;

                                // SelectionParam is the parameter on the picked curve where it was
                                // clicked. It is passed as the hint for choosing which
                                // intersection with the target curve to use.
                                double rayparam = getObj.SelectionParam;
                                IntersectionEvent isEvent = FastIntersection.GetClosestIntersection(testCurve, m_targetCurve, rayparam, 0.01);

                                // Ignore the object if it doesn't have an intersection or have already been selected
                                if (isEvent != null)
                                {
                                    // flip is set when the click lies past the intersection along
                                    // the picked curve. Clicking at parameter 5 with the
                                    // intersection at 3 gives true.
                                    bool flip = rayparam > isEvent.ParameterA;
                                    var isectInfo = new NotchNode.IsectBasedData
                                    {
                                        BaseId = m_node.ParentObjectId,
                                        ObjId = rhobj.Id,
                                        IsectParam = rayparam,
                                        Flip = flip
                                    };
                                    // Duplicates are checked only among entries picked in this
                                    // run, by IsectBasedData equality. Entries already in
                                    // IntersectsList are not compared.
                                    if (!currentList.Contains(isectInfo))
                                    {
                                        currentList.Push(isectInfo);
                                        var newNotc = m_node.CreateIntersectionBasedGeometry(m_targetCurve, testCurve, rayparam, flip);
                                        curvePicker.CurveList.Add(newNotc);
                                    }
                                }
                            }
                            m_doc.Views.Redraw();
                            res = getObj.Get();
                        }
                    }

                    // Esc escape 
                    if (res == GetResult.Cancel)
                    {
                        // Cancel drops the whole batch. Any other ending, including Enter, appends
                        // it to IntersectsList newest first, because that is how a stack
                        // enumerates.
                        currentList.Clear();
                    }
                    else
                    {
                        // save changes
                        IntersectsList.AddRange(currentList);
                    }
                }
                OnPreview();
            });
        }

        /// <summary>
        /// Existing notches receive the checkbox value only when there are no distance flip flags.
        /// Without existing notches, every IntersectsList entry receives it instead.
        /// </summary>
        protected override void OnNormalClicked(object sender, EventArgs evt)
        {
            if (m_notchList.Count > 0)
            {
                for (int i = 0; i < m_notchList.Count; i++)
                {
                    if (DistanceFlipList.Count == 0)
                    {
                        m_notchList[i].IsNormal = m_isectNormalChk.Checked.GetValueOrDefault();
                    }
                }
            }
            else
            {
                m_isNormal = m_isectNormalChk.Checked.GetValueOrDefault();
                for (int i = 0; i < IntersectsList.Count; ++i)
                {
                    // The entry is read, changed and stored back, so the update persists even if
                    // IsectBasedData is a value type.
                    var isectInfo = IntersectsList[i];
                    isectInfo.IsNormal = m_isNormal;
                    IntersectsList[i] = isectInfo;
                }
            }
            OnPreview();
        }

        /// <summary>
        /// Existing intersection notches are flipped by swapping base and intersecting curves.
        /// Otherwise, entries in IntersectsList are changed. Distance flip flags are inverted
        /// afterwards in every case.
        /// </summary>
        protected override void OnFlipClicked(object s, EventArgs e)
        {
            if (m_notchList.Count > 0)
            {
                for (int i = 0; i < m_notchList.Count; i++)
                {
                    // Only flip if all of them are by intersecting, otherwise flip only the distance ones
                    if (DistanceFlipList.Count == 0)
                    {
                        m_notchList[i].SwapBaseAndIntersect();
                        // At least the first notch needs to pivot on the base curve.
                        if (m_notchList[i].RequireFlip)
                        {
                            m_notchList[i].Flip = !m_notchList[i].Flip;
                        }
                        m_notchList[i].RequireFlip = !m_notchList[i].RequireFlip; // this way the first notch will not need flip but the reste will
                    }
                }
            }
            else
            {
                // m_flip tracks the toggle state. With only intersection entries, each entry is
                // swapped, and its Flip is inverted only on clicks where m_flip becomes true. When
                // distance flags exist, the entry's Flip is simply inverted.
                m_flip = !m_flip;
                for (int i = 0; i < IntersectsList.Count; ++i)
                {
                    var isectInfo = IntersectsList[i];
                    if (DistanceFlipList.Count == 0)
                    {
                        NotchNode.SwapBaseAndIntersect(m_doc, isectInfo);
                        if (m_flip)
                        {
                            isectInfo.Flip = !isectInfo.Flip;
                        }
                    }
                    else
                    {
                        isectInfo.Flip = !isectInfo.Flip;
                    }
                    IntersectsList[i] = isectInfo;
                }
            }
            // Always flip the others
            for (int i = 0; i < DistanceFlipList.Count; i++)
            {
                DistanceFlipList[i] = !DistanceFlipList[i];
            }

            OnPreview();
        }

        protected override bool WriteBackNode(bool isMulti = false)
        {
            // After the base write-back, copies width, height, smoothing radius and shape from
            // m_node onto every edited notch. IsNormal is copied only when the base node is
            // intersection-based.
            bool ok = base.WriteBackNode(isMulti);

            for (int i = 0; i < m_notchList.Count; i++)
            {
                var notch = m_notchList[i];
                notch.Width = m_node.Width;
                notch.Height = m_node.Height;
                notch.SmoothRadius = m_node.SmoothRadius;

                if (m_node.Kind == NotchNode.Sort.Intersection)
                {
                    notch.IsNormal = m_node.IsNormal;
                }

                // DistanceFlipList is indexed by notch position. This lines up with m_notchList
                // when there are no intersection entries, because the list constructor then added
                // every notch to the distance lists in order.
                if (IntersectsList.Count == 0 && notch.Kind == NotchNode.Sort.Distance)
                {
                    notch.Flip = DistanceFlipList[i];
                }

                notch.Shape = m_node.Shape;
            }
            return ok;
        }

        protected override void OnPreview()
        {
            // Settings are written back before DynamicDraw is checked, so the notches are updated
            // even when nothing can be drawn. The callback is replaced on each call, not added to.
            WriteBackNode(isMulti: true);

            if (DynamicDraw == null)
            {
                return;
            }
            DynamicDraw.DrawFunc = delegate (DrawEventArgs e)
            {
                for (int i = 0; i < DistanceList.Count; i++)
                {
                    double d = DistanceList[i];
                    // Each distance notch is rebuilt on the target curve from its stored length
                    // and its own flip flag.
                    Curve crv = m_node.CreateDistanceBasedGeometry(m_targetCurve, true, d, DistanceFlipList[i]);
                    e.Display.DrawCurve(crv, NodeSettings.PreviewColor);
                }
                // When existing notches are being edited, each is drawn from its own document
                // curves and IntersectsList is not drawn at all.
                if (m_notchList.Count != 0)
                {
                    foreach (var notch in m_notchList)
                    {
                        // A base or intersecting object that is missing or is not a curve is
                        // logged and that notch is skipped, so the rest are still drawn.
                        if (!(m_doc.Objects.FindGeometry(notch.ParentObjectId) is Curve targetCrv))
                        {
                            Logger.Error("Trying to preview a notch with invalid base object");
                            continue;
                        }
                        if (!(m_doc.Objects.FindGeometry(notch.IntersectingObject) is Curve interCrv))
                        {
                            Logger.Error("Trying to preview a notch with invalid isecting object");
                            continue;
                        }
                        Curve crv = notch.CreateIntersectionBasedGeometry(targetCrv, interCrv, notch.IntersectionHint, notch.Flip);
                        e.Display.DrawCurve(crv, NodeSettings.PreviewColor);
                    }
                    return;
                }
                for (int i = 0; i < IntersectsList.Count; i++)
                {
                    var isectInfo = IntersectsList[i];
                    if (!(m_doc.Objects.FindGeometry(isectInfo.BaseId) is Curve targetCrv))
                    {
                        Logger.Error("Trying to preview a notch with invalid base object");
                        continue;
                    }
                    if (!(m_doc.Objects.FindGeometry(isectInfo.ObjId) is Curve interCrv))
                    {
                        Logger.Error("Trying to preview a notch with invalid isecting object");
                        continue;
                    }
                    // Unlike the branch above, this geometry is built by m_node, using the
                    // dialog's current settings.
                    Curve crv = m_node.CreateIntersectionBasedGeometry(targetCrv, interCrv, isectInfo.IsectParam, isectInfo.Flip);
                    e.Display.DrawCurve(crv, NodeSettings.PreviewColor);
                }
            };
            // Redrawing runs the new callback immediately.
            m_doc.Views.Redraw();
        }

        protected override void OnOk(object sender, EventArgs evt)
        {
            // A final write-back makes the notches hold the dialog values before the dialog closes
            // with Ok.
            WriteBackNode(isMulti: true);
            this.DialogResult = DialogResult.Ok;
            this.Close();
        }
    }
}
