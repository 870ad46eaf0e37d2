/*
 * Rhino command that starts a new assessment for every part, visible or hidden, whose current
 * assessment is no longer valid, skipping shell parts. It then prints how many were started. A
 * document without a part manager returns Failure; otherwise the result is Success even when no
 * part needed work.
 */
using System.Collections.Generic;
using IxdeTo;
using IxdeTo.Parts;
using Rhino;
using Rhino.Commands;

namespace FenreRio;

[System.Runtime.InteropServices.Guid("1fe1b52a-f807-436d-8523-58dbd9ac2f55")]
public class PartAssessAllCmd : ExceptionSafeCommand
{
    public PartAssessAllCmd()
    {
        s_instance = this;
    }

#nullable disable
    private static PartAssessAllCmd s_instance;

    public static PartAssessAllCmd Instance
    {
        get
        {
            return s_instance;
        }
    }
#nullable restore

    public override string EnglishName
    {
        get { return "J_PartAssessAll"; }
    }

    protected override string CommandContextHelpUrl
    {
        get
        {
            return System.IO.Path.Combine(IxdeTo.Utility.DocPath, "Parts", "assesspart.html#all");
        }
    }

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
        if (!PartManager.ExistsForDoc(IxdeTo.Utility.GetIdFromDoc(doc)))
        {
            return Result.Failure;
        }
        var manager = PartManager.AcquireFromDocId(IxdeTo.Utility.GetIdFromDoc(doc));
        // The list only supplies the count for the message printed below.
        var partsToReassess = new List<PatternPart>();
        var pgParts = manager.GetPatternParts(PartManager.VisibleState.All);
        foreach (var part in pgParts)
        {
            // Skip shells
            if (part.PartSemantic != PatternPart.Semantic.Shell && !part.IsCurrentAssessValid())
            {
                manager.AssessPart(doc, part.Name, true);
                partsToReassess.Add(part);
            }
        }

        // Nothing is printed when every part was already valid; three stale parts print the
        // translated text followed by " (3)".
        if (partsToReassess.Count > 0)
            RhinoApp.WriteLine(IxdeTo.I18n.Tr("Re-assessing parts") + " (" + partsToReassess.Count + ")");

        return Result.Success;
    }
}
