/*
 * Imports a YAML file into the document and makes the import undoable. The file name comes from an
 * open-file dialog in interactive mode and from a command-line string otherwise. The file is
 * opened as a StreamReader, passed with the document to YamlImporter.Read, and closed afterwards.
 * Read returns a list of snapshots. That list becomes the tag of a custom undo event, and the
 * event's handler registers itself again so undo and redo can keep alternating.
 */
using IxdeTo;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.IO;

namespace FenreRio
{
  public class ImportYamlCmd : ExceptionSafeCommand
  {
    /// <summary>
    /// Set by the constructor; Instance returns the most recently constructed command object.
    /// </summary>
    private static ImportYamlCmd _instance;

    public ImportYamlCmd()
    {
      _instance = this;
    }

    ///<summary>The only instance of the ImportYamlCmd command.</summary>
    public static ImportYamlCmd Instance
    {
      get {return _instance;}
    }

    public override string EnglishName => "J_ImportYaml";

    protected override string CommandContextHelpUrl => Path.Combine(Utility.DocPath, "Utility", "dxfrebuild.html#import_yaml");

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      string filename = "";

      if (mode == RunMode.Interactive)
      {
        var open = new OpenFileDialog() {
          Title = I18n.Tr("Select YAML file to import"),
          Filter = "File YAML|*.yaml"
        };

        if (!open.ShowOpenDialog())
          return Result.Cancel;

        filename = open.FileName;
      }
      else
      {
        using (var gs = new GetString())
        {
          gs.SetCommandPrompt("Enter YAML filename");
          if (gs.Get() != Rhino.Input.GetResult.String)
            return Result.Cancel;

          filename = gs.StringResult();
        }
      }

      // If the file cannot be opened, the command ends with Failure before any import work. A
      // missing file gets its own message; any other exception gets a generic one.
      StreamReader yamlFile = null;
      try
      {
        yamlFile = new StreamReader(filename);
      }
      catch (FileNotFoundException ex)
      {
        Logger.Error(ex.StackTrace);
        RhinoApp.WriteLine(I18n.Tr("Could not find the selected file"));
        return Result.Failure;
      }
      catch (Exception ex)
      {
        Logger.Error(ex.StackTrace);
        RhinoApp.WriteLine(I18n.Tr("Unkown error while opening selected file"));
        return Result.Failure;
      }

      // Stays null when Read throws, which becomes Result.Failure below. A non-null list counts as
      // success even when some entries were skipped.
      List<Snapshot> undo = null;
      try
      {
        int errorLines;
        var yamlImporter = new YamlImporter();
        undo = yamlImporter.Read(yamlFile, doc, out errorLines);
        if (errorLines > 0)
        {
          var trail = I18n.Tr("Couldn't read some data.") + " " + errorLines.ToString();
          trail += " " + I18n.Tr("entities will be skipped");
          if (mode == RunMode.Interactive)
            Dialogs.ShowMessage(trail, I18n.Tr("YAML reading error"), ShowMessageButton.OK, ShowMessageIcon.Warning);
          else
            RhinoApp.WriteLine(trail);
        }
      }
      catch (Exception ex)
      {
        var trail = I18n.Tr("Failed to load. Check given YAML file.");
        if (mode == RunMode.Interactive)
          Dialogs.ShowMessage(trail, I18n.Tr("YAML reading error"), ShowMessageButton.OK, ShowMessageIcon.Error);
        else
          RhinoApp.WriteLine(trail);
        RhinoApp.WriteLine("[YAML] " + ex.Message);
        Logger.Error(ex.StackTrace);
      }
      finally
      {
        // Runs whether Read returned or threw, so the reader is closed on both paths.
        yamlFile.Close();
      }

      if (undo == null)
        return Result.Failure;

      doc.AddCustomUndoEvent("Import Yaml undo", OnUndoRedo, undo);

      return Result.Success;
    }

    /// <summary>
    /// Before each snapshot is restored, Snapshot.Create captures the node's current state, so the
    /// collected list records what the restore undid. That list is registered as a new event with
    /// this same handler, so the next undo or redo step reverses this one.
    /// </summary>
    private void OnUndoRedo(object s, CustomUndoEventArgs e)
    {
      var data = e.Tag as List<Snapshot>;
      var redoData = new List<Snapshot>();
      foreach (var snapshot in data)
      {
        if (snapshot != null)
        {
          // undo
          redoData.Add(Snapshot.Create(snapshot.Node));
          snapshot?.Restore();
        }
      }

      // add redo event
      e.Document.AddCustomUndoEvent("Import Yaml redo", OnUndoRedo, redoData);
    }
  }
}
