/*
 * Provides shared helpers for WinForms dialogs that edit export configurations held by
 * ExportConfManager. A derived dialog calls the generic methods with its own configuration type to
 * enable a delete button, draw combo-box entries, delete, add or clone a configuration, and
 * finally save its control values through the abstract WriteToConfig. DeleteConfig removes only
 * user-defined configurations, and SaveAndClose writes into a new configuration instead of an
 * application-defined one. The name the user ends up with is left in ChosenName for the caller.
 */
using IxdeTo;
using IxdeTo.PostProcess;
using Rhino;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace FenreRio.UX
{
    public abstract class CustomConfigBase : PatternNodeDialog
    {
        /// <summary>
        /// Replaced by SaveAndClose with the saved configuration's name, or reset to the selected
        /// name if the user cancels naming.
        /// </summary>
        public string ChosenName = ExportConfig.DefaultNewName;

        /// <summary>
        /// Copies the dialog's control values into the given configuration; SaveAndClose calls it
        /// just before saving.
        /// </summary>
        protected abstract void WriteToConfig(ExportConfig config);

        protected CustomConfigBase() : base(FormBorderStyle.FixedDialog) { }

        protected void DeleteButtonEnabled<T>(Button button, string configName) where T : ExportConfig
        {
            // Disabling first means a null name or an unknown configuration leaves the button
            // disabled.
            button.Enabled = false;
            if (configName == null)
                return;
            T eConf = ExportConfManager.GetConfigByName<T>(configName);
            if (eConf != null)
                button.Enabled = (eConf.DefinedBy == ExportConfig.DefinitionType.User);
        }

        /// <summary>
        /// Owner-draw handler for a combo box whose items are configuration names stored as
        /// strings. User-defined configurations are drawn in bold so they stand out from
        /// application presets.
        /// </summary>
        protected void DrawConfigItem<T>(object sender, DrawItemEventArgs e) where T : ExportConfig
        {
            if (e.Index == -1)
                return;
            ComboBox comboBox = sender as ComboBox;
            Font font = comboBox.Font;
            string itemText = (string)comboBox.Items[e.Index];
            T eConf = ExportConfManager.GetConfigByName<T>(itemText);
            if (eConf != null && eConf.DefinedBy == ExportConfig.DefinitionType.User)
                font = new Font(font, FontStyle.Bold);
            // The ComboBoxEdit state is the closed box's edit area, painted on the control colour
            // with black text.
            if ((e.State & DrawItemState.ComboBoxEdit) == DrawItemState.ComboBoxEdit)
            {
                // Combobox normal state
                using (Brush backgroundBrush = new SolidBrush(SystemColors.Control))
                {
                    e.Graphics.FillRectangle(backgroundBrush, e.Bounds);
                }
                e.Graphics.DrawString(itemText, font, Brushes.Black, e.Bounds);
                return;
            }
            // Focused, selected or hot items use the system highlight background with white text.
            if ((e.State & DrawItemState.Focus) == DrawItemState.Focus || (e.State & DrawItemState.Selected) == DrawItemState.Selected || (e.State & DrawItemState.HotLight) == DrawItemState.HotLight)
            {
                // Item focused, selected or hot state
                e.DrawBackground();
                e.Graphics.DrawString(itemText, font, Brushes.White, e.Bounds);
            }
            else
            {
                // Everything else
                using (Brush backgroundBrush = new SolidBrush(Color.White))
                {
                    e.Graphics.FillRectangle(backgroundBrush, e.Bounds);
                    e.Graphics.DrawString(itemText, font, Brushes.Black, e.Bounds);
                }
            }
            // The focus rectangle is drawn last so it sits over the text.
            if ((e.State & DrawItemState.Focus) == DrawItemState.Focus)
                e.DrawFocusRectangle();
        }

        /// <summary>
        /// Returns true only if the user confirms and RemoveConfiguration reports success. A null
        /// name, a non-user configuration or a "No" answer all return false.
        /// </summary>
        protected bool DeleteConfig<T>(string configName) where T : ExportConfig
        {
            bool delete = false;
            if (configName == null)
                return delete;
            var cfg = ExportConfManager.GetConfigByName<T>(configName);
            if (cfg.DefinedBy == ExportConfig.DefinitionType.User)
            {
                if (MessageBox.Show(I18n.Tr("Do you want to delete the selected custom configuration?"), I18n.Tr("Confirm deletion"),
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    delete = ExportConfManager.RemoveConfiguration<T>(configName);
            }
            return delete;
        }

        /// <summary>
        /// Returns the saved configuration, or null if the named one is not found or the user
        /// cancels naming. Clones and new ones are both marked User, so they can later be deleted
        /// or overwritten.
        /// </summary>
        protected ExportConfig AddOrCloneConfig<T>(string existingConfigName) where T : ExportConfig, new()
        {
            ExportConfig newConfig = null;
            if (!String.IsNullOrEmpty(existingConfigName))
            {
                // Exact, case-sensitive match on Name among configurations of type T only.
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
            // The user must pick a name not used by any configuration of type T, even when
            // cloning, because the clone starts with the source's name.
            if (!RequestConfigName<T>(newConfig.Name, out chosenName))
                return null;
            newConfig.Name = chosenName;
            ExportConfManager.SaveConfiguration(newConfig, true);
            return newConfig;
        }

        protected void SaveAndClose<T>(string selectedConfigName) where T : ExportConfig, new ()
        {
            // A user-defined configuration is overwritten in place. A missing or
            // application-defined one is replaced by a fresh T, so its values start from T's
            // defaults, not from the preset.
            T selectedConfig = ExportConfManager.GetConfigByName<T>(selectedConfigName);
            if (selectedConfig == null || selectedConfig.DefinedBy == ExportConfig.DefinitionType.Application)
            {
                // Use a new configuration when overwriting a built-in configuration system is forbidden
                selectedConfig = new T();
                string newChosenName = "";
                if (!RequestConfigName<T>("New configuration", out newChosenName))
                {
                    MessageBox.Show(I18n.Tr("You can't overwrite a preset configuration, " +
                        "please enter a new name or just select it from main export dialog"),
                        I18n.Tr("Enter a valid name"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    ChosenName = selectedConfigName;
                    return;
                }
                selectedConfig.Name = newChosenName;
            }
            // The order matters: values are written before saving, and ChosenName is set before
            // Close so the caller can read it after ShowDialog returns.
            WriteToConfig(selectedConfig);
            ChosenName = selectedConfig.Name;
            ExportConfManager.SaveConfiguration(selectedConfig, true);
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Gathers the names of every configuration of type T so the uniqueness check is done per
        /// type.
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
            var tryAgain = true;
            chosenName = "";
            while (tryAgain)
            {
                // Each retry reopens the box pre-filled with suggestedName, not with the rejected
                // text. Cancelling it returns false at once.
                if (!Utility.ShowEditBox(I18n.Tr("New configuration name"), I18n.Tr("Provide a name for the configuration") + ":",
                    suggestedName, false, out chosenName))
                    return false;
                chosenName = chosenName.Trim();
                // An empty name asks again; a name given with no list of existing names is
                // accepted as is and ends the loop. The comparison is exact and case-sensitive
                // after trimming both sides, so "A " and "A" count as the same name.
                if (chosenName != "" && existingNames != null)
                {
                    bool nameExist = false;
                    foreach (var cName in existingNames)
                        if (cName.Trim() == chosenName)
                        {
                            nameExist = true;
                            break;
                        }
                    // OK on the warning loops back to the edit box; Cancel abandons naming. For
                    // example, an existing "Metric " and a typed " Metric" both trim to "Metric"
                    // and trigger the warning.
                    if (nameExist && MessageBox.Show(I18n.Tr("A configuration with the provided name already exists. Choose another name."),
                        I18n.Tr("Name already exists"), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.Cancel)
                        return false;
                    tryAgain = nameExist;
                }
                else
                    tryAgain = chosenName == "";
            }
            return true;
        }
    }
}
