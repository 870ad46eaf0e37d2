/*
 * Lets the user pick one of several backup .3dm files to restore. The constructor receives the
 * backups keyed by an integer, builds the layout, and FillForm lists each backup that has a
 * preview image as a thumbnail with a title and save time. Double-clicking an item or pressing
 * Restore asks for confirmation, turns the item's Key back into the integer and, when that works,
 * sets PickedFile and closes with Ok.
 */
using Rhino.FileIO;
using System.Collections.Generic;
using System.Drawing;
using Eto.Forms;
using Eto.Drawing;
using System;
using IxdeTo;

namespace FenreRio.UX
{
    public partial class TimeMachineEtoDialog : PatternNodeEtoDialog
    {
        /// <summary>
        /// Maps an integer key to a file path; the key is turned into each item's title and back,
        /// which is how PickedFile is found again.
        /// </summary>
        private Dictionary<int, string>? m_backups;
        public string PickedFile { get; private set; }

        private Button m_restoreButton = new Button();
        private ListBox m_thumbnails = new ListBox();

        public TimeMachineEtoDialog(Dictionary<int, string> backups)
        {
            // m_backups must be assigned before FillForm, which reads it.
            InitializeComponents();
            m_backups = backups;
            FillForm();
            MapEvents();
        }

        public override void SetDefaultButton()
        {
            DefaultButton = m_restoreButton;
        }

        /// <summary>
        /// Dumps creation information about the filename passed as parameter.
        /// </summary>
        /// <param name="filePath"></param>
        private string ExtractCreationDate(string filePath)
        {
            string startComment;
            string stopComment;
            int openNURBSFileVersion;
            DateTime revisionStarted_UTC;
            DateTime revisionStopped_UTC;

            // A file whose revision history cannot be read gets no date text.
            if (!File3dm.ReadRevisionHistory(filePath, out startComment, out stopComment, out openNURBSFileVersion, out revisionStarted_UTC, out revisionStopped_UTC))
                return "";

            //Convert UTC to local time
            revisionStopped_UTC = revisionStopped_UTC.ToLocalTime();
            // Uses the time the revision was stopped rather than started, in the current culture's
            // long date and time patterns, inside parentheses.
            return $"({revisionStopped_UTC.ToLongDateString()} at {revisionStopped_UTC.ToLongTimeString()})";
        }

        /// <summary>
        /// Fills the form with controls.
        /// </summary>
        protected override void FillForm()
        {
            // The entries are ordered with InverseComparer<int> before being added, which sets the
            // order of the list.
            var sortedBackups = new SortedDictionary<int, string>(m_backups, new InverseComparer<int>());

            foreach (var backup in sortedBackups)
            {
                System.Drawing.Bitmap bmp = File3dm.ReadPreviewImage(backup.Value);
                // Backups without a readable preview image are not listed, so they cannot be
                // picked here.
                if (bmp != null)
                {
                    bmp = Utility.ResizeBitmap(bmp, 256, 158);
                    // The Key keeps this title so OpenItem can turn it back into the dictionary
                    // key with GetProgressiveFromString.
                    string backupTitle = Utility.GetProgressiveString(backup.Key);
                    // When no date is found the text is just the title followed by a space.
                    string backupInfo = backupTitle + $" {ExtractCreationDate(backup.Value)}";

                    Eto.Drawing.Bitmap etoBmp = EtoUtils.ToEto(bmp);
                    m_thumbnails.Items.Add(new ImageListItem { Key = backupTitle, Text = backupInfo, Image = etoBmp });
                }
            }
        }

        protected override void MapEvents()
        {
            m_thumbnails.MouseDoubleClick += OnItemDoubleClick;
            m_restoreButton.Click += (s, e) => OpenItem();
        }

        private void OnItemDoubleClick(object sender, MouseEventArgs e)
        {
            // Only primary-button double-clicks open an item.
            if (e.Buttons != MouseButtons.Primary)
                return;
            OpenItem();
        }

        private void OpenItem(ListItem item = null)
        {
            // Without an explicit item the list's selection is used; with no selection nothing
            // happens.
            if (item == null)
            {
                if (m_thumbnails.SelectedIndex < 0) return;
                item = m_thumbnails.Items[m_thumbnails.SelectedIndex] as ListItem;
            }

            DialogResult msg = MessageBox.Show(I18n.Tr("Are you sure you want to restore the selected backup?"), I18n.Tr("Restore backup"), MessageBoxButtons.YesNo, MessageBoxType.Information);
            // Any answer other than Yes leaves the dialog open.
            if (msg != DialogResult.Yes)
                return;

            int bkpKey = Utility.GetProgressiveFromString(item.Key);
            // A Key that does not parse gives -1, so the dialog stays open and PickedFile is not
            // set.
            if (bkpKey != -1)
            {
                DialogResult = DialogResult.Ok;
                PickedFile = m_backups[bkpKey];
                Close();
            }
        }

        private void InitializeComponents()
        {
            Title = I18n.Tr("Restore backup");
            m_restoreButton.Text = I18n.Tr("Restore");
            Resizable = true;
            MinimumSize = new Eto.Drawing.Size(450, 300);
            Size = new Eto.Drawing.Size(600, 500);

            var layout = new TableLayout
            {
                Padding = EtoUtils.DialogPadding,
                Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows = {
                    new TableRow(m_thumbnails) { ScaleHeight = true },
                    TableLayout.Horizontal(EtoUtils.ControlSpacing, null, m_restoreButton)
                }
            };
            Content = layout;
        }
    }
}
