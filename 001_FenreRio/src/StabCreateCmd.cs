using System;
using System.Runtime.InteropServices;

using IxdeTo;
using FenreRio.UX;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhinoceros = Rhino.Commands;

namespace FenreRio
{
    /// <summary>
    /// Creates stabs along one selected curve, or intersection stabs when several curves are
    /// picked.
    /// </summary>
    [Guid("7195b1c1-d057-4186-9918-d271a4c11ec5")]
    public class StabCreateCmd : ExceptionSafeCommand
    {
        static StabCreateCmd _instance;
        public StabCreateCmd()
        {
            _instance = this;
        }

        internal const string KindKey = "kind";

        private const string DistanceBetweenKey = "distance-between";
        private const string ObjectCountKey = "object-count";
        private const string OffsetValueKey = "offset-value";
        private const string RadiusKey = "radius";
        private const string FlipKey = "flip";
        private const string HalfStartEndDistanceKey = "half-start-end-dist";
        public static StabCreateCmd Instance => _instance;
        public override string EnglishName => "J_StabCreate";
        protected override string CommandContextHelpUrl => Utility.DocPath + "\\Pattern\\stab.html";

        protected override Result SafeRun(RhinoDoc doc,
            RunMode mode)
        {
            RhinoObject rhinoObject = null;

            using (var go = new CustomGetObject(doc, mode))
            {
                go.SetCommandPrompt(I18n.Tr("Please select the base line"));

                if (go.GetMultiple(1, -1) != GetResult.Object)
                {
                    return Result.Cancel;
                }

                if (go.ObjectCount == 1)
                {
                    rhinoObject = go.Obj;
                }
                else
                {
                    // Picking more than one object hands the whole selection to intersection stab
                    // creation with the same settings.
                    return StabIntersectionCreateCmd.Instance.CreateIsectStabs(doc, mode, Settings, go.ObjectList);
                }
            }

                var stabNode = StabNode.Create(NodeRegistry.AcquireNode(doc, rhinoObject),
                    Settings.GetEnumValue(KindKey, MultiObjectNode.Sort.ByDistance));

                var cmdResult = StabCreation(stabNode, Settings, doc, mode);

                if (cmdResult != Result.Success)
                {
                    return cmdResult;
                }

                if (stabNode.EvaluateNode())
                {
                    NodeRegistry.RegisterNode(stabNode);
                    doc.Views.Redraw();
                    return Result.Success;
                }

                return Utility.DeleteNodeAndReturnFailure(stabNode, doc);
        }

        /// <summary>
        /// Fills the node from the stored settings, lets the user change them, and stores them back
        /// only after the user confirms. Cancel deletes the node and returns a failure.
        /// </summary>
        internal static Result StabCreation(StabNode stabNode, Rhino.PersistentSettings Settings, RhinoDoc doc, RunMode mode)
        {

            // Defaults when nothing is stored: 3.0 apart, 5 stabs, offset 0, radius 1, no flip.
            stabNode.DistanceBetweenObj = Settings.GetDouble(DistanceBetweenKey, 3.0);
            stabNode.ObjectCount = Settings.GetInteger(ObjectCountKey, 5);
            stabNode.OffsetValue = Settings.GetDouble(OffsetValueKey, 0.0);
            stabNode.Radius = Settings.GetDouble(RadiusKey, 1.0);
            stabNode.Flip = Settings.GetBool(FlipKey, false);
            stabNode.HalfStartEndDistance = Settings.GetBool(HalfStartEndDistanceKey, false);

            if (mode == RunMode.Interactive)
            {
                using (var dlg = new StabDialog(stabNode))
                {
                    EtoUtils.ShowSemiModalEto(dlg, doc);

                    if (dlg.DialogResult != DialogResult.Ok)
                    {
                        return Utility.DeleteNodeAndReturnFailure(stabNode, doc);
                    }
                }
            }
            else
            {
                if(!RunAsMacro(ref stabNode, doc))
                {
                    return Utility.DeleteNodeAndReturnFailure(stabNode, doc);
                }
            }

            // Settings are saved before evaluation, so values that later fail to evaluate still
            // become the next defaults.
            Settings.SetEnumValue(KindKey, stabNode.Kind);
            Settings.SetDouble(DistanceBetweenKey, stabNode.DistanceBetweenObj);
            Settings.SetInteger(ObjectCountKey, stabNode.ObjectCount);
            Settings.SetDouble(OffsetValueKey, stabNode.OffsetValue);
            Settings.SetDouble(RadiusKey, stabNode.Radius);
            Settings.SetBool(FlipKey, stabNode.Flip);
            Settings.SetBool(HalfStartEndDistanceKey, stabNode.HalfStartEndDistance);

            return Result.Success;

        }

        /// <summary>
        /// Reads stab options from the command line in two prompts: first the method, then the
        /// options that method uses.
        /// </summary>
        internal static bool RunAsMacro(ref StabNode stabNode, RhinoDoc doc)
        {
            // The toggle's true value means ByNumber, even though the variable name says distance.
            var byDistanceToggle = new OptionToggle(stabNode.Kind == MultiObjectNode.Sort.ByNumber, "Distance", "Number");
            var distanceBetweenOption = new OptionDouble(stabNode.DistanceBetweenObj);
            var distanceFromStartOption = new OptionDouble(stabNode.DistanceFromStart);
            var distanceFromEndOption = new OptionDouble(stabNode.DistanceFromEnd);
            var objectCountOption = new OptionInteger(stabNode.ObjectCount);
            // The command line works with a diameter and the node stores a radius: diameter 4
            // gives radius 2.
            var DiameterOption = new OptionDouble(stabNode.Radius * 2.0);
            var OffsetOption = new OptionDouble(stabNode.OffsetValue);
            var flipOption = new OptionToggle(stabNode.Flip, "off", "on");
            var halfStartEndDistanceOption = new OptionToggle(stabNode.HalfStartEndDistance, "off", "on");

            var chosenSort = MultiObjectNode.Sort.ByDistance;

            using (var go = new GetOption())
            {
                go.SetCommandPrompt(I18n.Tr("Choose a method. The Stabs will be created based on their:"));
                go.AddOptionToggle("Method", ref byDistanceToggle);
                go.AcceptNothing(true);

                //Does the user exit the command before it is finished?
                while (go.Get() == GetResult.Option) { }

                if (go.Result() == GetResult.Cancel)
                {
                    return false;
                }

                chosenSort = byDistanceToggle.CurrentValue ? MultiObjectNode.Sort.ByNumber : MultiObjectNode.Sort.ByDistance;
            }

            stabNode.Kind = chosenSort;

            // Distance mode; the stab count is not offered here, so the node keeps its current
            // count.
            if (!byDistanceToggle.CurrentValue)
            {
                using (var go = new GetOption())
                {
                    go.SetCommandPrompt("Set the option for the Stabs");
                    go.AddOptionDouble("distanceBetweenStabs", ref distanceBetweenOption);
                    go.AddOptionDouble("distanceFromStart", ref distanceFromStartOption);
                    go.AddOptionDouble("distanceFromEnd", ref distanceFromEndOption);
                    go.AddOptionDouble("diameter", ref DiameterOption);
                    go.AddOptionDouble("offsetValue", ref OffsetOption);
                    go.AddOptionToggle(FlipKey, ref flipOption);
                    go.AddOptionToggle("halfStartEndDistance", ref halfStartEndDistanceOption);
                    go.AcceptNothing(true);

                    //Does the user exit the command before it is finished?
                    while (go.Get() == GetResult.Option) { }

                    if (go.Result() == GetResult.Cancel)
                    {
                        return false;
                    }

                    stabNode.ObjectCount = objectCountOption.CurrentValue;
                    stabNode.DistanceBetweenObj = distanceBetweenOption.CurrentValue;
                    stabNode.DistanceFromStart = distanceFromStartOption.CurrentValue;
                    stabNode.DistanceFromEnd = distanceFromEndOption.CurrentValue;
                    stabNode.Radius = DiameterOption.CurrentValue * 0.5;
                    stabNode.OffsetValue = OffsetOption.CurrentValue;
                    stabNode.Flip = flipOption.CurrentValue;
                    stabNode.HalfStartEndDistance = halfStartEndDistanceOption.CurrentValue;
                }
            }
            else
            {
                // Number mode takes a count instead of the spacing, so DistanceBetweenObj is left
                // as it was.
                using (var go = new GetOption())
                {
                    go.SetCommandPrompt(I18n.Tr("Set the option for the Stabs"));
                    go.AddOptionInteger("numberOfStabs", ref objectCountOption);
                    go.AddOptionDouble("distanceFromStart", ref distanceFromStartOption);
                    go.AddOptionDouble("distanceFromEnd", ref distanceFromEndOption);
                    go.AddOptionDouble("diameter", ref DiameterOption);
                    go.AddOptionDouble("offsetValue", ref OffsetOption);
                    go.AddOptionToggle(FlipKey, ref flipOption);
                    go.AddOptionToggle("halfStartEndDistance", ref halfStartEndDistanceOption);
                    go.AcceptNothing(true);

                    //Does the user exit the command before it is finished?
                    while (go.Get() == GetResult.Option) { }

                    if (go.Result() == GetResult.Cancel)
                    {
                        return false;
                    }

                    stabNode.ObjectCount = objectCountOption.CurrentValue;
                    stabNode.DistanceFromStart = distanceFromStartOption.CurrentValue;
                    stabNode.DistanceFromEnd = distanceFromEndOption.CurrentValue;
                    stabNode.Radius = DiameterOption.CurrentValue * 0.5;
                    stabNode.OffsetValue = OffsetOption.CurrentValue;
                    stabNode.Flip = flipOption.CurrentValue;
                    stabNode.HalfStartEndDistance = halfStartEndDistanceOption.CurrentValue;
                }

            }

            return true;
        }
    }
}
