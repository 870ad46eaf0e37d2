/*
 * Holds a hidden command whose run only prints a not-implemented message and fails. It also holds
 * helpers that read and write a layering preset in the command's settings. StorePreset resets the
 * settings and writes a material count plus, for each index, an id, a name and a color under key
 * prefixes followed by that index. ReadPreset reads the count back and rebuilds each material,
 * dropping entries with the legacy default or mask names. Each read helper falls back to a second
 * key form with an extra hyphen before the index.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Runtime.InteropServices;
using IxdeTo;
using IxdeTo.Exchange;
using IxdeTo.Parts;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.Display;

namespace FenreRio
{
    [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "camelCase")]
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    [CommandStyle(Style.Hidden | Style.ScriptRunner)]
    [Guid("088f1d96-f1f5-4892-9652-eef7d570cfdc")]
    public class SetLayeringCmd : ExceptionSafeCommand
    {
        // ReSharper disable once InconsistentNaming
        static SetLayeringCmd _instance;
        const string PresetsCountStringKey = "layering-preset-count";
        const string PresetNameStringKey = "layering-preset-name-";
        const string PresetMatCountStringKey = "layering-preset-materials-count-";
        /// <summary>
        /// Prefixes get the index appended directly: material 3's name is stored under
        /// "layering-preset-material-3".
        /// </summary>
        const string PresetMaterialGuidKey = "layering-preset-material-id-";
        const string PresetMaterialNameKey = "layering-preset-material-";
        const string PresetMaterialColorKey = "layering-preset-color-"; 

        const string AutoUpdateKey = "layering-auto-update-";
        public SetLayeringCmd()
        {
            _instance = this;
        }
        // ReSharper disable once MemberCanBePrivate.Global
        public static SetLayeringCmd Instance => _instance;

        // ReSharper disable once ConvertToAutoPropertyWithPrivateSetter
        public override string EnglishName => "J_SetLayering";

        protected override string CommandContextHelpUrl => Utility.DocPath + @"\Parts\setlayering.html";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            RhinoApp.WriteLine("Layering is not implemented on Zalmedex for macOS.");
            return Result.Failure;
        }

        LayeringPreset ReadPreset()
        {
            var preset = new LayeringPreset();

            // A missing count gives 0 and so an empty preset.
            var materialsCount = Settings.GetInteger(PresetMatCountStringKey, 0);

            for (var j = 0; j < materialsCount; j++)
            {
                Guid matId = Guid.Empty;
                // The id is applied only when its key exists and parses as a Guid; otherwise the
                // material keeps whatever id its constructor set.
                var found = ReadMaterialGuid(j, out matId);
                var matName = ReadMaterialName(j);
                // Entries with these names are dropped before their color is read.
                if (matName == Material.DefaultMaterialNameLegacy || matName == LayeringPreset.InternalMaskNameLegacy || matName == LayeringPreset.ExternalMaskNameLegacy)
                {
                    continue;
                }
                var matColor = ReadMaterialColor(j);
                var material = new Material(matName, matColor);
                if (found)
                {
                    material.Id = matId;
                }

                preset.AddMaterial(material);
            }

            return preset;
        }

        void StorePreset(LayeringPreset preset)
        {
            Utility.ResetSettings(Settings);

            Settings.SetInteger(PresetMatCountStringKey, preset.Materials.Count);
            // i runs from 0 to Count-1 in enumeration order, matching the indices ReadPreset
            // reads.
            var i = 0;
            foreach (var material in preset.Materials)
            {
                Settings.SetString(PresetMaterialGuidKey + i, material.Id.ToString());
                Settings.SetString(PresetMaterialNameKey + i, material.Name);
                Settings.SetColor(PresetMaterialColorKey + i, material.GetColor());
                i += 1;
            }
        }

        string ReadMaterialName(int materialIndex)
        {
            var materialName = Material.DefaultMaterialName;
            // Fallback key for index 3 is "layering-preset-material--3", because the prefix
            // already ends in a hyphen. If both lookups fail, the result is whatever the second
            // TryGetString leaves in the out variable, not the initial default.
            if(!Settings.TryGetString(PresetMaterialNameKey + materialIndex, out materialName))
            {
                Settings.TryGetString($"{PresetMaterialNameKey}-{materialIndex}", out materialName); // read old pattern
            }
            
            return materialName;
        }

        Color ReadMaterialColor(int materialIndex)
        {
            var materialColor = Material.DefaultMaterial.GetColor();
            // Same fallback as for names: for index 3 the second key is the color prefix, a
            // hyphen, then 3. The out value of the last attempt is returned.
            if (!Settings.TryGetColor(PresetMaterialColorKey + materialIndex, out materialColor))
            {
                Settings.TryGetColor($"{PresetMaterialColorKey}-{materialIndex}", out materialColor); // read old pattern
            }
            return materialColor;
        }

        bool ReadMaterialGuid(int materialIndex, out Guid guid)
        {
            guid = Guid.Empty;
            var guidStr = "";
            // Returns false both when the key is absent and when the stored text is not a valid
            // Guid.
            var found = Settings.TryGetString(PresetMaterialGuidKey + materialIndex, out guidStr);
            if (found)
            {
                found = Guid.TryParse(guidStr, out guid);
            }
            return found;
        }
    }
}
