/*
 * Loads the plug-in only under Rhino 8, with a Rhino license that is still usable and a plug-in
 * license that validates, then registers user-data factories, restores settings, registers panels
 * and hooks document and command events. The settings restored in OnLoad are stored again in
 * OnShutdown. ReadDocument and WriteDocument share one archive layout: a chunk version, then a
 * bool flag followed by part-manager data when present, then a bool flag followed by grading data
 * when the table is valid. ReadPartOrder reads such an archive into a headless document and uses
 * its part order and grading to rearrange the import target.
 */
using System;
using System.Collections.Generic;
using Rhino.FileIO;
using Rhino.PlugIns;
using Rhino.UI;
using Rhino;
using Rhino.Display;
using Rhino.Commands;
using FenreRio.UX;
using IxdeTo;
using PdfSharp.Fonts;
using IxdeTo.Parts;
using IxdeTo.Grade;

namespace FenreRio
{
	///<summary>The ZalmedexRhino plug-in</summary>
	public class FenreRio : Rhino.PlugIns.PlugIn
	{
		/// <summary>
		/// Chunk version written by WriteDocument; ReadDocument reads the grading flag only when
		/// both the read major and minor are above zero, so a minor of 0 here would leave saved
		/// grading data unread.
		/// </summary>
		const int DocVersionMajor = 1;
		const int DocVersionMinor = 1;

		public FenreRio()
		{
			// Storing the instance here is what makes the static Instance property available to
			// other code.
			Instance = this;
		}

		///<summary>Gets the only instance of the FenreRio plug-in.</summary>
		public static FenreRio Instance { get; private set; }

		public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

		protected override void OnShutdown()
		{
			base.OnShutdown();

			// Persists the same Settings object that OnLoad restores, after the base shutdown has
			// run.
			NodeSettings.Store(Settings);
		}

		///<summary>Whether this plug-in is licensed to work</summary>
		public bool IsLicensed {get; set;}

		///<summary>Called when the plug-in is being loaded.</summary>
		///<param name="errorMessage">(ref) The erroMessage overrides that of the main plugin class.</param> 
		/// <returns>A member of the Rhino.PlugIns.LoadReturnCode enumeration indicating whether plug-in load success, failure or ignore.</returns> 
		protected override Rhino.PlugIns.LoadReturnCode OnLoad(ref string errorMessage)
		{
			int rhinoVersion = 8;
			// Any major version other than 8 stops the load before anything else runs, including
			// the base OnLoad.
			if (Rhino.RhinoApp.Version.Major != rhinoVersion)
			{
				return Rhino.PlugIns.LoadReturnCode.ErrorNoDialog;
			}
			JalriMex.APIService.RhinoVersion = Rhino.RhinoApp.Version.ToString();
			var result = base.OnLoad(ref errorMessage);
			if (result != LoadReturnCode.Success)
			{
				return result;
			}
			try
			{
            	I18n.ReadTranslation(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier);
				// Refuses only when the Rhino license expires, has no days left and has no
				// validation grace days left; days or grace remaining lets the load continue.
				if (RhinoApp.LicenseExpires && RhinoApp.DaysUntilExpiration <= 0 && 
					RhinoApp.ValidationGracePeriodDaysLeft <= 0)
				{
					Dialogs.ShowMessage(I18n.Tr("It appears you have some problem with your Rhinoceros license") + "." +
						I18n.Tr("If you're using Zoo please check out the license or check it in if it's already checked out"), 
						I18n.Tr("Rhino license error"), ShowMessageButton.OK, ShowMessageIcon.Error);
					return Rhino.PlugIns.LoadReturnCode.ErrorNoDialog;
				}
            
				// A failed check with an empty errorMessage, as the Disable choice leaves it,
				// aborts the load without showing a dialog.
				if (!CheckOrAskLicense(ref errorMessage))
				{
					if(!string.IsNullOrEmpty(errorMessage))
						Dialogs.ShowMessage(errorMessage, I18n.Tr("Zalmedex plug-in error"), ShowMessageButton.OK, ShowMessageIcon.Error);
					return Rhino.PlugIns.LoadReturnCode.ErrorNoDialog;
				}

				Utility.UpdateLicenseDataFile(true, 45);
				IsLicensed = true;

			    // Registers factory methods so the base user-data types obtain ConcreteUserData
			    // and ConcreteMultiObjectData instances through CreateUserData and
			    // CreateMultiObjectData.
			    NodeUserData.SetCreationMethod(CreateUserData,typeof(ConcreteUserData));
				MultiObjectUserData.SetCreationMethod(CreateMultiObjectData, typeof(ConcreteMultiObjectData));

				// Settings are restored only after licensing succeeds, and the auto part setting
				// is taken from them right after.
				NodeSettings.Restore(Settings, false);
				PartManager.RestoreAutoPart(Settings);

				NodeDrawingConduit.Instance.Enabled = true;    
				// Per-document panels get one instance per open document; the border template
				// panel is registered as a system panel.
				Panels.RegisterPanel(this, typeof(GradeTablePanel), "Zalmedex " + I18n.Tr("Pattern Grading"), UXUtils.IconFromBitmapRes("Resources.GradePanel.ico"), PanelType.PerDoc);
				Panels.RegisterPanel(this, typeof(ModelQualityAnalyserPanel), "Zalmedex " + I18n.Tr("Model analyser"), UXUtils.IconFromBitmapRes("Resources.ChainAnalysis.ico"), PanelType.PerDoc);
				Panels.RegisterPanel(this, typeof(BorderTemplatePanel), "Zalmedex " + I18n.Tr("Border templates"), UXUtils.IconFromBitmapRes("Resources.ic_panel_border-template.ico"), PanelType.System);
				Panels.RegisterPanel(this, typeof(PartPanelEto), "Zalmedex " + I18n.Tr("Pattern parts"), UXUtils.IconFromBitmapRes("Resources.PartPanel.ico"), PanelType.PerDoc);
				Panels.RegisterPanel(this, typeof(PatternPropertyPanelEto), "Zalmedex " + I18n.Tr("Pattern Properties"),
				                     UXUtils.IconFromBitmapRes("Resources.NodeProperties.ico"), PanelType.PerDoc);
				Panels.RegisterPanel(this, typeof(EntityFilterPanel), "Zalmedex " + I18n.Tr("Entity Filters"), UXUtils.IconFromBitmapRes("Resources.EntityFilter.ico"), PanelType.PerDoc);
	            DeleteChecker.SetCheck(new DeleteCheckDialog());

				Icons.init = true; //Need to force the initialization of icons from main thread
				Hires_Icons.init = true; //Need to force the initialization of icons from main thread
				new NodeEditCallback().Enabled = true; //Need to force the instantiation of NodeEditCallback on main thread so it uses the main event queue

				// OnEndCommand forwards each finished command to the parts and entity-filter
				// panels of its document.
				Command.EndCommand += OnEndCommand;

				// Each document lifecycle event goes to the Parts panel of that document; the
				// null-conditional call makes a missing panel a no-op.
				RhinoDoc.NewDocument += (sender, args) => {
					JPanels.GetPanel(JPanels.PanelType.Parts,args.Document)?.OnNewDocument(args);
				};
				RhinoDoc.BeginOpenDocument += (sender, args) => {
					JPanels.GetPanel(JPanels.PanelType.Parts,args.Document)?.OnBeginOpenDocument(args);
				};
				RhinoDoc.EndOpenDocument += (sender, args) => {
					JPanels.GetPanel(JPanels.PanelType.Parts,args.Document)?.OnEndOpenDocument(args);
				};

				// The exchange database file is found in the user folder and handed to
				// ZalmedexExchange; both out values are discarded.
				var fileExchangePath = Utility.AcquireFileFromUserFolder("jeveroexchange.db",out _, out _);
				IxdeTo.Exchange.ZalmedexExchange.Initialize(fileExchangePath);

				EtoUtils.InitStyles();
			}
			catch (Exception ex)
			{
				// Any exception during setup is shown to the user and fails the load, with
				// errorMessage carrying the exception text back to Rhino.
				errorMessage = ex.Message;
				Dialogs.ShowMessage(errorMessage, I18n.Tr("Zalmedex plug-in error"), ShowMessageButton.OK, ShowMessageIcon.Error);
				return Rhino.PlugIns.LoadReturnCode.ErrorNoDialog;
			}

			// The PDFsharp font resolver is set only after setup succeeds, because every failure
			// path returns earlier.
			GlobalFontSettings.FontResolver = new MacFontResolver();
			return Rhino.PlugIns.LoadReturnCode.Success;
		}

		/// <summary>
		/// ensures that the lib and keygen file have been read.
		/// Returns false if no valid compiled library has been found and/or unable to validate
		/// </summary>
		bool CheckOrAskLicense(ref string errorMessage)
		{
			// A successful first Init skips the dialog; otherwise the user picks an action and
			// Init is tried once more at the end.
			if (NodeRegistry.Init(ref errorMessage))
				return true;

			// License files are placed in the parent directory of IxdeTo.Utility.AppPath.
			var dir = System.IO.Directory.GetParent(IxdeTo.Utility.AppPath);

			using (var licView = new LicenseCheckView())
			{
				licView.ShowModal();
				switch (licView.SelectedAction) {
					case LicenseCheckView.LicenseAction.Select:
						{
							var openFile = new OpenFileDialog();
							openFile.DefaultExt = "dat";
							if (openFile.ShowOpenDialog())
							{
								// The chosen file replaces any existing license.dat because
								// overwrite is true; cancelling the file dialog fails the check
								// without retrying Init.
								string license = System.IO.Path.Combine(dir.FullName, "license.dat");
								System.IO.File.Copy(openFile.FileName, license, true);
							}
							else
							{
								return false;
							}
							break;
						}
					case LicenseCheckView.LicenseAction.Disable:
						{
							// Deleting manifest.txt and clearing errorMessage makes OnLoad abort
							// quietly, with no error dialog.
							string manifest = System.IO.Path.Combine(dir.FullName, "manifest.txt");
							if (System.IO.File.Exists(manifest))
								System.IO.File.Delete(manifest);

							errorMessage = "";
							return false;
						}
					case LicenseCheckView.LicenseAction.Evaluate:
						{
							// write evaluation license
							string license = System.IO.Path.Combine(dir.FullName, "evaluation.dat");
							var licenseKey = "<EVALUATION_LICENSE_KEY>";
							// Overwrites any earlier evaluation.dat before Init is retried.
							System.IO.File.WriteAllText(license, licenseKey);
							break;
						}
				}
			}
			// Any action not matched by the switch also reaches this retry.
			return NodeRegistry.Init(ref errorMessage);
		}

		public NodeUserData CreateUserData(PatternNode node)
		{
			return new ConcreteUserData(node);
		}

		public MultiObjectUserData CreateMultiObjectData(Guid fst, Guid snd)
		{
			return new ConcreteMultiObjectData(fst, snd);
		}

		protected override void OptionsDialogPages(List<OptionsDialogPage> pages)
		{
			pages.Add(new PatternTechOptionPage());
		}

		void OnEndCommand(object sender, CommandEventArgs e)
		{
			var doc = e.Document;
			JPanels.GetPanel(JPanels.PanelType.Parts, doc)?.OnEndCommand(e);
			EntityFilterPanel.Get(doc)?.OnEndCommand(doc);

			// A command ending with ExitRhino triggers application exit after the panels have been
			// notified.
			if (e.CommandResult == Result.ExitRhino)
			{
				RhinoApp.Exit();
			}
		}

		/// <summary>
		/// Reads the archive into a temporary headless document through ReadDocument, then reorders
		/// the import target's parts to match. Example: the archive has [A,B] and the target has
		/// [B,A]; at i=0, A is found at index 1 and swapped to 0, giving [A,B]. Names missing from
		/// the target are skipped.
		/// </summary>
		public bool ReadPartOrder(File3dm file, BinaryArchiveReader archive)
		{
			var tempDoc = RhinoDoc.CreateHeadless(null);
			ReadDocument(tempDoc, archive, new FileReadOptions());
			PartManager pm = PartManager.AcquireFromDoc(tempDoc);
			GradeProcessor gp = GradeProcessor.FromDoc(tempDoc);
			// The import target is located through Utility.ImportDocId(0), not through the
			// temporary document.
			uint docId = Utility.ImportDocId(0);
			PartManager importPm = PartManager.AcquireFromDocId(docId);
			GradeProcessor importGp = GradeProcessor.FromDocId(docId);

			//Reorder parts
			for (int i = 0; i < pm.Count; ++i)
			{
				string name = pm[i].Name;
				int idx = importPm.FindIndex(name);
				if (idx != -1 && idx != i)
				{
					importPm.Swap(idx, i);
				}
			}
			//Recreate grading
			importGp.CreateFromImportData(gp);

			return true;
		}
		
		protected override void ReadDocument(RhinoDoc doc, BinaryArchiveReader archive, FileReadOptions options)
		{
			// During an import this method reads no plug-in data at all.
			if (options.ImportMode)
			{ // let rhino read normally here...
				return;
			}

			base.ReadDocument(doc, archive, options);


			int major, minor;
            // The chunk version must be read before either flag, matching the order WriteDocument
            // uses.
            archive.Read3dmChunkVersion(out major, out minor);
            
            try
            {
                // Flag from WriteDocument telling whether part-manager data follows.
                if (archive.ReadBool())
                {
                	var parsedFileVersion = PartManager.AcquireFromDocId(Utility.GetIdFromDoc(doc)).Read(doc, Snapshot.CreateSerialization(archive));
                    // A newer file version only triggers a warning; the loaded parts are kept and
                    // their names are still fixed.
                    if (parsedFileVersion > Persistency.CurrentVersion)
                    {
                    	Dialogs.ShowMessage(I18n.Tr("You are loading a Zalmedex file created with a newer version than this one. The file may not function properly"), 
                        	                I18n.Tr("File version mismatch"), ShowMessageButton.OK, ShowMessageIcon.Error);
                    }					
                    PartManager.AcquireFromDocId(Utility.GetIdFromDoc(doc)).FixPartNames();
                }

            }
            catch (Rhino.Runtime.NotLicensedException e)
    		{
    			// A licensing error while reading parts is logged and shown, and reading continues
    			// with the grading block.
    			Logger.Error("Rhino.Runtime.NotLicensedException found reading parts " + e.StackTrace);
    			Dialogs.ShowMessage(I18n.Tr("There was a problem starting Rhinoceros from this file, please open that again to avoid losing data") + ".\n" + 
                                       I18n.Tr("Updating Rhinoceros to latest service release may solve this issue") + ".",
                                       I18n.Tr("File start error"), ShowMessageButton.OK, ShowMessageIcon.Error);
    		}
			catch (Exception ex)
			{
				// Other part errors are only logged; the grading block below still runs.
				Logger.Error("Exception when reading part manager: " + ex.Message + "\n" + ex.StackTrace);
			}

			try
			{
				// Both major and minor must be above zero before the grading flag is read; the 1.1
				// written by WriteDocument passes.
				if (major > 0 && minor > 0 && archive.ReadBool())
				{
					GradeProcessor gp = GradeProcessor.FromDoc(doc);
					gp.Read(Snapshot.CreateSerialization(archive), true);
					// Duplicates are removed each time grading data has been read successfully.
					gp.RemoveDuplicateGCs(doc);
				}
			}
			catch (Exception ex)
			{
				Logger.Error("Exception when reading grading info: " + ex.Message + "\n" + ex.StackTrace);
			}
			// Outside an import, a grading processor whose table is invalid is cleared, whether or
			// not grading data was just read.
			if (!NodeUserData.ImportDocument && GradeProcessor.ExistsForDoc(doc)
				&& !GradeProcessor.FromDoc(doc).IsTableValid(false))
			{
				GradeProcessor.Clear(doc);
				// This can happen when the table file is read from a file that has grading validator nodes but no grading nodes
			}
		}

		protected override void WriteDocument(RhinoDoc doc, BinaryArchiveWriter archive, FileWriteOptions options)
		{
			// Invalid pattern nodes only produce a warning; the save continues.
			if (NodeRegistry.GetAllInvalid<PatternNode>(doc).Count != 0)
			{
				Dialogs.ShowMessage(I18n.Tr("Some objects are invalid and cannot be saved."), I18n.Tr("Invalid objects detected"),
				                               ShowMessageButton.OK, ShowMessageIcon.Warning);
			}

			try
			{ 
				base.WriteDocument(doc, archive, options);
				// Every branch below writes exactly one flag per block, so ReadDocument stays
				// aligned: version, part flag with optional data, grading flag with optional data.
				archive.Write3dmChunkVersion(DocVersionMajor, DocVersionMinor);

                if (PartManager.ExistsForDoc(Utility.GetIdFromDoc(doc)))
                {
                    archive.WriteBool(true);
                    PartManager.AcquireFromDocId(Utility.GetIdFromDoc(doc)).Write(Snapshot.CreateSerialization(archive));
                }
                else
                {
                    archive.WriteBool(false);
                }

                if (GradeProcessor.ExistsForDoc(doc))
                {
                    GradeProcessor gp = GradeProcessor.FromDoc(doc);
                    // An invalid table is saved as absent, the same check ReadDocument uses to
                    // clear grading on load.
                    if (gp.IsTableValid(false))
                    {
                        archive.WriteBool(true);
                        gp.Write(Snapshot.CreateSerialization(archive));
                    }
                    else
                    {
                        archive.WriteBool(false);
                    }
                }
                else
                {
                    archive.WriteBool(false);
                }
            }
			catch (Exception ex)
			{
				// A failure can leave the written data incomplete, so the user is asked to save
				// again.
				Logger.Error("Exception when writing document: " + ex.Message + "\n" + ex.StackTrace);
				Dialogs.ShowMessage(I18n.Tr("There was a problem saving the Zalmedex data, the saved file may be incomplete. Please save again") + ".\n" + ex.Message,
				                    I18n.Tr("File save error"), ShowMessageButton.OK, ShowMessageIcon.Error);
			}

			// Runs after every write attempt, including one that failed.
			Utility.DecreaseWatermark(doc);
		}

		protected override bool ShouldCallWriteDocument(FileWriteOptions options)
		{
			// Returns false for geometry-only or selected-only saves, so WriteDocument and its
			// part and grading data are skipped for them.
			return !options.WriteGeometryOnly && 
    			   !options.WriteSelectedObjectsOnly;
	    }


	}
}
