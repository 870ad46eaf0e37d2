/*
 * Sets one chosen visibility on parts that are named one at a time at the command line, then
 * records the change for undo. SafeRun keeps prompting for names, with a Hide/Show toggle that
 * defaults to Show, until the user cancels. Each found part whose visibility differs from the
 * toggle is collected, with its old value, in two parallel lists. After the loop every collected
 * part gets the toggle's final value, so a part named before the toggle was flipped still gets the
 * last choice. UndoRedo restores the old values by index or reapplies the stored value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using IxdeTo;
using IxdeTo.Parts;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;

namespace FenreRio
{
    [Guid("91ec6df7-98c2-4e94-bba9-a638920c625e")]
    public class PartToggleVisibilityCmd : ExceptionSafeCommand
    {
        private static PartToggleVisibilityCmd _instance;
        /// <summary>
        /// Option label on the prompt. It is static but assigned in the constructor, so it is null
        /// until an instance exists.
        /// </summary>
        internal static string VisibilityToggleName;

        public PartToggleVisibilityCmd()
        {
            _instance = this;
            VisibilityToggleName = "Visibility";
        }
        // ReSharper disable once MemberCanBePrivate.Global
        public static PartToggleVisibilityCmd Instance => _instance;

        // ReSharper disable once ConvertToAutoPropertyWithPrivateSetter
        public override string EnglishName => "J_PartToggleVisibility";

        protected override string CommandContextHelpUrl => global::System.IO.Path.Combine(Utility.DocPath, "Parts", "partvisibility.html");

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            // Cancels without prompting when the document has no part manager.
            if (!PartManager.ExistsForDoc(doc.GetIdFromDoc()))
            {
                return Result.Cancel;
            }
            var partManager = PartManager.AcquireFromDocId(doc.GetIdFromDoc());

            // Parallel lists: oldVisibilities[i] is the visibility that visibilityParts[i] had
            // when it was named. UndoRedo depends on the indices matching.
            var visibilityParts = new List<PartLike>();
            var oldVisibilities = new List<bool>();
            OptionToggle visibilityToggle = new OptionToggle(true, "Hide", "Show");

            var runAgain = true;
            while (runAgain)
            {
                string partSearchName;
                using (var get = new GetString())
                {
                    get.SetCommandPrompt(I18n.Tr("Please select the part you want to toggle visibility"));
                    get.AddOptionToggle(VisibilityToggleName, ref visibilityToggle);
                    var result = get.Get();

                    // Choosing the toggle only flips its value and prompts again; the inner loop
                    // ends on any result that is not an option.
                    while (result == GetResult.Option)
                    {
                        result = get.Get();
                    }

                    // Only Cancel ends the outer loop. Any other result goes on to read
                    // StringResult as the part name.
                    if (result == GetResult.Cancel)
                    {
                        runAgain = false;
                        break;
                    }

                    partSearchName = get.StringResult();
                }

                // FindIndex returns -1 for an unknown name; that name is logged and the prompt
                // repeats.
                int partIndex = partManager.FindIndex(partSearchName);

                if (partIndex != -1)
                {
                    var foundPart = partManager[partIndex];
                    // Parts already at the wanted value are skipped. Visibility changes only after
                    // the loop, so a part named twice is added twice, both entries holding the
                    // same old value.
                    if (foundPart.IsVisible != visibilityToggle.CurrentValue)
                    {
                        oldVisibilities.Add(foundPart.IsVisible);     
                        visibilityParts.Add(foundPart);
                    }
                }
                else
                {
                    // ReSharper disable once LocalizableElement
                    Logger.Error("Part was not found: " + partSearchName);
                }
            }

            // Uses the toggle value at the moment the loop ended, not the value shown when each
            // part was named.
            foreach (var visibilityPart in visibilityParts)
            {
                visibilityPart.IsVisible = visibilityToggle.CurrentValue;
            }

            // If nothing was collected, because every name was missing or already matching, the
            // command cancels without an undo record.
            if (visibilityParts.Count == 0)
            {
                return Result.Cancel;
            }

            // Collects the parts whose visibility still differs from the toggle after the first
            // assignment and assigns the value to them again.
            List<PartLike> visibilityPartsToProceed = new List<PartLike>();
            foreach (var visibilityPart in visibilityParts)
            {
                if (visibilityPart.IsVisible != visibilityToggle.CurrentValue)
                {
                    visibilityPartsToProceed.Add(visibilityPart);
                }
            }

            foreach (var visibilityPart in visibilityPartsToProceed)
            {
                visibilityPart.IsVisible = visibilityToggle.CurrentValue;
            }


            // UndoRedo casts the tag back to this same tuple type: old values, parts, applied
            // value.
            RegisterUndo(doc, "Part Visibility", Tuple.Create(oldVisibilities, visibilityParts, visibilityToggle.CurrentValue));

            // Zooms to extents only when the ZoomOnMaster setting is positive and the master part
            // is not visible after the change.
            if (NodeSettings.ZoomOnMaster > 0)
            {
                if (!MasterPart.IsVisible(doc))
                {
                    doc.Views.ActiveView.ActiveViewport.ZoomExtents();
                }
            }

            doc.Views.Redraw();

            return Result.Success;
        }

        protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
        {
            var tagData = tag as Tuple<List<bool>, List<PartLike>, bool>;
            var oldValues = tagData.Item1;
            var parts = tagData.Item2;
            bool visibility = tagData.Item3;

            // Undo writes each stored old value back to the part at the same index.
            if (!isRedo)
            {
                for (var index = 0; index < parts.Count; index++)
                {
                    parts[index].IsVisible = oldValues[index];
                }
            }
            else
            {
                // Redo sets every stored part to the applied value, then assigns it again to any
                // part that still differs, as SafeRun does.
                for (var index = 0; index < parts.Count; index++)
                {
                    parts[index].IsVisible = visibility;
                }

                List<PartLike> partsAfterVis = new List<PartLike>();
                foreach (var visibilityPart in parts)
                {
                    if (visibilityPart.IsVisible != visibility)
                    {
                        partsAfterVis.Add(visibilityPart);
                    }
                }

                foreach (var partLike in partsAfterVis)
                {
                    partLike.IsVisible = visibility;
                }
            }
        }
    }
}
