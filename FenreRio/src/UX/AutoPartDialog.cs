/*
 * Shows an Eto dialog that edits an AutoPart's name and the set of pattern node types it captures.
 * The constructor builds the controls, sets their localized texts, loads the part's name and types
 * into the text box and checkboxes, then wires events. Most checkboxes stand for one node type,
 * but the mirror box reads and writes two types and the stab box writes two. Confirming, by the OK
 * button or the alternate mouse button, replaces the part's name and whole type set and closes
 * with Ok. The part is changed only on that confirm path.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using IxdeTo.Parts;

namespace FenreRio.UX;

public class AutoPartDialog : PatternNodeEtoDialog
{
    /// <summary>
    /// Part being edited; WriteBackPart changes this object directly when the dialog is confirmed.
    /// </summary>
    private AutoPart m_autoPart;
    private TextBox m_nameTxt;
    private Label m_nameLbl;
    private GroupBox m_typesBox;
    private CheckBox m_baseCurvesChk;
    private CheckBox m_markersChk;
    private CheckBox m_boundariesChk;
    private CheckBox m_mirrorsChk;
    private CheckBox m_chainsChk;
    private CheckBox m_notchesChk;
    private CheckBox m_constrainedChainsChk;
    private CheckBox m_sizeCodesChk;
    private CheckBox m_constructionLinesChk;
    private CheckBox m_smoothsChk;
    private CheckBox m_decorationsChk;
    private CheckBox m_stabsChk;
    private CheckBox m_gimpLinesChk;
    private CheckBox m_transformedCurvesChk;
    private CheckBox m_marginsChk;
    private CheckBox m_annotationsChk;
    private CheckBox m_averageCurvesChk;
    private CheckBox m_gradeCentersChk;
    private Button m_okBtn;

    public AutoPartDialog(AutoPart part)
    {
        // Must be set before FillForm, which reads the name and types from it.
        m_autoPart = part;
        this.InitializeComponent();
        // LocalizeForm must run before FillForm, because it resets the name box to the default
        // text, which would otherwise overwrite the part's real name.
        this.LocalizeForm();
        this.FillForm();
        this.MapEvents();

        // The OK click is hooked here, not in MapEvents; both paths end in OnOkClicked.
        m_okBtn.Click += OnOkClicked;
    }

    /// <summary>
    /// Lets Enter confirm the dialog through the OK button.
    /// </summary>
    public override void SetDefaultButton() => this.DefaultButton = m_okBtn;

    /// <summary>
    /// Only ever sets boxes to checked; boxes for absent types keep the unchecked state they had
    /// when the controls were built.
    /// </summary>
    protected override void FillForm()
    {
        m_nameTxt.Text = m_autoPart.Name;
        if (m_autoPart.HasType(typeof(BaseCurveNode)))
        {
            m_baseCurvesChk.Checked = true;
        }

        if (m_autoPart.HasType(typeof(BoundaryNode)))
        {
            m_boundariesChk.Checked = true;
        }

        if (m_autoPart.HasType(typeof(ChainCurveNode)))
        {
            m_chainsChk.Checked = true;
        }

        if (m_autoPart.HasType(typeof(ConstrainedChainNode)))
        {
            m_constrainedChainsChk.Checked = true;
        }

        if (m_autoPart.HasType(typeof(ConstructionLineNode)))
        {
            m_constructionLinesChk.Checked = true;
        }

        if (m_autoPart.HasType(typeof(DecorationNode)))
        {
            m_decorationsChk.Checked = true;
        }

        if (m_autoPart.HasType(typeof(GimpNode)))
        {
            m_gimpLinesChk.Checked = true;
        }

        if (m_autoPart.HasType(typeof(MarginNode)))
        {
            m_marginsChk.Checked = true;
        }

        if (m_autoPart.HasType(typeof(MarkerNode)))
        {
            m_markersChk.Checked = true;
        }

        // Either mirror type checks the box, and WriteBackPart then adds both, so a part holding
        // only MirrorNode gains MultiObjectMirrorNode after OK.
        if (m_autoPart.HasType(typeof(MirrorNode)) || m_autoPart.HasType(typeof(MultiObjectMirrorNode)))
        {
            m_mirrorsChk.Checked = true;
        }

        if (m_autoPart.HasType(typeof(NotchNode)))
        {            
            m_notchesChk.Checked = true;
        }
                    
        if (m_autoPart.HasType(typeof(SizeCodeNode)))
        {
            m_sizeCodesChk.Checked = true;
        }

        if (m_autoPart.HasType(typeof(SmoothCornerNode)))
        {
            m_smoothsChk.Checked = true;
        }

        // Only StabNode is tested here, so a part holding StabIntersectionNode alone shows this
        // box unchecked and loses that type on OK.
        if (m_autoPart.HasType(typeof(StabNode)))
        {
            m_stabsChk.Checked = true;
        }

        if (m_autoPart.HasType(typeof(TransformNode)))
        {
            m_transformedCurvesChk.Checked = true;
        }

        if (m_autoPart.HasType(typeof(AnnotationNode)))
        {
            m_annotationsChk.Checked = true;
        }

        if (m_autoPart.HasType(typeof(AverageCurveNode)))
        {
            m_averageCurvesChk.Checked = true;
        }

        if (m_autoPart.HasType(typeof(GradePointNode)))
        {            
            m_gradeCentersChk.Checked = true;
        }
    }

    /// <summary>
    /// Repeats texts that InitializeComponent already set, including the default name that FillForm
    /// then replaces.
    /// </summary>
    private void LocalizeForm()
    {
        Title = I18n.Tr("Create new auto part");
        m_nameTxt.Text = I18n.Tr("Auto part");
        m_nameLbl.Text = I18n.Tr("Auto part name");
        m_typesBox.Text = I18n.Tr("Captured types");

        m_baseCurvesChk.Text = I18n.Tr("Base curves");
        m_markersChk.Text = I18n.Tr("Markers");
        m_boundariesChk.Text = I18n.Tr("Boundaries");
        m_mirrorsChk.Text = I18n.Tr("Mirror lines");
        m_chainsChk.Text = I18n.Tr("Chains");
        m_notchesChk.Text = I18n.Tr("Notches");
        m_constrainedChainsChk.Text = I18n.Tr("Constrained chains");
        m_sizeCodesChk.Text = I18n.Tr("Size codes");
        m_constructionLinesChk.Text = I18n.Tr("Construction lines");
        m_smoothsChk.Text = I18n.Tr("Smoothed corners");
        m_decorationsChk.Text = I18n.Tr("Decorations");
        m_stabsChk.Text = I18n.Tr("Stabs");
        m_gimpLinesChk.Text = I18n.Tr("Gimp lines");
        m_transformedCurvesChk.Text = I18n.Tr("Transformed curves");
        m_marginsChk.Text = I18n.Tr("Margins");
        m_annotationsChk.Text = I18n.Tr("Annotations");
        m_averageCurvesChk.Text = I18n.Tr("Average curves");
        m_gradeCentersChk.Text = I18n.Tr("Grade centers");

        m_okBtn.Text = I18n.Tr("OK");
    }

    protected override void MapEvents()
    {
        // MapMouseButton is given the Alternate button, which runs the same confirm path as OK.
        this.MapMouseButton(MouseButtons.Alternate, () => OnOkClicked());
        // On show, the whole name is selected and focused so typing replaces it at once.
        this.Shown += (s, e) => { m_nameTxt.SelectAll(); m_nameTxt.Focus(); };
    }

    /// <summary>
    /// Runs only from OnOkClicked, so cancelling leaves the part untouched.
    /// </summary>
    private void WriteBackPart()
    {
        m_autoPart.SetName(m_nameTxt.Text);
        // Clearing first makes the result exactly the checked set, so unchecking a box removes its
        // type.
        m_autoPart.RemoveAllTypes();
        // Checked is a nullable bool, so comparing with true treats an indeterminate (null) state
        // as unchecked.
        if (m_baseCurvesChk.Checked == true)
        {
            m_autoPart.AddType(typeof(BaseCurveNode));
        }

        if (m_boundariesChk.Checked == true)
        {
            m_autoPart.AddType(typeof(BoundaryNode));
        }

        if (m_chainsChk.Checked == true)
        {
            m_autoPart.AddType(typeof(ChainCurveNode));
        }

        if (m_constrainedChainsChk.Checked == true)
        {
            m_autoPart.AddType(typeof(ConstrainedChainNode));
        }
        if (m_constructionLinesChk.Checked == true)
        {
            m_autoPart.AddType(typeof(ConstructionLineNode));
        }

        if (m_decorationsChk.Checked == true)
        {
            m_autoPart.AddType(typeof(DecorationNode));
        }

        if (m_gimpLinesChk.Checked == true)
        {
            m_autoPart.AddType(typeof(GimpNode));
        }

        if (m_marginsChk.Checked == true)
        {
            m_autoPart.AddType(typeof(MarginNode));
        }

        if (m_markersChk.Checked == true)
        {
            m_autoPart.AddType(typeof(MarkerNode));
        }

        if (m_mirrorsChk.Checked == true)
        {
            m_autoPart.AddType(typeof(MirrorNode));
            // The one mirror box stands for both mirror node types, matching the either-or test in
            // FillForm.
            m_autoPart.AddType(typeof(MultiObjectMirrorNode));
        }

        if (m_notchesChk.Checked == true)
        {
            m_autoPart.AddType(typeof(NotchNode));
        }

        if (m_sizeCodesChk.Checked == true)
        {
            m_autoPart.AddType(typeof(SizeCodeNode));
        }

        if (m_smoothsChk.Checked == true)
        {
            m_autoPart.AddType(typeof(SmoothCornerNode));
        }

        if (m_stabsChk.Checked == true)
        {
            m_autoPart.AddType(typeof(StabNode));
            // Stab intersections always follow the stab box; there is no separate checkbox for
            // them.
            m_autoPart.AddType(typeof(StabIntersectionNode));
        }

        if (m_transformedCurvesChk.Checked == true)
        {
            m_autoPart.AddType(typeof(TransformNode));
        }

        if (m_annotationsChk.Checked == true)
        {
            m_autoPart.AddType(typeof(AnnotationNode));
        }

        if (m_averageCurvesChk.Checked == true)
        {
            m_autoPart.AddType(typeof(AverageCurveNode));
        }

        if(m_gradeCentersChk.Checked == true)
        {
            m_autoPart.AddType(typeof(GradePointNode));
        }
    }

    /// <summary>
    /// Default arguments let this serve as the Click handler and also be called with no arguments
    /// from the mouse mapping in MapEvents.
    /// </summary>
    private void OnOkClicked(object sender = null, EventArgs e = null)
    {
        // The part is written before the result is set and the dialog closes, so the caller sees
        // the edited part once Ok is returned.
        this.WriteBackPart();
        this.DialogResult = DialogResult.Ok;
        this.Close();
    }

    /// <summary>
    /// Builds the layout: a row with the name box and its label, a group of 18 checkboxes in nine
    /// rows of two, and a last row with an empty cell and the OK button.
    /// </summary>
    private void InitializeComponent()
    {
        Title = I18n.Tr("Create new auto part");
        MinimumSize = new Size(200, 200);
        Padding = 8;

        m_nameTxt = new TextBox { Text = I18n.Tr("Auto part") };
        m_nameLbl = new Label { Text = I18n.Tr("Auto part name") };

        m_typesBox = new GroupBox { Text = I18n.Tr("Captured types"), Padding = EtoUtils.LayoutPadding };
        m_baseCurvesChk = new CheckBox { Text = I18n.Tr("Base curves") };
        m_markersChk = new CheckBox { Text = I18n.Tr("Markers") };
        m_boundariesChk = new CheckBox { Text = I18n.Tr("Boundaries") };
        m_mirrorsChk = new CheckBox { Text = I18n.Tr("Mirror lines") };
        m_chainsChk = new CheckBox { Text = I18n.Tr("Chains") };
        m_notchesChk = new CheckBox { Text = I18n.Tr("Notches") };
        m_constrainedChainsChk = new CheckBox { Text = I18n.Tr("Constrained chains") };
        m_sizeCodesChk = new CheckBox { Text = I18n.Tr("Size codes") };
        m_constructionLinesChk = new CheckBox { Text = I18n.Tr("Construction lines") };
        m_smoothsChk = new CheckBox { Text = I18n.Tr("Smoothed corners") };
        m_decorationsChk = new CheckBox { Text = I18n.Tr("Decorations") };
        m_stabsChk = new CheckBox { Text = I18n.Tr("Stabs") };
        m_gimpLinesChk = new CheckBox { Text = I18n.Tr("Gimp lines") };
        m_transformedCurvesChk = new CheckBox { Text = I18n.Tr("Transformed curves") };
        m_marginsChk = new CheckBox { Text = I18n.Tr("Margins") };
        m_annotationsChk = new CheckBox { Text = I18n.Tr("Annotations") };
        m_averageCurvesChk = new CheckBox { Text = I18n.Tr("Average curves") };
        m_gradeCentersChk = new CheckBox { Text = I18n.Tr("Grade centers") };
        m_typesBox.Content = new TableLayout
        {
            Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
            Rows =
            {
                new TableRow(m_baseCurvesChk, m_markersChk),
                new TableRow(m_boundariesChk, m_mirrorsChk),
                new TableRow(m_chainsChk, m_notchesChk),
                new TableRow(m_constrainedChainsChk, m_sizeCodesChk),
                new TableRow(m_constructionLinesChk, m_smoothsChk),
                new TableRow(m_decorationsChk, m_stabsChk),
                new TableRow(m_gimpLinesChk, m_transformedCurvesChk),
                new TableRow(m_marginsChk, m_annotationsChk),
                new TableRow(m_averageCurvesChk, m_gradeCentersChk)
            }
        };

        m_okBtn = new Button { Text = I18n.Tr("OK") };

        Content = new TableLayout
        {
            Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
            Rows =
            {
                new StackLayout
                {
                    Spacing = EtoUtils.ControlSpacing,
                    Orientation = Orientation.Horizontal,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Items =
                    {
                        m_nameTxt,
                        m_nameLbl
                    }
                },
                m_typesBox,
                new TableLayout
                {
                    Width = -1,
                    Rows = { new TableRow(null, m_okBtn) }
                }
            }
        };
    }
}
