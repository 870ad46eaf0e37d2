/*
 * Places a series of notches along a newly built constrained chain, either at a fixed spacing or
 * as a fixed count. The chain comes from ConstrainedChainCreateLegacyCmd, is cleaned up and
 * evaluated, and is registered before any notch exists. A template notch is filled from the same
 * settings keys NotchCreateCmd uses, and the dialog edits it in interactive mode. In scripted mode
 * the saved values are used without prompting. Each division point on the chain curve gets its own
 * duplicate of the template, which is evaluated and registered, while the template itself is never
 * registered.
 */
using System.Runtime.InteropServices;
using FenreRio.UX;
using IxdeTo;

using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
namespace FenreRio
{
    /// <summary>
    /// Command to place notches along a constrained chain at a specified distance or count
    /// Follows: ConstrainedChainCreateLegacyCmd
    /// </summary>


    [CommandStyle(Style.ScriptRunner)]
    [Guid("E13F59C7-2AAD-45A2-9D46-F9933BE908AE")]
    public class NotchConstrainedCreateCmd : ExceptionSafeCommand
    {
        /// <summary>
        /// The spacing method is kept in this instance field and also persisted under m_methodKey,
        /// so the last choice becomes the default on the next run.
        /// </summary>
        private bool m_isCountBased = false;
        private const string m_methodKey = "isCountBased";
        private const string m_distanceKey = "distance";
        private const string m_countKey = "count";

        private static NotchConstrainedCreateCmd _instance;
        public NotchConstrainedCreateCmd()
        {
            _instance = this;
        }

        ///<summary>The only instance of the NotchConstrainedCreateCmd command.</summary>
        public static NotchConstrainedCreateCmd Instance
        {
            get { return _instance; }
        }

        public override string EnglishName { get {return "J_NotchConstrainedCreate"; } }
        protected override string CommandContextHelpUrl { get => Utility.DocPath + @"\Pattern\notch.html#constrain"; }

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            // The chain builder asks the user how to handle automatic upnodes; a null result means
            // the user aborted or no chain could be built.
            var chain = ConstrainedChainCreateLegacyCmd.Instance.CreateChain(doc, mode, ConstrainedChainCreateLegacyCmd.AutomaticUpnodesMode.Ask);

            if (chain == null)
                return Result.Failure;

            // Cleanup runs before evaluation, and a chain that fails to evaluate is deleted
            // instead of being registered.
            chain.CleanUp();

            if (!chain.EvaluateNode())
                return Utility.DeleteNodeAndReturnFailure(chain, doc);

            NodeRegistry.RegisterNode(chain);
            doc.Views.Redraw();

            // Division parameters below are taken on this cached chain curve and converted back
            // into notch distances.
            Curve baseCurve = chain.GetCachedCurve();

            // This notch serves only as a template that is duplicated for each division point, so
            // it is released on every failure or cancel path and never registered.
            NotchNode notch = NotchNode.Create(chain, NotchNode.Sort.Distance);

            notch.Width = Settings.GetDouble(NotchCreateCmd.WidthKey, 2.0);
            notch.Height = Settings.GetDouble(NotchCreateCmd.HeightKey, 2.0);
            notch.SmoothRadius = Settings.GetDouble(NotchCreateCmd.RadiusKey, 0.0);
            notch.Shape = Settings.GetEnumValue(NotchCreateCmd.ShapeKey, NotchNode.ShapeType.V);
            notch.Flip = Settings.GetBool(NotchCreateCmd.FlipKey, false);
            notch.Kind = NotchNode.Sort.Distance;
            notch.IsNormal = false;

            // The current field value is the fallback, so on the very first run the default is
            // distance-based spacing.
            m_isCountBased = Settings.GetBool(m_methodKey, m_isCountBased);
            double distance = Settings.GetDouble(m_distanceKey, 20.0);
            int count = Settings.GetInteger(m_countKey, 5);

            if (mode == RunMode.Interactive)
            {
                using (var dialog = new NotchConstrainedDialog(notch, m_isCountBased, distance, count))
                {
                    EtoUtils.ShowSemiModalEto(dialog, doc);

                    // Cancelling the dialog releases the template notch and deletes the chain that
                    // was already registered.
                    if (dialog.DialogResult != Eto.Forms.DialogResult.Ok)
                    {
                        notch.LostObjectConnection(doc);
                        return Utility.DeleteNodeAndReturnFailure(chain, doc);
                    }

                    // Width, height, radius, shape and flip are written back under the shared
                    // NotchCreateCmd keys, so both notch commands offer the same defaults next
                    // time.
                    Settings.SetDouble(NotchCreateCmd.WidthKey, notch.Width);
                    Settings.SetDouble(NotchCreateCmd.HeightKey, notch.Height);
                    Settings.SetDouble(NotchCreateCmd.RadiusKey, notch.SmoothRadius);
                    Settings.SetEnumValue(NotchCreateCmd.ShapeKey, notch.Shape);
                    Settings.SetBool(NotchCreateCmd.FlipKey, notch.Flip);

                    distance = dialog.Distance;
                    m_isCountBased = dialog.IsCountBased;
                    count = dialog.Count;
                    Settings.SetBool(m_methodKey, dialog.IsCountBased);
                    Settings.SetDouble(m_distanceKey, dialog.Distance);
                    Settings.SetInteger(m_countKey, dialog.Count);

                }
            }

            if (!m_isCountBased)
            {
                // The curve is divided into segments of the given arc length, with ends included;
                // RhinoCommon returns null when division fails, and then the chain is removed as
                // well.
                double[] parameters = baseCurve.DivideByLength(distance, true);
                if (parameters == null)
                {
                    notch.LostObjectConnection(doc);
                    return Utility.DeleteNodeAndReturnFailure(chain, doc);
                }
                foreach (double param in parameters)
                {
                    NotchNode newNotch = notch.DuplicateNode() as NotchNode;
                    // Each curve parameter is turned into the distance value the notch stores, so
                    // every copy differs from the template only in where it sits.
                    newNotch.ActualDistance = NotchNode.GetActualDistance(baseCurve, param, true);

                    // If any copy fails to evaluate, the chain object and that copy are deleted
                    // and the command fails; copies registered in earlier iterations are not
                    // touched here.
                    if (!newNotch.EvaluateNode())
                    {
                        Utility.DeleteRhinoObject(doc, chain.RhinoId);
                        return Utility.DeleteNodeAndReturnFailure(newNotch, doc);
                    }

                    NodeRegistry.RegisterNode(newNotch);
                }
            }
            else
            {
                // The count is turned into count − 1 segments with both ends included; for
                // example, a count of 5 on an open curve gives 4 segments and 5 parameters, one at
                // each end and three inside.
                double[] parameters = baseCurve.DivideByCount(count - 1, true);
                if (parameters == null)
                {
                    notch.LostObjectConnection(doc);
                    return Utility.DeleteNodeAndReturnFailure(chain, doc);
                }
                foreach (double param in parameters)
                {
                    NotchNode newNotch = notch.DuplicateNode() as NotchNode;
                    newNotch.ActualDistance = NotchNode.GetActualDistance(baseCurve, param, true);

                    if (!newNotch.EvaluateNode())
                    {
                        Utility.DeleteRhinoObject(doc, chain.RhinoId);
                        return Utility.DeleteNodeAndReturnFailure(newNotch, doc);
                    }

                    NodeRegistry.RegisterNode(newNotch);
                }
            }

            // The chain is brought to the front so it draws above the notches that were just
            // added.
            Utility.BringToFront(doc, chain);
            doc.Views.Redraw();

            return Result.Success;
        }
    }
}
