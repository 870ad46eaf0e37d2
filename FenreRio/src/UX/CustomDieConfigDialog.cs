/*
 * A dialog for editing named die export configurations. The constructor has to run in this order:
 * InitializeComponent builds the controls, LocalizeForm sets the translated text, FillForm fills
 * the dropdowns and seeds tool diameters from the active document, and MapEvents wires the
 * handlers. After that, choosing a config in m_configCombo makes ReadConfig copy its values into
 * the controls, and WriteToConfig maps the controls back. The steppers show diameters, while the
 * config stores radii.
 */
using System;
using System.Collections.Generic;
using Eto.Forms;
using IxdeTo;
using IxdeTo.PostProcess;
using Rhino.PlugIns;
using Rhino.UI;

namespace FenreRio.UX
{
  public class CustomDieConfigDialog : CustomConfigBaseEto
  {
    /// <summary>
    /// These keys link marker dropdown items to MarkerExportStyle values in ReadConfig and
    /// WriteToConfig; DRAW-CUT-MARKER stands for MarkersAsBoth.
    /// </summary>
    const string k_noMarkerKey = "NO-MARKER";
    const string k_cutMarkerKey = "CUT-MARKER";
    const string k_drawMarkerKey = "DRAW-MARKER";
    const string k_drawandcutMarkerKey = "DRAW-CUT-MARKER";

    /// <summary>
    /// This is true only while OnAddConfigClick appends a new item, so ReadConfig returns early
    /// during that step.
    /// </summary>
    bool m_inhibitEvents;
    DropDown m_configCombo;

    Button m_deleteConfigBtn;
    Button m_duplicateConfigBtn;
    Button m_addConfigBtn;

    GroupBox m_diameterToolsBox;
    CustomEtoNumericStepper m_tool5Stepper;
    ImageView m_tool5Image;
    Label m_tool5Lbl;
    CustomEtoNumericStepper m_tool6Stepper;
    ImageView m_tool6Image;
    Label m_tool6Lbl;
    CustomEtoNumericStepper m_tool8Stepper;
    ImageView m_tool8Image;
    Label m_tool8Lbl;
    DropDown m_markersCombo;

    GroupBox m_otherOptionsBox;
    CheckBox m_exportBaseCurvesChk;
    Label m_exportBaseCurvesLbl;
    CheckBox m_groupIntoFoldersChk;
    Label m_groupIntoFoldersLbl;
    RadioButton m_groupByPartRadio;
    RadioButton m_groupByMaterialRadio;
    RadioButton m_groupByCategoryRadio;
    CheckBox m_useLegacyFullNameChk;
    Label m_useLegacyFullNameLbl;

    Button m_okBtn;

    public CustomDieConfigDialog(string selectedConfigName)
    {
      InitializeComponent();
      LocalizeForm();
      FillForm();
      MapEvents();

      // Events are mapped by this point, so selecting the key here lets ReadConfig load the
      // requested config's values.
      m_configCombo.SelectedKey = selectedConfigName;
      DeleteButtonEnabled<ExportConfManager.DieConfig>(m_deleteConfigBtn, m_configCombo.SelectedKey?.Trim());
    }

    public override void SetDefaultButton ()
    {
      DefaultButton = m_okBtn;
    }

    protected void LocalizeForm()
    {
      Title = I18n.Tr("Custom ATOM export");

      m_exportBaseCurvesLbl.Text = I18n.Tr("Export base curves");

      m_groupIntoFoldersLbl.Text = I18n.Tr("Group into separate folders");
      m_useLegacyFullNameLbl.Text = I18n.Tr("Use legacy FullName");
      m_groupByPartRadio.Text = I18n.Tr("by part");
      m_groupByMaterialRadio.Text = I18n.Tr("by material");
      m_groupByCategoryRadio.Text = I18n.Tr("by category");

      m_diameterToolsBox.Text = I18n.Tr("Tools for diameter");
      m_otherOptionsBox.Text = I18n.Tr("Other options");

      m_okBtn.Text = I18n.Tr("OK");
    }

    protected override void FillForm ()
    {
      m_configCombo.SelectedKey = ExportConfig.DefaultNewName;
      foreach (var c in ExportConfManager.GetConfigs<ExportConfManager.DieConfig>())
      {
        m_configCombo.Items.Add(c.Name, c.Name);
      }

      // Up to three distinct radii are collected, rounded to two decimals and kept in enumeration
      // order. They fill tool 5, 6 and 8 in that order, and any further distinct radii are
      // ignored. For example, radii 1.004, 1.0 and 2.5 round to 1.0, 1.0 and 2.5, which gives tool
      // 5 a diameter of 2.0, gives tool 6 a diameter of 5.0, and leaves tool 8 unchanged.
      var set = new List<double>(3);
      foreach (var node in NodeRegistry.GetAllActive<StabNode>(Rhino.RhinoDoc.ActiveDoc))
      {
        var rad = Math.Round((node as StabNode).Radius, 2);
        if (!set.Contains(rad))
        {
          switch (set.Count)
          {
            case 0: set.Add(rad); m_tool5Stepper.Value = rad * 2; break;
            case 1: set.Add(rad); m_tool6Stepper.Value = rad * 2; break;
            case 2: set.Add(rad); m_tool8Stepper.Value = rad * 2; break;
            default: break;
          }
        }
      }

      m_markersCombo.Items.Add(I18n.Tr("No markers"), k_noMarkerKey);
      m_markersCombo.Items.Add(I18n.Tr("Cut markers"), k_cutMarkerKey);
      m_markersCombo.Items.Add(I18n.Tr("Draw markers"), k_drawMarkerKey);
      m_markersCombo.Items.Add(I18n.Tr("Draw line markers, cut the others"), k_drawandcutMarkerKey);
      // Draw markers are selected until a config is read.
      m_markersCombo.SelectedKey = k_drawMarkerKey;

      m_deleteConfigBtn.Image = Icons.ic_delete_24.ToEto();
      m_duplicateConfigBtn.Image = Icons.ic_panel_clone.ToEto();
      m_addConfigBtn.Image = Icons.ic_add_24.ToEto();
      m_tool5Image.Image = m_tool6Image.Image = m_tool8Image.Image = Icons.ic_nodes_move_all_right_24.ToEto();
    }

    /// <summary>
    /// Loads the config whose name matches the trimmed selected key. It does nothing while items
    /// are being added or when nothing is selected.
    /// </summary>
    void ReadConfig(object snd, EventArgs e)	
    {
      if (m_inhibitEvents || m_configCombo.SelectedIndex == -1)
        return;

      var c = ExportConfManager.GetConfigs<ExportConfManager.DieConfig>().Find(x => x.Name == m_configCombo.SelectedKey?.Trim()) as ExportConfManager.DieConfig;
      m_tool5Stepper.Value = c.Tool5Radius * 2;
      m_tool6Stepper.Value = c.Tool6Radius * 2;
      m_tool8Stepper.Value = c.Tool8Radius * 2;
      // The grouping checkbox is ticked if any of the three per-folder flags is set.
      m_groupIntoFoldersChk.Checked = c.OneFolderPerPart || c.OneFolderPerMaterial || c.OneFolderPerCategory;
      m_groupByPartRadio.Checked = c.OneFolderPerPart;
      m_groupByMaterialRadio.Checked = c.OneFolderPerMaterial;
      m_groupByCategoryRadio.Checked = c.OneFolderPerCategory;
      m_useLegacyFullNameChk.Checked = c.UseLegacyFullName;

      switch (c.MarkersExportStyle)
      {
        case ExportConfManager.DieConfig.MarkerExportStyle.NoMarkers:
          m_markersCombo.SelectedKey = k_noMarkerKey;
          break;
        case ExportConfManager.DieConfig.MarkerExportStyle.MarkersAsCuts:
          m_markersCombo.SelectedKey = k_cutMarkerKey;
          break;
        case ExportConfManager.DieConfig.MarkerExportStyle.MarkersAsSigns:
        default:
          m_markersCombo.SelectedKey = k_drawMarkerKey;
         break;
      }

      // This if-chain runs after the switch and sets the final key. It is also the only place
      // where a style other than the three named ones maps to the draw-and-cut key.
      if (c.MarkersExportStyle == ExportConfManager.DieConfig.MarkerExportStyle.NoMarkers)
      {
        m_markersCombo.SelectedKey = k_noMarkerKey;
      }
      else if (c.MarkersExportStyle == ExportConfManager.DieConfig.MarkerExportStyle.MarkersAsCuts)
      {
        m_markersCombo.SelectedKey = k_cutMarkerKey;
      }
      else if (c.MarkersExportStyle == ExportConfManager.DieConfig.MarkerExportStyle.MarkersAsSigns)
      {
        m_markersCombo.SelectedKey = k_drawMarkerKey;
      }
      else
      {
        m_markersCombo.SelectedKey = k_drawandcutMarkerKey;
      }
      m_exportBaseCurvesChk.Checked = c.ExportBaseLine;
      DeleteButtonEnabled<ExportConfManager.DieConfig>(m_deleteConfigBtn, m_configCombo.SelectedKey.Trim());
    }

    /// <summary>
    /// Converts the steppers back to radii by halving them; for example, a diameter of 3.0 is
    /// stored as a radius of 1.5.
    /// </summary>
    protected override void WriteToConfig (ExportConfig c)
    {
      ExportConfManager.DieConfig cfg = c as ExportConfManager.DieConfig;

      cfg.Tool5Radius = m_tool5Stepper.Value * 0.5;
      cfg.Tool6Radius = m_tool6Stepper.Value * 0.5;
      cfg.Tool8Radius = m_tool8Stepper.Value * 0.5;

      // When grouping is unticked, all three folder flags and UseLegacyFullName become false,
      // whatever the radios and legacy checkbox show.
      bool groupIntoFolders = m_groupIntoFoldersChk.Checked ?? false;
      cfg.OneFolderPerPart     = groupIntoFolders && m_groupByPartRadio.Checked;
      cfg.OneFolderPerMaterial = groupIntoFolders && m_groupByMaterialRadio.Checked;
      cfg.OneFolderPerCategory = groupIntoFolders && m_groupByCategoryRadio.Checked;
      cfg.UseLegacyFullName    = groupIntoFolders && (m_useLegacyFullNameChk.Checked ?? false);

      cfg.ExportBaseLine = m_exportBaseCurvesChk.Checked ?? false;

      // Any key other than the three named ones, including null, is saved as MarkersAsBoth.
      if (m_markersCombo.SelectedKey == k_noMarkerKey)
      {
        cfg.MarkersExportStyle = ExportConfManager.DieConfig.MarkerExportStyle.NoMarkers;
      }
      else if (m_markersCombo.SelectedKey == k_cutMarkerKey)
      {
        cfg.MarkersExportStyle = ExportConfManager.DieConfig.MarkerExportStyle.MarkersAsCuts;
      }
      else if (m_markersCombo.SelectedKey == k_drawMarkerKey)
      {
        cfg.MarkersExportStyle = ExportConfManager.DieConfig.MarkerExportStyle.MarkersAsSigns;
      }
      else
      {
        cfg.MarkersExportStyle = ExportConfManager.DieConfig.MarkerExportStyle.MarkersAsBoth;
      }
    }

    protected override void MapEvents ()
    {
      m_configCombo.SelectedIndexChanged += ReadConfig;
      m_configCombo.FormatItem += DrawConfigItem<ExportConfManager.DieConfig>;

      m_deleteConfigBtn.Click += OnDeleteConfigClick;
      // Duplicate and add share one handler, which tells them apart by sender.
      m_duplicateConfigBtn.Click += OnAddConfigClick;
      m_addConfigBtn.Click += OnAddConfigClick;

      // OK saves under the trimmed selected name.
      m_okBtn.Click += (s, e) => SaveAndClose<ExportConfManager.DieConfig>(m_configCombo.SelectedKey?.Trim());

      // The radios start disabled and are enabled only while grouping is ticked. ReadConfig sets
      // this checkbox, so loading a config also updates them.
      m_groupIntoFoldersChk.CheckedChanged += (s, e) =>
      {
        bool chk = m_groupIntoFoldersChk.Checked ?? false;
        m_groupByPartRadio.Enabled = chk;
        m_groupByMaterialRadio.Enabled = chk;
        m_groupByCategoryRadio.Enabled = chk;
      };

      // Map the alternate mouse button to the OK action.
      MapMouseButton(MouseButtons.Alternate, () => m_okBtn.PerformClick());
    }

    /// <summary>
    /// The item is removed only when DeleteConfig reports success. The first item is then selected,
    /// which loads it through ReadConfig.
    /// </summary>
    void OnDeleteConfigClick(object sender, EventArgs e)	
    {
      string currentConfig = m_configCombo.SelectedKey?.Trim();
      if (DeleteConfig<ExportConfManager.DieConfig>(currentConfig))
      {
        m_configCombo.Items.RemoveAt(m_configCombo.SelectedIndex);
        m_configCombo.SelectedIndex = 0;
      }
    }

    /// <summary>
    /// Duplicate clones the selected config, while add passes an empty name. A null result means no
    /// config was created, and the dropdown stays as it was.
    /// </summary>
    void OnAddConfigClick(object sender, EventArgs e)	
    {
      ExportConfig c = null;
      if (sender == m_duplicateConfigBtn)
      {
        c = AddOrCloneConfig<ExportConfManager.DieConfig>(m_configCombo.SelectedKey?.Trim());
      }
      else
      {
        c = AddOrCloneConfig<ExportConfManager.DieConfig>("");
      }

      if (c == null)
        return;

      // The item is appended while events are inhibited. Selecting it afterwards runs ReadConfig
      // for the new config.
      m_inhibitEvents = true;
      m_configCombo.Items.Add(c.Name);
      m_inhibitEvents = false;

      m_configCombo.SelectedKey = c.Name;
    }

    /// <summary>
    /// Builds every control and the nested table layouts. The English texts set here are replaced
    /// by LocalizeForm, and the three group radios are linked into one radio group by passing each
    /// new button the previous one.
    /// </summary>
    void InitializeComponent()
    {
      ID = "CustomDieConfigDialog";
      Title = "Custom ATOM export";
      MinimumSize = new Eto.Drawing.Size(250, 300);
      Padding = new Eto.Drawing.Padding(8);

      m_configCombo =     new DropDown(){                                ID = "m_configCombo"                                                                  };
      m_deleteConfigBtn = new Button(){                 Style = "dflt-dlg-sq-btn", ID = "m_deleteConfigBtn"                                                                  };
      m_duplicateConfigBtn = new Button(){              Style = "dflt-dlg-sq-btn", ID = "m_duplicateConfigBtn"                                                               };
      m_addConfigBtn = new Button(){                    Style = "dflt-dlg-sq-btn", ID = "m_addConfigBtn"                                                                     };

      m_tool5Stepper =        EtoUtils.CreateNumericUpDown(2, 0.1);                  m_tool5Stepper.ID = "m_tool5Stepper";
      m_tool6Stepper =        EtoUtils.CreateNumericUpDown(2, 0.1);                  m_tool6Stepper.ID = "m_tool6Stepper";
      m_tool8Stepper =        EtoUtils.CreateNumericUpDown(2, 0.1);                  m_tool8Stepper.ID = "m_tool8Stepper";
      m_tool5Image = new ImageView(){                Style = "dflt-dlg-icon"    ,     ID = "m_tool5Image"                                                                   };
      m_tool6Image = new ImageView(){                Style = "dflt-dlg-icon"    ,     ID = "m_tool6Image"                                                                   };
      m_tool8Image = new ImageView(){                Style = "dflt-dlg-icon"    ,     ID = "m_tool8Image"                                                                   };
      m_tool5Lbl =        new Label(){                                               ID = "m_tool5Lbl",                            Text = "Tool 5",                       };
      m_tool6Lbl =        new Label(){                                               ID = "m_tool6Lbl",                            Text = "Tool 6",                       };
      m_tool8Lbl =        new Label(){                                               ID = "m_tool8Lbl",                            Text = "Tool 8",                       };
      m_markersCombo =    new DropDown(){                                            ID = "m_markersCombo"                                                                };

      m_diameterToolsBox = new GroupBox()
      {
                                                                       ID = "m_diameterToolsBox",                    Text = "Tools for diameter",
                              Content = new TableLayout
                              {
                                      Padding = EtoUtils.LayoutPadding,
                                      Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                                      Rows = 
                                      { 
                                        TableLayout.Horizontal(EtoUtils.ControlSpacing, new TableCell[] { m_tool5Stepper, m_tool5Image, m_tool5Lbl } ),
                                        TableLayout.Horizontal(EtoUtils.ControlSpacing, new TableCell[] { m_tool6Stepper, m_tool6Image, m_tool6Lbl } ),
                                        TableLayout.Horizontal(EtoUtils.ControlSpacing, new TableCell[] { m_tool8Stepper, m_tool8Image, m_tool8Lbl } ),
                                        m_markersCombo
                                      },
                              }                                                                                                                                              
      };

      m_exportBaseCurvesChk = new CheckBox(){                  ID = "m_exportBaseCurvesChk"                                                                        };
      m_exportBaseCurvesLbl = new Label(){                     ID = "m_exportBaseCurvesLbl",                 Text = "Export base curves",                          };

      m_groupIntoFoldersChk = new CheckBox(){       ID = "m_groupIntoFoldersChk"                                                                        };
      m_groupIntoFoldersLbl = new Label(){          ID = "m_groupIntoFoldersLbl",         Text = "Group into separate folders",                          };
      m_groupByPartRadio = new RadioButton(){       ID = "m_groupByPartRadio",            Text = "by part",                         Enabled = false,     };
      m_groupByMaterialRadio = new RadioButton(m_groupByPartRadio){    
                                                    ID = "m_groupByMaterialRadio",        Text = "by material",                     Enabled = false,     };
      m_groupByCategoryRadio = new RadioButton(m_groupByMaterialRadio){    
                                                    ID = "m_groupByCategoryRadio",        Text = "by categopry",                   Enabled = false      };

      m_useLegacyFullNameChk = new CheckBox(){      ID = "m_useLegacyFullNameChk"                                                                       };
      m_useLegacyFullNameLbl = new Label(){         ID = "",             Text = "Use legacy FullName",                              };

      m_otherOptionsBox = new GroupBox()
      {
                                                                       ID = "m_otherOptionsBox",                    Text = "Other options",
                              Content = new TableLayout
                              {
                                      Padding = EtoUtils.LayoutPadding,
                                      Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                                      Rows =
                                      {
                                        TableLayout.Horizontal(EtoUtils.ControlSpacing, new TableCell[] {m_exportBaseCurvesChk, m_exportBaseCurvesLbl}),
                                        TableLayout.Horizontal(EtoUtils.ControlSpacing, new TableCell[] {m_groupIntoFoldersChk, m_groupIntoFoldersLbl}),
                                        {
                                          new TableLayout
                                          {
                                                          Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                                                          Rows = {
                                                                    new TableRow{ Cells = {new Panel{Width=12}, new TableLayout{
                                                                            Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing), 
                                                                            Rows = {m_groupByPartRadio, m_groupByMaterialRadio, m_groupByCategoryRadio}}}}
                                                                  }
                                          }
                                        },
                                        TableLayout.Horizontal(EtoUtils.ControlSpacing, new TableCell[] {m_useLegacyFullNameChk, m_useLegacyFullNameLbl}),
                                      },
                             }
      };
      m_okBtn = new Button(            ){            ID = "m_okBtn",                       Text = "OK",                 };

      Content = new TableLayout
      {
        Padding = EtoUtils.LayoutPadding,
        Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
        Rows =
        {
          { TableLayout.Horizontal(EtoUtils.ControlSpacing, new TableCell[] {
                                                                      new TableCell(m_configCombo, true),
                                                                      m_deleteConfigBtn,
                                                                      m_duplicateConfigBtn,
                                                                      m_addConfigBtn
                                                                    })
          },
          { m_diameterToolsBox },
          { m_otherOptionsBox },
          { TableLayout.Horizontal(new TableCell[] {null, m_okBtn})                                  }
        }
      };
    }
  }
}
