/*
 * A modal dialog that asks for a size name. The constructor builds the controls, puts the given
 * name in the text box, localizes the labels and wires the two buttons. OK copies the text into
 * SizeName and closes with DialogResult.Ok. Cancel closes with DialogResult.Cancel and leaves
 * SizeName as it was, so callers should read SizeName only after an Ok result.
 */
using IxdeTo;
using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;
using I18N = IxdeTo.I18n;

namespace FenreRio.UX
{
  public class AddGradingSizeDialog : PatternNodeEtoDialog
  {
    private ImageView m_icon;
    private TextBox m_text;
    private Button m_okBtn;
    private Button m_cancelBtn;

    /// <summary>
    /// Written only by the OK handler; a plain string property, so it is null until OK or a caller
    /// sets it.
    /// </summary>
    public string SizeName { get; set; }

    public AddGradingSizeDialog(string name) : base()
    {
      // Creates m_text, m_icon and the buttons, so it must run before any line below touches them.
      InitializeComponents();

      Resizable = false;
      MinimumSize = new Size(200, 80);

      m_text.Text = name;
      m_icon.Image = Icons.ic_grade_group_rename.ToEto();

      // Overwrites the literal button texts from InitializeComponents with translated ones.
      LocalizeForm();

      m_okBtn.Click += (sender, args) =>
      {
        SizeName = m_text.Text;
        DialogResult = DialogResult.Ok;
        Close();    
      };

      m_cancelBtn.Click += (sender, args) =>
      {
        DialogResult = DialogResult.Cancel;
        Close();
      };
    }

    public override void SetDefaultButton()
    {
      DefaultButton = m_okBtn;
    }

    /// <summary>
    /// Button events are wired in the constructor instead, so nothing is mapped here.
    /// </summary>
    protected override void MapEvents()
    {
      ;
    }

    protected override void FillForm()
    {
      ;
    }

    private void LocalizeForm()
    {
      Title = I18N.Tr("Add size");
      m_text.ToolTip = I18N.Tr("Size name");
      m_okBtn.Text = I18N.Tr("OK");
      m_cancelBtn.Text = I18N.Tr("Cancel");
    }

    private void InitializeComponents()
    {
      m_icon = new ImageView { ID = "m_icon", Size = new Eto.Drawing.Size(24, 24)};
      m_text = new TextBox { ID = "m_text" };
      m_okBtn = new Button { ID = "m_okBtn", Text = "OK" };
      m_cancelBtn = new Button { ID = "m_cancelBtn", Text = "Cancel" };

      // dialog content
      var layout = new TableLayout();
      layout.Padding = EtoUtils.DialogPadding;
      layout.Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing);

      var rows = layout.Rows;
      rows.Add(TableLayout.Horizontal(EtoUtils.ControlSpacing, m_icon, new TableCell(m_text, true)));
      rows.Add(TableLayout.Horizontal(EtoUtils.ControlSpacing, null, m_cancelBtn, m_okBtn));

      Content = layout;
    }
  }
}
