/*
 * Creates one grade center at a picked point and anchors to it every selected curve node that has
 * no center yet. The center's settings are then edited in a dialog in interactive mode, or through
 * command-line options in RunAsMacro otherwise. The undo record holds the processor and the
 * center: undo removes the center by name and redo adds it back. Only the processor's center list
 * is changed by undo and redo.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Eto.Forms;
using IxdeTo;
using IxdeTo.Grade;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace FenreRio
{
    [Guid("13f075bb-4260-44c7-82d0-e2fc55d9b324")]
    public class GradeCenterCreateCmd : GenericGradeCommand
    {
        static GradeCenterCreateCmd _instance;

        public GradeCenterCreateCmd()
        {
            _instance = this;
        }

        public static GradeCenterCreateCmd Instance
        {
            get { return _instance; }
        }

        public override string EnglishName => "J_GradeCenterCreate";

        protected override string CommandContextHelpUrl => Path.Combine(Utility.DocPath, "Grade", "gradecenter.html");

        protected internal override Result Exec(RhinoDoc doc, RunMode mode)
        {            
            var proc = GradeProcessor.FromDoc(doc);

            Point3d position;
            using (var getPoint = new GetPoint())
            {
                // Anything other than a picked point cancels before a center is created.
                getPoint.SetCommandPrompt(I18n.Tr("Please select the position where you want to place the grading point"));

                var getResult = getPoint.Get();
                if (getResult != GetResult.Point)
                {
                    return Result.Cancel;
                }

                position = getPoint.Point();
            }

            // Initialize the center and prepare for node relations
            GradeCenter center = GradeCenter.Create(proc.GetNextCenterName(), position, doc);

            // Update the nodes 
            bool sourceNotFound = false;
            // Only selected curves backed by a BaseCurveNode whose anchor rule has no center are
            // changed. Curves already anchored to a center are skipped.
            foreach (var snode in doc.Objects.GetSelectedObjects(false, false))
            {
                if (snode.ObjectType != Rhino.DocObjects.ObjectType.Curve)
                    continue;

                var node = NodeRegistry.AcquireNode(doc, snode, false) as BaseCurveNode;
                if (node == null)
                    continue;

                if (!String.IsNullOrEmpty(node.AnchorRule.Center))
                    continue;

                // The assignment call runs before sourceNotFound is read, so every eligible curve
                // is attempted. Once any assignment returns false, the flag stays true.
                sourceNotFound = !node.AssignGradeAnchorRule(proc, new SimpleAnchorRule(center, null)) || sourceNotFound;
            }

            if (mode == RunMode.Interactive)
            {
                // The warning is only shown in interactive mode. In scripted mode, failed
                // assignments go unreported.
                if(sourceNotFound){
                    // Show a warning
                    Rhino.UI.Dialogs.ShowMessage(I18n.Tr("Couldn't assign some of the selected curves to the center"), I18n.Tr("Warning"), ShowMessageButton.OK, ShowMessageIcon.Warning);
                }

                using(var dialog = new GradeCenterDialog(center, doc))
                {
                    // Cancelling the dialog removes the center from the processor, deletes its
                    // point object and returns Failure without registering an undo.
                    if (!dialog.ShowSemiModalEto(doc, null))
                    {
                        proc.RemoveCenter(center.Name);
                        doc.Objects.Delete(center.PointId, false);
                        doc.Views.Redraw();
                        return Result.Failure;
                    }                        
                }
            }
            else
            {
                // The boolean result of RunAsMacro is not checked, so the command reports success
                // either way.
                RunAsMacro(doc, proc, center);
            }

            // Register the undo
            this.RegisterUndo(doc, "Created center", Tuple.Create(proc, center));
            doc.Views.Redraw();
            return Result.Success;
        }

        protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
        {
            base.UndoRedo(isRedo, doc, tag);

            Tuple<GradeProcessor, GradeCenter> tuple = tag as Tuple<GradeProcessor, GradeCenter>;

            GradeProcessor proc = tuple.Item1;
            GradeCenter center = tuple.Item2;

            if (isRedo)
            {
                proc.AddCenter(center);
            }
            else proc.RemoveCenter(center.Name);
        }

        /// <summary>
        /// Every option starts at the center's current value. Options are read until Get returns
        /// something other than an option, and the values are then written back whatever ended the
        /// loop. If GradeMargin or Master is on, one string is read. For GradeMargin it is parsed
        /// as a Guid of a BaseCurveNode, and otherwise it is used as a center name. GradeMargin
        /// wins when both are on. The method returns false only when one of those setters does. An
        /// unparsable string or an unknown name still returns true.
        /// </summary>
        internal static bool RunAsMacro(RhinoDoc doc, GradeProcessor proc, GradeCenter center)
        {
            var isOverride = new OptionToggle(false, "No", "Yes");       

            var overrideLength = new OptionDouble(center.SampleSizeDimension.X);
            var overrideWidth = new OptionDouble(center.SampleSizeDimension.Y);            

            var overrideIncX = new OptionDouble(center.Increment.X);
            var overrideIncY = new OptionDouble(center.Increment.Y);

            var like = new OptionToggle(false, "No", "Yes");
            var master = new OptionToggle(false, "No", "Yes");            

            using (var go = new GetOption())
            {
                int isOverrideIndex = go.AddOptionToggle("IsOverride", ref isOverride);

                int overrideLengthIndex = go.AddOptionDouble("OverrideLength", ref overrideLength);
                int overrideWidthIndex = go.AddOptionDouble("OverrideWidth", ref overrideWidth);

                int overrideIncXIndex = go.AddOptionDouble("OverrideIncX", ref overrideIncX);
                int overrideIncYIndex = go.AddOptionDouble("OverrideIncY", ref overrideIncY);

                int likeOption = go.AddOptionToggle("GradeMargin", ref like);
                int masterOption = go.AddOptionToggle("Master", ref master);

                // The empty body is intended: each option choice updates its bound variable by
                // reference, so the loop only has to keep prompting.
                while (go.Get() == GetResult.Option) { }
            }

            center.IsOverride = isOverride.CurrentValue;
            center.SampleSizeDimension = new Point2d(overrideLength.CurrentValue, overrideWidth.CurrentValue);
            center.Increment = new Point2d(overrideIncX.CurrentValue, overrideIncY.CurrentValue);
            
            if (like.CurrentValue || master.CurrentValue)
            {
                using (var gs = new GetString())
                {
                    var getResult = gs.Get();
                    if (getResult == GetResult.String)
                    {
                        string str = gs.StringResult();
                        if (like.CurrentValue)
                        {
                            Guid guid = Guid.Empty;
                            if (Guid.TryParse(str, out guid))
                            {
                                var node = NodeRegistry.Get(doc, guid) as BaseCurveNode;
                                if (node != null)
                                {
                                    return center.SetGradeLikeMargin(proc, node);
                                }
                            }
                        }
                        else
                        {
                            var refCenter = proc.GetCenter(str);
                            if (refCenter != null)
                            {
                                return center.SetMasterCenter(doc, refCenter.Name);
                            }
                        }
                    }
                }
            }
            return true;
        }
    }
}
