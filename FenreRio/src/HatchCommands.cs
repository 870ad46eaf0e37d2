/*
 * Builds and toggles hatches on parts. HatchCreateCmd takes the current table of hatch settings,
 * keyed by part name, and updates it through a dialog or through command-line input. It then walks
 * that table and makes sure each boundary of each listed PatternPart has exactly one hatch,
 * reusing an existing one where it can. Last, it deletes every other active hatch. HatchToggleCmd
 * flips the part manager's ShowHatches flag, applies it to every hatch while respecting part
 * visibility, and registers an undo record that sets the flag back.
 */
using IxdeTo;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using IxdeTo.Parts;

namespace FenreRio
{
    #region HatchCreateCmd

    /// <summary>
    /// Command that rebuilds the hatches of every part listed in the current hatch table; the
    /// static Instance holds the most recently constructed command object.
    /// </summary>
    public class HatchCreateCmd: NodeEditCommand
    {
        private static HatchCreateCmd _instance;
        public static HatchCreateCmd Instance => _instance;
        
        public HatchCreateCmd() => _instance = this;

        public override string EnglishName => "J_HatchCreate";

        protected override string CommandContextHelpUrl => Path.Combine(Utility.DocPath, "Parts", "hatches.html");

        protected internal override Result Exec(RhinoDoc doc, RunMode mode)
        {
            // Load hatch patterns if empty
            doc.HatchPatterns.LoadDefaultPatterns();

            // Get parts
            PartManager partManager = PartManager.AcquireFromDoc(doc);

            // Get current hatches
            Dictionary<string, HatchNode.HatchData> pd = HatchNode.GetCurrentHatches(doc);

            // Get selected part
            string selectedPart = "";
            // The first selected object with a registered HatchNode supplies the part name the
            // dialog starts on; if no selected object has one, the name stays empty.
            foreach (RhinoObject obj in doc.Objects.GetSelectedObjects(false, false))
            {
                HatchNode node = NodeRegistry.Get<HatchNode>(doc, obj.Id);
                if (node != null)
                {
                    selectedPart = node.Data.PartName;
                    break;
                }
            }

            if (mode == RunMode.Interactive)
            {
                // The dialog gets pd by reference, so whatever table it leaves behind is the one
                // the update loop below applies.
                using var dialog = new HatchCreateDialog(doc, ref pd, selectedPart);
                if (!EtoUtils.ShowModalEto(dialog)) return Result.Cancel;
            }
            else
            {
                // Get part
                string partName = "";
                string argbString = "";
                int colorSourceIdx = 0;
                string patternName = "";
                HatchNode.HatchData.EHoleCurves includeHoles = HatchNode.HatchData.EHoleCurves.None;

                // Scripted input: options may come in any order. The first string typed is the
                // part name and the second is the color, and the second string ends the prompt.
                using (var go = new GetString())
                {
                    int optColorSource = go.AddOptionEnumList("Color", ObjectColorSource.ColorFromLayer);
                    int optPatternList = go.AddOptionList("Pattern", doc.HatchPatterns.GetDefaultPatternNames(), 0);
                    int optHoles = go.AddOption("SelectHoles");
                    while (go.Get() != GetResult.Cancel)
                    {
                        if (go.Result() == GetResult.Option)
                        {
                            int optIdx = go.OptionIndex();
                            // Set color source
                            if (optIdx == optColorSource)
                            {
                                colorSourceIdx = go.Option().CurrentListOptionIndex;
                            }
                            // Set pattern
                            else if (optIdx == optPatternList)
                            {
                                int option = go.Option().CurrentListOptionIndex;
                                // The list option only gives an index, so the name is looked up
                                // again in the same default pattern name list that filled the
                                // option.
                                patternName = doc.HatchPatterns.GetDefaultPatternNames()[option];
                            }
                            // Hole selector
                            else if (optIdx == optHoles)
                            {
                                // SelectHoles opens its own nested prompt, and its result replaces
                                // any earlier hole choice.
                                includeHoles = SelectHoles();
                            }
                        }
                        // Get part name
                        if (go.Result() == GetResult.String)
                        {
                            if (string.IsNullOrEmpty(partName))
                            {
                                partName = go.StringResult();
                                // A part name the part manager doesn't know ends the command
                                // before any hatch is changed.
                                if (partManager.Get(partName) == null)
                                {
                                    RhinoApp.WriteLine(I18n.Tr("No part with the given name"));
                                    return Result.Cancel;
                                }
                            }
                            else if (string.IsNullOrEmpty(argbString))
                            {
                                argbString = go.StringResult();
                                break;
                            }
                        }
                    }
                }

                // Cancelling before the color string arrives leaves argbString empty, and nothing
                // is changed.
                if (string.IsNullOrEmpty(argbString)) return Result.Cancel;

                // Delete part to overwrite
                pd.Remove(partName);

                // The part's entry is dropped first. The literal color "Remove" leaves it dropped,
                // so the cleanup pass at the end deletes that part's hatches.
                if (argbString != "Remove")
                {
                    // The color is read as eight hex digits in alpha, red, green, blue order; for
                    // example "80FF0000" gives a=128, r=255, g=0, b=0. A string shorter than eight
                    // characters makes Substring throw.
                    byte a = byte.Parse(argbString.Substring(0, 2), NumberStyles.HexNumber);
                    byte r = byte.Parse(argbString.Substring(2, 2), NumberStyles.HexNumber);
                    byte g = byte.Parse(argbString.Substring(4, 2), NumberStyles.HexNumber);
                    byte b = byte.Parse(argbString.Substring(6, 2), NumberStyles.HexNumber);

                    Color baseColor = Color.FromArgb(a, r, g, b);

                    HatchPattern hatchPattern = doc.HatchPatterns.GetPattern(patternName);

                    // Guid.Empty marks data that is not yet tied to a hatch object; the Id is set
                    // for each boundary in the loop below.
                    pd[partName] = new HatchNode.HatchData(Guid.Empty, partName, baseColor, (ObjectColorSource) colorSourceIdx, hatchPattern.Index)
                    {
                        IncludeHoles = includeHoles
                    };
                }
            }

            // Update hatches
            HashSet<Guid> hatchIds = new HashSet<Guid>();
            // An entry whose part is missing or is not a PatternPart is skipped, so its hatches
            // never enter hatchIds and are deleted at the end.
            foreach (KeyValuePair<string, HatchNode.HatchData> keyValuePair in pd)
            {
                // Find all parts whose name matches the hatch part name
                if (partManager.Get(keyValuePair.Key) is PatternPart part)
                {
                    // Get boundaries from part
                    List<BoundaryNode> boundaries = new List<BoundaryNode>();
                    // The maximal boundaries map each outer boundary to the boundaries inside it.
                    // Each outer boundary gets one hatch, and its children become holes. Without
                    // that map, every boundary of the part gets its own hatch with no holes.
                    Dictionary<BoundaryNode, List<BoundaryNode>> maxBoundaryDictionary = part.GetMaximalBoundaries();
                    if (maxBoundaryDictionary == null || maxBoundaryDictionary.Count == 0)
                    {
                        boundaries = part.GetBoundaries();
                    }
                    else
                    {
                        boundaries.AddRange(maxBoundaryDictionary.Keys);
                    }

                    if (boundaries.Count == 0) continue;

                    List<HatchNode> hatches = new List<HatchNode>(boundaries.Count);
                    foreach (BoundaryNode boundary in boundaries)
                    {
                        // Create boundary data
                        HatchNode.HatchData hatchData = keyValuePair.Value.Duplicate();
                        // Each boundary works on its own copy of the data, so one hatch's Id and
                        // hole list can't leak into another's.
                        hatchData.InternalBoundaries = new List<Guid>();
                        if (maxBoundaryDictionary != null && maxBoundaryDictionary.TryGetValue(boundary, out List<BoundaryNode> internalBoundaries))
                        {
                            foreach (BoundaryNode child in internalBoundaries)
                            {
                                hatchData.InternalBoundaries.Add(child.RhinoId);
                            }
                        }

                        // Get hatches on this node
                        List<HatchNode> childNodes = boundary.GetDependants<HatchNode>(true);

                        // If all node's hatches were not valid, create a new one
                        for (int i = childNodes.Count - 1; i >= 0; i--)
                        {
                            // Hatches that hang on this boundary but are not part of this part are
                            // left out of the reuse check.
                            if (!part.ContainsNode(childNodes[i].RhinoId)) childNodes.RemoveAt(i);
                        }

                        HatchNode node;

                        // Create new hatch node
                        if (childNodes.Count == 0)
                        {
                            // A new hatch that fails to evaluate is never registered, added to the
                            // part or recorded in hatchIds. The message names the part, and the
                            // loop moves on to the next boundary.
                            node = HatchNode.Create(boundary);
                            node.Data = hatchData;
                            if (!node.EvaluateNode())
                            {
                                RhinoApp.WriteLine(I18n.Tr("Cannot generate hatch for part") + ": " + keyValuePair.Key);
                                continue;
                            }

                            // Register node, set object
                            NodeRegistry.RegisterNode(node);
                            hatchData.Id = node.RhinoId;
                            hatches.Add(node);
                            hatchIds.Add(node.RhinoId);
                        }
                        else
                        {
                            // Get first hatch, set object
                            node = childNodes[0];
                            // Only the first matching hatch is reused. Any extra ones on the same
                            // boundary stay out of hatchIds and are deleted by the cleanup pass.
                            hatchData.Id = node.RhinoId;

                            // Add to list
                            hatches.Add(node);
                            hatchIds.Add(node.RhinoId);

                            // Set hatch data
                            node.Data = hatchData;
                            // For a reused hatch the evaluation result is not checked; the node
                            // keeps its place in the part either way.
                            node.EvaluateNode();
                        }

                        // Set hatch node properties
                        Color bColor = Color.FromArgb(hatchData.Opacity, hatchData.ObjectColor);
                        node.SetColor(hatchData.ColorSource, bColor);
                        // A hatch follows its part's visibility at creation time.
                        node.SetVisibility(part.IsVisible);
                    }

                    // Add new hatches
                    foreach (HatchNode hatch in hatches)
                    {
                        // Nodes are added to the part only after every boundary is done, so the
                        // boundary loop above never sees them as members of the part.
                        part.AddNode(hatch);
                    }
                }
            }

            // The ones that were not added or reused are deleted
            foreach (PatternNode node in NodeRegistry.GetAllActive<HatchNode>(doc))
            {
                // Every active hatch that was not created or reused in this run is deleted,
                // including the hatches of parts removed from the table.
                if (!hatchIds.Contains(node.RhinoId)) Utility.DeleteRhinoObject(doc, node.RhinoId);
            }

            return Result.Success;
        }

        /// <summary>
        /// Asks which hole curves to cut out of the hatch and returns them as flags. All three
        /// toggles start at No, and the None option resets all three. The prompt repeats while
        /// options are clicked and ends on Enter or Cancel; either way the toggles' current state
        /// is returned. For example, setting InternalBoundaries and Markers to Yes gives
        /// InternalBoundaries | Markers.
        /// </summary>
        public HatchNode.HatchData.EHoleCurves SelectHoles()
        {
            OptionToggle includeInternalBoundaries = new OptionToggle(false, "No", "Yes");
            OptionToggle includeStabs = new OptionToggle(false, "No", "Yes");
            OptionToggle includeMarkers = new OptionToggle(false, "No", "Yes");

            using (var go = new GetOption())
            {
                go.AddOptionToggle("InternalBoundaries", ref includeInternalBoundaries);
                go.AddOptionToggle("Stabs", ref includeStabs);
                go.AddOptionToggle("Markers", ref includeMarkers);
                int optNone = go.AddOption("None");

                GetResult result = go.Get();
                while (result == GetResult.Option)
                {
                    if (go.OptionIndex() == optNone)
                    {
                        includeInternalBoundaries.CurrentValue = false;
                        includeStabs.CurrentValue = false;
                        includeMarkers.CurrentValue = false;
                    }

                    result = go.Get();
                }
            }

            HatchNode.HatchData.EHoleCurves includeHoles = HatchNode.HatchData.EHoleCurves.None;
            if (includeInternalBoundaries.CurrentValue) includeHoles |= HatchNode.HatchData.EHoleCurves.InternalBoundaries;
            if (includeStabs.CurrentValue) includeHoles |= HatchNode.HatchData.EHoleCurves.Stabs;
            if (includeMarkers.CurrentValue) includeHoles |= HatchNode.HatchData.EHoleCurves.Markers;

            return includeHoles;
        }
    }

    #endregion

    #region HatchToggleCmd
    /// <summary>
    /// Command that flips the part manager's show-hatches flag and applies the new value to every
    /// active hatch.
    /// </summary>
    public class HatchToggleCmd : ExceptionSafeCommand
    {
        private static HatchToggleCmd _instance;
        public static HatchToggleCmd Instance => _instance;

        public HatchToggleCmd() => _instance = this;

        public override string EnglishName => "J_HatchToggle";

        protected override string CommandContextHelpUrl => Path.Combine(Utility.DocPath, "Parts", "hatches.html#toggle");

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        { 
            // Get all hatches
            List<PatternNode> nodes = NodeRegistry.GetAllActive<HatchNode>(doc);
            // With no hatches, the flag is left unchanged and no undo record is made.
            if (nodes.Count == 0)
            {
                RhinoApp.WriteLine(I18n.Tr("No hatches in the model"));
                return Result.Cancel;
            }

            // Get show part mode
            PartManager partManager = PartManager.AcquireFromDoc(doc);
            // The flag is flipped before the loop, so every node below sees the new value.
            partManager.ShowHatches = !partManager.ShowHatches;

            // Set hatches visibility
            foreach (PatternNode node in nodes)
            {
                // Part names
                foreach (string partName in node.GetPartNames())
                {
                    // A hatch is shown only when the flag is on and one of its parts is visible.
                    // The first visible part sets visibility from the flag and stops the loop, and
                    // each hidden part met before it hides the hatch. A hatch with no part names
                    // keeps its visibility. Get is assumed to find every part name.
                    if (partManager.Get(partName).IsVisible)
                    {
                        node.SetVisibility(partManager.ShowHatches);
                        break;
                    }

                    node.SetVisibility(false);
                }
            }

            // Register undo and redraw
            RegisterUndo(doc, "Toggle hatches", Tuple.Create(partManager.ShowHatches));

            return Result.Success;
        }

        // Undo and redo
        protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
        {
            // The tag holds the flag value after the toggle. Redo sets that value back and undo
            // sets its opposite. Only the flag is set here; each hatch's visibility is not
            // reapplied.
            bool show = (tag as Tuple<bool>).Item1;

            // Get show part mode
            PartManager partManager = PartManager.AcquireFromDoc(doc);
            partManager.ShowHatches = isRedo ? show : !show;
        }
    }

    #endregion
}
