/*
 * Makes one part visible by name. Cancel at the prompt returns Cancel, any other result that is
 * not a string returns Failure, and an unknown name prints a message and fails. Setting IsVisible
 * here registers no undo record and issues no redraw.
 */
using IxdeTo;
using IxdeTo.Parts;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Diagnostics.CodeAnalysis;

namespace FenreRio
{
    [CommandStyle(Style.Hidden)]
    public class ShowPartCmd : ExceptionSafeCommand
    {
        // ReSharper disable once InconsistentNaming
        static ShowPartCmd _instance;
        public ShowPartCmd()
        {
            _instance = this;
        }
        // ReSharper disable once UnusedMember.Global
        public static ShowPartCmd Instance => _instance;

        public override string EnglishName => "J_ShowPart";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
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
            var part = partManager.Get(partName);
            if (part == null)
            {
                RhinoApp.WriteLine(I18n.Tr("No part with the given name"));
                return Result.Failure;
            }

            // No check is made first; a part that is already visible is set again.
            part.IsVisible = true;

            return Result.Success;
        }
    }
}
