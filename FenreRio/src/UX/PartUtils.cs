/*
 * Makes a part active by running Rhino commands as scripts, chosen by the part's kind and the
 * current layer. A PatternPart is a normal part, and anything else is treated as the master.
 * Choosing the master first hides every document object. If a normal part is chosen while the
 * current layer sits under "Assessments", the assessment command runs. Otherwise the show-part
 * command runs, only the chosen part keeps active state, and shells or the master are then
 * isolated or shown again.
 */
using FenreRio;
using IxdeTo;
using FenreRio.UX;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.UI;
using System.Runtime.InteropServices;
using Eto.Drawing;
using IxdeTo.Parts;
using Rhino.Collections;
using Rhino.FileIO;
using Rhino.Commands;

namespace FenreRio.UX
{
    public static class PartUtils
    {
        public static void SetActivePart(Rhino.RhinoDoc doc, PartLike nodePart)
        {
            var partManager = PartManager.AcquireFromDoc(doc);
            // Any part that is not a PatternPart is handled as the master.
            bool isMasterActive = !(nodePart is PatternPart);

            // Hide hides each object in the document, whatever the comment above says; the show
            // command that follows decides what appears again.
            if(isMasterActive)
            {
                // Hide all other shells
                foreach (var obj in doc.Objects)
                {
                    doc.Objects.Hide(obj, false);
                }
            }

            var docLayer = doc.Layers.CurrentLayer;
            var layerAssessments = Utility.FindLayerByFullPath(doc, "Assessments");

            // The part name is quoted so names with spaces pass as one argument. The "-" prefix
            // runs the scripted form of the command, and "_" runs the English command name.
            if (!isMasterActive && docLayer.IsChildOf(layerAssessments))
            {
                var englishName = PartAssessmentCmd.Instance.EnglishName;
                var command = "-_" + englishName + " \"" + nodePart.Name + "\"";
                RhinoApp.RunScript(command, echo: false);
            }
            else
            {
                var englishName = ShowPartCmd.Instance.EnglishName;
                var command = "_" + englishName + " \"" + nodePart.Name + "\"";

                RhinoApp.RunScript(command, echo: false);
                // The master itself is never marked active; every other part is deactivated by
                // name.
                nodePart.IsActive = !isMasterActive;
                foreach (var part in partManager)
                {
                    if (part.Name != nodePart.Name) part.IsActive = false;
                }

                if (!isMasterActive)
                {
                    // Shell parts are isolated. For other parts, ShowMaster runs only when the
                    // master is already visible.
                    if (nodePart is PatternPart patternPart && patternPart.PartSemantic == PatternPart.Semantic.Shell)
                    {
                        var englishNameShellIsolate = IsolateShellCmd.Instance.EnglishName;
                        var commandIsolateShell = "_" + englishNameShellIsolate + " \"" + nodePart.Name + "\"";
                        RhinoApp.RunScript(commandIsolateShell, echo: false);
                    }
                    else if(MasterPart.IsVisible(doc))
                    {
                        var englishNameShowMaster = ShowMasterCmd.Instance.EnglishName;
                        var commandShowMaster = "_" + englishNameShowMaster;
                        RhinoApp.RunScript(commandShowMaster, echo: true);
                    }
                }
            }
        }
    }
}
