/*
 * Lets the user move chains that were built through a mirror node onto a different mirror line.
 * The user first picks chains while other node types are locked, then picks a source line until
 * one is found whose MirrorNode dependants feed a selected chain, then picks the new line. Each
 * matching MirrorNode is duplicated with the new line as ancestor, and if the copy evaluates it is
 * registered, drawn dashed and the chains are rewired to it. Notch, smooth corner and size code
 * nodes hanging off those mirrors are then moved or copied, the chains are evaluated last, and
 * undo and redo snapshots bracket every edit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects.Tables;
using IxdeTo;

namespace FenreRio
{
    public class ChainChangeMirrorAxisCmd : NodeEditCommand
    {
        /// <summary>
        /// Set by the constructor, so Instance returns the most recently constructed command and
        /// stays null until one exists.
        /// </summary>
        private static ChainChangeMirrorAxisCmd _instance;
        public ChainChangeMirrorAxisCmd()
        {
            _instance = this;
        }
        public static ChainChangeMirrorAxisCmd Instance => _instance;

        public override string EnglishName => "J_ChainChangeMirrorAxis";
        protected override string CommandContextHelpUrl => Utility.DocPath + "\\Pattern\\chainutils.html#chain_mirror";

        /// <summary>
        /// Returns Cancel when any prompt is cancelled or left empty, and Failure when the new line
        /// is not a node; both exits happen before any node is changed.
        /// </summary>
        protected internal override Result Exec(RhinoDoc doc, RunMode mode)
        {
            var chains = new List<ChainCurveNode>();

            // Starts on Yes: the picked chains themselves are rewired. On No, evaluated duplicates
            // are edited and the originals are left alone.
            OptionToggle deleteOriginalToggle = new(true, "No", "Yes");

            // Every node except chains, boundaries and constrained chains is locked, and only for
            // the span of this first selection loop.
            using (NodeLocker locker = NodeLocker.AllExceptThese(doc, ChainTypes))
            {
                using (CustomGetObject go = new CustomGetObject(doc, mode))
                {
                    go.SetCommandPrompt(I18n.Tr("Please select the chains and boundaries to change the axis"));
                    // Accepting nothing lets Enter end the loop with whatever has been collected.
                    go.AcceptNothing(true);
                    go.AddOptionToggle("DeleteOriginal", ref deleteOriginalToggle);
                    GetResult res = go.Get();
                
                    while (res != GetResult.Nothing)
                    {
                        if (res == GetResult.Object)
                        {
                            // A pick that is not a ChainCurveNode is ignored without a message.
                            var cur_item = go.GetNode() as ChainCurveNode;
                            if (cur_item != null)
                                chains.Add(cur_item);
                        }
                        else if (res == GetResult.Cancel)
                            return Result.Cancel;
                        doc.Objects.UnselectAll();
                        res = go.Get();
                    }
                    // Read after the loop, so the toggle state at the moment Enter is pressed is
                    // the one that applies.
                    m_deleteOriginal = deleteOriginalToggle.CurrentValue;
                }
            }

            PatternNode mirror = null;
            var mirrors = new List<MirrorNode>();
            var hashedMirrors = new HashSet<MirrorNode>();
            var hashedDependants = new HashSet<DependantNode>();
            using (CustomGetObject go = new CustomGetObject(doc, mode))
            {
                // Repeats the prompt until the picked line feeds at least one selected chain; a
                // null node or a line without MirrorNode dependants just asks again.
                bool match = true;
                while (match)
                {
                    // don't register as a possible node to be edited
                    go.DisablePreSelect();

                    go.SetCommandPrompt(I18n.Tr("Please select the mirror line to change"));
                    go.AcceptNothing(true);
                    if (go.Get() != GetResult.Object)
                        return Result.Cancel;
                    mirror = go.GetNode();

                    if (mirror == null)
                    {
                        RhinoApp.WriteLine(I18n.Tr("Selected entity is not valid"));
                        continue;
                    }

                    mirrors = mirror.GetDependants<MirrorNode>(true);
                    if (mirrors.Count == 0)
                    {
                        RhinoApp.WriteLine(I18n.Tr("Selected object has no mirror line as dependant"));
                        continue;
                    }

                    bool found = false;
                    foreach (var chainCurveNode in chains)
                    {
                        foreach (var patternMirror in mirrors)
                        {
                            // A mirror counts only if this chain's id is among its dependants. The
                            // sets drop duplicates when several chains share one mirror.
                            if (patternMirror.Dependant.Contains(chainCurveNode.RhinoId))
                            {
                                hashedMirrors.Add(patternMirror);
                                hashedDependants.UnionWith(patternMirror.GetDependants<NotchNode>(true));
                                hashedDependants.UnionWith(patternMirror.GetDependants<SmoothCornerNode>(true));
                                hashedDependants.UnionWith(patternMirror.GetDependants<SizeCodeNode>(true));
                                found = true;
                            }
                        }
                        // Once any chain matches, found stays true for the remaining chains and
                        // the loop ends after this pass.
                        if(found)
                            match = false;
                    }

                    // Not a ancestor of one of the selected chains
                    if (!found)
                    {
                        RhinoApp.WriteLine(I18n.Tr("Selected object has no mirror line as dependant"));
                        Logger.Error("No selected chain isn't dependant of source mirror axis");
                    }

                    if (mirror == null)
                        match = true;
                }
            }

            PatternNode mirrorAxis;
            using (CustomGetObject go = new CustomGetObject(doc, mode))
            {
                // don't register as a possible node to be edited
                go.DisablePreSelect();
                go.SetCommandPrompt(I18n.Tr("Please select the new mirror line"));
                go.AcceptNothing(true);
                if (go.Get() != GetResult.Object)
                    return Result.Cancel;
                mirrorAxis = go.GetNode();
                if (mirrorAxis == null)
                {
                    RhinoApp.WriteLine(I18n.Tr("Selected entity is not valid"));
                    return Result.Failure;
                }
            }

            var chainsToEvaluate = new List<ChainCurveNode>();
            // Duplicates that fail to evaluate are neither registered nor edited, so with No
            // selected a chain may simply drop out.
            if (!m_deleteOriginal)
            {
                chainsToEvaluate.Clear();
                foreach (var chain in chains)
                {
                    if (chain.DuplicateNode() is ChainCurveNode dupChain && dupChain.EvaluateNode())
                    {
                        NodeRegistry.RegisterNode(dupChain);
                        chainsToEvaluate.Add(dupChain);
                    }
                }
            }
            else
                chainsToEvaluate = chains;

            // Ids of the chains actually being edited; CopyOrTransferUpNodes uses them to tell
            // shared up nodes from ones owned only by these chains.
            var chainIds = new HashSet<Guid>();
            foreach (var chain in chainsToEvaluate)
            {
                FillUndoSnapshot(chain);
                chainIds.Add(chain.RhinoId);
            }

            // Undo snapshots are taken before any rewiring so the whole edit can be reverted.
            FillUndoSnapshot(mirror);
            FillUndoSnapshot(mirrorAxis);

            // Maps each original mirror id to the id of its edited copy, for example M1 to M1';
            // only copies that evaluated are added.
            var mirrorsToEvaluate = new Dictionary<Guid, Guid>();
            foreach (MirrorNode patternMirror in hashedMirrors)
            {
                FillUndoSnapshot(patternMirror);
                var dupMirror = patternMirror.DuplicateNode() as MirrorNode;
                // The copy swaps the old line for the new one without evaluating; it is evaluated
                // right after.
                dupMirror.ReplaceAncestorWithoutEvaluation(mirror, mirrorAxis, DependantNode.ReplacementType.Simple);
                if (dupMirror.EvaluateNode())
                {
                    mirrorsToEvaluate.Add(patternMirror.RhinoId, dupMirror.RhinoId);//Store the correspondance between the original mirror and its edited version
                    NodeRegistry.RegisterNode(dupMirror);
                    SetLineDashed(doc, dupMirror.RhinoId);
                }
                // If the copy failed to evaluate, there is no mapping and the chains stay wired to
                // the original mirror.
                if (!mirrorsToEvaluate.ContainsKey(patternMirror.RhinoId))
                    continue;
                foreach (var patternChain in chainsToEvaluate)
                {
                    // Chains are rewired silently to the evaluated copy; they
                    // are evaluated together after dependants are handled.
                    patternChain.ReplaceAncestorWithoutEvaluation(patternMirror, dupMirror, DependantNode.ReplacementType.MirrorAxisChange);
                }
            }

            Debug.Assert(chainsToEvaluate.Count>0);

            // Must run before the chains are evaluated so they already point at any copied up
            // nodes.
            var upNodesThatMoved = CopyOrTransferUpNodes(doc, hashedDependants, chainIds, mirrorsToEvaluate);

            // Each chain is evaluated once, after both its mirror and its up nodes have been
            // rewired.
            foreach (var chain in chainsToEvaluate)
            {
                chain.EvaluateNode();
                FillRedoSnapshot(chain);
            }
            FillRedoSnapshot(mirror);
            FillRedoSnapshot(mirrorAxis);
            // Redo snapshots cover every MirrorNode of the old line, including ones that matched
            // no selected chain.
            foreach (var patternMirror in mirrors)
            {
                FillRedoSnapshot(patternMirror);
            }
            foreach (var dependant in upNodesThatMoved)
            {
                FillRedoSnapshot(dependant);
            }

            return Result.Success;
        }

        /// <summary>
        /// Switches the object to the document linetype named "Hidden", taking the linetype from
        /// the object rather than its layer.
        /// </summary>
        private void SetLineDashed(RhinoDoc doc, Guid rhinoid)
        {
            RhinoObject rhinoObject = Utility.FindObject(doc, rhinoid);
            rhinoObject.Attributes.LinetypeSource = ObjectLinetypeSource.LinetypeFromObject;
            rhinoObject.Attributes.LinetypeIndex = doc.Linetypes.Find("Hidden", true);
            rhinoObject.CommitChanges();
        }

        /// <summary>
        /// An up node whose dependants are all edited chains is moved in place; if any dependant
        /// lies outside them, it is shared, so a copy is made and only the edited chains are
        /// pointed at the copy. Example: a notch with dependants {A, B} and chains {A}: B is
        /// outside, so A gets a copy and B keeps the original. Ancestors found in remappingMirrors
        /// are swapped for the edited mirror. Returns only the moved nodes.
        /// </summary>
        private List<DependantNode> CopyOrTransferUpNodes(RhinoDoc doc, HashSet<DependantNode> upnodes, HashSet<Guid> chains, Dictionary<Guid, Guid> remappingMirrors)
        {
            var movedNodes = new List<DependantNode>();
            foreach (DependantNode node in upnodes)
            {
                bool isShared = false;
                foreach (Guid dependant in node.Dependant)
                {
                    if (!chains.Contains(dependant))
                    {
                        isShared = true;
                        break;
                    }
                }
                DependantNode dupNode = isShared ? node.DuplicateNode() : node;
                // Only a moved node needs an undo snapshot; a copy is new.
                if (!isShared)
                    FillUndoSnapshot(node);
                var ancestors = dupNode.GatherAncestors();
                foreach (PatternNode ancestor in ancestors)
                {
                    if (remappingMirrors.ContainsKey(ancestor.RhinoId))
                    {
                        var newAncestor = NodeRegistry.Get(doc, remappingMirrors[ancestor.RhinoId]);
                        dupNode.ReplaceAncestorWithoutEvaluation(ancestor, newAncestor, DependantNode.ReplacementType.MirrorAxisChange);
                    }
                }

                //Transfert the up node
                if (!isShared)
                {
                    // A moved node is returned even if its evaluation below fails.
                    movedNodes.Add(node);
                }
                
                if (dupNode.EvaluateNode())
                {
                    // A shared copy that fails to evaluate is not registered, and the chains keep
                    // the original up node.
                    if (isShared)
                    {
                        NodeRegistry.RegisterNode(dupNode);
                        // Loops over a copy of Dependant so the loop is not affected if rewiring a
                        // chain changes the collection.
                        foreach (Guid dependant in new List<Guid>(node.Dependant))
                        {
                            if (chains.Contains(dependant))
                            {
                                var chain = NodeRegistry.Get(doc, dependant) as DependantNode;
                                chain.ReplaceAncestorWithoutEvaluation(node, dupNode);
                            }
                        }
                    }
                }
            }
            return movedNodes;
        }

        /// <summary>
        /// Overwritten on each run from the DeleteOriginal toggle.
        /// </summary>
        private bool m_deleteOriginal = true;
        /// <summary>
        /// The node kinds left unlocked while chains are being picked.
        /// </summary>
        private static readonly List<Type> ChainTypes = new List<Type>() { typeof(ChainCurveNode), typeof(BoundaryNode), typeof(ConstrainedChainNode) };
    }
}
