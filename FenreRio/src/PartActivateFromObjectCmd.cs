/*
 * Rhino command that makes active exactly the parts referenced by the selected pattern objects.
 * SafeRun requires an existing part manager for the document, collects the pattern node behind
 * each selected object, deactivates every part, then activates each part named by each node. For
 * each node that has names, it also asks the Parts panel to show the first one. A selection with
 * no pattern nodes returns Cancel and leaves part states unchanged.
 */
using System;
using System.Collections.Generic;
using IxdeTo;
using IxdeTo.Parts;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.Input;

namespace FenreRio;

[System.Runtime.InteropServices.Guid("e96da543-ffc0-43b3-aefa-8a5eeef4315d")]
public class PartActivateFromObjectCmd : ExceptionSafeCommand
{
    public PartActivateFromObjectCmd()
    {
        s_instance = this;
    }

#nullable disable
    private static PartActivateFromObjectCmd s_instance;

    public static PartActivateFromObjectCmd Instance
    {
        get
        {
            return s_instance;
        }
    }
#nullable restore

    public override string EnglishName
    {
        get { return "J_PartActivateFromObject"; }
    }

    protected override string CommandContextHelpUrl
    {
        get
        {
            return System.IO.Path.Combine(IxdeTo.Utility.DocPath, "Parts", "partutility.html");
        }
    }

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
        if (!PartManager.ExistsForDoc(IxdeTo.Utility.GetIdFromDoc(doc)))
            return Result.Cancel;

        var nodes = new List<PatternNode>();
        using (var go = new CustomGetObject(doc, mode))
        {
            go.SetCommandPrompt(IxdeTo.I18n.Tr("Please select object to activate the parts"));
            // GetMultiple(1, 0) asks for at least one object with no upper limit.
            if (go.GetMultiple(1, 0) != GetResult.Object)
                return Result.Cancel;

            for (var index = 0; index < go.ObjectList.Count; index++)
            {
                // Objects without a node give null and are skipped, so only objects with a node
                // are counted.
                var node = go.GetNodeAt(index, true);
                if (node != null)
                    nodes.Add(node);
            }
        }

        if (nodes.Count == 0)
            return Result.Cancel;

        // The Parts panel is opened before GetPanel is called below; if GetPanel still returns
        // null, activation goes on and only the scrolling is skipped.
        Rhino.UI.Panels.OpenPanel(JPanels.PanelGuids[JPanels.PanelType.Parts]);
        var partManager = PartManager.AcquireFromDocId(IxdeTo.Utility.GetIdFromDoc(doc));
        // Disable all parts
        foreach (var part in partManager)
        {
            if (part.IsActive)
                part.IsActive = false;
        }

        var pgPanel = JPanels.GetPanel(JPanels.PanelType.Parts, doc);
        foreach (var node in nodes)
        {
            var names = node.GetPartNames();
            foreach (var name in names)
            {
                // Each name is acquired and switched on, so for example two nodes naming parts A
                // and B leave only A and B active.
                var pt = partManager.Acquire(name);
                if (!pt.IsActive)
                    pt.IsActive = true;
            }

            // Only each node's first part name is passed to the panel, and nodes with no names are
            // skipped.
            if (names.Length > 0 && pgPanel != null)
                pgPanel.MakePartVisible(names[0]);
        }

        return Result.Success;
    }
}
