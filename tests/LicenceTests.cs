using System;
using System.Diagnostics;
using System.IO;
using IxdeTo;
using LicenseServer;
using Xunit;

namespace Tests
{
	/// <summary>The licence checks refuse, with the licence server reached through the proxy setting.</summary>
	public class LicenceTests : IDisposable
	{
		readonly LicenseServerStandIn m_server = new LicenseServerStandIn();
		readonly string m_root = Directory.GetParent(Utility.AppPath).FullName;

		public LicenceTests()
		{
			// The proxy file is built from m_server.Port, so the server has to be started before
			// the file is written.
			m_server.Start(0);
			// This proxy setting sends every licence request in these tests to the local server.
			// Dispose deletes the file again.
			File.WriteAllText(Path.Combine(m_root, "proxySettings.cfg"), "127.0.0.1:" + m_server.Port);
		}

		public void Dispose()
		{
			// license.dat is removed too, so no test sees a licence file left by another.
			// File.Delete does not throw when a file is absent.
			foreach (var name in new[] { "proxySettings.cfg", "license.dat" })
				File.Delete(Path.Combine(m_root, name));
			m_server.Stop();
		}

		[Fact]
		public void TheStartLoadsThePlugInsAndTheUnlicensedPlugInRefusesItsCommands()
		{
			var start = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RunPlugins.exe"))
			{ RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
			using (var process = Process.Start(start))
			{
				process.StandardInput.WriteLine("J_ShowNotes");
				process.StandardInput.WriteLine("_Options Cancel");
				process.StandardInput.WriteLine("_Exit");
				process.StandardInput.Close();
				// Output is read to the end before WaitForExit. Waiting first can block once the
				// redirected output buffer fills.
				var output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				Assert.Contains("FenreRio.dll: ErrorNoDialog", output);
				Assert.Contains("JPatternImport.dll: Success", output);
				Assert.Contains("Zalmedex is unlicensed", output);
				// the plug-in that refused to load offers no options page and is not shut down
				Assert.DoesNotContain("failed", output);
			}
		}

		[Fact]
		public void NoLicenceFileIsRefused()
		{
			string message = "";
			Assert.False(NodeRegistry.Init(ref message));
			Assert.NotEmpty(message);
		}

		[Fact]
		public void MadeUpLicenceFileIsRefusedByTheServer()
		{
			File.WriteAllText(Path.Combine(m_root, "license.dat"), "0123456789ABCDEF");
			string message = "";
			Assert.False(NodeRegistry.Init(ref message));
			Assert.NotEmpty(message);
		}

		[Fact]
		public void CheckInIsRefused()
		{
			PlugInHost.Begin();
			var output = PlugInHost.Run("J_CheckInLicense");
			Assert.Contains("License could not be checked-in", output);
		}
	}
}
