using System;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Microsoft.Win32;
using IxdeTo;


namespace FenreRio
{
  [Guid("4227245b-a806-4071-9205-b1f86f039b30")]
  public class OpenHelpCmd : ExceptionSafeCommand
  {
    private static OpenHelpCmd _instance;
    public OpenHelpCmd()
    {
      _instance = this;
    }

    public static OpenHelpCmd Instance => _instance;

    public override string EnglishName => "J_OpenHelp";

    /// <summary>
    /// Reads the HTTP open command from the registry and cuts it down to the executable path. On
    /// failure the returned string is an error message, not a path.
    /// </summary>
    private string GetSystemDefaultBrowser()
    {
      string name = string.Empty;
      RegistryKey regKey = null;

      try
      {
        //set the registry key we want to open
        regKey = Registry.ClassesRoot.OpenSubKey("HTTP\\shell\\open\\command", false);
        //get rid of the enclosing quotes
        name = regKey.GetValue(null).ToString().ToLower().Replace("\"", "");

        // The text is lowercased and unquoted here, so anything after the last ".exe" is taken as
        // command line arguments and cut off.
        if (!name.EndsWith("exe"))
        {
          //get rid of all command line arguments (anything after the .exe must go)
          name = name.Substring(0, name.LastIndexOf(".exe") + 4);
        }
      }
      catch (Exception ex)
      {
        name = string.Format("ERROR: An exception of type: {0} occurred in method: {1} in the following module: {2}", ex.GetType(), ex.TargetSite, GetType());
      }
      finally
      {
        //check and see if the key is null (sanity check)
        if (regKey != null)
          //close out the key
          regKey.Close();
      }

      return name;
    }

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      // The browser path is used only when the index page exists. Otherwise the command does
      // nothing and still reports success.
      string webBrowserPath = GetSystemDefaultBrowser();
      var indexPath = Path.Combine(Utility.DocPath, "index.html");
      if (File.Exists(indexPath))
        Process.Start(webBrowserPath, "\"" + indexPath + "\"");

      return Result.Success;
    }
  }
}
