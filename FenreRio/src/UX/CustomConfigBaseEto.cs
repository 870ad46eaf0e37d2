/*
 * Supplies the Eto.Forms versions of the configuration-dialog helpers in CustomConfigBase. The
 * flow is the same: a derived dialog enables its delete button, formats dropdown entries, deletes,
 * adds or clones configurations through ExportConfManager, then saves via WriteToConfig.
 * ChosenName carries the resulting name back to the caller. Entry formatting here only swaps the
 * font; the dropdown still draws its own text and colours.
 */
using Eto.Drawing;
using IxdeTo;
using IxdeTo.PostProcess;
using Rhino;
using System;
using System.Collections.Generic;

namespace FenreRio.UX
{
    public abstract class CustomConfigBaseEto : PatternNodeEtoDialog
    {
        /// <summary>
        /// SaveAndClose overwrites this with the saved name, or with the selected name if naming is
        /// cancelled.
        /// </summary>
        public string ChosenName = ExportConfig.DefaultNewName;

        protected abstract void WriteToConfig(ExportConfig config);

        protected CustomConfigBaseEto()
        {
        }

        protected void DeleteButtonEnabled<T>(Eto.Forms.Button button, string configName) where T : ExportConfig
        {
            // Starts disabled so that a null name or a configuration ExportConfManager doesn't
            // find keeps the button off.
            button.Enabled = false;
            if (configName == null)
                return;
            T eConf = ExportConfManager.GetConfigByName<T>(configName);
            if (eConf != null)
                button.Enabled = (eConf.DefinedBy == ExportConfig.DefinitionType.User);
        }

        /// <summary>
        /// Handles the dropdown's format event, using each item's ToString() as the configuration
        /// name. Only user-defined configurations get a bold font of the same family and size.
        /// Other items keep the default.
        /// </summary>
        protected void DrawConfigItem<T>(object sender, Eto.Forms.DropDownFormatEventArgs e) where T : ExportConfig
        {
            if (e.Row == -1)
                return;
            Eto.Forms.DropDown dropDown = sender as Eto.Forms.DropDown;
            var font = dropDown.Font;
            T eConf = ExportConfManager.GetConfigByName<T>(e.Item.ToString());
            if (eConf != null && eConf.DefinedBy == ExportConfig.DefinitionType.User)
            {
                font = new Eto.Drawing.Font(font.Family, font.Size, FontStyle.Bold);
                e.Font = font;
            }
        }

        protected bool DeleteConfig<T>(string configName) where T : ExportConfig
        {
            // True only after a confirmed, successful removal of a user-defined configuration;
            // otherwise false.
            bool delete = false;
            if (configName == null)
                return delete;
            var cfg = ExportConfManager.GetConfigByName<T>(configName);
            if (cfg.DefinedBy == ExportConfig.DefinitionType.User)
            {
                if (Eto.Forms.MessageBox.Show(I18n.Tr("Do you want to delete the selected custom configuration?"), I18n.Tr("Confirm deletion"), Eto.Forms.MessageBoxButtons.YesNo, Eto.Forms.MessageBoxType.Warning, Eto.Forms.MessageBoxDefaultButton.Default) == Eto.Forms.DialogResult.Yes)
                    delete = ExportConfManager.RemoveConfiguration<T>(configName);
            }
            return delete;
        }

        /// <summary>
        /// Both the clone and a new configuration are marked User and saved under a name that is
        /// unique among type T. The method returns null if the source name is not found or naming
        /// is cancelled.
        /// </summary>
        protected ExportConfig AddOrCloneConfig<T>(string existingConfigName) where T : ExportConfig, new()
        {
            ExportConfig newConfig = null;
            if (!String.IsNullOrEmpty(existingConfigName))
            {
                ExportConfig existingConfig = ExportConfManager.GetConfigs<T>().Find(x => x.Name == existingConfigName);
                if (existingConfig == null)
                    return null;
                newConfig = existingConfig.Clone();
                newConfig.DefinedBy = ExportConfig.DefinitionType.User;
            }
            else
            {
                newConfig = new T();
                newConfig.Name = "New configuration";
                newConfig.DefinedBy = ExportConfig.DefinitionType.User;
            }
            string chosenName = "";
            if (!RequestConfigName<T>(newConfig.Name, out chosenName))
                return null;
            newConfig.Name = chosenName;
            ExportConfManager.SaveConfiguration(newConfig, true);
            return newConfig;
        }

        protected void SaveAndClose<T>(string selectedConfigName) where T : ExportConfig, new ()
        {
            // A user configuration is updated in place. A missing or application-defined one
            // becomes a new T with default values plus whatever WriteToConfig sets.
            T selectedConfig = ExportConfManager.GetConfigByName<T>(selectedConfigName);
            if (selectedConfig == null || selectedConfig.DefinedBy == ExportConfig.DefinitionType.Application)
            {
                // Use a new configuration when overwriting a built-in configuration system is forbidden
                selectedConfig = new T();
                string newChosenName = "";
                if (!RequestConfigName<T>("New configuration", out newChosenName))
                {
                    Eto.Forms.MessageBox.Show(I18n.Tr("You can't overwrite a preset configuration, " +
                        "please enter a new name or just select it from main export dialog"),
                        I18n.Tr("Enter a valid name"), Eto.Forms.MessageBoxButtons.OK, Eto.Forms.MessageBoxType.Error, Eto.Forms.MessageBoxDefaultButton.Default);
                    ChosenName = selectedConfigName;
                    return;
                }
                selectedConfig.Name = newChosenName;
            }
            // Writing comes before saving, and ChosenName is set before Close so the caller sees
            // the final name.
            WriteToConfig(selectedConfig);
            ChosenName = selectedConfig.Name;
            ExportConfManager.SaveConfiguration(selectedConfig, true);
            DialogResult = Eto.Forms.DialogResult.Ok;
            Close();
        }

        /// <summary>
        /// Builds the list of names for type T only, so two types may share a name.
        /// </summary>
        private bool RequestConfigName<T>(string suggestedName, out string chosenName) where T : ExportConfig, new()
        {
            List<string> existing = new List<string>();
            foreach (var cConf in ExportConfManager.GetConfigs<T>())
                existing.Add(cConf.Name);
            return RequestConfigName(suggestedName, out chosenName, existing);
        }

        /// <summary>
        /// Display a dialog to choose a name for a new configuration
        /// </summary>
        /// <param name="suggestedName">Suggested name for the dialog</param>
        /// <param name="chosenName">Name chosen by the user. Pre-filled with suggested name. Emply if the user cancelled the dialog</param>
        /// <param name="existingNames">Name of other existing configuration</param>
        public bool RequestConfigName(string suggestedName, out string chosenName, List<string> existingNames = null)
        {
            // Repeats until a unique, non-empty name is given, or the user cancels. Names are
            // compared after trimming.
            var tryAgain = true;
            chosenName = "";
            while (tryAgain)
            {
                if (!Utility.ShowEditBox(I18n.Tr("New configuration name"), I18n.Tr("Provide a name for the configuration") + ":",
                    suggestedName, false, out chosenName))
                    return false;
                chosenName = chosenName.Trim();
                // Setting this first means that without a list of names, an empty entry asks again
                // and any non-empty one is accepted.
                tryAgain = chosenName == "";
                if (chosenName != "" && existingNames != null)
                {
                    bool nameExist = false;
                    foreach (var cName in existingNames)
                        if (cName.Trim() == chosenName)
                        {
                            nameExist = true;
                            break;
                        }
                    // Cancel on the duplicate warning ends naming with false. OK reopens the box
                    // pre-filled with suggestedName.
                    if (nameExist && Eto.Forms.MessageBox.Show(I18n.Tr("A configuration with the provided name already exists. Choose another name."), I18n.Tr("Name already exists"), Eto.Forms.MessageBoxButtons.OKCancel, Eto.Forms.MessageBoxType.Warning, Eto.Forms.MessageBoxDefaultButton.Default) == Eto.Forms.DialogResult.Cancel)
                        return false;
                    tryAgain = nameExist;
                }
            }
            return true;
        }
    }
}
