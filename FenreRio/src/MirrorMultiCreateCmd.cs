/*
 * Mirrors a picked set of curves across a second picked curve, building mirrored nodes for them.
 * The user first picks one or more curves, with group selection on, and then one mirror curve.
 * Each picked curve is sorted into one of three kinds. Notch nodes and smooth corner nodes are set
 * aside and mirrored through MirrorUtils after the main loop. Every other curve is wrapped in a
 * MirrorNode or a MultiObjectMirrorNode, then evaluated, registered and selected. Failures only
 * set a flag that prints one message, and the command still returns Success.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using IxdeTo;
using FenreRio.UX;

using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Collections;
using Rhino.UI;

using Color = System.Drawing.Color;

namespace FenreRio
{
    /// <summary>
    /// Mirror multiple nodes at once
    /// </summary>
	[Guid("7B95C9E8-C59C-40D7-A9E2-87FA482A7EEE")]
	public class MirrorMultiCreateCmd : ExceptionSafeCommand
    {
		static MirrorMultiCreateCmd _instance;
		public MirrorMultiCreateCmd()
		{
			// Each construction overwrites the static field, so Instance returns the most recently
			// created command object.
			_instance = this;
		}

        ///<summary>The only instance of the MirrorMultiCreateCmd command.</summary>
        public static MirrorMultiCreateCmd Instance
        {
            get { return _instance; }
        }

        public override string EnglishName { get {return "J_MirrorMulti"; } }

        protected override string CommandContextHelpUrl { get => Utility.DocPath + @"\Pattern\mirror.html#multi"; }

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            List<CurveObject> hosts = new List<CurveObject>();

            using (CustomGetObject go = new CustomGetObject(doc, mode))
            {
                go.SetCommandPrompt(I18n.Tr("Please select curves to mirror"));
                go.GroupSelect = true;
                // A minimum of 1 and a maximum of 0 means at least one object, with no upper
                // limit.
                if (go.GetMultiple(1, 0) != GetResult.Object)
                    return Result.Cancel;

                for (int i = 0; i < go.ObjectCount; i++)
                {
                    // Objects that are not curves are dropped without notice; if none remain, the
                    // loops below do nothing and the command still succeeds.
                    CurveObject rhCur = go.ObjectAt(i).Object() as CurveObject;
                    if (rhCur != null)
                        hosts.Add(rhCur);
                }
            }

            CurveObject mirrorLine;

            using (CustomGetObject go = new CustomGetObject(doc, mode))
            {
                go.SetCommandPrompt(I18n.Tr("Please select the mirror line"));
                // Preselection is turned off so the curves still selected from the first prompt
                // are not taken as the mirror line.
                go.DisablePreSelect();
                if (go.Get() != GetResult.Object)
                    return Result.Cancel;

                mirrorLine = go.Obj as CurveObject;
                if (mirrorLine == null)
                    return Result.Cancel;
            }

            // Several picked curves can resolve to nodes with the same RhinoId; this set ensures
            // only the first of them creates a MultiObjectMirrorNode.
            HashSet<Guid> addedMulti = new HashSet<Guid>();

            bool hadErrors = false;
            List<NotchNode> notchNodes = new List<NotchNode>();
            List<SmoothCornerNode> cornerNodes = new List<SmoothCornerNode>();

            foreach (var rhino in hosts)
            {
                // A valid notch takes precedence over a smooth corner; only curves that are
                // neither go through the generic mirror path below.
                var notch = NodeRegistry.Get<NotchNode>(doc, rhino.Id);
                if (notch != null && notch.IsValid)
                    notchNodes.Add(notch);
                else
                {
                    var corner = NodeRegistry.Get<SmoothCornerNode>(doc, rhino.Id);
                    if (corner != null && corner.IsValid)
                        cornerNodes.Add(corner);
                    else
                    {
                        PatternNode node = NodeRegistry.AcquireNode(doc, rhino);

                        DependantNode dnode = null;

                        MultiObjectNode multi = node as MultiObjectNode;
                        if (multi != null)
                        {
                            if (!addedMulti.Contains(node.RhinoId))
                            {
                                dnode = MultiObjectMirrorNode.Create(multi, mirrorLine);
                                addedMulti.Add(node.RhinoId);
                            }
                        }
                        else
                            dnode = MirrorNode.Create(node, mirrorLine);

                        if (dnode != null)
                        {
                            // A mirror node that fails to evaluate is never registered; it is
                            // detached through LostObjectConnection and the run is marked as
                            // having errors.
                            if (dnode.EvaluateNode())
                            {
                                NodeRegistry.RegisterNode(dnode);

                                MultiObjectMirrorNode multiNode = dnode as MultiObjectMirrorNode;
                                // A multi-object mirror produces several document objects, so all
                                // of them are selected rather than a single RhinoId.
                                if (multiNode != null)
                                {
                                    foreach (var id in multiNode.ObjectIdList)
                                        doc.Objects.Select(id);
                                }
                                else
                                    doc.Objects.Select(dnode.RhinoId);
                            }
                            else
                            {
                                dnode.LostObjectConnection(doc);
                                hadErrors = true;
                            }
                        }
                    }
                }
            }

            // Notches and smooth corners are mirrored only after every other mirror node from the
            // loop has been registered; the mirrored node returned through out is not used
            // further.
            foreach (var notch in notchNodes)
            {
                NotchNode newNotch;
                if (!MirrorUtils.MirrorNotch(doc, notch, mirrorLine, out newNotch))
                    hadErrors = true;
            }

            foreach (var corner in cornerNodes)
            {
                SmoothCornerNode newCnr;
                if (!MirrorUtils.MirrorSmooth(doc, corner, mirrorLine, out newCnr))
                    hadErrors = true;
            }

            if (hadErrors)
                RhinoApp.WriteLine(I18n.Tr("Some objects were not mirrored"));

            return Result.Success;
        }
    }
}
