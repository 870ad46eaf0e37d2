/*
 * Hosts an Eto dialog that edits one border template (margin, markers, stabs, notches and corner
 * radius/chamfer), keeps it in step with the shared BorderTemplateManager library, and shows a
 * square bitmap preview. Each control change goes through an Update handler. The handler copies
 * the control values into m_currentTemplate and toggles the dependent controls. Unless
 * m_disablePreview is set, it then marks the form edited, asks the BorderTemplateViewer to rebuild
 * the affected node kinds and redraws the preview. Bulk loads and resets set m_disablePreview, so
 * handlers only copy values, and everything is rebuilt once afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using Utility = IxdeTo.Utility;

namespace FenreRio.UX;

/// <summary>
/// Dialog built on PatternNodeEtoDialog; keyboard and mouse shortcuts come from the MapKey and
/// MapMouseButton calls in MapEvents, and can be switched off with DisableKeyMappings while text is
/// typed.
/// </summary>
public class BorderTemplateDialog : PatternNodeEtoDialog
{
    /// <summary>
    /// Reserved library name used for the template the form starts with and for the temporary copy
    /// that ApplyNodes stores, so the apply command can find it by name; ApplyNodes removes that
    /// entry again at its end.
    /// </summary>
    private const string             k_formTemplateName  = "__form_temp_template__";
    /// <summary>
    /// The one template object every handler writes into; LoadTemplate replaces it with the object
    /// returned by GetCopy, and the library entry only changes when SaveTemplate adds or overwrites
    /// it.
    /// </summary>
    private       BorderTemplate     m_currentTemplate   = new(k_formTemplateName);
    private       RhinoDoc           m_doc;
    /// <summary>
    /// Guard with two jobs: SetNamesList raises it while refilling the combo so LoadTemplate
    /// ignores the resulting events, and UpdateSmoothes raises it while it changes radios and
    /// steppers so its own nested calls return at once.
    /// </summary>
    private       bool               m_inhibitEvents;
    /// <summary>
    /// Renders the preview for the template it was built with; it is rebuilt whenever
    /// m_currentTemplate is replaced, so it keeps pointing at the instance the handlers write into.
    /// </summary>
    private       BorderTemplateViewer m_viewer;
    /// <summary>
    /// Set by every handler that gets past the preview check, by the checkbox handler and by
    /// ClearForm; cleared by a completed save or a load. OnOkClick uses it to decide whether to
    /// offer saving.
    /// </summary>
    private       bool               m_hasBeenEdited;
    /// <summary>
    /// While true, handlers still copy values into the template and set enable states, but skip
    /// marking the form edited, updating the viewer and redrawing.
    /// </summary>
    private       bool               m_disablePreview;
    /// <summary>
    /// Step for all decimal steppers, also used as the minimum of the height and radius steppers so
    /// those values stay above zero.
    /// </summary>
    private const double             k_increment    = 0.05;
    /// <summary>
    /// Pixel size of the square load, save, delete and flip buttons.
    /// </summary>
    private readonly int             k_biggerButtonSize = 32;

    private GroupBox                m_currentTemplateBox;
    private ComboBox                m_currentTemplateCombo;
    private Button                  m_loadBtn;
    private Button                  m_saveBtn;
    private Button                  m_deleteBtn;
    private GroupBox                m_contentBox;
    private GroupBox                m_categoryBox;
    private DropDown                m_categoryDropDown;
    private Button                  m_addCategoryBtn;
    private GroupBox                m_marginBox;
    private CheckBox                m_moveBdryToMarginChk;
    private ImageView               m_marginImg;
    private CustomEtoNumericStepper m_marginStepper;
    private Button                  m_marginFlipBtn;
    private GroupBox                m_markerBox;
    private Label                   m_markerCountLbl;
    private CustomEtoNumericStepper m_markerCountStepper;
    private ImageView               m_markerHeightImg;
    private CustomEtoNumericStepper m_markerHeightStepper;
    private ImageView               m_markerOffsetImg;
    private CustomEtoNumericStepper m_markerOffsetStepper;
    private Button                  m_markerFlipBtn;
    private GroupBox                m_stabBox;
    private Label                   m_stabCountLbl;
    private CustomEtoNumericStepper m_stabCountStepper;
    private ImageView               m_stabRadiusImg;
    private CustomEtoNumericStepper m_stabRadiusStepper;
    private ImageView               m_stabOffsetImg;
    private CustomEtoNumericStepper m_stabOffsetStepper;
    private Button                  m_stabFlipBtn;
    private GroupBox                m_extremeNotchBox;
    private ImageView               m_extremeNotchShapeImg;
    private DropDown                m_extremeNotchShapeDropDown;
    private ImageView               m_extremeNotchHeightImg;
    private CustomEtoNumericStepper m_extremeNotchHeightStepper;
    private ImageView               m_extremeNotchWidthImg;
    private CustomEtoNumericStepper m_extremeNotchWidthStepper;
    private Button                  m_extremeNotchFlipBtn;
    private GroupBox                m_freeNotchBox;
    private ImageView               m_freeNotchShapeImg;
    private DropDown                m_freeNotchShapeDropDown;
    private ImageView               m_freeNotchHeightImg;
    private CustomEtoNumericStepper m_freeNotchHeightStepper;
    private ImageView               m_freeNotchWidthImg;
    private CustomEtoNumericStepper m_freeNotchWidthStepper;
    private Button                  m_freeNotchFlipBtn;
    private GroupBox                m_chamferBox;
    private RadioButton             m_smoothRadioBtn;
    private ImageView               m_smoothImg;
    private RadioButton             m_chamferRadioBtn;
    private ImageView               m_chamferImg;
    private ImageView               m_chamferDistAImg;
    private CustomEtoNumericStepper m_chamferDistAStepper;
    private ImageView               m_chamferDistBImg;
    private CustomEtoNumericStepper m_chamferDistBStepper;
    private ImageView               m_previewImage;
    private Button                  m_applyBtn;
    private Button                  m_okBtn;

    public override DialogResult DialogResult { get; protected set; }

    /// <summary>
    /// OK is the default button, so pressing Enter goes through OnOkClick and its unsaved-changes
    /// prompt.
    /// </summary>
    public override void SetDefaultButton() { DefaultButton = m_okBtn; }

    // When form is used to build scripted version
    public bool ForceRunApplyAsScripted { get; set; }

    ///<summary>
    /// Will enable users to store border template nodes (i.e. corner types, notches, markers, stabs...)
    /// Nodes can apply to any border curve with margin interior offset, which can be by chamfer or radius
    ///</summary>
    public BorderTemplateDialog(RhinoDoc doc, string templateToLoad)
    {
        m_doc    = doc;
        m_viewer = new BorderTemplateViewer(m_currentTemplate);

        // Controls must exist before FillForm seeds them, and FillForm sets values before
        // SetNodeHandlers wires the change events, so the initial seeding runs no Update handler.
        InitializeComponent();
        FillForm();
        SetupIcons();
        SetNodeHandlers();
        LocalizeForm();
        MapEvents();

        m_currentTemplateCombo.AutoComplete = true;

        SetNamesList();

        // The single-letter shortcuts (L, S, C, A) are switched off while the name combo has
        // focus, so typing a template name does not load, save, clear or apply.
        m_currentTemplateCombo.GotFocus  += (snd, e) => { DisableKeyMappings(); };
        m_currentTemplateCombo.LostFocus += (snd, e) => { EnableKeyMappings(); };

        // Hook buttons and handlers
        m_saveBtn.Click += SaveTemplate;
        m_loadBtn.Click += PickFile;
        m_deleteBtn.Click += ClearForm;
        // Picking a name in the combo loads that template from the library.
        m_currentTemplateCombo.SelectedIndexChanged += LoadTemplate;
        m_addCategoryBtn.Click += AddCategory;
        // The Apply button runs the command interactively; the A shortcut in MapEvents runs it in
        // scripted mode instead.
        m_applyBtn.Click += (snd, e) => { ApplyNodes(RunMode.Interactive); };
        m_okBtn.Click += OnOkClick;

        // Start
        m_currentTemplateCombo.Text = templateToLoad;
        // Draws the initial preview for whatever template is current once the name has been put
        // into the combo.
        UpdatePreview();
    }

    /// <summary>
    /// Replaces the English defaults set in InitializeComponent with translated strings, so it must
    /// run after InitializeComponent has created the controls.
    /// </summary>
    protected void LocalizeForm()
    {
        Title = I18n.Tr("Border templates management");
        m_loadBtn.ToolTip  = I18n.Tr("Load template from file (L)");
        m_saveBtn.ToolTip  = I18n.Tr("Save template to file (S)");
        m_deleteBtn.ToolTip = I18n.Tr("Clear current template (C)");
        m_addCategoryBtn.ToolTip = I18n.Tr("Add category");

        m_currentTemplateBox.Text = I18n.Tr("Template");
        m_contentBox.Text         = I18n.Tr("Content");
        m_categoryBox.Text        = I18n.Tr("Category");
        m_marginBox.Text          = I18n.Tr("Margin");
        m_markerBox.Text          = I18n.Tr("Marker");
        m_stabBox.Text            = I18n.Tr("Stab");
        m_extremeNotchBox.Text    = I18n.Tr("Extremes notches");
        m_freeNotchBox.Text       = I18n.Tr("Free notch");
        m_chamferBox.Text         = I18n.Tr("Radii/chamfers");

        m_applyBtn.Text   = I18n.Tr("Apply nodes");
        m_applyBtn.ToolTip = I18n.Tr("Pick a border of a boundary (A)");
    }

    /// <summary>
    /// Seeds the controls with an empty template state. Every count is zero and both notch shapes
    /// are "-", so the dependent steppers and flip buttons start disabled, matching what the Update
    /// handlers would set for those values.
    /// </summary>
    protected override void FillForm()
    {
        // Categories
        var allCats = BorderTemplateManager.Instance.GetAllCategories();
        // Categories come from the library; a null or empty list leaves the dropdown empty, and
        // AddCategory is then the only way to add one.
        if (allCats != null && allCats.Count > 0)
            foreach (var cat in allCats)
                m_categoryDropDown.Items.Add(cat);

        // Margin
        m_marginStepper.Value  = 0;
        // The margin flip button stays disabled while the margin is zero, as UpdateMargin also
        // enforces.
        m_marginFlipBtn.Enabled = false;

        // Marker
        m_markerCountStepper.Value  = 0;
        m_markerHeightStepper.Enabled = false;
        m_markerOffsetStepper.Enabled = false;
        m_markerFlipBtn.Enabled       = false;

        // Stab
        m_stabCountStepper.Value  = 0;
        m_stabRadiusStepper.Enabled = false;
        m_stabOffsetStepper.Enabled = false;
        m_stabFlipBtn.Enabled       = false;

        // Extreme notch
        m_extremeNotchShapeDropDown.Items.Add("-");
        m_extremeNotchShapeDropDown.Items.Add("A");
        m_extremeNotchShapeDropDown.Items.Add("S");
        m_extremeNotchShapeDropDown.Items.Add("U");
        m_extremeNotchShapeDropDown.Items.Add("V");
        // The "-" entry means no notch; UpdateIsectNotches treats it, or no selection, as the "-"
        // shape and disables height, width and flip.
        m_extremeNotchShapeDropDown.SelectedKey = "-";

        m_extremeNotchHeightStepper.Enabled = false;
        m_extremeNotchWidthStepper.Enabled  = false;
        m_extremeNotchFlipBtn.Enabled        = false;

        // Free notch
        m_freeNotchShapeDropDown.Items.Add("-");
        m_freeNotchShapeDropDown.Items.Add("A");
        m_freeNotchShapeDropDown.Items.Add("S");
        m_freeNotchShapeDropDown.Items.Add("U");
        m_freeNotchShapeDropDown.Items.Add("V");
        // Same convention for the free notch, handled by UpdateDistNotch.
        m_freeNotchShapeDropDown.SelectedKey = "-";

        m_freeNotchHeightStepper.Enabled = false;
        m_freeNotchWidthStepper.Enabled  = false;
        m_freeNotchFlipBtn.Enabled        = false;

        // Chamfer
        m_chamferDistBStepper.MaxValue = 25;
        // Both corner distances are capped at 25 and start at zero, which means no corner
        // smoothing.
        m_chamferDistAStepper.MaxValue = 25;
        m_chamferDistAStepper.Value   = 0;
        m_chamferDistBStepper.Value   = 0;

        // The radius/chamfer choice stays disabled until both distances are nonzero, the same rule
        // UpdateSmoothes applies.
        m_smoothRadioBtn.Enabled = false;
        m_chamferRadioBtn.Enabled = false;
        m_chamferDistAStepper.Value = 0;
        m_chamferDistBStepper.Value = 0;
    }

    private void SetupIcons()
    {
        // Only images are assigned here; the extreme and free notch rows share the same icon set.
        m_loadBtn.Image = Icons.ic_load_24.ToEto();
        m_saveBtn.Image = Icons.ic_save_24.ToEto();
        m_deleteBtn.Image = Icons.ic_delete_24.ToEto();
        m_addCategoryBtn.Image = Icons.ic_add_24.ToEto();

        // Margin
        m_marginImg.Image = Icons.ic_margin_distance.ToEto();
        m_marginFlipBtn.Image = Icons.ic_margin_switch_side.ToEto();

        // Marker
        m_markerHeightImg.Image = Icons.ic_marker_height_24.ToEto();
        m_markerOffsetImg.Image = Icons.ic_marker_offset_24.ToEto();
        m_markerFlipBtn.Image   = Icons.ic_marker_flip_24.ToEto();

        // Stab
        m_stabRadiusImg.Image = Icons.ic_stab_radius_24.ToEto();
        m_stabOffsetImg.Image = Icons.ic_stab_offset_24.ToEto();
        m_stabFlipBtn.Image   = Icons.ic_stab_offset_flip_24.ToEto();

        // Extreme notch
        m_extremeNotchShapeImg.Image = Icons.ic_notch_pick_on_curve.ToEto();
        m_extremeNotchHeightImg.Image = Icons.ic_notch_height.ToEto();
        m_extremeNotchWidthImg.Image  = Icons.ic_notch_width.ToEto();
        m_extremeNotchFlipBtn.Image    = Icons.ic_notch_flip.ToEto();

        // Free notch
        m_freeNotchShapeImg.Image  = Icons.ic_notch_pick_on_curve.ToEto();
        m_freeNotchHeightImg.Image = Icons.ic_notch_height.ToEto();
        m_freeNotchWidthImg.Image  = Icons.ic_notch_width.ToEto();
        m_freeNotchFlipBtn.Image    = Icons.ic_notch_flip.ToEto();

        // Chamfer
        m_smoothImg.Image  = Icons.ic_radius_24.ToEto();
        m_chamferImg.Image = Icons.ic_chamfer_24.ToEto();
    }

    private void SetNamesList()
    {
        // Rebuilds the combo from the library names with m_inhibitEvents raised, so clearing and
        // refilling the items does not make LoadTemplate load a template.
        m_inhibitEvents = true;
        m_currentTemplateCombo.Items.Clear();
        string[] allNames = BorderTemplateManager.Instance.GetAllNames().ToArray();
        if (allNames != null)
            foreach (string name in allNames)
                m_currentTemplateCombo.Items.Add(name);

        m_inhibitEvents                = false;
        m_currentTemplateCombo.AutoComplete = true;
    }

    // Adding a new category to the list
    private void AddCategory(object sender, EventArgs e)
    {
        // Matches a category by display text or key, so a typed name collides with either.
        bool ContainsItem(ListItemCollection coll, string text)
        {
            foreach (IListItem item in coll)
            {
                if (item.Text == text || item.Key == text)
                    return true;
            }
            return false;
        }

        var title = I18n.Tr("New template category");
        var msg   = I18n.Tr("Enter a name for the new category");

        // Shortcuts are off while the edit box is open, so typed letters are not taken as
        // commands.
        DisableKeyMappings();
        bool res = Utility.ShowEditBox(title, msg, "", false, out string result);
        // Re-prompts as long as the user confirms a name that already exists; cancelling ends the
        // loop with res false and nothing is added. Example: with categories A and B, entering B
        // asks again and entering C adds C.
        while (res && ContainsItem(m_categoryDropDown.Items, result))
            res = Utility.ShowEditBox(title, msg, "", false, out result);
        EnableKeyMappings();
        if (res)
            m_categoryDropDown.Items.Add(new ListItem {Key = result, Text = result});
    }

    /// <summary>
    /// Wires every control to its Update handler; each flip button toggles the matching flag on the
    /// template and then calls the same handler, so the viewer and preview refresh.
    /// </summary>
    private void SetNodeHandlers()
    {
        // Margin
        m_marginStepper.ValueChanged += UpdateMargin;
        m_marginFlipBtn.Click += (snd, e) =>
        {
            m_currentTemplate.MarginFlip = !m_currentTemplate.MarginFlip;
            UpdateMargin();
        };
        // The boundary-to-margin checkbox writes straight to the template and marks the form
        // edited, but does not update the viewer or redraw the preview.
        m_moveBdryToMarginChk.CheckedChanged += (s, e) =>
        {
            m_currentTemplate.BoundaryToMargin = m_moveBdryToMarginChk.Checked.GetValueOrDefault();
            m_hasBeenEdited                    = true;
        };

        // Marker
        m_markerCountStepper.ValueChanged  += UpdateMarkers;
        m_markerHeightStepper.ValueChanged += UpdateMarkers;
        m_markerOffsetStepper.ValueChanged += UpdateMarkers;
        m_markerFlipBtn.Click += (snd, e) =>
        {
            m_currentTemplate.MarkerFlip = !m_currentTemplate.MarkerFlip;
            UpdateMarkers();
        };

        // Stabs
        m_stabCountStepper.ValueChanged  += UpdateStabs;
        m_stabRadiusStepper.ValueChanged += UpdateStabs;
        m_stabOffsetStepper.ValueChanged += UpdateStabs;
        m_stabFlipBtn.Click += (snd, e) =>
        {
            m_currentTemplate.StabFlip = !m_currentTemplate.StabFlip;
            UpdateStabs();
        };

        // Extremes notches
        m_extremeNotchShapeDropDown.SelectedValueChanged += UpdateIsectNotches;
        m_extremeNotchWidthStepper.ValueChanged          += UpdateIsectNotches;
        m_extremeNotchHeightStepper.ValueChanged         += UpdateIsectNotches;
        m_extremeNotchFlipBtn.Click += (snd, e) =>
        {
            m_currentTemplate.IsectNotchFlip = !m_currentTemplate.IsectNotchFlip;
            UpdateIsectNotches();
        };

        // Free notches
        m_freeNotchShapeDropDown.SelectedValueChanged += UpdateDistNotch;
        m_freeNotchWidthStepper.ValueChanged          += UpdateDistNotch;
        m_freeNotchHeightStepper.ValueChanged         += UpdateDistNotch;
        m_freeNotchFlipBtn.Click += (snd, e) =>
        {
            m_currentTemplate.DistNotchFlip = !m_currentTemplate.DistNotchFlip;
            UpdateDistNotch();
        };

        // Smooth
        m_smoothRadioBtn.CheckedChanged += UpdateSmoothes;
        m_chamferRadioBtn.CheckedChanged += UpdateSmoothes;
        m_chamferDistAStepper.ValueChanged += UpdateSmoothes;
        m_chamferDistBStepper.ValueChanged += UpdateSmoothes;
    }

    // Triggered by margin value change
    private void UpdateMargin(object snd = null, EventArgs e = null)
    {
        // The margin is copied before the early return, so a bulk load or reset with preview
        // disabled still keeps the template in step with the stepper.
        m_currentTemplate.MarginOffset = (double)m_marginStepper.Value;

        // Mirroring is possible only if margin offset is not null
        m_marginFlipBtn.Enabled = m_marginStepper.Value != 0;

        // Returning here during bulk updates also leaves m_hasBeenEdited untouched, so loading a
        // template does not count as an edit.
        if (m_disablePreview)
            return;

        m_hasBeenEdited = true;

        // Update the nodes that depend on the margin
        m_viewer.UpdateComponent(NodeSemantic.Margin);
        m_viewer.UpdateComponent(NodeSemantic.Notch);
        m_viewer.UpdateComponent(NodeSemantic.CornerSmooth);

        UpdatePreview();
    }

    // Triggered by all markers values change
    private void UpdateMarkers(object sender = null, EventArgs e = null)
    {
        // The count stepper has zero decimal places, so the int cast drops no fraction.
        m_currentTemplate.MarkerNum    = (int)m_markerCountStepper.Value;
        m_currentTemplate.MarkerHeight = (double)m_markerHeightStepper.Value;
        m_currentTemplate.MarkerOffset = (double)m_markerOffsetStepper.Value;

        // Cannot use below settings with zero markers
        if (m_markerCountStepper.Value == 0)
        {
            m_markerHeightStepper.Enabled = false;
            m_markerOffsetStepper.Enabled = false;
            m_markerFlipBtn.Enabled       = false;
        }
        else
        {
            m_markerHeightStepper.Enabled = true;
            m_markerOffsetStepper.Enabled = true;
            m_markerFlipBtn.Enabled       = true;
        }

        // During bulk updates only the values and enable states change; the viewer is rebuilt by
        // the caller.
        if (m_disablePreview)
            return;

        m_hasBeenEdited = true;
        m_viewer.UpdateComponent(NodeSemantic.Marker);

        UpdatePreview();
    }

    // Triggered by all stabs values change
    private void UpdateStabs(object sender = null, EventArgs e = null)
    {
        // Radius, offset and flip only apply with at least one stab, so they are disabled at count
        // 0; their values are still copied into the template below.
        if (m_stabCountStepper.Value == 0)
        {
            m_stabRadiusStepper.Enabled = false;
            m_stabOffsetStepper.Enabled = false;
            m_stabFlipBtn.Enabled       = false;
        }
        else
        {
            m_stabRadiusStepper.Enabled = true;
            m_stabOffsetStepper.Enabled = true;
            m_stabFlipBtn.Enabled       = true;
        }

        m_currentTemplate.StabNum    = (int)m_stabCountStepper.Value;
        m_currentTemplate.StabOffset = m_stabOffsetStepper.Value;
        m_currentTemplate.StabRadius = m_stabRadiusStepper.Value;

        if (m_disablePreview)
            return;

        m_hasBeenEdited = true;
        // Only the stab nodes are rebuilt; other node kinds keep their current geometry.
        m_viewer.UpdateComponent(NodeSemantic.Stab);

        UpdatePreview();
    }

    // Triggered by all intersection notches values change
    private void UpdateIsectNotches(object snd = null, EventArgs e = null)
    {
        // No selection (a null key) is treated like "-"; the shape is set to "-" here and again by
        // the null-coalescing assignment below.
        if (m_extremeNotchShapeDropDown.SelectedKey == null || m_extremeNotchShapeDropDown.SelectedKey.Equals("-"))
        {
            m_currentTemplate.IsectNotchShape = "-";
            m_extremeNotchHeightStepper.Enabled     = false;
            m_extremeNotchWidthStepper.Enabled  = false;
            m_extremeNotchFlipBtn.Enabled        = false;
        }
        else
        {
            m_extremeNotchHeightStepper.Enabled     = true;
            m_extremeNotchWidthStepper.Enabled  = true;
            m_extremeNotchFlipBtn.Enabled        = true;
        }

        // Width and height are copied even while the notch is disabled, so the last values are
        // kept when a shape is chosen again.
        m_currentTemplate.IsectNotchWidth  = m_extremeNotchWidthStepper.Value;
        m_currentTemplate.IsectNotchHeight = m_extremeNotchHeightStepper.Value;
        m_currentTemplate.IsectNotchShape  = m_extremeNotchShapeDropDown.SelectedKey ?? "-";

        if (m_disablePreview)
            return;

        m_hasBeenEdited = true;
        // Extreme notches share the Notch node kind with free notches, so either handler rebuilds
        // both.
        m_viewer.UpdateComponent(NodeSemantic.Notch);

        UpdatePreview();
    }

    // Triggered by all distribute notches values change
    private void UpdateDistNotch(object snd = null, EventArgs e = null)
    {
        // Same rule as the extreme notch: a null key or "-" stores "-" and disables height, width
        // and flip.
        if (m_freeNotchShapeDropDown.SelectedKey == null || m_freeNotchShapeDropDown.SelectedKey.Equals("-"))
        {
            m_currentTemplate.DistNotchShape  = "-";
            m_freeNotchHeightStepper.Enabled = false;
            m_freeNotchWidthStepper.Enabled  = false;
            m_freeNotchFlipBtn.Enabled        = false;
        }
        else
        {
            m_freeNotchHeightStepper.Enabled = true;
            m_freeNotchWidthStepper.Enabled  = true;
            m_freeNotchFlipBtn.Enabled        = true;
        }

        // Stepper values are cast to double before storing, as in the marker handler.
        m_currentTemplate.DistNotchWidth  = (double)m_freeNotchWidthStepper.Value;
        m_currentTemplate.DistNotchHeight = (double)m_freeNotchHeightStepper.Value;
        m_currentTemplate.DistNotchShape  = m_freeNotchShapeDropDown.SelectedKey ?? "-";

        if (m_disablePreview)
            return;

        m_hasBeenEdited = true;
        m_viewer.UpdateComponent(NodeSemantic.Notch);

        UpdatePreview();
    }

    // Triggered by radius or chamfer radio button change
    private void UpdateSmoothes(object sender = null, EventArgs e = null)
    {
        // Reentry guard: the radio and stepper assignments below raise CheckedChanged or
        // ValueChanged, which call back into this handler; with m_inhibitEvents set those nested
        // calls return immediately.
        if (m_inhibitEvents)
            return;

        m_inhibitEvents = true;

        // The two radio buttons are kept exclusive by hand: the one that raised the event unchecks
        // the other.
        if (sender == m_smoothRadioBtn)
            m_chamferRadioBtn.Checked = false;
        if (sender == m_chamferRadioBtn)
            m_smoothRadioBtn.Checked = false;

        SmoothCornerNode.Sort newType;
        // In radius mode the distances are forced equal, copying from the stepper the user just
        // changed. Example: with A = 1, setting B to 1.5 makes A 1.5; any other sender, radios
        // included, copies A into B.
        if (m_smoothRadioBtn.Checked)
        {
            newType = SmoothCornerNode.Sort.Radius;

            // Sockets must have same measure since when not true the shape is degenerated
            if (sender == m_chamferDistBStepper)
                m_chamferDistAStepper.Value = m_chamferDistBStepper.Value;
            else
                m_chamferDistBStepper.Value = m_chamferDistAStepper.Value;
        }
        else
            newType = SmoothCornerNode.Sort.Chamfer;

        // A zero distance means no smoothing, so the shape choice is disabled and the checkbox
        // left free. Two nonzero distances enable the choice and lock the checkbox on, which also
        // runs its handler. Example: A = 2, B = 0 disables the radios.
        if (m_chamferDistAStepper.Value == 0 || m_chamferDistBStepper.Value == 0)
        {
            m_smoothRadioBtn.Enabled  = false;
            m_chamferRadioBtn.Enabled = false;
            m_moveBdryToMarginChk.Enabled = true;
        }
        else
        {
            m_smoothRadioBtn.Enabled  = true;
            m_chamferRadioBtn.Enabled = true;
            m_moveBdryToMarginChk.Enabled = false;

            // Ensure is checked
            m_moveBdryToMarginChk.Checked = true;
        }

        // Stored after any equalising above, so in radius mode base and other hold the same value.
        m_currentTemplate.SmoothDistBase  = (double)m_chamferDistAStepper.Value;
        m_currentTemplate.SmoothDistOther = (double)m_chamferDistBStepper.Value;
        // The shape is stored as the string "Radius" or "Chamfer"; LoadTemplate checks for
        // "Radius" and treats anything else as chamfer.
        if (newType == SmoothCornerNode.Sort.Radius)
            m_currentTemplate.SmoothShape = "Radius";
        else
            m_currentTemplate.SmoothShape = "Chamfer";

        // The guard is released before the viewer update, so later control events are handled
        // again.
        m_inhibitEvents = false;

        if (m_disablePreview)
            return;

        m_hasBeenEdited = true;
        m_viewer.UpdateComponent(NodeSemantic.CornerSmooth);

        UpdatePreview();
    }

    // Update viewport
    private void UpdatePreview()
    {
        // Skipped during bulk updates; each caller that sets m_disablePreview calls this again
        // after clearing the flag.
        if (m_disablePreview)
            return;

        // Clear previous bitmap first
        if (m_previewImage.Image != null)
        {
            // The old image is disposed before a new one is made, so repeated edits do not keep
            // bitmaps alive; a zero size or a null viewer image then leaves the view empty.
            m_previewImage.Image.Dispose();
            m_previewImage.Image = null;
        }

        if (m_previewImage.Size.Width <= 0 || m_previewImage.Size.Height <= 0)
            return;

        // The preview is square, sized by the shorter side. Example: a 400 by 300 view asks the
        // viewer for a 300 by 300 image.
        int minSize      = Math.Min(m_previewImage.Size.Width, m_previewImage.Size.Height);
        var previewSize  = new System.Drawing.Size(minSize, minSize);
        System.Drawing.Image newImage = m_viewer.GetCurrentImage(previewSize);

        if (newImage == null)
            return;

        // The viewer's System.Drawing image is wrapped in a new Bitmap and converted to an Eto
        // image; Invalidate makes the view repaint.
        var bitmap = new System.Drawing.Bitmap(newImage);
        m_previewImage.Image = bitmap.ToEto();
        m_previewImage.Invalidate();
    }

    // User has clicked OK. If template has been edited but not saved ask if he wishes to do it
    private void OnOkClick(object snd, EventArgs e)
    {
        // The prompt appears only when there are unsaved edits and a name to save under; with an
        // empty name the dialog just closes. Cancel keeps it open, Yes saves then closes, No
        // closes without saving.
        if (m_hasBeenEdited && !string.IsNullOrEmpty(m_currentTemplateCombo.Text))
        {
            switch (MessageBox.Show(I18n.Tr("Current template hasn't been saved, do you want to do it now?"),
                                    I18n.Tr("Template not saved"), MessageBoxButtons.YesNoCancel, MessageBoxType.Warning))
            {
                case DialogResult.Cancel:
                    return;

                case DialogResult.Yes:
                    // SaveTemplate may ask its own overwrite question; the dialog closes whatever
                    // the answer to it.
                    SaveTemplate();
                    Close();
                    break;

                case DialogResult.No:
                    Close();
                    break;
            }
        }
        else
            Close();
    }

    // Reset all values
    private void ClearForm(object snd = null, EventArgs e = null)
    {
        // Preview is disabled while resetting, so each assignment below only copies its value and
        // toggles controls, and the viewer is rebuilt once at the end.
        m_disablePreview = true;

        m_marginStepper.Value     = 0;
        // Height and radius steppers cannot go below k_increment, so they reset to 2, while
        // counts, offsets and widths reset to 0.
        m_markerHeightStepper.Value = 2;
        m_markerOffsetStepper.Value = 0;
        m_markerCountStepper.Value   = 0;
        m_stabRadiusStepper.Value   = 2;
        m_stabOffsetStepper.Value   = 0;
        m_stabCountStepper.Value     = 0;
        m_extremeNotchWidthStepper.Value   = 0;
        m_extremeNotchHeightStepper.Value  = 2;
        m_extremeNotchShapeDropDown.SelectedKey = "-";
        m_freeNotchWidthStepper.Value  = 0;
        m_freeNotchHeightStepper.Value = 2;
        m_freeNotchShapeDropDown.SelectedKey = "-";
        m_chamferDistAStepper.Value   = 0;
        m_chamferDistBStepper.Value   = 0;

        m_disablePreview = false;
        // A reset counts as an edit, so OK will offer to save; the name and category are left as
        // they were.
        m_hasBeenEdited  = true;
        m_viewer.UpdateAll();
        UpdatePreview();
    }

    // Store template in library
    private void SaveTemplate(object sender = null, EventArgs e = null)
    {
        // Name and category are read from the controls at save time; with no category selected an
        // empty string is stored.
        m_currentTemplate.Name     = m_currentTemplateCombo.Text;
        m_currentTemplate.Category = m_categoryDropDown.SelectedKey ?? "";
        // A false result from Add leads to an overwrite prompt; declining leaves m_hasBeenEdited
        // set, so OK will ask again.
        if (!BorderTemplateManager.Instance.Add(m_currentTemplate))
        {
            if (MessageBox.Show(I18n.Tr("Are you sure you want to overwrite this template?"),
                                I18n.Tr("Overwrite"), MessageBoxButtons.YesNo, MessageBoxType.Warning) == DialogResult.Yes)
            {
                BorderTemplateManager.Instance.Overwrite(m_currentTemplate);
                m_hasBeenEdited = false;
            }
        }
        else
            m_hasBeenEdited = false;

        // Refreshes the combo under the inhibit flag, so a new name shows up without reloading the
        // template.
        SetNamesList();
    }

    // Load an external library
    private void PickFile(object sender = null, EventArgs e = null)
    {
        string filePath = "";

        // Cancelling the file dialog returns before anything is imported.
        using (var dlg = new Eto.Forms.OpenFileDialog())
        {
            dlg.Filters.Add(new FileFilter("Border template file (*.brd)", ".brd"));
            if (dlg.ShowDialog(this) != DialogResult.Ok)
                return;

            filePath = dlg.FileName;
        }

        // Import returns the name the template is stored under; that name is put into the combo
        // after the list refresh.
        string name = BorderTemplateManager.Instance.Import(filePath);
        SetNamesList();

        m_currentTemplateCombo.Text = name;
    }

    // Load node templates from library
    private void LoadTemplate(object sender = null, EventArgs e = null)
    {
        // Ignored while SetNamesList refills the combo.
        if (m_inhibitEvents)
            return;

        // The typed text wins; the selected item's text is used only when the text is empty.
        string name = m_currentTemplateCombo.Text;
        if (string.IsNullOrEmpty(name) && m_currentTemplateCombo.SelectedValue != null)
            name = (m_currentTemplateCombo.SelectedValue as ListItem).Text;

        BorderTemplate loadedTemplate = BorderTemplateManager.Instance.GetCopy(name);
        // An unknown name only reloads the list and leaves the current template and controls
        // untouched.
        if (loadedTemplate == null)
        {
            SetNamesList();
            return;
        }

        // Load category
        m_categoryDropDown.SelectedKey = loadedTemplate.Category;

        // With preview disabled, each assignment runs its handler, which writes into the
        // still-current m_currentTemplate and sets enable states. That object is swapped for
        // loadedTemplate only afterwards, so the enable states end up matching the loaded values.
        m_disablePreview            = true;
        m_marginStepper.Value       = loadedTemplate.MarginOffset;
        m_markerCountStepper.Value    = loadedTemplate.MarkerNum;
        m_markerHeightStepper.Value  = loadedTemplate.MarkerHeight;
        m_markerOffsetStepper.Value  = loadedTemplate.MarkerOffset;
        m_stabCountStepper.Value      = loadedTemplate.StabNum;
        m_stabRadiusStepper.Value    = loadedTemplate.StabRadius;
        m_stabOffsetStepper.Value    = loadedTemplate.StabOffset;
        m_extremeNotchShapeDropDown.SelectedKey = loadedTemplate.IsectNotchShape;
        m_extremeNotchHeightStepper.Value = loadedTemplate.IsectNotchHeight;
        m_extremeNotchWidthStepper.Value  = loadedTemplate.IsectNotchWidth;
        m_freeNotchShapeDropDown.SelectedKey = loadedTemplate.DistNotchShape;
        m_freeNotchHeightStepper.Value = loadedTemplate.DistNotchHeight;
        m_freeNotchWidthStepper.Value  = loadedTemplate.DistNotchWidth;

        // Checking a radio runs UpdateSmoothes before the distances are set; the two distance
        // assignments run it again, and in radius mode each copies its value into the other
        // stepper.
        if (loadedTemplate.SmoothShape == "Radius")
            m_smoothRadioBtn.Checked = true;
        else
            m_chamferRadioBtn.Checked = true;

        m_chamferDistAStepper.Value      = loadedTemplate.SmoothDistBase;
        m_chamferDistBStepper.Value      = loadedTemplate.SmoothDistOther;
        m_moveBdryToMarginChk.Checked = loadedTemplate.BoundaryToMargin;

        m_disablePreview = false;

        // The viewer is rebuilt for the new object because the old one still holds the previous
        // template.
        m_currentTemplate = loadedTemplate;
        m_viewer          = new BorderTemplateViewer(m_currentTemplate);
        // A fresh load is not an edit, so OK closes without prompting until something changes.
        m_hasBeenEdited   = false;
        m_viewer.UpdateAll();
        UpdatePreview();
    }

    /// <summary>
    /// Writes the current template to the library under k_formTemplateName, replacing any earlier
    /// temporary copy, and runs the apply command with that name in quotes. Rhino's "_-" prefix
    /// runs the command-line form when scripted or ForceRunApplyAsScripted; "_" alone runs the
    /// interactive form.
    /// </summary>
    private void ApplyNodes(RunMode mode)
    {
        // Overwrite form temp template with actual one and apply
        PatternNodePushButton((o, evt) =>
        {
            // Renaming here also changes m_currentTemplate.Name; SaveTemplate takes the name from
            // the combo again before storing.
            m_currentTemplate.Name = k_formTemplateName;
            BorderTemplateManager.Instance.Overwrite(m_currentTemplate);
            if (mode == RunMode.Scripted || ForceRunApplyAsScripted)
                RhinoApp.RunScript("_-" + BorderTemplateApplyCmd.Instance.EnglishName + " " + "\"" + k_formTemplateName + "\"", false);
            else
                RhinoApp.RunScript("_" + BorderTemplateApplyCmd.Instance.EnglishName + " " + "\"" + k_formTemplateName + "\"", false);
        });
        // The temporary library entry is removed once PatternNodePushButton returns.
        BorderTemplateManager.Instance.Remove(k_formTemplateName);
    }

    /// <summary>
    /// L reloads the template named in the combo, S saves, C clears and A applies in scripted mode;
    /// the alternate mouse button acts as OK.
    /// </summary>
    protected override void MapEvents()
    {
        MapKey(Keys.L, () => LoadTemplate());
        MapKey(Keys.S, () => SaveTemplate());
        MapKey(Keys.C, () => ClearForm());
        MapKey(Keys.A, () => ApplyNodes(RunMode.Scripted));
        MapMouseButton(MouseButtons.Alternate, () => m_okBtn.PerformClick());
    }

    /// <summary>
    /// Creates each control with English defaults and stepper limits, then lays them out. Counts
    /// step by 1 from 0; heights and radii start at k_increment; offsets, widths and distances
    /// start at 0.
    /// </summary>
    private void InitializeComponent()
    {
        this.ID = "BorderTemplateDialog";

        // Widgets
        m_currentTemplateBox = new GroupBox { Text = "Template" };
        m_currentTemplateCombo = new ComboBox { Width = 150, ID = nameof(m_currentTemplateCombo) };
        m_loadBtn   = EtoUtils.CreateSquareButton(k_biggerButtonSize);
        m_loadBtn.ID = nameof(m_loadBtn);
        m_saveBtn   = EtoUtils.CreateSquareButton(k_biggerButtonSize);
        m_saveBtn.ID = nameof(m_saveBtn);
        m_deleteBtn = EtoUtils.CreateSquareButton(k_biggerButtonSize);
        m_deleteBtn.ID = nameof(m_deleteBtn);

        m_contentBox = new GroupBox { Text = "Content" };

        m_categoryBox = new GroupBox { Text = "Category" };
        m_categoryDropDown = new DropDown { Width = 150, ID = nameof(m_categoryDropDown) };
        m_addCategoryBtn = EtoUtils.CreateSquareButton(22);
        m_addCategoryBtn.ID = nameof(m_addCategoryBtn);

        m_marginBox = new GroupBox { Text = "Margin" };
        m_moveBdryToMarginChk = new CheckBox { Text = "Move boundary to margin" };
        m_marginImg = new ImageView();
        m_marginStepper = new CustomEtoNumericStepper { DecimalPlaces = 2, Increment = k_increment, MinValue = 0 };
        m_marginStepper.ID = nameof(m_marginStepper);
        m_marginFlipBtn = EtoUtils.CreateSquareButton(k_biggerButtonSize);

        m_markerBox = new GroupBox { Text = "Marker" };
        m_markerCountLbl      = new Label { Text = "#" };
        m_markerCountStepper  = new CustomEtoNumericStepper { DecimalPlaces = 0, Increment = 1,         MinValue = 0 };
        m_markerHeightImg     = new ImageView();
        m_markerHeightStepper = new CustomEtoNumericStepper { DecimalPlaces = 2, Increment = k_increment, MinValue = k_increment };
        m_markerOffsetImg     = new ImageView();
        m_markerOffsetStepper = new CustomEtoNumericStepper { DecimalPlaces = 2, Increment = k_increment, MinValue = 0 };
        m_markerFlipBtn       = EtoUtils.CreateSquareButton(k_biggerButtonSize);

        m_stabBox = new GroupBox { Text = "Stab" };
        m_stabCountLbl      = new Label { Text = "#" };
        m_stabCountStepper  = new CustomEtoNumericStepper { DecimalPlaces = 0, Increment = 1, MinValue = 0 };
        m_stabRadiusImg     = new ImageView();
        m_stabRadiusStepper = new CustomEtoNumericStepper { DecimalPlaces = 2, Increment = k_increment, MinValue = k_increment };
        m_stabOffsetImg     = new ImageView();
        m_stabOffsetStepper = new CustomEtoNumericStepper { DecimalPlaces = 2, Increment = k_increment, MinValue = 0 };
        m_stabFlipBtn       = EtoUtils.CreateSquareButton(k_biggerButtonSize);

        m_extremeNotchBox            = new GroupBox { Text = "Extremes notches" };
        m_extremeNotchShapeImg      = new ImageView();
        m_extremeNotchShapeDropDown = new DropDown();
        m_extremeNotchHeightImg     = new ImageView();
        m_extremeNotchHeightStepper = new CustomEtoNumericStepper()
            { DecimalPlaces = 2, Increment = k_increment, MinValue = k_increment };
        m_extremeNotchWidthImg  = new ImageView();
        m_extremeNotchWidthStepper = new CustomEtoNumericStepper
            { DecimalPlaces = 2, Increment = k_increment, MinValue = 0 };
        m_extremeNotchFlipBtn = EtoUtils.CreateSquareButton(k_biggerButtonSize);

        m_freeNotchBox            = new GroupBox { Text = "Free notches" };
        m_freeNotchShapeImg      = new ImageView();
        m_freeNotchShapeDropDown   = new DropDown();
        m_freeNotchHeightImg     = new ImageView();
        m_freeNotchHeightStepper = new CustomEtoNumericStepper
            {DecimalPlaces = 2, Increment = k_increment, MinValue = k_increment};
        m_freeNotchWidthImg  = new ImageView();
        m_freeNotchWidthStepper = new CustomEtoNumericStepper
            {DecimalPlaces = 2, Increment = k_increment, MinValue = 0};
        m_freeNotchFlipBtn = EtoUtils.CreateSquareButton(k_biggerButtonSize);

        m_chamferBox      = new GroupBox { Text = "Radii/chamfers" };
        m_smoothRadioBtn  = new RadioButton();
        m_smoothImg       = new ImageView();
        m_chamferRadioBtn = new RadioButton();
        m_chamferImg      = new ImageView();
        m_chamferDistAImg     = new ImageView();
        m_chamferDistAStepper = new CustomEtoNumericStepper
            {DecimalPlaces = 2, Increment = k_increment, MinValue = 0};
        m_chamferDistBImg     = new ImageView();
        m_chamferDistBStepper = new CustomEtoNumericStepper
            {DecimalPlaces = 2, Increment = k_increment, MinValue = 0};

        m_previewImage = new ImageView{ Width = 400, Height = 400 };
        m_applyBtn     = new Button { Text = "Apply nodes", ID = nameof(m_applyBtn) };
        m_okBtn        = new Button { Text = "OK" };

        PerformLayout();
    }

    /// <summary>
    /// A null entry in a horizontal TableLayout is an expanding spacer, pushing the controls after
    /// it to the right.
    /// </summary>
    private void PerformLayout()
    {
        m_currentTemplateBox.Content = TableLayout.Horizontal(EtoUtils.ControlSpacing,
            m_currentTemplateCombo.NonStretchableInRow(), null,
            m_loadBtn, m_saveBtn, m_deleteBtn);

        m_categoryBox.Content = TableLayout.Horizontal(EtoUtils.ControlSpacing,
            m_categoryDropDown,
            m_addCategoryBtn, null);

        m_marginBox.Content = TableLayout.Horizontal(EtoUtils.ControlSpacing,
            m_moveBdryToMarginChk, null,
            m_marginImg, m_marginStepper.NonStretchableInRow(), m_marginFlipBtn);

        m_markerBox.Content = TableLayout.Horizontal(EtoUtils.ControlSpacing,
            m_markerCountLbl, m_markerCountStepper.NonStretchableInRow(),
            m_markerHeightImg, m_markerHeightStepper.NonStretchableInRow(),
            m_markerOffsetImg, m_markerOffsetStepper.NonStretchableInRow(),
            m_markerFlipBtn);

        m_stabBox.Content = TableLayout.Horizontal(EtoUtils.ControlSpacing,
            m_stabCountLbl, m_stabCountStepper.NonStretchableInRow(),
            m_stabRadiusImg, m_stabRadiusStepper.NonStretchableInRow(),
            m_stabOffsetImg, m_stabOffsetStepper.NonStretchableInRow(),
            m_stabFlipBtn);

        m_extremeNotchBox.Content = TableLayout.Horizontal(EtoUtils.ControlSpacing,
            m_extremeNotchShapeImg, m_extremeNotchShapeDropDown.NonStretchableInRow(), null,
            m_extremeNotchHeightImg, m_extremeNotchHeightStepper.NonStretchableInRow(),
            m_extremeNotchWidthImg, m_extremeNotchWidthStepper.NonStretchableInRow(),
            new TableCell(m_extremeNotchFlipBtn));

        m_freeNotchBox.Content = TableLayout.Horizontal(EtoUtils.ControlSpacing,
            m_freeNotchShapeImg, m_freeNotchShapeDropDown.NonStretchableInRow(), null,
            m_freeNotchHeightImg, m_freeNotchHeightStepper.NonStretchableInRow(),
            m_freeNotchWidthImg, m_freeNotchWidthStepper.NonStretchableInRow(),
            m_freeNotchFlipBtn);

        m_chamferBox.Content = TableLayout.Horizontal(EtoUtils.ControlSpacing,
            m_smoothRadioBtn, m_smoothImg, m_chamferRadioBtn, m_chamferImg,
            null,
            m_chamferDistAImg, m_chamferDistAStepper.NonStretchableInRow(),
            m_chamferDistBImg, m_chamferDistBStepper.NonStretchableInRow());

        // Content groups stack one per row in the left column, beside the preview image.
        m_contentBox.Content = new TableLayout
        {
            Padding = EtoUtils.LayoutPadding,
            Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
            Rows =
            {
                m_categoryBox,
                m_marginBox,
                m_markerBox,
                m_stabBox,
                m_extremeNotchBox,
                m_freeNotchBox,
                m_chamferBox
            }
        };

        // Outer padding is 8 pixels times the primary screen's scale, so it keeps its look on
        // high-DPI screens. Example: a scale of 1.5 gives 12.
        Content = new TableLayout
        {
            Padding = (int)(8 * Screen.PrimaryScreen.RealScale),
            Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
            Rows =
            {
                m_currentTemplateBox,
                TableLayout.Horizontal(EtoUtils.ControlSpacing, m_contentBox, m_previewImage),
                TableLayout.Horizontal(EtoUtils.ControlSpacing, null, m_applyBtn, m_okBtn)
            }
        };
    }
}
