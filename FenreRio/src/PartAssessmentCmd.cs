/*
 * Rhino command, rejected when run interactively, that assesses one named part and puts the view
 * into an assessment mode. SafeRun validates the part and prepares its assessment layer. It saves
 * the current layer and which layers were visible, then hides the others. If no earlier result was
 * loaded, it runs the assessment as a background task behind a blocking dialog. It then listens
 * for layer-table changes and Escape. Escape calls ExitAssessment, which unsubscribes those
 * events, and RestoreLayerState then puts visibility and the current layer back. The saved layer
 * state lives in instance fields that are reset whenever a document is created or opened.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IxdeTo;
using IxdeTo.Parts;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects.Tables;
using Rhino.Input;
using Rhino.Input.Custom;

namespace FenreRio;

[System.Runtime.InteropServices.Guid("aabfce0a-62e7-4440-b40d-e5fd3ed56948")]
public class PartAssessmentCmd : ExceptionSafeCommand
{
    public PartAssessmentCmd()
    {
        // The instance listens for new and opened documents so saved layer state from one document
        // is not applied to the next.
        s_instance = this;
        // Reset local saved layer states
        RhinoDoc.NewDocument += ResetRestoringData;
        RhinoDoc.BeginOpenDocument += ResetRestoringData;
    }

#nullable disable
    private static PartAssessmentCmd s_instance;

    public static PartAssessmentCmd Instance
    {
        get
        {
            return s_instance;
        }
    }
#nullable restore

    public override string EnglishName
    {
        get { return "J_AssessPart"; }
    }

    protected override string CommandContextHelpUrl
    {
        get
        {
            return IxdeTo.Utility.DocPath + @"\Parts\assesspart.html";
        }
    }

    // Below state is used to keep track of the layer status for restoring when
    // assessment is finished or aborted
    private Dictionary<Guid, bool> m_prevLayerStatus = new Dictionary<Guid, bool>();
    /// <summary>
    /// Index of the layer prepared by InitAssessmentLayer for the current assessment; -1 when none.
    /// </summary>
    private int m_targetLayerIndex = -1;
    /// <summary>
    /// Current layer recorded when saving was last enabled, restored on exit; -1 means none was
    /// saved.
    /// </summary>
    private int m_prevCurrentLayerIndex = -1;
    /// <summary>
    /// True while the next SafeRun should record layer state. It is cleared after the first
    /// recording so that a second assessment started during an active one does not overwrite the
    /// original visibility with layers that are already hidden.
    /// </summary>
    private bool m_saveLayerState = true;

    /// <summary>
    /// Assesser of the latest assessment; RestoreLayerState uses it to find the result layer and
    /// decide whether to delete the results.
    /// </summary>
    private PartAssesser m_assesser;

    /// <summary>
    /// Clears all saved layer state and unsubscribes the event handlers, so a newly created or
    /// opened document starts with no assessment mode.
    /// </summary>
    private void ResetRestoringData(object sender, DocumentEventArgs e)
    {
        m_prevLayerStatus = new Dictionary<Guid, bool>();
        m_targetLayerIndex = -1;
        m_prevCurrentLayerIndex = -1;
        m_saveLayerState = true;
        CleanupBeforeExitAssessment();
    }

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
        // Undo recording is switched off at the start, ahead of every early return below.
        doc.UndoRecordingEnabled = false;
        if (mode == RunMode.Interactive)
        {
            RhinoApp.WriteLine(I18n.Tr("This command can only be used from parts context menu"));
            return Result.Cancel;
        }

        var manager = PartManager.AcquireFromDocId(IxdeTo.Utility.GetIdFromDoc(doc));
        var name = "";
        using (var gs = new GetString())
        {
            gs.SetCommandPrompt(I18n.Tr("Please specify part name to assess"));
            if (gs.Get() != GetResult.String)
                return Result.Cancel;

            name = gs.StringResult();
        }

        var part = manager.Get(name);
        if (part == null)
        {
            RhinoApp.WriteLine(I18n.Tr("No part with that name found!"));
            return Result.Cancel;
        }

        if (part is AutoPart)
        {
            RhinoApp.WriteLine(I18n.Tr("Cannot assess auto parts"));
            return Result.Cancel;
        }

        var pp = part as PatternPart;
        if (pp != null && pp.PartSemantic == PatternPart.Semantic.Shell)
        {
            RhinoApp.WriteLine(I18n.Tr("Cannot assess Shell parts"));
            return Result.Cancel;
        }

        // A part whose area is within 0.01 of zero, such as 0.005, is refused.
        if (pp != null && Rhino.RhinoMath.EpsilonEquals(pp.GetArea(""), 0.0, 0.010))
        {
            RhinoApp.WriteLine(I18n.Tr("Cannot assess part having area equal to zero."));
            return Result.Cancel;
        }

        // The previous assesser and target layer are kept so that a failed layer setup can roll
        // back to them and leave any running assessment mode as it was.
        var prevAssesser = m_assesser;
        var prevTarget = m_targetLayerIndex;
        m_assesser = manager.AcquireAssesser(part.Name);
        manager.WaitForAssessment(doc, part.Name); // Avoid race conditions
        // A result of -1 marks a failed layer setup and triggers the rollback below.
        m_targetLayerIndex = m_assesser.InitAssessmentLayer(doc, true);

        if (m_targetLayerIndex == -1)
        {
            // Restore
            m_targetLayerIndex = prevTarget;
            m_assesser = prevAssesser;
            return Result.Failure;
        }

        var layerTable = doc.Layers;
        // Layer state is captured only when saving is enabled, which is the first run of an
        // assessment session; later runs reuse what was stored.
        if (m_saveLayerState)
        {
            m_prevCurrentLayerIndex = layerTable.CurrentLayerIndex;
            m_prevLayerStatus.Clear();
        }

        // Changing current layer to "Assessments" is not really necessary, but we want to
        // make user aware of what's going on, so changing the current layer is an hint
        if (!layerTable.SetCurrentLayerIndex(m_targetLayerIndex, true))
            Logger.Info("Couldn't change current layer");

        // Every layer except the target and any layer named "Assessments" is hidden persistently.
        // Its earlier visibility is recorded by layer Id only while saving is enabled.
        for (var i = 0; i < layerTable.Count; i++)
        {
            var layer = layerTable[i];
            if (layer.Index != m_targetLayerIndex && layer.Name != "Assessments")
            {
                // Hide layers so the assessments are visible
                if (m_saveLayerState)
                    m_prevLayerStatus[layer.Id] = layer.IsVisible;

                layer.IsVisible = false;
                layer.SetPersistentVisibility(false);
                layerTable.Modify(layer, i, true);
            }
        }

        if (m_saveLayerState)
            m_saveLayerState = false;

        // When a stored result was already loaded, the background run and its dialog are skipped.
        if (!m_assesser.PreviousWasLoaded)
        {
            Task? backgroundTask = null;
            var abort = false;
            using (var dialog = new BlockingAssessmentDialog(part.Name))
            {
                var source = new CancellationTokenSource();
                var token = source.Token;
                // The task is created unstarted and handed to the dialog together with its token
                // source. It uses the assesser acquired by name and reports a failed run through
                // the captured abort flag.
                backgroundTask = new Task(() =>
                {
                    // A failed search ends as an abort, as a cancel does.
                    if (!manager.AcquireAssesser(part.Name).AssessPart(source))
                        abort = true;
                }, token);
                dialog.BackgroundTask = backgroundTask;
                dialog.TokenSource = source;
                IxdeTo.EtoUtils.ShowModalEto(dialog, null);
                // Any ending other than RunToCompletion, such as a cancel from the dialog, also
                // counts as an abort.
                if (dialog.TaskStatus != BlockingDialog.TerminationStatus.RunToCompletion)
                    abort = true;
            }

            // On abort the layers are restored and the assesser deleted before any events are
            // subscribed, so no assessment mode remains.
            if (abort)
            {
                RestoreLayerState();
                manager.DeletePartAssesser(part.Name);
                return Result.Cancel;
            }

            m_assesser.FinalizeAssessment(doc);
        }

        // Listen for changes to layers and escape keypress
        RhinoDoc.LayerTableEvent += OnLayerTableChange;
        RhinoApp.EscapeKeyPressed += ExitAssessmentHandler;
        doc.Views.Redraw();
        return Result.Success;
    }

    /// <summary>
    /// Refreshes the Parts panel when a layer is created, since a created layer has no old state,
    /// or when the target assessment layer changes; edits to other layers are ignored.
    /// </summary>
    private void OnLayerTableChange(object sender, LayerTableEventArgs e)
    {
        var ipp = UX.JPanels.GetPanel(UX.JPanels.PanelType.Parts, e.Document);
        // Create doesn't have an old one
        if (e.OldState == null || e.OldState.Index == m_targetLayerIndex)
        {
            if (ipp != null)
                ipp.UpdateParts();
        }
    }

    private void ExitAssessmentHandler(object? sender, EventArgs e)
    {
        ExitAssessment();
    }

    /// <summary>
    /// Unsubscribing first means the layer edits made while restoring do not trigger panel
    /// refreshes.
    /// </summary>
    internal void ExitAssessment()
    {
        CleanupBeforeExitAssessment();
        RestoreLayerState();
    }

    private void CleanupBeforeExitAssessment()
    {
        // Remove the layer table and escape key events
        RhinoDoc.LayerTableEvent -= OnLayerTableChange;
        RhinoApp.EscapeKeyPressed -= ExitAssessmentHandler;
    }

    internal void RestoreLayerState()
    {
        var doc = RhinoDoc.ActiveDoc;
        var layerTable = doc.Layers;
        var assessmentsIndex = IxdeTo.Utility.FindLayerByFullPath(doc, "Assessments");
        var assessmentsLayer = assessmentsIndex == -1 ? null : layerTable[assessmentsIndex];
        // Returns without changes when no "Assessments" layer exists or the current layer is not
        // one of its children.
        if (assessmentsIndex == -1 || !assessmentsLayer.IsParentOf(layerTable.CurrentLayer))
        {
            // Someone has deleted the Assessments layer! We can safely return, no changes were done
            return;
        }

        var currentLayerId = layerTable.CurrentLayer.Index;
        // A target of -1 skips this check. Saving is re-enabled so the next run records fresh
        // state.
        if (m_targetLayerIndex != -1 && currentLayerId != m_targetLayerIndex)
        {
            // Another secondary task intervened, keep its changes
            m_saveLayerState = true;
            doc.Views.Redraw();
            return;
        }

        var layerSet = false;
        // The saved current layer is restored first; when none was saved, the loop makes the first
        // layer outside Assessments current.
        if (m_prevCurrentLayerIndex != -1)
        {
            layerTable.SetCurrentLayerIndex(m_prevCurrentLayerIndex, true);
            layerSet = true;
        }

        for (var i = 0; i < layerTable.Count; i++)
        {
            var layer = layerTable[i];
            if (i != assessmentsIndex)
            {
                if (!layerSet && !assessmentsLayer.IsParentOf(layer))
                {
                    layerTable.SetCurrentLayerIndex(i, true);
                    layerSet = true;
                }

                // Restore the previous visible state, or show all layers outside assessments
                var visibility = false;
                var visUpdate = false;
                // With saved status, only layers recorded at hide time change, so layers created
                // during the assessment keep their state. For example, saved {A: visible, B:
                // hidden} shows A, hides B and leaves a new layer C alone. Without saved status,
                // layers outside Assessments are shown and those inside it hidden.
                if (m_prevLayerStatus.Count != 0)
                {
                    if (m_prevLayerStatus.ContainsKey(layer.Id))
                    {
                        visUpdate = true;
                        visibility = m_prevLayerStatus[layer.Id];
                    }
                }
                else
                {
                    visUpdate = true;
                    visibility = !assessmentsLayer.IsParentOf(layer);
                }

                if (visUpdate)
                {
                    layer.SetPersistentVisibility(visibility);
                    layer.IsVisible = visibility;
                    layerTable.Modify(layer, i, true);
                }
            }
        }

        // The Assessments parent layer, skipped by the loop, is hidden here.
        if (assessmentsLayer != null)
        {
            assessmentsLayer.SetPersistentVisibility(false);
            assessmentsLayer.IsVisible = false;
            layerTable.Modify(assessmentsLayer, assessmentsIndex, true);
        }

        if (m_assesser != null)
        {
            var layerAssess = layerTable[m_assesser.GetLayerIndex(doc)];
            // A CurrentMaxEfficiency of -1 marks a failed assessment, whose objects are deleted
            // and whose target layer is removed; otherwise the result layer is only hidden and
            // kept.
            if (m_assesser.CurrentMaxEfficiency == -1)
            {
                // Remove failed assessment data as well
                foreach (var obj in doc.Objects.FindByLayer(layerAssess))
                    IxdeTo.Utility.DeleteRhinoObject(doc, obj);

                layerTable.Delete(m_targetLayerIndex, true);
            }
            else
            {
                layerAssess.SetPersistentVisibility(false);
                layerAssess.IsVisible = false;
            }

            layerTable.Modify(layerAssess, m_targetLayerIndex, true);
        }

        // Restore previous save state
        m_saveLayerState = true;
        doc.Views.Redraw();
    }
}
