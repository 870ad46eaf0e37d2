/*
 * Lets the user pick a grading group for each visible pattern part and hands back the choices as a
 * part-to-group map. The constructor builds the controls, copies the caller's group names and
 * appends a translated "None" entry, then fills one PartGroupItem row per visible part, with its
 * thumbnail and current group. BuildGrid binds those rows to a grid whose group column is a
 * DropDownCell. Each drop-down is bound two-way to its row's GroupName, so selections land back in
 * m_groupItems. GetAssignments reads that collection after the dialog closes and turns "None" or
 * an empty group into an empty string.
 */
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;
using IxdeTo.Parts;
using IxdeTo;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace FenreRio.UX
{
    public class GradeGroupPartAssignmentDialog : PatternNodeEtoDialog
    {
        PartManager m_partMan;
        ObservableCollection<string> m_groupNames = new ObservableCollection<string>(); 
        GridView<PartGroupItem> m_grid;
        ObservableCollection<PartGroupItem> m_groupItems = new ObservableCollection<PartGroupItem>();
        Button m_okBtn;

        /// <summary>
        /// One grid row. Each setter raises PropertyChanged with the property's name, so bound
        /// cells refresh when a value changes.
        /// </summary>
        internal class PartGroupItem : INotifyPropertyChanged
        {
            string m_partName;
            Image m_partImage;
            string m_groupName;
             
            public event PropertyChangedEventHandler PropertyChanged;

            public string PartName {
                get { return m_partName; }
                set { m_partName = value;
                    if (PropertyChanged != null)
                        PropertyChanged(this, new PropertyChangedEventArgs("PartName"));
                }
            }
            public Image PartImage {
                get { return m_partImage; }
                set { m_partImage = value;
                    if (PropertyChanged != null)
                        PropertyChanged(this, new PropertyChangedEventArgs("PartImage"));
                }
            }
            public string GroupName {
                get { return m_groupName; }
                set { m_groupName = value;
                    if (PropertyChanged != null)
                        PropertyChanged(this, new PropertyChangedEventArgs("GroupName"));
                }
            }

            public PartGroupItem(string partName, Image image, string group)
            {
                PartName = partName;
                PartImage = image;
                GroupName = group;
            }
        }

        public GradeGroupPartAssignmentDialog(PartManager  manager, List<string> names )
        {
            // Controls must exist before LocalizeForm sets the button text and before FillForm
            // fills the grid.
            InitializeComponent();
            m_partMan = manager;
            m_groupNames = new ObservableCollection<string>(names);
            // "None" is added last, so it appears at the end of every drop-down. It is translated
            // with the same I18n.Tr call that GetAssignments later compares against.
            m_groupNames.Add(I18n.Tr("None"));
            LocalizeForm();
            FillForm();
            MapEvents();
        }

        protected override void MapEvents()
        {
            m_okBtn.Click += (s, e) => { DialogResult = DialogResult.Ok; Close(); };
        }

        protected void LocalizeForm()
        {
            Title = I18n.Tr("Assign grading groups to parts");
            m_okBtn.Text = I18n.Tr("OK");
        }

        public override void SetDefaultButton()
        {
            DefaultButton = m_okBtn;
        }

        protected override void FillForm()
        {
            PartThumbnailOptions thumbnailOptions = new PartThumbnailOptions()
            {
                Marks = PartThumbnailOptions.Mark.None,
                Side = Utility.ScalePixels(NodeSettings.PartIconSize)
            };

            foreach (var part in m_partMan.GetPatternParts(PartManager.VisibleState.Visible)) {
               
                // Thumbnails are taken with no marks and a side of the scaled part icon size,
                // using the options built above.
                Bitmap partIcon =  EtoUtils.ToEto(part.GetThumbnailFast(thumbnailOptions));
                string currentGroupName = "";
                // Only the out value is used, as the row's initial group.
                part.IsGradingLikeGroup(out currentGroupName);
                m_groupItems.Add(new PartGroupItem(part.Name, partIcon, currentGroupName));        
            }
            BuildGrid();
        }

        void BuildGrid()
        {
            this.m_grid.Columns.Clear();

            var imageColumn = new GridColumn()
            {
                HeaderText = I18n.Tr("Part Preview"),
                AutoSize = true,
                DataCell = new ImageViewCell("PartImage"),
                Width = NodeSettings.PartIconSize,
            };
            this.m_grid.Columns.Add(imageColumn);

            var nameColumn = new GridColumn()
            {
                HeaderText = I18n.Tr("Part name"),
                AutoSize = true,
                DataCell = new TextBoxCell("PartName")               
            };
            this.m_grid.Columns.Add(nameColumn);

            var groupColumn = new GridColumn()
            {
                ID = "groupNameColumn",
                HeaderText = I18n.Tr("Grading group"),
                AutoSize = true,
                DataCell = new DropDownCell("GroupName", new List<string>(m_groupNames))
            };
            this.m_grid.Columns.Add(groupColumn);

            // The row height equals the part icon size so that each thumbnail fits its row.
            this.m_grid.RowHeight = NodeSettings.PartIconSize;

            this.m_grid.DataStore = m_groupItems;

            this.m_grid.UpdateBindings(Eto.Forms.BindingUpdateMode.Source);
        
            this.m_grid.Invalidate();
        }

        /// <summary>
        /// An empty string means no group. A row whose name does not resolve to a PatternPart is
        /// skipped. If two rows resolve to the same part, Dictionary.Add throws.
        /// </summary>
        public Dictionary<PatternPart, string> GetAssignments()
        {
            Dictionary<PatternPart, string> assignments = new Dictionary<PatternPart, string>();
            foreach (var item in m_groupItems) { 
              var p = m_partMan.Get(item.PartName) as PatternPart;
               if ( p != null ) {
                  var groupToAssign = "";
                 // An empty group and the translated "None" entry both become "" in the result.
                 if ( !string.IsNullOrEmpty(item.GroupName) )
                     if ( item.GroupName != I18n.Tr("None") )
                          groupToAssign = item.GroupName;

                  assignments.Add(p, groupToAssign);  
                }

            }
            return assignments;
        }

        void InitializeComponent()
        {
            Resizable = true;

            this.MinimumSize = new Size(400, 400);

            m_grid = new GridView<PartGroupItem>() { ID = "m_grid", Height = 300 };

            m_okBtn = new Button() { ID = "m_okBtn", Text = "OK"};

            var layout = new TableLayout();
            layout.Padding = (Padding)EtoUtils.DialogPadding;
            layout.Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing);

            layout.Rows.Add(new TableRow(m_grid) { ScaleHeight = true });
            layout.Rows.Add(TableLayout.Horizontal(EtoUtils.ControlSpacing,null, m_okBtn));
            Content = layout;
        }

        /// <summary>
        /// Grid cell that shows a drop-down of fixed string items. Each item's key equals its text,
        /// so the bound property receives the group name itself.
        /// </summary>
        internal class DropDownCell : CustomCell
        {
            string m_textBindingPropertyName;
            ListItemCollection m_items;

            public DropDownCell(string textBindingPropertyName, List<string > items)
            {
                m_textBindingPropertyName = textBindingPropertyName;
                m_items = new ListItemCollection();
                foreach (var item in items)
                    m_items.Add(new ListItem { Key = item, Text = item });
            }

            protected override Control OnCreateCell(CellEventArgs args)
            {
                DropDown dropDown = new DropDown()
                {
                    ID = $"m_cell_{args.Row}"
                };
                // The same ListItem instances are shared by the drop-downs of every row.
                dropDown.Items.AddRange(m_items);
                var partItem = args.Item as PartGroupItem;

                dropDown.DataContext = partItem;
                // The two-way binding writes the selected key into the named property of the row
                // item (GroupName here), which is what GetAssignments reads.
                dropDown.SelectedKeyBinding.BindDataContext(m_textBindingPropertyName, DualBindingMode.TwoWay);
                dropDown.UpdateBindings();
                return dropDown;
            }
            protected override void OnConfigureCell(CellEventArgs args, Control control)
            {
                var dropDown = control as DropDown;
                if (dropDown == null)
                {
                    return;
                }
                // When the grid reuses a control for another row, this points the drop-down at
                // that row's item and refreshes it.
                dropDown.DataContext = args.Item;
                dropDown.UpdateBindings();
            }

            protected override string OnGetIdentifier(CellEventArgs args)
            {
                // The identifier is unique per row index, which matches the ID set in
                // OnCreateCell.
                return $"m_cell_{args.Row}";
            }
        }



    }
}
