/*
 * Prints the value returned by Utility.GetHardwareId to the command line. It changes no document
 * state and always returns Success.
 */
using IxdeTo;
using Rhino;
using Rhino.Commands;
using System.Runtime.InteropServices;

namespace FenreRio
{
    [Guid("47a662b1-8a2a-4785-8501-1f5f99d73fca")]
    public class GetHwIdCmd : ExceptionSafeCommand
    {
        private static GetHwIdCmd _instance;
        public GetHwIdCmd()
        {
            _instance = this;
        }

        public static GetHwIdCmd Instance => _instance;

        public override string EnglishName => "J_GetHwId";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            var hwId = Utility.GetHardwareId();
            RhinoApp.WriteLine("The hardware Id of machine is: " + hwId);

            return Result.Success;
        }
    }
}
