/*
 * Creates or edits a border template. An optional name is read and passed to BorderTemplateDialog,
 * which is shown semi-modally over the main window. Once the dialog closes, all templates are
 * written out, the template panel is refreshed if it is open, and the views are redrawn.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

using IxdeTo;
using FenreRio.UX;

namespace FenreRio
{
	/// <summary>
	/// <para>Begins edit of Border Template</para>
	/// </summary>
	[CommandStyle(Style.ScriptRunner)]
	[System.Runtime.InteropServices.Guid("343545e0-b782-4ca7-98b5-0241228c6dc4")]
	public class BorderTemplateCreateCmd : ExceptionSafeCommand
	{
		static BorderTemplateCreateCmd _instance;
		
		public BorderTemplateCreateCmd()
		{
			_instance = this;
		}

		///<summary>The only instance of the BorderTemplateCreateCmd command.</summary>
		public static BorderTemplateCreateCmd Instance
		{
			get { return _instance; }
		}

		public override string EnglishName
		{
			get { return "J_BorderTemplateCreate"; }
		}
		
		protected override string CommandContextHelpUrl => System.IO.Path.Combine(Utility.DocPath, "Utility", "bordertemplate.html");

		protected override Result SafeRun(RhinoDoc doc, RunMode mode)
		{
			string templateName = "";
			using (GetString g = new GetString())
			{
				// naming template
				
				g.AcceptNothing(true);
				// Empty input is accepted and leaves the name empty for the dialog.
				if (g.Get() == GetResult.String)
					templateName = g.StringResult();
			}
			
			using (BorderTemplateDialog dialog = new BorderTemplateDialog(doc, templateName))
				EtoUtils.ShowSemiModalEto(dialog, doc, RhinoEtoApp.MainWindow);

			// Runs whatever the dialog result, and the command returns Success in every case.
			BorderTemplateManager.Instance.WriteAll();
			BorderTemplatePanel.Instance?.RefreshList();
			doc.Views.Redraw();
			
			return Result.Success;
		}
	}
}
