using System.Collections.Generic;
using System.Windows.Forms;
using System.Text;

namespace FenreRio.UX;

public partial class ExportWarningDialog : Form
{
  /// <summary>
  /// Borderless, self-closing notice listing multi-boundary parts; a click on the message or 10 s
  /// closes it.
  /// </summary>
  public ExportWarningDialog(List<string> names)
  {
    InitializeComponent();
    ShowInTaskbar = false;

    // Message label
    m_msgLbl.Text = GetWarningString(names);
    m_msgLbl.Font = new System.Drawing.Font(Font.FontFamily, 11f);
    m_msgLbl.Click += (s, e) =>
    {
      Close();
    };

    // Message label have same bg color as the form
    // so it look like floating directly on the screen
    var timer = new Timer();
    timer.Interval = 10000; // 10 s
    timer.Start();
    timer.Tick += (s, e) =>
    {
      timer.Stop();
      Close();
    };
  }

  /// <summary>
  /// Builds the quoted, comma-separated list of part names after the translated warning text.
  /// </summary>
  public static string GetWarningString(IEnumerable<string> partNames)
  {
    var stringBuilder = new StringBuilder();
    stringBuilder.Append(IxdeTo.I18n.Tr("The following part(s) contain "
      + "more than one boundary and some cutting machines might not handle this well: "));
    foreach (string partName in partNames)
    {
      stringBuilder.Append("\"" + partName + "\", ");
    }
    // remove the last ", "
    stringBuilder.Remove(stringBuilder.Length - 2, 2);

    return stringBuilder.ToString();
  }
}
