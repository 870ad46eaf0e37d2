/*
 * Checks in the license after the user confirms, using a LicenseChecker given the parent folder of
 * the application path and an empty product list. On success it clears the document's modified
 * flag and ends Rhino.
 */
using System.IO;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;

using Eto.Forms;

using JalriMex;

using IxdeTo;

namespace FenreRio
{
	/// <summary>
	/// Command to manually check in a license
	/// </summary>
	[CommandStyle(Style.ScriptRunner)]
	public class CheckInLicenseCmd : ExceptionSafeCommand
	{
		public override string EnglishName => "J_CheckInLicense";
		
		protected override Result SafeRun(RhinoDoc doc, RunMode mode)
		{
			if (MessageBox.Show(I18n.Tr("Checking-in the license will cause Rhino to quit. Proceed?"),
			    I18n.Tr("Confirm check-in"), MessageBoxButtons.OKCancel, MessageBoxType.Warning) != DialogResult.Ok)
				return Result.Cancel;
			
			var jVersion = Directory.GetParent(Utility.AppPath);
			
			List<string> compProductNames = new List<string>();
			
			var checker = new LicenseChecker(jVersion.FullName, compProductNames, I18n.Instance, Logger.Instance);
			
			var error = checker.CheckInLicense();
			// A non-null error means the check-in failed, and Rhino keeps running.
			if (error != null)
			{
				RhinoApp.WriteLine(I18n.Tr("License could not be checked-in") + ": " + error);
				return Result.Failure;
			}
			
			RhinoApp.WriteLine(I18n.Tr("License correctly checked-in"));
			// otherwise the modification dialog pops-up on exit
			doc.Modified = false;
			
			return Result.ExitRhino; // quit Rhino
		}
	}
}
