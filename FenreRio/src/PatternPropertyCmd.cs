/*
 * Opens the pattern property dialog for the active document, but only once the property
 * configuration file is found on disk; the command succeeds only when the dialog closes with OK.
 */
using Rhino;
using Rhino.Commands;
using System;
using System.IO;
using System.Runtime.InteropServices;
using IxdeTo;
using FenreRio.UX;
using Eto.Forms;

namespace FenreRio
{
  [Guid("1b6e8bc3-87a1-42c3-8895-bb418b23f914")]
  public class PatternPropertyCmd : ExceptionSafeCommand
  {
    private static PatternPropertyCmd _instance;
    public PatternPropertyCmd()
    {
      _instance = this;
    }

    public static PatternPropertyCmd Instance
    {
      get { return _instance; }
    }

    public override string EnglishName
    {
      get { return "J_PatternProperty"; }
    }

    protected override string CommandContextHelpUrl => Utility.DocPath + "\\Utility\\properties.html";

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      // Without the configuration file the dialog is never built, so the command fails before any
      // UI appears.
      if (!File.Exists(PatternProps.PropConfigFilename))
      {
        RhinoApp.WriteLine(I18n.Tr("Cannot properly load the property configuration"));
        return Result.Failure;
      }

      using (var dlg = new PatternPropertyEtoDialog(doc))
      {
        dlg.ShowSemiModalEto(doc);
        // Closing the dialog any way other than OK reports Cancel.
        if (dlg.DialogResult != DialogResult.Ok)
          return Result.Cancel;
      }
      return Result.Success;
    }
  }
}
