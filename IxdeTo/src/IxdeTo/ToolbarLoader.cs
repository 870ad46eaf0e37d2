/*
 * Opens the plugin's toolbar file from the application folder when the TogglePluginToolbar setting
 * is 1. A file already open from that exact path is reused, and files with the same name opened
 * from elsewhere are closed. It then shows the "JPattern Design" group and sets the standard group
 * of the default toolbar file from ToggleDefaultToolbar.
 */
using Rhino;
using Rhino.UI;
using System;
using System.IO;
using static IxdeTo.NodeSettings;

namespace IxdeTo
{
    /// <summary>
    /// Loads JPattern toolbars into Rhino after plugin load.
    /// </summary>
    public static class ToolbarLoader
    {
        /// <summary>
        /// Groups are matched on Id, not name, to find the one whose visibility follows
        /// ToggleDefaultToolbar.
        /// </summary>
        private static readonly Guid StandardToolbarId = new Guid("ac3566f9-fe75-4258-9210-b1e9c05a5881");
        private const string JGroupName = "JPattern Design";

        public static void Load()
        {
            ToolbarFile foundToolbarFile = null;
            ToolbarFile defaultToolbarFile = null;
            string toolbarFileName = string.Empty;

            toolbarFileName = "FenreRio.Rhino8";

            // A same-named file counts as already loaded only when its Path equals this string
            // exactly.
            string explodedLocation1 = Path.Combine(Utility.AppPath, toolbarFileName + ".rui");
            // Any value other than 1 ends the method here, so neither the plugin toolbar nor the
            // default group is changed.
            if (TogglePluginToolbar != 1)
            {
                return;
            }

            // Find any previously loaded JPattern toolbar files and close them
            for (int i = RhinoApp.ToolbarFiles.Count - 1; i >= 0; i--)
            {
                ToolbarFile tbf = RhinoApp.ToolbarFiles[i];
                if (tbf.Name == toolbarFileName)
                {
                    if (tbf.Path == explodedLocation1)
                    {
                        foundToolbarFile = tbf;
                        // Keep this in case User has it names this
                    }
                    else
                    {
                        tbf.Close(false);
                    }
                }

                if (tbf.Name == "default")
                {
                    defaultToolbarFile = tbf;
                }
            }

            // Open our toolbar file
            if (foundToolbarFile == null)
            {
                // Not loaded yet, so open it from the plugin folder
                try
                {
                    // Reached only when no matching file was open. If opening fails,
                    // foundToolbarFile stays null and the visibility step is skipped.
                    foundToolbarFile = Rhino.RhinoApp.ToolbarFiles.Open(explodedLocation1);
                }
                catch (Exception e)
                {
                    Logger.Error($"Toolbar file could not be loaded: {e.Message}");
                    // Records the failure by setting the plugin-toolbar setting to 0.
                    SetNumber(TogglePluginToolbarKey, 0);
                }
            }

            if (foundToolbarFile != null)
            {
                // Set the Toolbar Visibility based on settings
                for (int i = 0; i < foundToolbarFile.GroupCount; i++)
                {
                    var group = foundToolbarFile.GetGroup(i);
                    // Stops at the first group with this name, and the file's other groups keep
                    // their visibility.
                    if (group.Name == JGroupName)
                    {
                        group.Visible = TogglePluginToolbar == 1;
                        break;
                    }
                }
            }

            // Hide unnecessary default toolbars
            // https://developer.rhino3d.com/guides/cpp/default-toolbar-hideshow-sample-cpp/#code-walk-through
            if (defaultToolbarFile != null)
            {
                ToolbarGroup standardGroup = null;
                for (int i = 0; i < defaultToolbarFile.GroupCount; i++)
                {
                    var group = defaultToolbarFile.GetGroup(i);
                    if (group.Id == StandardToolbarId)
                    {
                        standardGroup = group;
                        break;
                    }
                }

                // If no group has the standard Id, no default toolbar is changed.
                if (standardGroup == null)
                {
                    return;
                }

                standardGroup.Visible = ToggleDefaultToolbar == 1;
            }
        }
    }
}
