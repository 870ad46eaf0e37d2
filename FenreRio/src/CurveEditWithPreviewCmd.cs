/*
 * Starts an interactive grip edit on curves and keeps a ghost of their original shapes on screen
 * until cleanup. Exec reads the saved edit style, lets the user change it while selecting, saves
 * it, drops curves that belong to dependant nodes, and hands snapshots of the rest to a
 * CurvePreviewConduit. It then registers grips for the remaining curves, selects them and returns,
 * leaving the user to edit. HideGripsAndStartingCurve, hooked to the Escape key and to document
 * opening, turns the conduit off, turns grips off and unhooks itself. The conduit and
 * m_selectedCurves are instance state that Exec fills and the handler clears.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using IxdeTo;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace FenreRio
{
  [System.Runtime.InteropServices.Guid("b94d8733-bd8d-4af7-80d7-564ba6258c7b")]
  [CommandStyle(Style.ScriptRunner)]
  public class CurveEditWithPreviewCmd : ExceptionSafeCommand
  {
    public CurveEditWithPreviewCmd()
    {
      // Stores the constructed command in _instance, which Instance returns.
      _instance = this;
    }

    ///<summary>The only instance of the PatternCurveEditWithPreview command.</summary>
    private static CurveEditWithPreviewCmd _instance;

    // ReSharper disable once MemberCanBePrivate.Global for SDK reasons
    public static CurveEditWithPreviewCmd Instance
    {
      get { return _instance; }
    }

    ///<returns>The command name as it appears on the Rhino command line.</returns>
    public override string EnglishName
    {
      get { return "J_CurveEditWithPreview"; }
    }

    protected override string CommandContextHelpUrl
    {
      get { return IxdeTo.Utility.DocPath + @"\Utility\crvedit.html"; }
    }

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      return Exec(doc, mode);
    }

    /// <summary>
    /// Created on the first accepted curve and set back to null by HideGripsAndStartingCurve; null
    /// means no edit session is active.
    /// </summary>
    private CurvePreviewConduit m_conduitShowOriginalLine;
    /// <summary>
    /// Ids whose grips the cleanup handler turns off.
    /// </summary>
    private List<Guid> m_selectedCurves = new List<Guid>();

    internal Result Exec(RhinoDoc doc, RunMode mode)
    {
      BaseCurveNode.EditStyle editStyle = NodeSettings.EditCurveStyle;
      List<CurveObject> selectedObjects;
      using (var go = new CustomGetObject(doc, mode))
      {
        go.SetCommandPrompt(I18n.Tr("Please select the curve to modify"));
        int editStyleIndex = go.AddOptionEnumList("EditStyle", editStyle);
        GetResult res = go.GetMultiple(1, -1);
        // Each option pick updates the style and repeats the selection, so the user can switch
        // styles any number of times before choosing curves.
        while (res == GetResult.Option)
        {
          if (go.OptionIndex() == editStyleIndex)
            editStyle = go.GetSelectedEnumValue<BaseCurveNode.EditStyle>();
          res = go.GetMultiple(1, -1);
        }
        if (res != GetResult.Object)
          return Result.Cancel;
        // The chosen style is saved only once objects are actually picked; a cancelled run keeps
        // the previous setting.
        NodeSettings.SetNumber(NodeSettings.EditCurveStyleKey, (int)editStyle);
        selectedObjects = go.ObjectList;
      }

      if (selectedObjects.Count == 0)
        return Result.Cancel;

      // The loop runs backwards because rejected curves are removed from selectedObjects while it
      // iterates.
      for (int i = selectedObjects.Count - 1; i >= 0; i--)
      {
        CurveObject crvObj = selectedObjects[i];
        // A curve that is not registered directly may still belong to a multi-object node stored
        // in its user data.
        PatternNode node = NodeRegistry.Get(doc, crvObj.Id);
        if (node == null)
          node = MultiObjectUserData.GetMultiObjectNode(crvObj);
        if (node != null && node is DependantNode)
        {
          RhinoApp.WriteLine(I18n.Tr("Cannot modify dependant objects"));
          crvObj.Select(false);
          selectedObjects.Remove(crvObj);
        }
        else
        {
          // A second Exec while a session is still active appends to the existing conduit instead
          // of creating another one.
          if (m_conduitShowOriginalLine == null)
            m_conduitShowOriginalLine = new CurvePreviewConduit(doc) { Enabled = true };
          // The geometry is duplicated so the ghost keeps the original shape while the live object
          // is edited.
          m_conduitShowOriginalLine.SelectedCurves.Add(crvObj.CurveGeometry.DuplicateCurve());
          m_conduitShowOriginalLine.TrackedObjects.Add(crvObj.Id);
          m_selectedCurves.Add(crvObj.Id);
        }
      }

      // When every curve is rejected, a redraw shows the deselection and the command reports
      // failure without turning on any grips.
      if (selectedObjects.Count == 0)
      {
        doc.Views.Redraw();
        return Result.Failure;
      }

      foreach (CurveObject crvObj in selectedObjects)
        BaseCurveGripContainer.RegisterGrips(crvObj);
      foreach (CurveObject crvObj in selectedObjects)
        crvObj.Select(true);

      // The handler unsubscribes itself from both events when it runs.
      RhinoApp.EscapeKeyPressed += HideGripsAndStartingCurve;
      RhinoDoc.BeginOpenDocument += HideGripsAndStartingCurve;
      doc.Views.Redraw();
      return Result.Success;
    }

    /// <summary>
    /// This event should usually be triggered by the system, but not the escape key. As this is not a complete worked out
    /// implementation, we use the Escape key to trigger end and cleaning of the grips if necessary.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public void HideGripsAndStartingCurve(object sender, EventArgs e)
    {
      // With no active session there is nothing to clean up.
      if (m_conduitShowOriginalLine == null)
        return;

      m_conduitShowOriginalLine.Enabled = false;
      m_conduitShowOriginalLine = null;

      // Cleanup uses the active document, not the one Exec received.
      RhinoDoc doc = RhinoDoc.ActiveDoc;
      bool first = true;
      foreach (Guid selectedId in m_selectedCurves)
      {
        // The selection is cleared once, and only when at least one curve is being tracked.
        if (first)
        {
          doc.Objects.UnselectAll();
          first = false;
        }
        RhinoObject ro = IxdeTo.Utility.FindObject(doc, selectedId);
        if (ro != null)
          ro.GripsOn = false;
      }
      m_selectedCurves.Clear();
      if (doc != null)
        doc.Views.Redraw();
      RhinoApp.EscapeKeyPressed -= HideGripsAndStartingCurve;
      RhinoDoc.BeginOpenDocument -= HideGripsAndStartingCurve;
    }

    /// <summary>
    /// Draws ghosts of the original curves before the document objects are drawn, along with
    /// markers on the corners of the live curves. TrackedObjects holds the ids of the live curves
    /// and SelectedCurves holds copies of their original geometry. The ghost style is read once,
    /// when the conduit is built.
    /// </summary>
    private class CurvePreviewConduit : ZalmedexDisplayConduit
    {
      internal List<Guid> TrackedObjects = new List<Guid>();
      internal List<Curve> SelectedCurves = new List<Curve>();
      private BaseCurveNode.GhostStyle m_ghostStyle = NodeSettings.GhostCurveStyle;

      public CurvePreviewConduit(RhinoDoc doc) : base(doc)
      {
      }

      protected override void PreDrawObjects(DrawEventArgs e)
      {
        if (!IsValidDoc(e))
          return;
        base.PreDrawObjects(e);
        // With NoGhost, neither the corner markers nor the ghost curves are drawn.
        if (m_ghostStyle == BaseCurveNode.GhostStyle.NoGhost)
          return;

        Color previewColor = NodeSettings.PreviewColor;
        var objTable = e.RhinoDoc.Objects;
        foreach (var trackedObject in TrackedObjects)
        {
          // If grips are off and the curve has no up to date segments we won't draw points, which generates strange
          // asymmetric displays when objects have up to date segments.
          RhinoObject ro = objTable.Find(trackedObject);
          if (ro != null)
          {
            // Corners are marked at the start of every segment but the first, so a live curve of
            // three segments gets two points, and a single-segment curve gets none.
            var curves = (ro.Geometry as Curve).DuplicateSegments();
            if (curves.Length > 1)
            {
              for (int i = 1; i < curves.Length; i++)
              {
                Point3d pt = curves[i].PointAtStart;
                e.Display.DrawPoint(pt, PointStyle.RoundControlPoint, 4, previewColor);
              }
            }
          }
        }
        // Each ghost shows the original curve and a small point at its start; GhostAndArrow also
        // draws an arrowhead at the end to show the direction.
        foreach (var selectedCurve in SelectedCurves)
        {
          e.Display.DrawCurve(selectedCurve, previewColor);
          e.Display.DrawPoint(selectedCurve.PointAtStart, PointStyle.RoundSimple, 3, previewColor);
          if (m_ghostStyle == BaseCurveNode.GhostStyle.GhostAndArrow)
          {
            e.Display.DrawArrowHead(selectedCurve.PointAtEnd, selectedCurve.TangentAtEnd, previewColor, 0.0, 1.8);
          }
        }
      }
    }
  }
}
