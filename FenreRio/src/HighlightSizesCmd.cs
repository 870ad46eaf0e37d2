/*
 * Shows which size a pinned graded curve belongs to as the mouse moves. Exec stops early when the
 * pinning conduit holds no curves. Otherwise it takes the pinned curves grouped by size name and,
 * if the sample size is missing, adds the visible curves under that name. A GetPoint DynamicDraw
 * handler then finds a curve near the cursor, labels the cursor with that curve's size, marks the
 * closest point, and draws every curve of that size in the size's color. One click ends the
 * command.
 */
namespace FenreRio;

using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using IxdeTo.Grade;

using System.Collections.Generic;
using System.IO;

using static IxdeTo.I18n;
using static IxdeTo.Utility;

/// <summary>
/// The command to highlight the grading result of multiple sizes.
/// </summary>
public class HighlightSizesCmd : GenericGradeCommand
{
  private static HighlightSizesCmd? _instance;
  public HighlightSizesCmd()
  {
    _instance = this;
  }

  /// <summary>
  /// Gets the current instance of the command.
  /// </summary>
  public static HighlightSizesCmd? Instance => _instance;

  /// <inheritdoc/>
  public override string EnglishName => "J_HighlightSizes";

  /// <inheritdoc/>
  protected override string? CommandContextHelpUrl =>
    Path.Combine(IxdeTo.Utility.DocPath, "Grade", "showgradecurves.html#highlight");

  /// <inheritdoc/>
  protected internal override Result Exec(RhinoDoc doc, RunMode mode)
  {
    GradedLinePinningConduit pinned = GradedLinePinningConduit.Acquire(doc);
    if (!pinned.HasCurves)
    {
      return Rhino.Commands.Result.Nothing;
    }

    var proc = GradeProcessor.FromDoc(doc);
    var pinData = pinned.GetPinnedCurvesPerSizes();
    // Computed once from the viewport background color and reused for every label.
    var foreColor = GetForeColorFromBack(Rhino.ApplicationSettings.AppearanceSettings.ViewportBackgroundColor);

    // Pin base curves.
    if (!pinData.ContainsKey(proc!.Table.SampleSizeName))
    {
      // The only filters are visibility and curve type, so every visible curve in the document
      // goes into the sample-size entry.
      var allCurves = doc.Objects.GetObjectList(
        new ObjectEnumeratorSettings() { VisibleFilter = true, ObjectTypeFilter = ObjectType.Curve });
      List<Curve> baseCurves = [];
      foreach (var curve in allCurves)
      {
        baseCurves.Add((curve.Geometry as Curve)!);
      }

      pinData.Add(proc.Table.SampleSizeName, baseCurves);
    }

    using GetPoint getPoint = new();
    getPoint.SetCommandPrompt(Tr("Move the mouse to highlight different sizes, and click to exit"));
    getPoint.DynamicDraw += (s, e) =>
    {
      // Find the nearest curve regardless of its size.
      string sizeName = "";
      double t = 0.0;
      Curve? nearestCurve = null;
      foreach (var kv in pinData)
      {
        foreach (var crv in kv.Value)
        {
          // ClosestPoint with a maximum distance of 0.4 succeeds only near the curve; the first
          // success in iteration order wins and leaves its parameter in t.
          if (crv.ClosestPoint(e.CurrentPoint, out t, 0.4))
          {
            sizeName = kv.Key;
            nearestCurve = crv;
            break;
          }
        }

        // A found size name ends the outer loop as well.
        if (sizeName != "") { break; }
      }

      if (nearestCurve != null)
      {
        var sampleSize = proc.Table.GetSizeItem(sizeName)!;
        e.Display.Draw2dText(sizeName, foreColor,
          e.CurrentPoint + new Vector3d(1.0, 1.0, 0.0), false,
          IxdeTo.Utility.ScalePixels(30), "Arial Black");
        e.Display.DrawPoint(nearestCurve.PointAt(t), PointStyle.ActivePoint, 3, sampleSize.Color);
        foreach (var crv in pinData[sizeName])
        {
          e.Display.DrawCurve(crv, sampleSize.Color, IxdeTo.Utility.ScalePixels(3));
        }
      }
    };
    // Get returns after one click or a cancel; its result is ignored, and the command reports
    // success either way.
    _ = getPoint.Get();

    return Rhino.Commands.Result.Success;
  }
}
