/*
 * Lets the user pick objects and give them all one linetype, chosen in a dialog when run
 * interactively or from a command-line option list otherwise. Both paths rely on a list that
 * starts with the continuous linetype followed by each document linetype, so list positions sit
 * one above linetype indices. The chosen index is then written to each picked object, with its
 * linetype source switched to the object.
 */
using Eto.Forms;
using IxdeTo;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using System.Collections.Generic;
using System.IO;

namespace FenreRio
{
    /// <summary>
    /// SetLineType command.
    /// </summary>
    public class SetLineTypeCmd : ExceptionSafeCommand
    {
        public SetLineTypeCmd()
        {
            _instance = this;
        }

        public static SetLineTypeCmd Instance => _instance;

        static SetLineTypeCmd _instance;

        public override string EnglishName => "J_SetLineType";

        protected override string CommandContextHelpUrl => Path.Combine(
            Utility.DocPath, "Utility", "setlinetype.html");


        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            List<CurveObject> curves = new List<CurveObject>();

            using (CustomGetObject go = new CustomGetObject(doc, mode))
            {
                go.SetCommandPrompt(IxdeTo.I18n.Tr("Select object to edit line type"));
                // Only a cancel stops the command here; any other result goes on with whatever
                // ObjectList holds.
                if (go.GetMultiple(1, -1) == Rhino.Input.GetResult.Cancel)
                    return Result.Cancel;

                curves = go.ObjectList;
            }
            // Loading the defaults first makes the standard linetypes available as choices in the
            // list built below.
            doc.Linetypes.LoadDefaultLinetypes();
            List<string> lineTypes = new List<string>();
            // Position 0 is the continuous linetype, so document linetype i sits at position i +
            // 1.
            lineTypes.Add(doc.Linetypes.ContinuousLinetypeName);
            foreach (var l in doc.Linetypes)
                lineTypes.Add(l.Name);

            int? loadType = null;
            // Only a single object that takes its linetype from itself preselects its current
            // type; for example, LinetypeIndex 2 gives list position 3.
            if (curves.Count == 1 && curves[0].Attributes.LinetypeSource == ObjectLinetypeSource.LinetypeFromObject)
                loadType = curves[0].Attributes.LinetypeIndex + 1;

            if (mode == RunMode.Interactive)
            {
                using (var dialog = new UX.CustomSetLineTypeDialog(doc, loadType ?? -1))
                {
                    if (!EtoUtils.ShowSemiModalEto(dialog, doc))
                        return Result.Cancel;
                    loadType = dialog.LineTypeIndex;
                }
            }
            else
            {
                using (var go = new Rhino.Input.Custom.GetOption())
                {
                    go.SetCommandPrompt("Select line type");
                    go.AddOptionList("Linetype", lineTypes, loadType ?? 0);
                    // Turns the preselected list position back into a linetype index; a null value
                    // stays null, so choosing nothing without a preselection ends in Failure
                    // below.
                    loadType -= 1;
                    go.AcceptNothing(true);
                    while (go.Get() == Rhino.Input.GetResult.Option)
                    {
                        // Choosing position 0 (continuous) gives -1.
                        loadType = go.Option().CurrentListOptionIndex - 1;
                    }
                    if (go.Result() == Rhino.Input.GetResult.Cancel)
                        return Result.Cancel;
                }
            }
            if (!loadType.HasValue)
                return Result.Failure;

            foreach (var curve in curves)
            {
                // The source is set to the object so the index is used instead of the layer's
                // linetype.
                curve.Attributes.LinetypeSource = ObjectLinetypeSource.LinetypeFromObject;
                curve.Attributes.LinetypeIndex = loadType.Value;
                curve.CommitChanges();
            }
            return Result.Success;
        }
    }
}
