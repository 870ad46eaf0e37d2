/*
 * Places a series of markers along a picked curve and can join them as one group. SafeRun builds a
 * reference MarkerNode on the curve's node and lets the user place single markers in a preview
 * loop, collecting each one into a MarkerGroupHelper. Interactive runs then open
 * MarkerMultiDialog; scripted runs prompt on the command line through RunAsMacro. Each marker
 * entry of the first group then becomes a new MarkerNode that is evaluated and registered.
 * Connected markers go into a new document group and each one receives every sibling id. Count and
 * percentage settings persist in the command's Settings between runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Eto.Forms;
using IxdeTo;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Curve = Rhino.Geometry.Curve;

namespace FenreRio
{
  [CommandStyle(Style.ScriptRunner)]
  [Guid("36546069-fff4-45a1-a726-7301102d3c4a")]
  public class MarkerMultiCmd : ExceptionSafeCommand
  {
    static MarkerMultiCmd _instance;

    /// <summary>
    /// Keys for the persisted multi-marker settings, written by StoreMultiMarkerSetting and read by
    /// LoadMultiMarkerSetting.
    /// </summary>
    private const string CountKey = "count";
    private const string LengthPercentageKey = "length-percentage";
    private const string DistancePercentageKey = "distance-percentage";

    public MarkerMultiCmd()
    {
      _instance = this;
    }

    public static MarkerMultiCmd Instance => _instance;

    public override string EnglishName => "J_MarkerMulti";

    protected override string CommandContextHelpUrl => Path.Combine(Utility.DocPath, "Pattern", "markerbase.html#multi");

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      CurveObject pattern = null;
      using (var go = new CustomGetObject(doc, mode))
      {
        go.SetCommandPrompt(I18n.Tr("Select the line to apply the marker to"));
        if (go.Get() != GetResult.Object) return Result.Cancel;

        if (go.Obj is CurveObject)
          pattern = go.Obj as CurveObject;
      }

      CurveObject parentObject = pattern;
      // The curve's pattern node becomes the parent of the reference marker, which is then filled
      // with the settings last stored by the single-marker create command.
      var defaultNode = NodeRegistry.AcquireNode(doc, parentObject);
      var markerNode = MarkerNode.Create(defaultNode);
      MarkerCreateCmd.Instance.LoadSettings(markerNode);
      var groupHelper = new MarkerGroupHelper(doc);
      groupHelper.ReferenceNode = markerNode;
      // Default spacing of 0.5 mm in model units, for example 0.05 in a centimeter model. Only the
      // dialog receives it.
      double distanceBetweenMarkers = 0.5 * RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
      // Interactive runs keep this unless the dialog reports otherwise; the macro path always
      // overwrites it.
      bool connect = true;
      var parentCurve = parentObject.CurveGeometry;

      var result = GetResult.Object;
      using (var con = new PreviewConduit(doc))
      {
        result = MarkerCreateCmd.DrawSingleMarker(markerNode, parentObject, doc);
        // A highlighted reference marker makes the preview curves thicker, at 3 pixels scaled for
        // the display.
        if (markerNode.ShouldBeHighlighted(doc))
          con.CurveThickness = Utility.ScalePixels(3);

        // Each point result places one marker. Its geometry data is copied into the group helper
        // and its curve is added to the preview conduit. The reference marker is then reloaded
        // from stored settings before the next placement. Any other result ends the loop.
        while (result == GetResult.Point)
        {
          var marker = new MarkerNode.GeometryData(markerNode);
          groupHelper.AddMarkerData(marker, markerNode, defaultNode);
          con.CurveList.Add(MarkerNode.CreateGeometryFromData(defaultNode.GetCachedCurve(""), marker));
          doc.Views.Redraw();
          MarkerCreateCmd.Instance.LoadSettings(markerNode);
          result = MarkerCreateCmd.DrawSingleMarker(markerNode, parentObject, doc);
        }

        // Cancel discards the reference node. Any other non-point result goes on to the dialog or
        // the command-line options.
        if (result == GetResult.Cancel)
        {
          markerNode.DeleteNodeAndReturnFailure(doc);
          return Result.Cancel;
        }
      }

      bool showGrips = false;

      var groupsManager = new MarkerGroupsManager();

      if (mode == RunMode.Interactive)
      {
        // The dialog works on the group gathered in the preview loop; the macro path builds or
        // reuses a group itself.
        groupsManager.AddGroup(groupHelper);
       
        using (var dialog = new MarkerMultiDialog(doc, groupsManager, distanceBetweenMarkers))
        {
          if (!EtoUtils.ShowSemiModalEto(dialog, doc, null))
            return markerNode.DeleteNodeAndReturnFailure(doc);

          showGrips = dialog.ActivateGripsOnClose;
          connect = dialog.Connect;
        }
      }
      else
      {
        if (!RunAsMacro(doc, groupsManager, markerNode, out connect))
          return markerNode.DeleteNodeAndReturnFailure(doc);
      }

      var newSiblings = new HashSet<Guid>();
      // Only the first group is turned into markers. Each new node is parented to that group's
      // node and copies the properties of one data entry.
      var groupToCreate = groupsManager.AllGroups[0];
      for (int i = 0; i < groupToCreate.Count; i++)
      {
        var markerData = groupToCreate.AllMarkersData[i];
        var newSibling = MarkerNode.Create(groupToCreate.ParentNode);
        MarkerGroupHelper.CopyProperties(markerData, newSibling);
        NewMarkerEvaluation(newSibling, newSiblings, doc);
        // Only the first created marker's settings are stored as defaults for the create command.
        if (i == 0)
          MarkerCreateCmd.Instance.StoreSettings(newSibling);
      }

      // Every successfully evaluated marker joins one new document group, and each marker's
      // Siblings list receives all new ids, its own included.
      if (connect)
      {
        var markersGroup = doc.Groups.Add();
        doc.Groups.ChangeGroupName(markersGroup, "Markers group");

        foreach (var markerId in newSiblings)
        {
          doc.Groups.AddToGroup(markersGroup, markerId);
          var siblingMarker = NodeRegistry.Get<MarkerNode>(doc, markerId);
          siblingMarker.Siblings.AddRange(newSiblings);
          siblingMarker.GroupIndex = markersGroup;
        }
      }

      if (showGrips)
      {
        // Only the new markers are left selected before the grip command is scripted by its
        // English name.
        doc.Objects.UnselectAll();
        doc.Objects.Select(newSiblings);
        RhinoApp.RunScript("_" + MarkerGripOnCmd.Instance.EnglishName, false);
      }

      return Result.Success;
    }

    /// <summary>
    /// Prompts on the command line for marker geometry, count, both percentages, connection and
    /// shape, then applies them to the first group. Returns false on Cancel, leaving the reference
    /// marker's properties unchanged. If the manager is empty, or its first group is empty, a new
    /// group is created around the reference node. Otherwise the first group's first marker data is
    /// applied to the whole group first.
    /// </summary>
    public static bool RunAsMacro(RhinoDoc doc, MarkerGroupsManager groupManager, MarkerNode referenceNode, out bool connect)
    {
      int lengthPercentageSetting, distancePercentageSetting;

      MarkerGroupHelper groupToCreate = null;
      MarkerNode referenceMarker = null;
      if (groupManager.AllGroups.Count == 0 || groupManager.AllGroups[0].Count == 0)
      {
        groupToCreate = new MarkerGroupHelper(doc);
        groupToCreate.ReferenceNode = referenceNode;
        groupManager.AddGroup(groupToCreate);
        referenceMarker = referenceNode;
      }
      else
      {
        groupToCreate = groupManager.AllGroups[0];
        referenceMarker = referenceNode;
        groupToCreate.ApplyProperties(groupToCreate.AllMarkersData[0], true);
      }

      int markersCount = groupToCreate.Count;
      // With more than one marker, the percentages are derived from the reference marker's
      // position. Otherwise count and percentages come from stored settings, which default to 1,
      // 50 and 50.
      if (groupToCreate.Count > 1)
        Instance.ComputeMultiMarkerSetting(referenceMarker, markersCount, out lengthPercentageSetting, out distancePercentageSetting);
      else
        Instance.LoadMultiMarkerSetting(out markersCount, out lengthPercentageSetting, out distancePercentageSetting);

      var optionDistanceFromStart = new OptionDouble(referenceMarker.BaselineOffset);
      var optionDistanceFromEnd = new OptionDouble(referenceMarker.MarkerHeight);
      var optionLength = new OptionDouble(referenceMarker.CapSize);

      var optionDirection0 = new OptionToggle(referenceMarker.OffsetFlip, "No", "Yes");
      var optionDirection1 = new OptionToggle(referenceMarker.CapFlip, "No", "Yes");
      // Count and length percentage have a lower limit of 1; the distance percentage may be 0.
      var markersCountOption = new OptionInteger(markersCount, true, 1);
      var percentageOption = new OptionInteger(lengthPercentageSetting, true, 1);
      var distancePercentageOption = new OptionInteger(distancePercentageSetting, true, 0);

      OptionToggle connectMarkersOption = new OptionToggle(referenceMarker.IsMultiMarker, "No", "Yes");
      var markerShape = referenceMarker.Shape;

      using (var go = new GetOption())
      {
        go.AddOptionDouble("BaselineOffset", ref optionDistanceFromStart);
        go.AddOptionDouble("MarkerHeight", ref optionDistanceFromEnd);
        go.AddOptionDouble("CapSize", ref optionLength);
        go.AddOptionToggle("FlipOffset", ref optionDirection0);
        go.AddOptionToggle("FlipCap", ref optionDirection1);
        go.AddOptionInteger("Count", ref markersCountOption);
        go.AddOptionInteger("LengthPercentage", ref percentageOption);
        go.AddOptionInteger("DistancePercentage", ref distancePercentageOption);
        go.AddOptionToggle("Connect", ref connectMarkersOption);

        // Extra settings
        int shapeIndex = go.AddOptionEnumList("Shape", markerShape);

        go.AcceptNothing(true);
        // Numeric and toggle options update in place, so only the shape enum needs reading after a
        // pick. Pressing Enter ends the loop and keeps the new values.
        while (go.Get() == GetResult.Option)
        {
          if (go.OptionIndex() == shapeIndex)
            markerShape = go.GetSelectedEnumValue<MarkerNode.ShapeType>();
        }

        if (go.Result() == GetResult.Cancel)
        {
          connect = connectMarkersOption.CurrentValue;
          return false;
        }
      }

      referenceMarker.BaselineOffset = optionDistanceFromStart.CurrentValue;
      referenceMarker.MarkerHeight = optionDistanceFromEnd.CurrentValue;
      referenceMarker.CapSize = optionLength.CurrentValue;

      referenceMarker.OffsetFlip = optionDirection0.CurrentValue;
      referenceMarker.CapFlip = optionDirection1.CurrentValue;

      referenceMarker.Shape = markerShape;
      connect = connectMarkersOption.CurrentValue;

      // Spacing is recomputed from the count and both percentages. The reference marker's geometry
      // properties are then applied to the group.
      groupToCreate.UpdateToEqualDistances(markersCountOption.CurrentValue, distancePercentageOption.CurrentValue, percentageOption.CurrentValue);
      groupToCreate.ApplyProperties(new MarkerNode.GeometryData()
      {
        BaselineOffset = referenceMarker.BaselineOffset,
        CapFlip = referenceMarker.CapFlip,
        CapSize = referenceMarker.CapSize,
        MarkerHeight = referenceMarker.MarkerHeight,
        OffsetFlip = referenceMarker.OffsetFlip,
        Shape = referenceMarker.Shape
      }, true);

      // Values are persisted only after a successful run.
      Instance.StoreMultiMarkerSetting(markersCountOption.CurrentValue, percentageOption.CurrentValue, distancePercentageOption.CurrentValue);
      return true;
    }

    internal void StoreMultiMarkerSetting(int count, int lengthPercentage, int distancePercentage)
    {
      Settings.SetInteger(CountKey, count);
      Settings.SetInteger(LengthPercentageKey, lengthPercentage);
      Settings.SetInteger(DistancePercentageKey, distancePercentage);
    }

    internal void LoadMultiMarkerSetting(out int count, out int lengthPercentage, out int distancePercentage)
    {
      // The defaults are one marker and 50 percent for each percentage.
      count = Settings.GetInteger(CountKey, 1);
      lengthPercentage = Settings.GetInteger(LengthPercentageKey, 50);
      distancePercentage = Settings.GetInteger(DistancePercentageKey, 50);
    }

    /// <summary>
    /// The node is registered and its id recorded only if evaluation succeeds. Otherwise it loses
    /// its object connection and an error is logged, so SafeRun's grouping and selection see only
    /// evaluated markers.
    /// </summary>
    internal void NewMarkerEvaluation(MarkerNode newSibling, HashSet<Guid> newSiblings, RhinoDoc doc)
    {
      if (newSibling.EvaluateNode())
      {
        NodeRegistry.RegisterNode(newSibling);
        newSiblings.Add(newSibling.RhinoId);
      }
      else
      {
        newSibling.LostObjectConnection(doc);
        Logger.Error("Couldn't create some marker");
      }
    }

    /// <summary>
    /// Inverts the equal-spacing layout. From a marker's start and end distances along its parent
    /// curve and the marker count, it estimates two values: the length percentage, which is marker
    /// length as a share of one period (curve length / count), and the distance percentage, which
    /// is the first marker's offset inside its period as a share of the gap. Both stay 50 when the
    /// marker is longer than one period.
    /// </summary>
    internal void ComputeMultiMarkerSetting(MarkerNode marker, int count, out int lengthPercentage, out int distancePercentage)
    {
      lengthPercentage = 50;
      distancePercentage = 50;

      double distFromStart = marker.DistanceFromStart;
      double distFromEnd = marker.DistanceFromEnd;

      Curve c = marker.GetParentGeometry();
      double totalLength = c.GetLength();

      // The marker's own length along the curve.
      double t0LimitSum = totalLength - distFromStart - distFromEnd;

      // A negative length means the ends are reversed. On an open curve start and end are swapped;
      // on a closed curve the marker is measured across the seam.
      if (t0LimitSum < 0)
      {
        if (!c.IsClosed)
        {
          t0LimitSum = distFromStart + distFromEnd - totalLength;
          double x = distFromStart;
          distFromStart = totalLength - distFromEnd;
          distFromEnd = totalLength - x;
        }
        else
          t0LimitSum = 2 * totalLength - distFromStart - distFromEnd; 
      }

      // Example: length 100, count 4, start 10, end 80 give marker length 10, period 25 and gap
      // (100-40)/4 = 15. That yields length percentage 40, markersBeforeStart 0 and offset 10, so
      // the distance percentage is round(66.7) = 67.
      double markerAndDistanceSum = totalLength / count;
      double totalSpaceBetweenMarkers = (totalLength - count * t0LimitSum) / count;
      if (t0LimitSum > markerAndDistanceSum)
        return;

      lengthPercentage = (int)Math.Min(100, Math.Round(t0LimitSum * 100 / markerAndDistanceSum));

      int markersBeforeStart = (int)(distFromStart / markerAndDistanceSum);
      double totalMarkersLength = distFromStart - markerAndDistanceSum * markersBeforeStart;
      // On closed curves the marker length is added back to the gap, so the offset is measured
      // against a full period.
      if (c.IsClosed)
        totalSpaceBetweenMarkers += t0LimitSum;

      distancePercentage = (int)Math.Min(100, Math.Round(totalMarkersLength * 100 / totalSpaceBetweenMarkers));
    }
  }
}
