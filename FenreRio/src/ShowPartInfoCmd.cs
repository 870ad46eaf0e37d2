/*
 * Opens a graded-information dialog for one pattern part named at a prompt. A valid grade table is
 * required before the prompt appears. The typed name is then resolved to an index, and the part at
 * that index must be a pattern part. A missing name and a part that is not a pattern part print
 * the same message and fail. The dialog receives the part's own Name, not the typed text.
 */
using IxdeTo;
using IxdeTo.Grade;
using IxdeTo.Parts;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Diagnostics.CodeAnalysis;

namespace FenreRio
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "Run")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    public class ShowPartInfoCmd : ExceptionSafeCommand
    {
        static ShowPartInfoCmd _instance;
        public ShowPartInfoCmd()
        {
            _instance = this;
        }

        // ReSharper disable once ConvertToAutoPropertyWithPrivateSetter
        public static ShowPartInfoCmd Instance => _instance;

        public override string EnglishName => "J_ShowPartInfo";

        protected override string CommandContextHelpUrl => Utility.DocPath + @"\Parts\showgradedinfo.html";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            // The table check comes first, so a document without a valid grade table never shows
            // the prompt.
            var processor = GradeProcessor.FromDoc(doc);
            if (!processor.IsTableValid())
            {
                RhinoApp.WriteLine(I18n.Tr("No valid grade table"));
                return Result.Failure;
            }

            var partName = "";
            using (var get = new GetString())
            {
                get.SetCommandPrompt(I18n.Tr("Name of the part to show info"));
                var result = get.Get();
                if (result == GetResult.Cancel)
                {
                    return Result.Cancel;
                }

                if (result != GetResult.String)
                {
                    return Result.Failure;
                }

                partName = get.StringResult();
            }

            var partManager = PartManager.AcquireFromDoc(doc);
            var partIndex = partManager.FindIndex(partName);
            if (partIndex == -1)
            {
                RhinoApp.WriteLine(I18n.Tr("No part with the given name"));
                return Result.Failure;
            }

            // The cast yields null for parts that are not pattern parts.
            var part = partManager[partIndex] as PatternPart;
            if (part == null)
            {
                RhinoApp.WriteLine(I18n.Tr("No part with the given name"));
                return Result.Failure;
            }

            // The dialog's result is ignored; the command returns Success however the dialog is
            // closed.
            using (var dialog = new GradedPartInfoDialog(doc, part.Name))
            {
                dialog.ShowSemiModalEto(doc);
            }

            return Result.Success;

        }
    }
}
