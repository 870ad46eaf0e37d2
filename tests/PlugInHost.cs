using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FenreRio.UX;
using IxdeTo;
using IxdeTo.Parts;
using Rhino;
using Rhino.Runtime;
using Rhino.UI;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// Starts the host's stand-in and loads both plug-ins as the start does. The plug-in's OnLoad refuses
	/// (host licence expired, no product licence), so the tests begin behind those checks: Begin() does
	/// what FenreRio.OnLoad and NodeRegistry.Init do after them.
	/// </summary>
	public static class PlugInHost
	{
		static readonly object s_lock = new object();
		static bool s_loaded, s_begun;
		public static string FenreRioLoadMessage, JPatternImportLoadMessage;
		public static Rhino.PlugIns.LoadReturnCode FenreRioLoad, JPatternImportLoad;

		public static RhinoDoc Load()
		{
			lock (s_lock)
			{
				if (!s_loaded)
				{
					StandInHost.Start();
					var dir = AppDomain.CurrentDomain.BaseDirectory;
					// the stand-in of the macOS tool the licence code reads the machine's id from, as the start puts it on PATH
					Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(dir, "../../../../stubs/ioreg")) + ":" + Environment.GetEnvironmentVariable("PATH"));
					FenreRioLoad = StandInHost.LoadPlugIn(Path.Combine(dir, "FenreRio.dll"), out FenreRioLoadMessage);
					JPatternImportLoad = StandInHost.LoadPlugIn(Path.Combine(dir, "JPatternImport.dll"), out JPatternImportLoadMessage);
					s_loaded = true;
				}
				return RhinoDoc.ActiveDoc;
			}
		}

		/// <summary>The plug-in as OnLoad leaves it once its licence checks have passed.</summary>
		public static RhinoDoc Begin()
		{
			var doc = Load();
			lock (s_lock)
			{
				if (s_begun) return doc;
				var plugIn = FenreRio.FenreRio.Instance;
				plugIn.IsLicensed = true;
				// OnLoad succeeds behind its checks, so the host holds the plug-in as loaded
				typeof(Rhino.PlugIns.PlugIn).GetMethod("AddLoaded", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Invoke(null, new object[] { plugIn });
				typeof(NodeRegistry).Assembly.GetType("IxdeTo.AppWatchDog").GetMethod("Init").Invoke(null, null);
				NodeUserData.SetCreationMethod(plugIn.CreateUserData, typeof(FenreRio.ConcreteUserData));
				MultiObjectUserData.SetCreationMethod(plugIn.CreateMultiObjectData, typeof(FenreRio.ConcreteMultiObjectData));
				NodeSettings.Restore(plugIn.Settings, false);
				PartManager.RestoreAutoPart(plugIn.Settings);
				NodeDrawingConduit.Instance.Enabled = true;
				Panels.RegisterPanel(plugIn, typeof(GradeTablePanel), "Pattern Grading", null, PanelType.PerDoc);
				Panels.RegisterPanel(plugIn, typeof(ModelQualityAnalyserPanel), "Model analyser", null, PanelType.PerDoc);
				Panels.RegisterPanel(plugIn, typeof(BorderTemplatePanel), "Border templates", null, PanelType.System);
				Panels.RegisterPanel(plugIn, typeof(PartPanelEto), "Pattern parts", null, PanelType.PerDoc);
				Panels.RegisterPanel(plugIn, typeof(PatternPropertyPanelEto), "Pattern Properties", null, PanelType.PerDoc);
				Panels.RegisterPanel(plugIn, typeof(EntityFilterPanel), "Entity Filters", null, PanelType.PerDoc);
				DeleteChecker.SetCheck(new DeleteCheckDialog());
				new FenreRio.NodeEditCallback().Enabled = true;
				Rhino.Commands.Command.EndCommand += (EventHandler<Rhino.Commands.CommandEventArgs>)Delegate.CreateDelegate(
					typeof(EventHandler<Rhino.Commands.CommandEventArgs>), plugIn, "OnEndCommand");
				RhinoDoc.NewDocument += (sender, args) => JPanels.GetPanel(JPanels.PanelType.Parts, args.Document)?.OnNewDocument(args);
				RhinoDoc.BeginOpenDocument += (sender, args) => JPanels.GetPanel(JPanels.PanelType.Parts, args.Document)?.OnBeginOpenDocument(args);
				RhinoDoc.EndOpenDocument += (sender, args) => JPanels.GetPanel(JPanels.PanelType.Parts, args.Document)?.OnEndOpenDocument(args);
				IxdeTo.Exchange.ZalmedexExchange.Initialize(Utility.AcquireFileFromUserFolder("jeveroexchange.db", out _, out _));
				EtoUtils.InitStyles();
				PdfSharp.Fonts.GlobalFontSettings.FontResolver = new MacFontResolver();
				s_begun = true;
			}
			return doc;
		}

		/// <summary>
		/// Deletions made outside a command are checked when the next command ends: a command is ended here
		/// with that check off, so they are done with and no later command asks about them (or puts them back).
		/// </summary>
		public static void Settle()
		{
			DeleteChecker.Get().DisableChecking();
			Run("_SelNone");
			DeleteChecker.Get().EnableChecking();
		}

		/// <summary>Deletes the objects added since <paramref name="before"/>, with the delete check off.</summary>
		public static void DeleteAdded(RhinoDoc doc, ICollection<Guid> before)
		{
			DeleteChecker.Get().DisableChecking();
			foreach (var o in doc.Objects.ToList())
				if (!before.Contains(o.Id)) doc.Objects.Delete(o.Id, true);
			Settle();
		}

		/// <summary>A control or value a window or panel keeps in a field, as the user sees it.</summary>
		public static T Field<T>(object owner, string name) =>
			(T)owner.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public).GetValue(owner);

		/// <summary>Runs a command line while <paramref name="user"/> acts on each window the command shows.</summary>
		public static string Run(string script, Action<Eto.Forms.Window> user)
		{
			string output = null;
			WhileUser(user, () => output = Run(script));
			return output;
		}

		/// <summary>Does <paramref name="action"/> while <paramref name="user"/> acts on each window it shows.</summary>
		public static void WhileUser(Action<Eto.Forms.Window> user, Action action)
		{
			HeadlessEto.WindowShown += user;
			try { action(); }
			finally { HeadlessEto.WindowShown -= user; }
		}

		/// <summary>The user types <paramref name="text"/> in the host's edit box and presses OK.</summary>
		public static void TypeInEditBox(Eto.Forms.Window box, string text)
		{
			box.Children.OfType<Eto.Forms.TextBox>().Single().Text = text;
			box.Children.OfType<Eto.Forms.Button>().Single().PerformClick();
		}

		/// <summary>
		/// Runs a command line as the user types it, the command in its scripted form (a leading '-', no
		/// dialogs, the words after its name answering its prompts) unless the line starts with '_', which
		/// runs it as typed (interactive, with its dialogs); gives back what the host printed.
		/// </summary>
		public static string Run(string script)
		{
			var console = Console.Out;
			var text = new StringWriter();
			Console.SetOut(text);
			try { RhinoApp.RunScript(script.StartsWith("-") || script.StartsWith("_") ? script : "-" + script, true); }
			finally { Console.SetOut(console); }
			return text.ToString();
		}
	}
}
