/*
 * Declares two abstract bases: a WinForms form that saves and restores its geometry through
 * PersistentSettings, and an Eto dialog returning bool with a settable result.
 */
using System.Windows.Forms;
using YamlDotNet.Serialization;
using Rhino;

namespace IxdeTo
{
  public abstract class RestorableForm : Form
  {
    public abstract void SaveGeometry(PersistentSettings settings);
    public abstract void RestoreGeometry(PersistentSettings settings);
  }

  public abstract class RestorableDialog : Eto.Forms.Dialog<bool>
  {
    public abstract Eto.Forms.DialogResult DialogResult { get; protected set; }
    public abstract void SetDefaultButton();
  }
}
