/*
 * Sets the allowance property of one pattern part named at a prompt, and runs only in
 * non-interactive mode. The name must match an existing part, and that part must be a pattern
 * part. The current allowance is parsed from the property and a number prompt may replace it. Only
 * a non-negative number is written back, as an invariant-culture string, either by updating the
 * existing property or by adding it.
 */
using System;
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
    [SuppressMessage("Microsoft.Naming", "CA1707:IdentifiersShouldNotContainUnderscores", MessageId = "JPattern")]
    [Guid("9c8d2307-e93a-4cda-8937-5bcd90156ae8")]
    public class SetPartAllowanceCmd : ExceptionSafeCommand
    {
        // ReSharper disable once InconsistentNaming
        static SetPartAllowanceCmd _instance;
        public SetPartAllowanceCmd()
        {
            _instance = this;
        }
        public static SetPartAllowanceCmd Instance => _instance;

        public override string EnglishName => "J_SetPartAllowance";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            // Typed at the command line, the command cancels; only scripted runs go on.
            if (mode == RunMode.Interactive)
            {
                RhinoApp.WriteLine(I18n.Tr("This command can only be used from parts context menu"));
                return Result.Cancel;
            }
            var partManager = PartManager.AcquireFromDocId(doc.GetIdFromDoc());

            var partName = "";
            using (var get = new GetString())
            {
                get.SetCommandPrompt(I18n.Tr("Please specify part name to set allowance to"));
                var result = get.Get();
                if (result != GetResult.String)
                {
                    return Result.Cancel;
                }

                partName = get.StringResult();
            }

            var part = partManager.Get(partName);
            if (part == null)
            {
                RhinoApp.WriteLine(I18n.Tr("No part with that name found!"));
                return Result.Cancel;
            }

            var patternPart = part as PatternPart;
            if (patternPart == null)
            {
                RhinoApp.WriteLine(I18n.Tr("Cannot assess auto parts"));
                return Result.Cancel;
            }

            var propValue = patternPart.Properties.GetValue(PatternPart.AllowancePropName);
            var allowance = 0.0;
            if (propValue != "")
            {
                allowance = propValue.ToDouble(double.NaN);
            }

            var done = false;
            using (var getter = new GetNumber())
            {
                getter.SetCommandPrompt("Insert the allowance");
                // Any result other than a number leaves done false, so nothing is written and the
                // command still returns Success.
                if (getter.Get() == GetResult.Number)
                {
                    allowance = getter.Number();
                    done = true;
                }
            }

            // A negative entry such as -2 is ignored without a message; 0 is accepted.
            if(done && allowance >= 0.0)
            {
                if (patternPart.Properties.HasProperty(PatternPart.AllowancePropName))
                {
                    patternPart.Properties[PatternPart.AllowancePropName] = allowance.ToInvariantString();
                }
                else
                {
                    patternPart.Properties.Add(PatternPart.AllowancePropName, allowance.ToInvariantString());
                }
            }

            return Result.Success;
        }
    }
}
