/*
 * Sets whether print box nodes are shown, either from a command prompt or from other code through
 * TogglePrintboxes, and makes each change undoable. SafeRun reads a Hide/Show toggle or a typed
 * string, then passes the chosen value to TogglePrintboxes. TogglePrintboxes writes the flag on
 * the part manager, updates active nodes and the filter panel, registers an undo record holding
 * the new and previous values, and redraws. UndoRedo sends a stored value back through
 * TogglePrintboxes while _applyingUndoRedo suppresses a second undo record.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using IxdeTo;
using IxdeTo.Parts;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;

namespace FenreRio
{
    [CommandStyle(Style.ScriptRunner | Style.Transparent)]
    [Guid("4490e60f-e6a0-489a-b394-4a5fb66076cb")]
    public class PartTogglePrintboxesCmd : ExceptionSafeCommand
    {
        /// <summary>
        /// Set to the most recently constructed command object; Instance returns it so other code
        /// can call TogglePrintboxes.
        /// </summary>
        private static PartTogglePrintboxesCmd _instance;

        /// <summary>
        /// True only while UndoRedo reruns TogglePrintboxes; the finally block there clears it even
        /// if that call throws.
        /// </summary>
        private bool _applyingUndoRedo;

        public PartTogglePrintboxesCmd()
        {
            _instance = this;
        }

        // ReSharper disable once MemberCanBePrivate.Global
        public static PartTogglePrintboxesCmd Instance => _instance;

        // ReSharper disable once ConvertToAutoPropertyWithPrivateSetter
        public override string EnglishName => "J_PartTogglePrintBoxes";

        protected override string CommandContextHelpUrl => Utility.DocPath + @"\Parts\partvisibility.html#printboxes";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            var visibilityToggle = new OptionToggle(false, "Hide", "Show");

            var partManager = PartManager.AcquireFromDoc(doc);

            using (var get = new GetOption())
            {
                get.AcceptString(true);
                get.AddOptionToggle("Toggle", ref visibilityToggle);
                // Get is called once: clicking the toggle ends the prompt with the flipped value,
                // a typed string is checked for swap, and any other result cancels.
                var result = get.Get();
                if (result == GetResult.String)
                {
                    var value = get.StringResult();
                    // The comparison ignores case. Any other word leaves the toggle at its initial
                    // Hide value, so typing an unknown word hides the print boxes.
                    if (value.ToLower() == "swap")
                    {
                        // Example: with print boxes currently shown, swap sets the toggle to
                        // false, so they get hidden.
                        visibilityToggle.CurrentValue = !partManager.ShowPrintBoxes;
                    }
                }
                else if (result != GetResult.Option)
                {
                    return Result.Cancel;
                }
            }

            TogglePrintboxes(doc, visibilityToggle.CurrentValue);
            return Result.Success;
        }

        public void TogglePrintboxes(RhinoDoc doc, bool show)
        {
            var partManager = PartManager.AcquireFromDoc(doc);
            // Read before the write so the undo record can restore it.
            bool previous = partManager.ShowPrintBoxes;
            partManager.ShowPrintBoxes = show;
            // A node that lists part names follows the flag only if at least one named part exists
            // and is visible; otherwise it keeps its current visibility. A node with no part names
            // always follows the flag.
            foreach (var node in doc.GetAllActive<PrintBoxNode>())
            {
                var partNames = node.GetPartNames();
                if (partNames.Length > 0)
                {
                    foreach (var partName in partNames)
                    {
                        // A name with no matching part yields null here and is skipped.
                        var part = partManager.Get(partName);
                        if (part != null && part.IsVisible)
                        {
                            node.SetVisibility(partManager.ShowPrintBoxes);
                            // One visible part is enough; the break stops the node from being set
                            // again.
                            break;
                        }
                    }
                }
                else
                {
                    node.SetVisibility(partManager.ShowPrintBoxes);
                }
            }

            // The panel update is skipped when Get returns null.
            EntityFilterPanel.Get(doc)?.EnablePrintBox(show);

            // Registers one undo record per call, including calls from outside this command,
            // except while undo or redo reapplies the state.
            if (!_applyingUndoRedo)
                RegisterUndo(doc, "Toggle printboxes", Tuple.Create(show, previous));

            doc.Views.Redraw();
        }

        /// <summary>
        /// Undo and redo set the manager flag and reapply node visibility and the filter panel
        /// without registering another undo record.
        /// </summary>
        protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
        {
            // The tag is the (show, previous) tuple stored by TogglePrintboxes.
            var data = tag as Tuple<bool, bool>;
            var printboxState = data.Item1;
            var partManager = PartManager.AcquireFromDoc(doc);
            // Redo uses Item1, the value that was applied; undo uses Item2.
            if (isRedo)
            {
                partManager.ShowPrintBoxes = printboxState;
            }
            else
            {
                // Undo restores the state stored before the toggle.
                partManager.ShowPrintBoxes = data.Item2;
            }

            _applyingUndoRedo = true;
            try
            {
                // Reapplies node visibility and the panel for the flag just set; the flag write
                // inside TogglePrintboxes repeats the same value.
                TogglePrintboxes(doc, partManager.ShowPrintBoxes);
            }
            finally
            {
                _applyingUndoRedo = false;
            }
        }
    }
}
