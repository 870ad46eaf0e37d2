/*
 * Deletes the border templates named in one comma-separated string, asking for confirmation only
 * in interactive runs. It then writes out the remaining templates and refreshes the template panel
 * if it is open.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using Rhino.Input;
using Rhino.Input.Custom;

using IxdeTo;
using System.Collections.Generic;

namespace FenreRio
{
	public class BorderTemplateDeleteCmd : ExceptionSafeCommand
	{
		static BorderTemplateDeleteCmd _instance;
		
		public BorderTemplateDeleteCmd()
		{
			_instance = this;
		}

		///<summary>The only instance of the BorderTemplateDeleteCmd command.</summary>
		public static BorderTemplateDeleteCmd Instance
		{
			get { return _instance; }
		}

		public override string EnglishName
		{
			get { return "J_BorderTemplateDelete"; }
		}
		
		protected override string CommandContextHelpUrl => System.IO.Path.Combine(Utility.DocPath, "Utility", "bordertemplate.html");

		protected override Result SafeRun(RhinoDoc doc, RunMode mode)
		{
			string nameListStr = "";
			
			using (GetString gs = new GetString())
			{
				if (gs.Get() != GetResult.String)
					return Result.Cancel;
				nameListStr = gs.StringResult();
			}
			
			// Quotes are stripped before splitting, so the input "a","b" yields a and b; spaces
			// around names are kept.
			var names = nameListStr.Replace("\"", "").Split(',');
			
			if (mode == RunMode.Interactive)
			{
				// ask confirm
				
				if (Dialogs.ShowMessage(I18n.Tr("Are you sure you want to delete the selected templates?"),
					I18n.Tr("Confirm deletion"), ShowMessageButton.YesNo, ShowMessageIcon.Warning) != ShowMessageResult.Yes)
				{
					return Result.Cancel;
				}
			}
			
			foreach (string name in names)
				BorderTemplateManager.Instance.Remove(name);
			
			BorderTemplateManager.Instance.WriteAll();
			UX.BorderTemplatePanel.Instance?.RefreshList();
			
			return Result.Success;
		}
	}
}
