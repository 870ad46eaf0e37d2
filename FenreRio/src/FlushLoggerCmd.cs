/*
 * Hidden command that closes the IxdeTo Logger's stream when run and always reports Success.
 */
using Rhino;
using Rhino.Commands;

namespace FenreRio
{
    [CommandStyle(Style.Hidden)]
    public class FlushLoggerCmd : ExceptionSafeCommand
    {
        private static FlushLoggerCmd _instance;
        public FlushLoggerCmd()
        {
            _instance = this;
        }

        public static FlushLoggerCmd Instance => _instance;

        public override string EnglishName => "J_FlushLogger";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            IxdeTo.Logger.CloseStream();
            return Result.Success;
        }
    }
}
