/*
 * Lists the ancestor nodes shared by a group of dependant nodes and lets the user swap one of them
 * for another picked node. Selecting a row highlights that ancestor's cached curve through a
 * preview conduit, which is disabled again when the dialog closes. A replacement takes effect as
 * soon as the pick succeeds: it updates every dependant, moves the dependency links from the old
 * ancestor to the new one, and updates the list. OK and Cancel only set Result before closing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Eto.Forms;
using IxdeTo;
using Rhino;
using Rhino.Display;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace FenreRio.UX
{
  /// <summary>
  /// Dialog to replace the common generating lines of dependant nodes
  /// </summary>
  public class ChangeAncestorDialog : PatternNodeEtoDialog
  {
    PreviewConduit m_previewConduit;
    RhinoDoc m_doc;
    List<DependantNode> m_depnodes;
    /// <summary>
    /// Kept index-aligned with the list box items; selection handlers look up ancestors by list
    /// index.
    /// </summary>
    List<PatternNode> m_ancestors;

    ListBox m_listbox = new ListBox();
    GroupBox m_group = new GroupBox();
    Button m_replaceBtn = new Button();
    Button m_okBtn = new Button();
    Button m_cancelBtn = new Button();

    public ChangeAncestorDialog(RhinoDoc doc, List<DependantNode> depnodes, List<PatternNode> ancestors)
    {
      m_doc = doc;
      m_depnodes = depnodes;
      m_ancestors = ancestors;

      m_previewConduit = new PreviewConduit(doc);
      // A thickness of 3 makes the highlighted ancestor curve stand out from normal geometry.
      m_previewConduit.CurveThickness = 3;

      InitializeComponents();
      LocalizeForm();
      FillForm();

      // Keeps the dialog above other windows while the user picks in the viewports.
      Topmost = true;
    }

    #region Overrides

    public override void SetDefaultButton()
    {
      DefaultButton = m_okBtn;
    }

    #endregion

    /// <summary>
    /// Sets the form title and the button names using the User's Rhino locale
    /// </summary>
    private void LocalizeForm()
    {
      Title = I18n.Tr("Replace common generating lines");
      m_replaceBtn.Text = I18n.Tr("Replace");
      m_okBtn.Text = I18n.Tr("OK");
      m_cancelBtn.Text = I18n.Tr("Cancel");
    }

    protected override void MapEvents()
    {
      // Nothing to do here
    }

    protected override void FillForm()
    {
      // Item i shows m_ancestors[i]; the replace and selection handlers depend on this order.
      for (int i = 0; i < m_ancestors.Count; i++)
      {
        var node = m_ancestors[i];
        m_listbox.Items.Add(new ListItem { Text = node.NodeName });
      }
      m_listbox.SelectedIndexChanged += OnListSelectedIndexChanged;

      m_replaceBtn.Click += OnReplaceClicked;
      m_okBtn.Click += OnOkClicked;
      m_cancelBtn.Click += OnCancelClicked;
    }

    private void OnCancelClicked(object sender, EventArgs e)
    {
      Result = false;
      Close();
    }

    private void OnOkClicked(object sender, EventArgs e)
    {
      Result = true;
      Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
      base.OnClosing(e);
      // Turning the conduit off keeps the highlight from staying in the views after the dialog is
      // gone.
      m_previewConduit.Enabled = false;
    }

    private void OnReplaceClicked(object sender, EventArgs e)
    {
      // Without a selected row there is no ancestor to replace.
      if (m_listbox.SelectedIndex < 0)
      {
        return;
      }
      this.PushPickButton((s, arg) =>
      {

        // Ask for new curves
        using (var go = new CustomGetObject(m_doc))
        {
          go.SetCommandPrompt("Select new ");
          var res = go.Get();
          if (res != GetResult.Object)
          {
            return;
          }
          var newAnc = go.GetNode(true);

          // Do the replacing
          var selectedIndex = m_listbox.SelectedIndex;
          var oldAnc = m_ancestors[selectedIndex];
          for (int i = 0; i < m_depnodes.Count; i++)
          {
            // Each dependant gets the new ancestor, and the links are moved on both sides so the
            // old node stops listing it and the new node starts listing it.
            m_depnodes[i].ReplaceAncestorNode(oldAnc, newAnc, DependantNode.ReplacementType.Simple);
            oldAnc.RemoveDependent(m_depnodes[i]);
            newAnc.AddDependent(m_depnodes[i]);
          }

          // Update this dialog itself
          m_ancestors[selectedIndex] = newAnc;
          m_listbox.Items[selectedIndex] = new ListItem { Text = newAnc.NodeName };
        }
      });

      // Refreshes the viewports and the dialog after the replace attempt.
      m_doc.Views.Redraw();
      Invalidate();
    }

    private void OnListSelectedIndexChanged(object sender, EventArgs e)
    {
      int selectedIndex = m_listbox.SelectedIndex;
      if (selectedIndex < 0)
      {
        return;
      }

      // Shows the cached curve of the selected ancestor and turns the highlight on.
      m_previewConduit.CurveToDraw = m_ancestors[selectedIndex].GetCachedCurve();
      m_previewConduit.Enabled = true;
      m_doc.Views.Redraw();
    }

    /// <summary>
    /// Initializes the dialog components
    /// </summary>
    private void InitializeComponents()
    {
      Size = new Eto.Drawing.Size(250, 350);
      m_group.Content = new TableLayout
      {
        Padding = 3,
        Spacing = new Eto.Drawing.Size(3, 3),
        Rows =
        {
          new TableRow(){ Cells = {m_listbox}, ScaleHeight = true },
          {new TableLayout(
            new TableRow(null, m_replaceBtn)
          )}
        },
        Width = -1
      };
      Content = new TableLayout
      {
        Padding = 7,
        Width = -1,
        Spacing = new Eto.Drawing.Size(3, 3),
        Rows =
        {
          new TableRow(){ Cells = {m_group}, ScaleHeight = true },
          {new TableLayout(
            new TableRow(null, m_cancelBtn, m_okBtn)
          ){Spacing = new Eto.Drawing.Size(3, 3)}}
        },
      };
      // SetDefaultButton assigns the same button again.
      DefaultButton = m_okBtn;
    }
  }
}
