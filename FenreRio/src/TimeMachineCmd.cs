using System;
using System.Collections.Generic;
using System.IO;

using Eto.Forms;

using IxdeTo;

using FenreRio.UX;

using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

using File = System.IO.File;


namespace FenreRio;

/// <summary>
/// Runs as a script runner so the _Open issued through RunScript below can replace the current
/// document.
/// </summary>
[CommandStyle(Style.ScriptRunner)]
public class TimeMachineCmd : ExceptionSafeCommand
{
    //\\\\\\\\\\\\\\\\\\\\\\\\
    private static TimeMachineCmd _instance;
    public TimeMachineCmd()
    { _instance = this; }
///<summary>The only instance of the TimeMachineCmd command.</summary>
    public static TimeMachineCmd Instance => _instance;
//\\\\\\\\\\\\\\\\\\\\\\\\

    public override string EnglishName => "J_TimeMachine";

    protected override string CommandContextHelpUrl => Path.Combine(Utility.DocPath, "Utility", "timemachine.html");

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
        // Backups are looked up next to the saved file, so an unsaved document has nothing to
        // search for.
        string path = doc.Path;
        if (path == null)
        {
            RhinoApp.WriteLine(I18n.Tr("Please save the current file to start creating backups"));
            return Result.Failure;
        }

        Dictionary<int, string> backups = AutoBackup.SearchForBackups(path);

        if (backups.Count == 0)
        {
            RhinoApp.WriteLine(I18n.Tr("No valid backup found"));
            return Result.Cancel;
        }
        string selectedFile = "";
        // Interactive runs pick from the dialog; scripted runs take an index from the command line
        // instead.
        if (mode == RunMode.Interactive)
        {
            using (var tmEto = new TimeMachineEtoDialog(backups))
            {
                if (EtoUtils.ShowSemiModalEto(tmEto, doc, null) == true)
                {
                    selectedFile = tmEto.PickedFile;
                }
            }
        }
        else
        {
            // The SaveBefore toggle is offered on the command line, but its value is never read
            // here.
            var optionSave = new OptionToggle(false, "No", "Yes");
            using (GetInteger gi = new GetInteger())
            {
                gi.SetCommandPrompt("Enter the backup index");
                gi.AddOptionToggle("SaveBefore", ref optionSave);
                gi.AcceptUndo(true);
                GetResult result = gi.Get();
                while (result == GetResult.Undo || result == GetResult.Option)
                {
                    // when you hit 'undo' we will return GetResult.Undo for the '-TimeMachine' call
                    // however within a scriptrunner context, we don't expect a backup file to be 'undone'
                    // so we just keep looping until the user hits 'Cancel' or 'Enter'
                    //
                    // why would you hit 'undo' at the start of a command? no idea... but it makes life easier this way :)
                    result = gi.Get();
                }
                if (result != GetResult.Number)
                    return Result.Cancel;
                var index = gi.Number();
                // The typed number is used directly as a dictionary key, so an index missing from
                // the backups throws and ends up with the command's exception handling.
                selectedFile = backups[index];
            }
        }

        if (string.IsNullOrWhiteSpace(selectedFile))
            return Result.Failure;

        try
        {
            if (AutoBackup.DecomposeBackupFileName(Path.GetFileName(selectedFile), out string fileName, out _, out string fileDateStr))
            {
                // The copy is named from the decomposed file name and date, so restoring the same
                // backup twice reuses one temp file.
                string tmpPath = Path.Combine(Path.GetTempPath(), fileName + " " + fileDateStr + " RECOVERED.3dm");

                // Skips the copy when the file already exists, because File.Copy without overwrite
                // would throw on a second restore.
                if (!File.Exists(tmpPath))
                    File.Copy(selectedFile, tmpPath);

                // The recovered copy is marked read-only so it cannot be saved over by mistake;
                // this is also why the warning below says backups are off.
                File.SetAttributes(tmpPath, FileAttributes.ReadOnly);

                if (RhinoApp.RunScript($"_Open \"{tmpPath}\" ", false))
                {
                    // opened as read only... notify the user that automatic backups are disabled for read only files
                    Dialogs.ShowMessage(
                        I18n.Tr("Automatic backups are not enabled for read only files.") + "\n" +
                        I18n.Tr("Please use 'Save As' option to enable automatic backups."),
                        I18n.Tr("Auto backup not active"), ShowMessageButton.OK, ShowMessageIcon.Warning
                    );
                }
            }
            else
            {
                RhinoApp.WriteLine(I18n.Tr("Error trying to restore selected backup"));
                return Result.Failure;
            }
        }
        catch (Exception ex)
        {
            // Failures are logged and reported, yet the method still falls through to Success.
            RhinoApp.WriteLine(I18n.Tr("Error trying to restore selected backup"));
            Logger.Error(ex.Message + "\n" + ex.StackTrace);
        }

        return Result.Success;
    }
}
