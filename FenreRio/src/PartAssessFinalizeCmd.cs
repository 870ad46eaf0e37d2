/*
 * Hidden, non-repeatable, non-undoable command that reads a part name from the command line and,
 * if that part has an assesser, waits for its assessment through the part manager. It proceeds
 * only in scripted runs. An interactive run, a missing name, an unknown part or an auto part each
 * return Cancel. Once a valid part is found, the result is Success.
 */
using System;
using IxdeTo;
using IxdeTo.Parts;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;

namespace FenreRio;

[CommandStyle(Style.Hidden | Style.DoNotRepeat | Style.NotUndoable)]
public class PartAssessFinalizeCmd : ExceptionSafeCommand
{
    public PartAssessFinalizeCmd()
    {
        s_instance = this;
    }

#nullable disable
    private static PartAssessFinalizeCmd s_instance;

    public static PartAssessFinalizeCmd Instance
    {
        get
        {
            return s_instance;
        }
    }
#nullable restore

    public override string EnglishName
    {
        get { return "J_PartAssessFinalize"; }
    }

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
        // Typing the command directly prints a message and cancels, so only scripted runs reach
        // the prompt.
        if (mode == RunMode.Interactive)
        {
            RhinoApp.WriteLine(I18n.Tr("This command cannot be directly called"));
            return Result.Cancel;
        }

        var partManager = PartManager.AcquireFromDocId(IxdeTo.Utility.GetIdFromDoc(doc));
        var name = "";
        using (var gs = new GetString())
        {
            gs.SetCommandPrompt(I18n.Tr("Please specify part name to assess"));
            if (gs.Get() != GetResult.String)
                return Result.Cancel;

            name = gs.StringResult();
        }

        // Get returns null when no part has the typed name, which ends the command with a message.
        var part = partManager.Get(name);
        if (part == null)
        {
            RhinoApp.WriteLine(I18n.Tr("No part with that name found!"));
            return Result.Cancel;
        }

        // Auto parts are rejected before any assesser is looked up.
        if (part is AutoPart)
        {
            RhinoApp.WriteLine(I18n.Tr("Cannot assess auto parts"));
            return Result.Cancel;
        }

        var assesser = partManager.AcquireAssesser(part.Name);
        // A missing assesser is not an error here, and the command still reports Success.
        // WaitForAssessment finalizes the finished assessment itself.
        if (assesser != null)
        {
            partManager.WaitForAssessment(doc, name);
        }

        return Result.Success;
    }
}
