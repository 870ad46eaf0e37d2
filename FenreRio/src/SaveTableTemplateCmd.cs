/*
 * Stores the current grading table as a named JSON template in a per-user templates folder. In
 * interactive runs the name comes from a combo list of existing template names, with an overwrite
 * confirmation when an existing name is chosen. In scripted runs it comes from a typed string. The
 * table converts itself to JSON, and the text is written, indented, to the name plus .json in that
 * folder.
 */
using System.IO;
using IxdeTo;
using IxdeTo.Grade;
using FenreRio.UX;
using SimpleJSON;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Collections.Generic;
using System.Linq;
using Rhino.UI;

namespace FenreRio
{
    public class SaveTableTemplateCmd : GenericGradeCommand
    {
        ///<summary>The only instance of this command.</summary>
        private static SaveTableTemplateCmd _instance;
        
        public SaveTableTemplateCmd()
        {
            _instance = this;
        }
        
        ///<summary>The only instance of the SaveTableTemplateCmd command.</summary>
        public static SaveTableTemplateCmd Instance
        {
            get { return _instance; }
        }

        /// <inheritdoc />
        public override string EnglishName
        {
            get
            {
                return "J_SaveTableTemplate";
            }
        }

        /// <inheritdoc />
        protected override string CommandContextHelpUrl
        {
            get { return Path.Combine(Utility.DocPath, "Grade", "gradetable.html#save_template"); }
        }

        ///<returns>command result</returns>
        protected internal override Result Exec(RhinoDoc doc, RunMode mode)
        {
            GradeProcessor processor = GradeProcessor.FromDoc(doc);
            // Templates are kept in the GradingTableTemplates folder acquired from the user
            // folder.
            string templatedir = Utility.AcquireDirFromUserFolder("GradingTableTemplates", false);
            string templatename = "";
            string templateFileName;
            if (mode == RunMode.Interactive)
            {
                List<string> templateNames = GradeTable.GetTemplateNames();
                // An empty list gets one blank entry, so the combo list has something to show.
                if (templateNames.Count == 0) templateNames.Add("");
                string title = I18n.Tr("Create grading table template");
                string text = I18n.Tr("Enter the name of the new template");
                object init = Dialogs.ShowComboListBox(title, text, templateNames);
                // A null result means the dialog was cancelled.
                if (init == null) return Result.Failure;
                // The choice is compared as an object against the known names; matching an
                // existing name asks before overwriting, and declining ends the command.
                if (templateNames.Cast<object>().Contains(init))
                {
                    string msg = I18n.Tr("A table template with that name already exists, do you want to overwrite it?");
                    string cap = I18n.Tr("Create grading table template");
                    if (Dialogs.ShowMessage(msg, cap, ShowMessageButton.YesNo, ShowMessageIcon.Exclamation) != ShowMessageResult.Yes)
                        return Result.Failure;
                }
                templatename = init.ToString();

            }
            else
            {
                // Scripted runs take the name as given, with no overwrite check.
                using (GetString gstr = new GetString())
                {
                    gstr.SetCommandPrompt("Enter the name of the template");
                    if (gstr.Get() != GetResult.String)
                        return Result.Failure;
                    templatename = gstr.StringResult();
                }
            }
            // For example, the name "Shoes" becomes Shoes.json inside the templates folder.
            templateFileName = Path.Combine(templatedir, templatename);
            templateFileName += ".json";
            // The empty check comes after building the path, but nothing is written until it
            // passes.
            if (string.IsNullOrEmpty(templatename))
            {
                RhinoApp.WriteLine(I18n.Tr("Please enter a valid file name"));
                return Result.Failure;
            }
            // File.Create truncates an existing file of the same name, which is how overwriting
            // happens.
            using (var jsonStream = File.Create(templateFileName))
            {
                using (StreamWriter writer = new StreamWriter(jsonStream))
                {
                    JSONNode json = processor.Table.ToJSONTemplate();
                    // ToString(2) writes the JSON indented by two spaces per level.
                    writer.Write(json.ToString(2));
                }
			}
            return Result.Success;
        }
    }
}
