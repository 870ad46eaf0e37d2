// The start: does the CAD host's part through the host's stand-in (stubs/RhinoCommon) and no more.
using System;
using System.IO;

namespace RunPlugins
{
	static class Program
	{
		static void Main()
		{
			Rhino.Runtime.StandInHost.Start();
			foreach (var name in new[] { "FenreRio.dll", "JPatternImport.dll" })
			{
				var result = Rhino.Runtime.StandInHost.LoadPlugIn(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), out string message);
				Console.WriteLine($"{name}: {result} {message}");
			}
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				if (line.Trim().Length > 0)
					Rhino.RhinoApp.RunScript(line, true);
			}
		}
	}
}
