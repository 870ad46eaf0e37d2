/*
 * Builds variable margins from a saved template after two curve selections. The first prompt
 * collects the reference curves and the second the parent curves. Each prompt stores the pattern
 * nodes it finds in an instance list that is reused on every run. The stored templates are then
 * shown in a semi-modal dialog. On Ok, the chosen template generates margin nodes, which are
 * evaluated, registered and selected, and an optional cage of a rectangle with labelled cross
 * lines is added.
 */
using System.Collections.Generic;
using System.IO;
using IxdeTo;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace FenreRio
{
    /// <summary>
    /// Command called to create a new variable margins.
    /// </summary>
    public class MarginFromTemplateCmd : ExceptionSafeCommand
    {
        /// <summary>
        /// The unique instance.
        /// </summary>
        private static MarginFromTemplateCmd _instance;

        /// <summary>
        /// Holds the reference nodes from the first prompt. GetNodes clears it at each prompt, so
        /// nodes from an earlier run never carry over.
        /// </summary>
        private readonly List<PatternNode> m_referenceNodes = new List<PatternNode>();
        private readonly List<PatternNode> m_parentNodes = new List<PatternNode>();


        /// <summary>
        /// Constructs the instance of this command.
        /// </summary>
        public MarginFromTemplateCmd()
        {
            // Each construction overwrites the static field, so Instance returns the command
            // created last.
            _instance = this;
        }

        /// <summary>
        /// Gets the instance of this command.
        /// </summary>
        public static MarginFromTemplateCmd Instance => _instance;

        public override string EnglishName => "J_MarginFromTemplate";

        protected override string CommandContextHelpUrl => Path.Combine(Utility.DocPath, "Pattern", "marginbase.html#fromtemplate");

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            var result = GetNodes(doc, m_referenceNodes, I18n.Tr("Select the reference curves to determine the bounding box"));
            // GetNodes turns every result except Cancel into Object, so only a cancel stops here.
            // Pressing Enter with nothing picked continues with an empty list.
            if (result != GetResult.Object)
            {
                return Result.Cancel;
            }

            result = GetNodes(doc, m_parentNodes, I18n.Tr("Select the curves on which the margins will be built"));
            if (result != GetResult.Object)
            {
                return Result.Cancel;
            }


            // Create the dialog to edit the margin
            VariableMarginTemplate.ReadFromFile(out List<VariableMarginTemplate> templates);

            using (var dlg = new MarginTemplateDialog(doc, templates, m_referenceNodes, m_parentNodes))
            {
                // Margins are generated only when the dialog was shown and closed with Ok. Any
                // other close still ends with Success.
                bool success = EtoUtils.ShowSemiModalEto(dlg, doc, null);
                if (success && dlg.DialogResult == Eto.Forms.DialogResult.Ok)
                {
                    // The reference list is passed as refNodes, while GenerateMargins also reads
                    // both instance lists directly.
                    bool success2 = GenerateMargins(doc, dlg.CurrentTemplate, dlg.BakeCage, m_referenceNodes);
                    if (!success2)
                    {
                        return Result.Failure;
                    }
                }
            }


            return Result.Success;
        }

        /// <summary>
        /// Asks the user to select curves and collects their nodes.
        /// </summary>
        /// <returns></returns>
        private GetResult GetNodes(RhinoDoc doc, List<PatternNode> nodes, string prompt)
        {
            // The list is cleared before prompting, so a cancelled pick leaves it empty rather
            // than stale.
            nodes.Clear();
            doc.Objects.UnselectAll();
            doc.Views.Redraw();

            using (var getObj = new GetObject())
            {
                // This lets Enter end the pick with no objects. GetMultiple(1, 0) asks for at
                // least one object with no upper limit.
                getObj.AcceptNothing(true);
                getObj.SetCommandPrompt(prompt);
                GetResult res = getObj.GetMultiple(1, 0);
                if (res == GetResult.Cancel)
                {
                    return res;
                }
                foreach (var objRef in getObj.Objects())
                {
                    // Picked objects that have no registered node are skipped without notice.
                    PatternNode node = NodeRegistry.Get(doc, objRef.ObjectId);
                    if (node != null)
                    {
                        nodes.Add(node);
                    }
                }
            }

            return GetResult.Object;
        }

        /// <summary>
        /// Creates margins based on a set of parameters.
        /// </summary>
        private bool GenerateMargins(RhinoDoc doc, VariableMarginTemplate template, bool bakeCage, List<PatternNode> refNodes)
        {
            // A null template turns into a Failure result in SafeRun.
            if (template == null)
            {
                return false;
            }

            // Build the nodes
            List<MarginNode> margins = template.GenerateMargins(m_referenceNodes, m_parentNodes, out List<Line> crossLines);

            doc.Objects.UnselectAll();
            foreach (MarginNode margin in margins)
            {
                // Every margin is evaluated before any is registered. If one fails, none are
                // registered or selected, and the command returns Failure.
                bool success = margin.EvaluateNode();
                if (!success)
                {
                    return false;
                }
            }

            foreach (MarginNode margin in margins)
            {
                NodeRegistry.RegisterNode(margin);
                doc.Objects.Select(margin.RhinoId);
            }

            // Add cage
            if (bakeCage)
            {
                BoundingBox bbox = template.GetReferenceBBox(refNodes);
                // The rectangle lies on the world XY plane and spans the reference bounding box
                // corners.
                doc.Objects.AddRectangle(new Rectangle3d(Plane.WorldXY, bbox.Min, bbox.Max));
                // crossLines is indexed by stop point, so it must hold at least PointCount lines.
                for (int i = 0; i < template.PointCount; i++)
                {
                    Line crossLine = crossLines[i];
                    VariableMarginTemplate.StopPoint stopPoint = template.PointAt(i);

                    // Each label is centred horizontally at the start of its cross line, moved 4
                    // units down in Y.
                    TextEntity text = new TextEntity()
                    {
                        PlainText = stopPoint.Label,
                        TextHorizontalAlignment = TextHorizontalAlignment.Center,
                        Plane = new Plane(crossLine.From + new Vector3d(0, -4, 0), Vector3d.ZAxis)
                    };

                    doc.Objects.AddLine(crossLine);
                    doc.Objects.AddText(text);
                }
            }

            // The views are redrawn once, after all objects are added.
            doc.Views.Redraw();
            return true;
        }
    }
}
