/*
 * Shows a dialog that lists line types as preview images in a grid and returns the chosen line
 * type's index in the document's linetype table. The constructor stores the document and current
 * index, then runs InitializeComponent, FillForm, LocalizeForm and MapEvents in that order.
 * FillForm and MapEvents dereference the grid and buttons with !, so they rely on
 * InitializeComponent having set those fields first. Each grid row carries two pre-rendered
 * bitmaps, and the cell swaps between them as selection changes. On OK, the selected row's name is
 * looked up in the linetype table and stored in LineTypeIndex.
 */
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using Rhino;
using Rhino.DocObjects.Tables;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using FenreRio.UX;

#nullable enable

namespace FenreRio.UX
{
    public partial class CustomSetLineTypeDialog : PatternNodeEtoDialog
    {
        private readonly RhinoDoc m_doc;
        private readonly int m_currentLineTypeIndex;
        public int LineTypeIndex { get; set; }

        /// <summary>
        /// Creates a new instance of CustomSetLineTypeDialog
        /// </summary>
        public CustomSetLineTypeDialog(RhinoDoc doc, int currentLineTypeIndex)
        {
            m_doc = doc;
            m_currentLineTypeIndex = currentLineTypeIndex;

            InitializeComponent();
            FillForm();
            LocalizeForm();
            MapEvents();

            // A value of -1 leaves the grid with no preselected row. Any other value is used
            // directly as a grid row number.
            if (m_currentLineTypeIndex != -1)
            {
                m_lineTypeListView!.SelectedRow = m_currentLineTypeIndex;
            }
        }

        public override void SetDefaultButton()
        {
            DefaultButton = m_okBtn;
        }

        const int ColWidth = 100;

        GridView? m_lineTypeListView;
        Button? m_okBtn;
        Button? m_cancelBtn;

        /// <summary>
        /// The fixed size of every preview cell's ImageView.
        /// </summary>
        internal static readonly Size ImageSize = new Size(200, 24);

        /// <summary>
        /// A grid row that carries the preview for both selection states, so the cell never has to
        /// render on the fly.
        /// </summary>
        class SelectableImgeGridItem : GridItem
        {
            /// <summary>
            /// Get/Sets the unselected image
            /// </summary>
            public Image? Unselected
            {
                get; set;
            }

            /// <summary>
            /// Get/Sets the selected image
            /// </summary>
            public Image? Selected
            {
                get; set;
            }

            /// <summary>
            /// Name of the preset
            /// </summary>
            public string? Name
            {
                get; set;
            }
        }

        class SelectableImageCell : CustomCell
        {
            protected override Control OnCreateCell(CellEventArgs args)
            {
                var imageView = new ImageView
                {
                    Size = ImageSize
                };
                return imageView;
            }

            /// <summary>
            /// Runs each time a cell is configured. It returns silently when the row is not one of
            /// these items or the control is not an ImageView, leaving the cell unchanged.
            /// </summary>
            protected override void OnConfigureCell(CellEventArgs e, Control? control)
            {
                base.OnConfigureCell(e, control);
                var item = e.Item as SelectableImgeGridItem;
                if (item == null)
                    return;
                var imageView = control as ImageView;
                if (imageView == null)
                    return;


                // use selected property to put the correct image in.
                if (e.IsSelected)
                {
                    imageView.Image = item.Selected;
                }
                else
                {
                    imageView.Image = item.Unselected;
                }
            }
        }

        private List<SelectableImgeGridItem>? m_dataStore = null;

        protected override void FillForm()
        {
            // Load the default linetypes as the first user has opened
            // the document prior to this plugin loading, so the standard
            // linetypes may not exist in a new plugin session. LoadDefautLinetypes
            // will only add the standard linetypes if they don't already exist.
            m_doc.Linetypes.LoadDefaultLinetypes();

            var table = m_doc.Linetypes;

            m_dataStore = new List<SelectableImgeGridItem>();
            // Row 0 is built from a null linetype under the continuous name, so every table
            // linetype appears one row later than its position in the loop.
            var first = new SelectableImgeGridItem
            {
                Selected = GeneratePreviewBitmap(null, true),
                Unselected = GeneratePreviewBitmap(null, false),
                Name = table.ContinuousLinetypeName
            };
            m_dataStore.Add(first);

            foreach (var linetype in table)
            {
                var item = new SelectableImgeGridItem();
                item.Selected = GeneratePreviewBitmap(linetype, true);
                item.Unselected = GeneratePreviewBitmap(linetype, false);
                item.Name = linetype.Name;
                m_dataStore.Add(item);
            }
            // Assigning a new list replaces all rows. Invalidate then forces the grid to repaint
            // with the new previews.
            m_lineTypeListView!.DataStore = m_dataStore;
            m_lineTypeListView!.Invalidate();
        }

        protected override void MapEvents()
        {
            m_okBtn!.Click += OnOkClicked;
            m_cancelBtn!.Click += (s, e) => Close();

            // Pressing B goes through the same OnOkClicked path as clicking OK.
            this.MapKey(Keys.B, () => m_okBtn!.PerformClick());
        }

        protected void LocalizeForm()
        {
            Title = I18n.Tr("Set line type");
        }

        void OnOkClicked(object? sender, EventArgs e)
        {
            // If no row is selected, the method returns here and the dialog stays open with no
            // result set.
            var targets = new List<object>(m_lineTypeListView!.SelectedItems);
            if (targets.Count == 0) 
                return;

            var t = targets[0] as SelectableImgeGridItem;
            // The index comes from a name lookup, not from the row position. For example,
            // selecting row 0 looks up ContinuousLinetypeName.
            LineTypeIndex = m_doc.Linetypes.Find(t!.Name);
            // DialogResult is set before Close, so callers can tell an OK from a Cancel, which
            // only closes.
            DialogResult = DialogResult.Ok;
            Close();
        }
    }
}
