using Eto.Drawing;
using IxdeTo;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Command = Rhino.Commands.Command;

namespace FenreRio
{
#if (RHINO7 || RHINO8)
    [System.Runtime.InteropServices.Guid("fc83ab39-68a6-40af-b49b-f30091d86b27")]
#else
    [Guid("a7b3a5e9-8304-411f-ae42-0d9f1cbdad6b")]
#endif
    public class ShowDependantsCmd : ExceptionSafeCommand
    {
        public ShowDependantsCmd()
        {
            // Rhino only creates one instance of each command class defined in a
            // plug-in, so it is safe to store a refence in a static property.
            _instance = this;
        }

        /// <summary>
        /// The only instance of this command.
        /// </summary>
        public static ShowDependantsCmd Instance => _instance;

        static ShowDependantsCmd _instance;

        /// <summary>
        /// The command name as it appears on the Rhino command line.
        /// </summary>
        public override string EnglishName => "J_ShowDependants";

        protected override string CommandContextHelpUrl => IxdeTo.Utility.DocPath + "\\Utility\\showdependants.html";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            PatternNode node = null;

            var obj = doc.Objects.GetSelectedObjects(false, false);
            int groupId = -1;
            bool singleMulti = false;
            foreach(var o in obj)
            {
                if (o.GroupCount == 1)
                {
                    int[] groups = o.GetGroupList();
                    if (groupId == -1)
                    {
                        groupId = groups[0];
                        continue;
                    }

                    if(groupId == groups[0])
                    {
                        continue;
                    }
                }
                singleMulti = true;
                break;
            }

            if(!singleMulti && groupId != -1)
            {
                node = MultiObjectUserData.GetMultiObjectNode(doc.Groups.GroupMembers(groupId)[0]);
            }

            if (node is null)
            {
                using (CustomGetObject go = new CustomGetObject(doc, mode))
                {
                    go.SetCommandPrompt(I18n.Tr("Please select the object to see its dependants"));
                    if (go.Get() != Rhino.Input.GetResult.Object)
                        return Result.Cancel;
                    node = go.GetNode();
                }
            }


            if (node is null)
            {
                RhinoApp.WriteLine(I18n.Tr("The selected object isn't valid"));
                return Result.Failure;
            }
            

            if(node.Dependant.Count == 0)
            {

                if (node is not DependantNode dep || dep.GatherAncestors().Count == 0)
                {
                    RhinoApp.WriteLine(I18n.Tr("The selected object doesn't have dependants"));
                    return Result.Success;
                }
            }

            using (ShowDependantsDialog dialog = new ShowDependantsDialog(node))
            {
                EtoUtils.ShowSemiModalEto(dialog, doc);
                if (dialog.Export)
                {
                    IxdeTo.PostProcess.YAMLExporter exporter = null;
                    int configN = -1;
                    string path = "";

                    SaveFileDialog sfd = new SaveFileDialog();
                    StringBuilder filter = new StringBuilder();
                    filter.Append(PostProcessor.Exporters["YAML.yaml"].FileFilter);
                    sfd.Filter = filter.ToString();

                    if (!sfd.ShowSaveDialog())
                        return Result.Failure;

                    path = sfd.FileName;
                    exporter = PostProcessor.Exporters["YAML.yaml"] as IxdeTo.PostProcess.YAMLExporter;
                    configN = 0;

                    if (exporter is null)
                        return Result.Cancel;

                    HashSet<PatternNode> nodes = GetAllNodes(doc, node);

                    List<IxdeTo.PostProcess.ExportConfig> configs = exporter.GetConfigurations();
                    IxdeTo.PostProcess.ExportConfig config = configN < configs.Count ? configs[configN] : new IxdeTo.PostProcess.ExportConfManager.NullConfig();
                    string dir = Path.GetDirectoryName(path);
                    string filename = Utility.SanitizeFileName(Path.GetFileName(path));
                    string filePath = Path.Combine(dir, path);

                    if (!exporter.ExportSelected(filePath, doc, config, nodes))
                        return Result.Cancel;
                }

                doc.Views.Redraw();
                return Result.Success;
            }

        }

        HashSet<PatternNode> GetAllNodes(RhinoDoc doc, PatternNode node)
        {
            HashSet<PatternNode> result = new HashSet<PatternNode>();
            DependantNode dep = node as DependantNode;

            result.Add(node);
            if (dep is not null)
            {
                var ancestors = dep.GetAllAncestors();
                result.UnionWith(ancestors);
            }

            foreach (Guid d in node.Dependant)
            {
                DependantNode depNode = NodeRegistry.Get<DependantNode>(doc, d);
                result.Add(depNode);

                var ancestors = depNode.GetAllAncestors();
                result.UnionWith(ancestors);
            }
            return result;
        }
    }
}
