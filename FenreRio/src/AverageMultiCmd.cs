/*
 * Creates evenly spaced average curves between two picked curves. The user picks two distinct
 * curves, then chooses a count while a preview conduit shows the intermediate curves for that
 * count. The accepted count is saved, and one AverageCurveNode is created and registered per step.
 * GetCurves and RegisterAverageCurve use the same tween spacing, so the preview matches the nodes
 * produced.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using IxdeTo;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace FenreRio
{
  [SuppressMessage("Microsoft.Interoperability", "CA1408:DoNotUseAutoDualMapForDllImport")]
  [System.Runtime.InteropServices.Guid("79b5ff93-307e-418e-832d-4e5ebfb725c8")]
  public class AverageMultiCmd : ExceptionSafeCommand
  {
    static AverageMultiCmd _instance;
    /// <summary>
    /// This is the settings key for the curve count, which defaults to 4 when it has never been
    /// stored.
    /// </summary>
    const string CountKey = "count";

    public AverageMultiCmd()
    {
      _instance = this;
    }

    ///<summary>The only instance of the AverageMulti command.</summary>
    public static AverageMultiCmd Instance
    {
      get { return _instance; }
    }

    public override string EnglishName => "J_AverageMulti";

    protected override string CommandContextHelpUrl => IxdeTo.Utility.DocPath + "\\Pattern\\averagecurve.html#multi";

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      CurveObject curveA = null;
      using (CustomGetObject go = new CustomGetObject(doc, mode))
      {
        go.SetCommandPrompt(I18n.Tr("Please select first line to average"));
        // The prompt repeats until the pick is a CurveObject. Other picks are ignored, and
        // anything other than an object pick cancels.
        while (curveA == null)
        {
          doc.Views.Redraw();
          if (go.Get() != Rhino.Input.GetResult.Object)
            return Result.Cancel;
          var res = go.Obj;
          if (res != null)
            curveA = res as CurveObject;
        }
      }
      CurveObject curveB = null;
      using (CustomGetObject go = new CustomGetObject(doc, mode))
      {
        // Pre-selection is disabled so the first curve's selection is not taken as the second
        // pick.
        go.DisablePreSelect();
        go.SetCommandPrompt(I18n.Tr("Please select second line to average"));
        while (curveB == null)
        {
          doc.Views.Redraw();
          if (go.Get() != Rhino.Input.GetResult.Object)
            return Result.Cancel;
          var res = go.Obj;
          if (res != null)
          {
            curveB = res as CurveObject;
            // Picking the first curve again cancels the whole command.
            if (curveB != null && curveB.Id == curveA.Id)
            {
              RhinoApp.WriteLine(I18n.Tr("You have selected the same line"));
              return Result.Cancel;
            }
          }
        }
      }
      doc.Objects.UnselectAll();
      var nodeA = NodeRegistry.AcquireNode(doc, curveA, false);
      var nodeB = NodeRegistry.AcquireNode(doc, curveB, false);
      var startCurve = curveA.Geometry as Curve;
      var endCurve = curveB.Geometry as Curve;

      OptionInteger intCount = new OptionInteger(Settings.GetInteger(CountKey, 4));
      bool getString = true;

      using (PreviewConduit conduit = new PreviewConduit(doc))
      {
        // Each pass clears and rebuilds the preview for the current count. Choosing an option
        // returns Option and loops back, so changing Count refreshes the preview.
        while (getString)
        {
          using (GetOption go = new GetOption())
          {
            go.SetCommandPrompt(I18n.Tr("Choose the number of average curves and press enter to accept the option"));
            go.AddOptionInteger("Count", ref intCount);
            go.AcceptNothing(true);

            var color = NodeSettings.PreviewColor;
            conduit.CurveList.Clear();
            List<Curve> crvs = GetCurves(startCurve, endCurve, intCount.CurrentValue);
            conduit.CurveList.AddRange(crvs);
            doc.Views.Redraw();

            GetResult res = go.Get();
            if (res == GetResult.Option)
              continue;
            if (res == GetResult.Cancel)
            {
              conduit.Dispose();
              return Result.Cancel;
            }
            conduit.Dispose();
            getString = false;
          }
        }
      }

      // The count is saved only after the user accepts it.
      Settings.SetInteger(CountKey, intCount.CurrentValue);
      RegisterAverageCurve(doc, nodeA, nodeB, intCount.CurrentValue);

      doc.Views.Redraw();
      return Result.Success;
    }

    /// <summary>
    /// Tweens are the fractions i/(count+1). Count 4 gives an interval of 0.2 and tweens 0.2, 0.4,
    /// 0.6 and 0.8, never 0 or 1. A node that fails evaluation is skipped rather than registered.
    /// </summary>
    void RegisterAverageCurve(RhinoDoc doc, PatternNode nodeA, PatternNode nodeB, int count)
    {
      if (count == 0)
        return;
      double interval = 1.0 / (count + 1.0);
      double tween = interval;
      for (int i = 0; i < count; i++)
      {
        // nodeA is passed as a node, while nodeB is passed only by its Rhino id.
        AverageCurveNode node = AverageCurveNode.Create(doc, nodeA, nodeB.RhinoId);
        node.TweenPercentage = tween;
        if (node.EvaluateNode())
        {
          NodeRegistry.RegisterNode(node);
        }
        tween += interval;
      }
    }

    /// <summary>
    /// This produces preview geometry only, using the same spacing as RegisterAverageCurve and
    /// creating no nodes.
    /// </summary>
    List<Curve> GetCurves(Curve startCurve, Curve endCurve, int count)
    {
      if (count == 0)
        return new List<Curve>();
      double interval = 1.0 / (count + 1.0);
      double tween = interval;
      List<Curve> curveList = new List<Curve>();
      for (int i = 0; i < count; i++)
      {
        Curve c = AverageCurveNode.CreateFullGeometry(startCurve, endCurve, tween);
        tween += interval;
        curveList.Add(c);
      }
      return curveList;
    }
  }
}
