using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;

using FenreRio.UX;
using IxdeTo;

namespace FenreRio
{
	/// <summary>
	/// <para>Opens the model quality analyser panel on its chain tab</para>
	/// </summary>
	public class ChainAnalysisCmd : ExceptionSafeCommand
	{
		static ChainAnalysisCmd _instance;

		public ChainAnalysisCmd()
		{
			_instance = this;
		}

		///<summary>The only instance of the ChainAnalysisCmd command.</summary>
		public static ChainAnalysisCmd Instance
		{
			get { return _instance; }
		}

		public override string EnglishName
		{
			get { return "J_ChainAnalysis"; }
		}
		
		protected override string CommandContextHelpUrl => System.IO.Path.Combine(Utility.DocPath, "Pattern", "chain.html#chain_analysis");

		protected override Result SafeRun(RhinoDoc doc, RunMode mode)
		{
			Panels.OpenPanel(typeof(ModelQualityAnalyserPanel));
			// The panel has to be open before GetPanel can return it. Tab index 3 is the chain
			// tab.
			Panels.GetPanel<ModelQualityAnalyserPanel>(doc).SetActiveTab(3);
			return Result.Success;
		}
	}
}
