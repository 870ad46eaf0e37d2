/*
 * Creates a decoration. The user picks one or more pattern objects and a base curve. A
 * DecorationNode is built on the curve's node, and its options are set through a dialog in
 * interactive mode or through command-line prompts otherwise. The node is then evaluated and
 * registered. Last used option values are kept in the command's persistent Settings: they are read
 * before the options step and written back only after it succeeds. Any failure after the node is
 * created deletes it through Utility.DeleteNodeAndReturnFailure. RunAsMacro is also called by the
 * edit command to change an existing node from the command line.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using IxdeTo;
using FenreRio.UX;
using Eto.Forms;
using Rhino.NodeInCode;

namespace FenreRio
{
    [Guid("ff886a98-8851-40fc-93fe-4d1cc1f0f401")]
  public class DecorationCreateCmd : ExceptionSafeCommand
  {
    /// <summary>
    /// Set by the constructor, so Instance returns the most recently constructed command object.
    /// </summary>
    private static DecorationCreateCmd _instance;

        public DecorationCreateCmd()
    {
      _instance = this;
    }

    ///<summary>The only instance of this command.</summary>
    public static DecorationCreateCmd Instance => _instance;

    public override string EnglishName => "J_DecorationCreate";

    protected override string CommandContextHelpUrl =>
      Utility.DocPath + @"\Pattern\decoration.html";
    /// <summary>
    /// Keys into the persistent settings; each one stores the last used value of one decoration
    /// option between runs.
    /// </summary>
    internal const string KindDefaultKey = "kind";
    private const string DistanceBetweenKey = "distance-between";
    private const string ObjectCountKey = "object-count";
    private const string OffsetValueKey = "offset-value";
    private const string ScaleXKey = "scale-x";
    private const string ScaleYKey = "scale-y";
    private const string FlipKey = "flip";
    private const string HalfStartEndDistanceKey = "half-start-end-dist";

    /// <returns>
    /// Success: if succesful evaluation of pattern node.<br/>
    /// Cancel: if user cancel command.<br/>
    /// Failure: if input not allowed, or error on node evaluation.
    /// </returns>
    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            // Get patterns (can't be a multiobject node)
            var guids = new List<Guid>();
            using (var go = new CustomGetObject(doc, mode))
            {
                go.SetCommandPrompt(I18n.Tr("Please select the Patterns for the decoration"));
                // Asks for at least one object with no upper limit; any result other than an
                // object, such as Enter or Escape, cancels the command.
                GetResult result = go.GetMultiple(1, 0);
                if (result != GetResult.Object)
                    return Result.Cancel;
                if (result == GetResult.Object)
                    for (int i = 0; i < go.ObjectCount; i++)
                    {
                        // Objects carrying a multi-object node are skipped with a message instead
                        // of ending the command, so a mixed selection keeps its valid patterns.
                        if (MultiObjectUserData.GetMultiObjectNode(go.ObjectAt(i).Object()) != null)
                        {
                            RhinoApp.WriteLine(I18n.Tr("Some objects can't be used as patterns"));
                            continue;
                        }
                        guids.Add(go.ObjectAt(i).ObjectId);
                    }
            }
            // Reached when every selected object was rejected above.
            if (guids.Count == 0)
            {
                RhinoApp.WriteLine(I18n.Tr("There are no valid pattern selected"));
                return Result.Cancel;
            }

            // Select the decoration line
            RhinoObject selCurve = null;
            using (var go = new CustomGetObject(doc, mode))
            {
                go.SetCommandPrompt(I18n.Tr("Please select the base line"));
                // Pre-selected objects are not accepted, so an object that is already selected,
                // for example a pattern from the previous prompt, is not taken as the base line
                // without a new pick.
                go.DisablePreSelect();
                GetResult result = go.Get();
                if (result == GetResult.Cancel)
                    return Result.Cancel;
                if (result != GetResult.Object)
                    return Result.Cancel;
                if (selCurve == null)
                    selCurve = go.Obj;
            }

            // init node
            var curveNode =
              NodeRegistry.AcquireNode(doc, selCurve);
            // The kind starts from the last stored value, or from Distance when nothing is stored
            // yet.
            var decorationNode =
              DecorationNode.Create(curveNode, Settings.GetEnumValue<MultiObjectNode.Sort>(KindDefaultKey,
                MultiObjectNode.Sort.Distance), guids);

            // config options
            Result res = DecorationCreation(decorationNode, Settings, doc, mode);
            if (res != Result.Success) return res;
            
            // evaluate the node
            if (decorationNode.EvaluateNode(""))
            {
                // The node is registered only after a successful evaluation, so a failed
                // evaluation does not reach the registry.
                NodeRegistry.RegisterNode(decorationNode);
                doc.Views.Redraw();
                return Result.Success;
            }

            // Evaluation failed, so the unregistered node is deleted and Failure is returned.
            return Utility.DeleteNodeAndReturnFailure(decorationNode, doc);
        }

    /// <summary>
    /// Create a new Decoration. This method can be used by multiple Command 
    /// via RunScript (i.e. Insert and Edit commands).
    /// </summary>
    internal static Result DecorationCreation(
      DecorationNode decorationNode, PersistentSettings Settings, RhinoDoc doc, RunMode mode)
    {
      // Default values
      decorationNode.DistanceBetweenObj = Settings.GetDouble(DistanceBetweenKey, 3);
      // Together with the line above, the defaults on first use are 3 between objects, 5 objects,
      // offset 0, scale 1 on both axes, no flip and no halved start/end distance.
      // DistanceFromStart, DistanceFromEnd and FlipGeometry are neither read nor stored here, so
      // they keep the node's own values.
      decorationNode.ObjectCount = Settings.GetInteger(ObjectCountKey, 5);
      decorationNode.OffsetValue = Settings.GetDouble(OffsetValueKey, 0);
      decorationNode.ScaleX = Settings.GetDouble(ScaleXKey, 1);
      decorationNode.ScaleY = Settings.GetDouble(ScaleYKey, 1);
      decorationNode.Flip = Settings.GetBool(FlipKey, false);
      decorationNode.HalfStartEndDistance = Settings.GetBool(HalfStartEndDistanceKey, false);
      // the user options window
      if (mode == RunMode.Interactive)
      {
        using (var dialog = new DecorationDialog(decorationNode))
        {
          // A false result means the dialog was not confirmed; the node is then deleted and
          // Failure, not Cancel, is returned.
          bool dialogResult = EtoUtils.ShowSemiModalEto(dialog, doc, null);
          if (!dialogResult)
            return Utility.DeleteNodeAndReturnFailure(decorationNode, doc);
        }
      }
      else
      {
        // Without a dialog the same options are asked on the command line, and a cancel there also
        // deletes the node.
        if (!RunAsMacro(ref decorationNode, doc))
          return Utility.DeleteNodeAndReturnFailure(decorationNode, doc);
      }
      // update last used values
      Settings.SetEnumValue(KindDefaultKey, decorationNode.Kind);
      Settings.SetDouble(DistanceBetweenKey, decorationNode.DistanceBetweenObj);
      Settings.SetInteger(ObjectCountKey, decorationNode.ObjectCount);
      Settings.SetDouble(OffsetValueKey, decorationNode.OffsetValue);
      Settings.SetDouble(ScaleXKey, decorationNode.ScaleX);
      Settings.SetDouble(ScaleYKey, decorationNode.ScaleY);
      Settings.SetBool(FlipKey, decorationNode.Flip);
      Settings.SetBool(HalfStartEndDistanceKey, decorationNode.HalfStartEndDistance);

      return Result.Success;
    }

    /// <summary>
    /// Runscript method
    /// Command-line input and prompts when there is no Dialog available.
    /// </summary>
    internal static bool RunAsMacro(ref DecorationNode DecorationNode, RhinoDoc doc)
    {
      // The toggle's false label is Distance and its true label is Number, so a CurrentValue of
      // true means Sort.Number.
      var options = new OptionToggle(DecorationNode.Kind == MultiObjectNode.Sort.Number, "Distance", "Number");
      var distanceBetweenOption = new OptionDouble(DecorationNode.DistanceBetweenObj);
      var distanceFromStartOption = new OptionDouble(DecorationNode.DistanceFromStart);
      var distanceFromEndOption = new OptionDouble(DecorationNode.DistanceFromEnd);
      // The object count is held in a double option and is cast back to int after the prompt.
      var numberOption = new OptionDouble(DecorationNode.ObjectCount);
      var scaleXOption = new OptionDouble(DecorationNode.ScaleX);
      var scaleYOption = new OptionDouble(DecorationNode.ScaleY);
      var offsetValue = new OptionDouble(DecorationNode.OffsetValue);
      var flipOffset = new OptionToggle(DecorationNode.Flip, "off", "on");
      var flipGeometry = new OptionToggle(DecorationNode.FlipGeometry, "off", "on");
      var halfStartEndDistance = new OptionToggle(DecorationNode.HalfStartEndDistance, "off", "on");

      MultiObjectNode.Sort newOption = MultiObjectNode.Sort.Distance;
      using (var kindOptions = new GetOption())
      {
        kindOptions.SetCommandPrompt(I18n.Tr("Choose a method. The Decorations will be created based on their:"));
        kindOptions.AddOptionToggle("Method", ref options);
        kindOptions.AcceptNothing(true);
        while (GetResult.Option == kindOptions.Get()) ;
        // Only Cancel aborts; Enter keeps the method currently shown.
        if (kindOptions.Result() == GetResult.Cancel)
          return false;

        if (options.CurrentValue == false)
        {
          newOption = MultiObjectNode.Sort.Distance;
        }
        else
        {
          newOption = MultiObjectNode.Sort.Number;
        }
      }
      DecorationNode.Kind = newOption;
      using (var decoratonOptions = new GetOption())
      {
        // Only one of the two spacing options is offered, the one matching the chosen method.
        if (!options.CurrentValue)
          decoratonOptions.AddOptionDouble("distanceBetweenDecs", ref distanceBetweenOption);
        else
          decoratonOptions.AddOptionDouble("numberOfDecs", ref numberOption);
        decoratonOptions.SetCommandPrompt("Set the option for the Decorations");
        decoratonOptions.AddOptionDouble("distanceFromStart", ref distanceFromStartOption);
        decoratonOptions.AddOptionDouble("distanceFromEnd", ref distanceFromEndOption);
        decoratonOptions.AddOptionDouble("scaleX", ref scaleXOption);
        decoratonOptions.AddOptionDouble("scaleY", ref scaleYOption);
        decoratonOptions.AddOptionDouble("offsetValue", ref offsetValue);
        decoratonOptions.AddOptionToggle("flipOffset", ref flipOffset);
        decoratonOptions.AddOptionToggle("flipGeometry", ref flipGeometry);
        decoratonOptions.AddOptionToggle("halfStartEndDistance", ref halfStartEndDistance);
        decoratonOptions.AcceptNothing(true);
        while (GetResult.Option == decoratonOptions.Get()) ;
        if (decoratonOptions.Result() == GetResult.Cancel)
          return false;

        // In Distance mode the number option was not shown, so this writes the node's own count
        // back unchanged. The cast truncates a typed fractional count, so 4.9 becomes 4.
        DecorationNode.ObjectCount = (int)numberOption.CurrentValue;
        if (!options.CurrentValue)
        {
          DecorationNode.DistanceBetweenObj = distanceBetweenOption.CurrentValue;
        }
        else
        {
          DecorationNode.ObjectCount = (int)numberOption.CurrentValue;
        }

        // These values are written back for either method.
        DecorationNode.DistanceFromStart = distanceFromStartOption.CurrentValue;
        DecorationNode.DistanceFromEnd = distanceFromEndOption.CurrentValue;
        DecorationNode.ScaleX = scaleXOption.CurrentValue;
        DecorationNode.ScaleY = scaleYOption.CurrentValue;
        DecorationNode.OffsetValue = offsetValue.CurrentValue;
        DecorationNode.Flip = flipOffset.CurrentValue;
        DecorationNode.FlipGeometry = flipGeometry.CurrentValue;
        DecorationNode.HalfStartEndDistance = halfStartEndDistance.CurrentValue;
      }

      // Also reached when the second prompt ended with Enter or any other non-cancel result,
      // keeping the values shown.
      return true;
    }
  }
}
