/*
 * Turns on custom editing grips for marker objects the user picks. Selection runs while every node
 * type except MarkerNode is locked, and only picks that resolve to a MarkerNode are kept.
 * TurnOnGrips is registered with the grips enabler once per command instance and is then called
 * for each kept object. It looks the MarkerNode up by the object's document and id, and attaches a
 * new MarkerNodeGrips built from it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using IxdeTo;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.Input;

namespace FenreRio
{
  [Guid("05a63f3c-06e5-4f8c-8b5e-6b7f719169a9")]
  public class MarkerGripOnCmd : ExceptionSafeCommand
  {
    /// <summary>
    /// Set after the first registration, so the enabler is registered at most once per command
    /// instance.
    /// </summary>
    private bool m_gripRegistered;

    static MarkerGripOnCmd _instance;
    public MarkerGripOnCmd()
    {
      _instance = this;
    }

    public static MarkerGripOnCmd Instance => _instance;

    public override string EnglishName => "J_MarkerGripOn";

    protected override string CommandContextHelpUrl => Utility.DocPath + @"\Pattern\markerbase.html#grip";

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      var markersToEdit = new List<RhinoObject>();

      using (var go = new CustomGetObject(doc, mode))
      using (NodeLocker.AllExcept<MarkerNode>(doc))
      {
        go.SetCommandPrompt(I18n.Tr("Please select the marker to edit"));
        // At least one object is required; -1 leaves the count unbounded.
        if (go.GetMultiple(1, -1) != GetResult.Object) return Result.Cancel;

        for (int i = 0; i < go.ObjectCount; i++)
        {
          var node = go.GetNodeAt(i, true);
          if (node != null && node is MarkerNode)
            markersToEdit.Add(go.ObjectAt(i).Object());
        }
      }

      // This also covers a selection that contained no marker nodes.
      if (markersToEdit.Count == 0) return Result.Cancel;

      if (!m_gripRegistered)
      {
        CustomObjectGrips.RegisterGripsEnabler(TurnOnGrips, typeof(MarkerNodeGrips));
        m_gripRegistered = true;
      }
      foreach (var marker in markersToEdit)
        TurnOnGrips(marker);

      doc.Views.Redraw();
      return Result.Success;
    }

    internal static void TurnOnGrips(RhinoObject obj)
    {
      if (obj is null) return;
      var markerNode = NodeRegistry.Get<MarkerNode>(obj.Document, obj.Id);

      if (markerNode is null) return;

      var grips = new MarkerNodeGrips(markerNode);
      obj.EnableCustomGrips(grips);
    }
  }
}
