/*
 * Provides a dialog for editing a working copy of the materials held by MaterialManager: code,
 * name, color, class, category and supplier. The constructor builds the controls, then binds them,
 * loads copies of the manager's materials into a grid, sets labels and hooks events. Selecting a
 * grid row points the property editors at that material, and each edit writes straight into the
 * copy. Adding and deleting change only the local list. On OK, names are validated, and the list
 * is merged back into the manager: changed fields are updated, new entries added, removed ones
 * deleted through an exchange transaction, and the result saved to file. Cancel discards the
 * copies.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using IxdeTo;
using IxdeTo.Exchange;
using IxdeTo.Parts;
using static IxdeTo.Exchange.ZalmedexExchange;

namespace FenreRio.UX
{
    public class MaterialManagerDialog : PatternNodeEtoDialog
    {
        #region EtoDialog methods

        /// <summary>
        /// Order matters: controls must exist before FillForm binds them, and FillForm runs before
        /// MapEvents, so it calls OnMaterialChanged itself to bind the editors to the first row.
        /// </summary>
        public MaterialManagerDialog()
        {
            InitializeComponent();

            // Cleared before FillForm so the first selection pass starts with no material bound.
            SelectedMaterial = null;

            FillForm();
            LocalizeForm();
            MapEvents();

            EnableDisableControls();
            Focus();
        }


        public override void SetDefaultButton()
        {
            DefaultButton = m_okBtn;
        }

        /// <summary>
        /// Copies each manager material field by field into a new Material, so edits in the dialog
        /// leave the manager untouched until OK. The Id is copied so WriteBackManagerMaterials can
        /// match each copy to its source.
        /// </summary>
        private void LoadManagerMaterials()
        {
            // The grid's DataStore is this same collection, so clearing and refilling it updates
            // the rows.
            m_localMaterials.Clear();
            MaterialManager.ReadFromFile();
            foreach (var kvp in MaterialManager.Materials)
            {
                Material newMaterial = new Material();
                Material manMaterial = kvp.Value;

                newMaterial.Id = manMaterial.Id;
                newMaterial.Name = manMaterial.Name;
                newMaterial.Color = manMaterial.Color;
                newMaterial.Class = manMaterial.Class;
                newMaterial.Category = manMaterial.Category;
                newMaterial.Code = manMaterial.Code;
                newMaterial.Supplier = manMaterial.Supplier;

                m_localMaterials.Add(newMaterial);
            }
        }

        /// <summary>
        /// Merges the local list into MaterialManager.Materials in three passes: update or add each
        /// local material by Id, remove manager entries whose Id no longer appears locally, then
        /// save to file.
        /// </summary>
        private void WriteBackManagerMaterials()
        {
            foreach (Material mat in m_localMaterials)
            {
                // trim whitespace at start and end
                mat.Name = mat.Name.Trim();

                // Known Ids get their fields copied onto the manager's own instance (the Id
                // stays). Unknown Ids, such as materials from OnAddMaterial, insert the local
                // object itself.
                if (MaterialManager.Materials.ContainsKey(mat.Id))
                {
                    Material localMater = MaterialManager.Materials[mat.Id];
                    localMater.Name = mat.Name;
                    localMater.Color = mat.Color;
                    localMater.Class = mat.Class;
                    localMater.Category = mat.Category;
                    localMater.Code = mat.Code;
                    localMater.Supplier = mat.Supplier;

                }
                else
                    MaterialManager.Materials.Add(mat.Id, mat);
            }
            // check for deleted materials
            List<Guid> lutKeys = new List<Guid>(MaterialManager.Materials.Keys);
            foreach (Guid matId in lutKeys)
            {
                // isInLocal ends true only when no local material has this Id, and only then is
                // the entry removed from the manager and deleted through the transaction.
                bool isInLocal = true;
                foreach (Material mat in m_localMaterials)
                {
                    if (matId == mat.Id)
                    {
                        isInLocal = false;
                        break;
                    }
                }
                if (isInLocal)
                {
                    using (Transaction transaction = ZalmedexExchange.Open())
                    {
                        MaterialManager.Materials.Remove(matId);
                        isInLocal = transaction.Delete<Material>(matId);
                    }
                }
            }
            // Persists the merged dictionary; nothing is written until this point.
            MaterialManager.WriteToFile();
        }

        /// <summary>
        /// The grid shows the local collection, and the editors are bound through their
        /// DataContext, which OnMaterialChanged later sets to the selected material.
        /// </summary>
        protected override void FillForm()
        {
            m_materialsListBox.DataStore = m_localMaterials;

            // GridView Controls

            GridColumn codeColumn = new GridColumn
            {
                ID = "code",
                HeaderText = I18n.Tr("Code"),
                Resizable = false,
                Width = 50,
                Sortable = true,
                DataCell = new TextBoxCell
                {
                    Binding = Binding.Property<string>("Code")
                }
            };
            // Only the code and name columns get an ID and Sortable, and only those IDs are keyed
            // in m_colSortingAscending for OnColumnHeaderClick.
            m_materialsListBox.Columns.Add(codeColumn);

            GridColumn nameColumn = new GridColumn
            {
                ID = "name",
                HeaderText = I18n.Tr("Name"),
                Resizable = false,
                Width = 200,
                Sortable = true,
                DataCell = new TextBoxCell
                {
                    Binding = Binding.Property<string>("Name")
                }
            };
            m_materialsListBox.Columns.Add(nameColumn);

            GridColumn classColumn = new GridColumn
            {
                HeaderText = I18n.Tr("Class"),
                Resizable = false,
                AutoSize = true,
                DataCell = new TextBoxCell
                {
                    Binding = Binding.Property<string>("Class")
                }
            };
            m_materialsListBox.Columns.Add(classColumn);

            GridColumn catColumn = new GridColumn
            {
                HeaderText = I18n.Tr("Category"),
                Resizable = false,
                AutoSize = true,
                DataCell = new TextBoxCell
                {
                    Binding = Binding.Property<string>("Category")
                }
            };
            m_materialsListBox.Columns.Add(catColumn);

            GridColumn supplierColumn = new GridColumn
            {
                HeaderText = I18n.Tr("Supplier"),
                Resizable = false,
                AutoSize = true,
                DataCell = new TextBoxCell
                {
                    Binding = Binding.Property<string>("Supplier")
                }
            };
            m_materialsListBox.Columns.Add(supplierColumn);

            // Sorting algo for columns
            m_colSortingAscending.Add(codeColumn.ID, true);
            // Both columns start ascending; each header click flips the stored flag.
            m_colSortingAscending.Add(nameColumn.ID, true);
            // Property Controls
            m_colorBtn.BindDataContext(c => c.BackgroundColor, Binding.Property<int>("Color").Convert((int a) => Color.FromRgb(a), (Color a) => a.ToArgb()));
            m_codeTxt.BindDataContext(c => c.Text, Binding.Property<string>("Code"));
            m_nameTxt.BindDataContext(c => c.Text, Binding.Property<string>("Name"));
            m_categoryTxt.BindDataContext(c => c.Text, Binding.Property<string>("Category"));
            // The stepper works in doubles while Class is an int. Convert.ToInt32 rounds to the
            // nearest whole number, so 2.5 becomes 2 and 3.5 becomes 4.
            m_classStepper.BindDataContext(c => c.Value, Binding.Property<int>("Class").Convert((int a) => Convert.ToDouble(a), (double a) => Convert.ToInt32(a)));
            m_supplierTxt.BindDataContext(c => c.Text, Binding.Property<string>("Supplier"));

            // Loaded after the bindings so the first row can be selected and bound at once.
            LoadManagerMaterials();
            m_materialsListBox.SelectedRow = 0;
            // Called directly because MapEvents has not yet hooked SelectedRowsChanged.
            OnMaterialChanged(null, null);
        }

        protected override void SafeOnShown()
        {
            BringToFront();
        }

        /// <summary>
        /// Replaces the English texts set in InitializeComponent with translated ones.
        /// </summary>
        private void LocalizeForm()
        {
            Title = I18n.Tr("Material creator");

            m_colorBtn.Text = "";

            m_materialsGroupBox.Text = I18n.Tr("Materials");

            m_materialPropsGroupBox.Text = I18n.Tr("Material properties");
            m_codeLbl.Text = I18n.Tr("Code");
            m_nameLbl.Text = I18n.Tr("Name");
            m_colorLbl.Text = I18n.Tr("Color");
            m_categoryLbl.Text = I18n.Tr("Category");
            m_classLbl.Text = I18n.Tr("Class");
            m_supplierLbl.Text = I18n.Tr("Supplier");

            m_okBtn.Text = I18n.Tr("OK");
            m_cancelBtn.Text = I18n.Tr("Cancel");
        }

        /// <summary>
        /// The property handlers write each edit into SelectedMaterial and repaint the grid. The OK
        /// and Cancel handlers close the dialog.
        /// </summary>
        protected override void MapEvents()
        {
            // Main controls
            m_materialsListBox.SelectedRowsChanged += OnMaterialChanged;
            m_materialsListBox.ColumnHeaderClick += OnColumnHeaderClick;
            m_deleteMaterialBtn.Click += OnDeleteMaterial;
            m_addMaterialBtn.Click += OnAddMaterial;

            // Property controls
            m_codeTxt.TextChanged += OnChangeMaterialCode;
            m_nameTxt.TextChanged += OnChangeMaterialName;
            m_colorBtn.Click += OnChangeMaterialColor;
            m_classStepper.ValueChanged += OnChangeMaterialClass;
            m_categoryTxt.TextChanged += OnChangeMaterialCategory;
            m_supplierTxt.TextChanged += OnChangeMaterialSupplier;

            // Bottom controls
            m_okBtn.Click += OnConfirm;
            m_cancelBtn.Click += OnCancel;
        }

        #endregion
        /// <summary>
        /// Public and reset on every selection change. It stays null when no row is selected, and
        /// every property handler checks it.
        /// </summary>
        public Material SelectedMaterial;
        /// <summary>
        /// Working copy shown in the grid. OnColumnHeaderClick replaces this instance on each sort.
        /// </summary>
        ObservableCollection<Material> m_localMaterials = new ObservableCollection<Material>();
        /// <summary>
        /// Maps a sortable column ID to the direction its next click will use.
        /// </summary>
        Dictionary<string, bool> m_colSortingAscending = new Dictionary<string, bool>();
        #region Eto Layout

        /// <summary>
        /// Enables or disables the property controls depending on the current selection.
        /// </summary>
        private void EnableDisableControls()
        {
            // Check if item is selected, from this we can enable/disable controls
            bool isItemSelected = m_materialsListBox.SelectedRow != -1;

            // The default material's code and name are locked, while its other properties stay
            // editable.
            m_codeTxt.Enabled = isItemSelected && SelectedMaterial != null && SelectedMaterial.Id != Material.DefaultMaterialId;
            m_nameTxt.Enabled = isItemSelected && SelectedMaterial != null && SelectedMaterial.Id != Material.DefaultMaterialId;
            // The delete button stays enabled for the default material; OnDeleteMaterial then
            // refuses with a warning.
            m_deleteMaterialBtn.Enabled = isItemSelected;
            m_colorBtn.Enabled = isItemSelected;
            m_classStepper.Enabled = isItemSelected;
            m_categoryTxt.Enabled = isItemSelected;
            m_supplierTxt.Enabled = isItemSelected;
        }

        /**
         * Event methods
         * **/

        private void OnChangeMaterialCode(object sender, EventArgs e)
        {
            if (SelectedMaterial == null)
                return;

            // Invalidate repaints the grid so the row shows the new code.
            SelectedMaterial.Code = m_codeTxt.Text;
            m_materialsListBox.Invalidate();
        }

        private void OnChangeMaterialName(object sender, EventArgs e)
        {
            if (SelectedMaterial == null)
                return;

            SelectedMaterial.Name = m_nameTxt.Text;
            m_materialsListBox.Invalidate();
        }

        /// <summary>
        /// Reached through the color button, which EnableDisableControls enables only while a row
        /// is selected.
        /// </summary>
        private void OnChangeMaterialColor(object sender, EventArgs e)
        {
            using (ColorDialog colDialog = new ColorDialog())
            {
                colDialog.Color = Color.FromRgb(SelectedMaterial.Color);
                DialogResult res = colDialog.ShowDialog(this);
                if (res == DialogResult.Ok)
                {
                    SelectedMaterial.Color = colDialog.Color.ToArgb();
                    // Clearing and then reassigning the DataContext makes the binding read Color
                    // again, so the button background shows the new color.
                    m_colorBtn.DataContext = null;
                    m_colorBtn.DataContext = SelectedMaterial;
                }
            }
        }

        private void OnChangeMaterialClass(object sender, EventArgs e)
        {
            if (SelectedMaterial == null)
                return;

            // The stepper's double value is rounded to an int with the same conversion as the
            // binding.
            SelectedMaterial.Class = Convert.ToInt32(m_classStepper.Value);
            m_materialsListBox.Invalidate();
        }

        private void OnChangeMaterialCategory(object sender, EventArgs e)
        {
            if (SelectedMaterial == null)
                return;

            SelectedMaterial.Category = m_categoryTxt.Text;
            m_materialsListBox.Invalidate();
        }

        private void OnChangeMaterialSupplier(object sender, EventArgs e)
        {
            if (SelectedMaterial == null)
                return;

            SelectedMaterial.Supplier = m_supplierTxt.Text;
            m_materialsListBox.Invalidate();
        }

        private void OnMaterialChanged(object sender, EventArgs e)
        {
            // May be null when no row is selected. Every editor then gets a null DataContext and
            // is disabled below.
            SelectedMaterial = GetSelectedMaterial();
            // Update controls bound to material
            m_colorBtn.DataContext = SelectedMaterial;
            m_codeTxt.DataContext = SelectedMaterial;
            m_nameTxt.DataContext = SelectedMaterial;
            m_categoryTxt.DataContext = SelectedMaterial;
            m_classStepper.DataContext = SelectedMaterial;
            m_supplierTxt.DataContext = SelectedMaterial;
            // Enable controls which need a material to exist
            EnableDisableControls();
        }

        /// <summary>
        /// Sorts a copy of the list and rebuilds the collection, rather than sorting only the
        /// display. GetSelectedMaterial indexes the collection by grid row, so both must keep the
        /// same order.
        /// </summary>
        private void OnColumnHeaderClick(object sender, GridColumnEventArgs e)
        {
            if (e.Column.Sortable)
            {
                // The guard on Sortable matters because only the code and name column IDs exist in
                // this dictionary.
                bool ascending = m_colSortingAscending[e.Column.ID];
                List<Material> matList = new List<Material>(m_localMaterials);
                // Example: the first click on Code sorts A to Z and stores false, so the next
                // click sorts Z to A. Comparison uses string.CompareTo, which depends on the
                // current culture.
                if (e.Column.ID == "code")
                    matList.Sort((m1, m2) => ascending ? m1.Code.CompareTo(m2.Code) : m2.Code.CompareTo(m1.Code));
                else if (e.Column.ID == "name")
                    matList.Sort((m1, m2) => ascending ? m1.Name.CompareTo(m2.Name) : m2.Name.CompareTo(m1.Name));

                // Invert sort for next
                m_colSortingAscending[e.Column.ID] = !ascending;

                // Reload local materials and data into grid
                m_materialsListBox.DataStore = null;
                // The DataStore is cleared before this swap, then pointed at the new collection,
                // so the grid never holds the old instance.
                m_localMaterials = new ObservableCollection<Material>(matList);
                m_materialsListBox.DataStore = m_localMaterials;
                m_materialsListBox.Invalidate();
            }
        }
        /// <summary>
        /// The new material exists only in the local list until OK, when WriteBackManagerMaterials
        /// adds it to the manager.
        /// </summary>
        private void OnAddMaterial(object sender, EventArgs e)
        {
            Material newMaterial = new Material
            {
                Name = I18n.Tr("New material")
            };

            m_localMaterials.Add(newMaterial);
            m_materialsListBox.Invalidate();
        }

        private void OnDeleteMaterial(object sender, EventArgs e)
        {
            if (SelectedMaterial == null)
                return;

            // The default material is identified by a fixed Id and can never be removed here.
            if (SelectedMaterial.Id == Material.DefaultMaterialId)
            {
                MessageBox.Show(
                 I18n.Tr("Default material cannot be deleted."),
                 I18n.Tr("Warning"),
                 MessageBoxButtons.OK,
                 MessageBoxType.Warning
                 );
                return;
            }

            var message = I18n.Tr("Deleting a base material can affect other materials exported for specific tools, such as Zalmedex Costing.");
            message += "\n";
            message += I18n.Tr("Do you wish to continue?");
            DialogResult answer = MessageBox.Show(this, message, I18n.Tr("Material deletion"), MessageBoxButtons.YesNo, MessageBoxType.Warning);
            if (answer == DialogResult.No)
                return;

            // Removes the material only from the local list. The manager entry and its stored
            // record are deleted in WriteBackManagerMaterials, and only if the user presses OK.
            m_localMaterials.Remove(SelectedMaterial);
        }


        /// <summary>
        /// If any name fails validation, the dialog stays open, focuses the name box and selects
        /// its text, and nothing is written back.
        /// </summary>
        public void OnConfirm(object sender, EventArgs e)
        {
            if (CheckMaterialNames() != null)
            {
                m_nameTxt.Focus();
                m_nameTxt.Selection = new Range<int>(0, m_nameTxt.Text.Length);
                return;
            }

            WriteBackManagerMaterials();

            // DialogResult is set before Close so the caller sees Ok only after a successful
            // write-back.
            DialogResult = DialogResult.Ok;
            Close();
        }

        /// <summary>
        /// Closing without a write-back leaves the manager as loaded, because all edits were made
        /// on copies.
        /// </summary>
        public void OnCancel(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// Returns the first material whose trimmed name is empty or already seen, after showing
        /// one warning, or null if all names pass. Comparison is exact and case-sensitive, so "Oak"
        /// and "Oak " clash, while "Oak" and "oak" do not.
        /// </summary>
        private Material CheckMaterialNames()
        {
            HashSet<string> seenMats = new HashSet<string>();
            foreach (Material localMat in m_localMaterials)
            {
                // Trimmed here only for the check; the stored names are trimmed later in
                // WriteBackManagerMaterials.
                string matName = localMat.Name.Trim();
                if (seenMats.Contains(matName) || string.IsNullOrEmpty(matName))
                {
                    MessageBox.Show(
                        this,
                        I18n.Tr("One or more materials have a duplicate or empty name. Provide a valid name."),
                        I18n.Tr("Invalid material name"),
                        MessageBoxButtons.OK,
                        MessageBoxType.Warning
                    );
                    return localMat;
                }
                seenMats.Add(matName);
            }
            return null;
        }

        #region Utils

        /// <summary>
        /// A simple helper method which will return the currently selected material, or null if there is no material selected.
        /// </summary>
        /// <returns>
        /// The selected Material or null.
        /// </returns>
        private Material GetSelectedMaterial()
        {
            // No item currently selected
            if (m_materialsListBox.SelectedRow == -1)
                return null;

            // Valid only while the grid rows and m_localMaterials share the same order, which
            // OnColumnHeaderClick keeps by rebuilding the collection.
            return m_localMaterials[m_materialsListBox.SelectedRow];
        }

        #endregion

        #region Controls

        /// <summary>
        /// Created in InitializeComponent, with texts replaced in LocalizeForm and values bound in
        /// FillForm.
        /// </summary>
        private GroupBox m_materialsGroupBox;
        private GridView m_materialsListBox;
        private Button m_deleteMaterialBtn;
        private Button m_addMaterialBtn;
        private GroupBox m_materialPropsGroupBox;
        private Label m_codeLbl;
        private Label m_nameLbl;
        private Label m_colorLbl;
        private Label m_classLbl;
        private Label m_categoryLbl;
        private Label m_supplierLbl;
        private TextBox m_codeTxt;
        private TextBox m_nameTxt;
        private Button m_colorBtn;
        /// <summary>
        /// Edits the integer Class value. InitializeComponent sets its minimum to 0.
        /// </summary>
        private CustomEtoNumericStepper m_classStepper;
        private TextBox m_categoryTxt;
        private TextBox m_supplierTxt;
        private Button m_cancelBtn;
        private Button m_okBtn;

        /// <summary>
        /// This method initializes the controls, and can be called from the form designer if one were to exist
        /// </summary>
        private void InitializeComponent()
        {
            ID = "MaterialManagerDialog";
            MinimumSize = new Size(500, 300);
            Padding = new Padding(EtoUtils.DialogPadding);

            m_materialsGroupBox = EtoUtils.CreateGroupBox();
            m_materialsGroupBox.Text = "Materials";

            m_materialsListBox = new GridView
            {
                Width = 200,
                Height = 280,
                AllowColumnReordering = false,
                ID = "m_materialsListBox"
            };

            m_deleteMaterialBtn = EtoUtils.CreateSquareButton(22);
            m_deleteMaterialBtn.Image = Icons.ic_delete_24.ToEto();
            m_deleteMaterialBtn.ImagePosition = ButtonImagePosition.Overlay;

            m_addMaterialBtn = EtoUtils.CreateSquareButton(22);
            m_addMaterialBtn.ID = "m_addMaterialBtn";
            m_addMaterialBtn.Image = Icons.ic_add_24.ToEto();
            m_addMaterialBtn.ImagePosition = ButtonImagePosition.Overlay;

            // Layouts
            m_materialsGroupBox.Content = new TableLayout
            {
                Padding = EtoUtils.LayoutPadding,
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows =
                {
                    new TableRow(m_materialsListBox) { ScaleHeight = true },
                    new StackLayout
                    {
                        Spacing = EtoUtils.ControlSpacing,
                        Orientation = Orientation.Horizontal,
                        HorizontalContentAlignment = HorizontalAlignment.Right,
                        Items =
                        {
                            null,
                            m_deleteMaterialBtn,
                            m_addMaterialBtn
                        }
                    }
                }
            };


            m_materialPropsGroupBox = EtoUtils.CreateGroupBox();
            m_materialPropsGroupBox.Text = "Material properties";
            m_materialPropsGroupBox.Width = -1;

            m_codeLbl = EtoUtils.CreateLabel("Code", 21);
            m_codeLbl.VerticalAlignment = VerticalAlignment.Center;

            m_nameLbl = EtoUtils.CreateLabel("Name", 21);
            m_nameLbl.VerticalAlignment = VerticalAlignment.Center;

            m_colorLbl = EtoUtils.CreateLabel("Color", 21);
            m_colorLbl.VerticalAlignment = VerticalAlignment.Center;

            m_classLbl = EtoUtils.CreateLabel("Class", 21);
            m_classLbl.VerticalAlignment = VerticalAlignment.Center;

            m_categoryLbl = EtoUtils.CreateLabel("Category", 21);
            m_categoryLbl.VerticalAlignment = VerticalAlignment.Center;

            m_supplierLbl = EtoUtils.CreateLabel("Supplier", 21);
            m_supplierLbl.VerticalAlignment = VerticalAlignment.Center;

            m_codeTxt = EtoUtils.CreateTextBox(120,21);

            m_nameTxt = EtoUtils.CreateTextBox(120, 21);
            m_nameTxt.ID = "m_nameTxt";

            m_colorBtn = EtoUtils.CreateButton(75,22);
            m_colorBtn.Text = "";
            m_colorBtn.ID = "m_colorBtn";

            m_classStepper = EtoUtils.CreateNumericUpDown();
            m_classStepper.MinValue = 0;

            m_categoryTxt = EtoUtils.CreateTextBox(120, 21);
            m_supplierTxt = EtoUtils.CreateTextBox(120, 21);

            m_materialPropsGroupBox.Content = new TableLayout
            {
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Padding = EtoUtils.LayoutPadding,
                Rows =
                {
                    new TableRow(m_codeLbl, m_codeTxt),
                    new TableRow(m_nameLbl, m_nameTxt),
                    new TableRow(m_colorLbl, m_colorBtn),
                    new TableRow(m_classLbl, m_classStepper),
                    new TableRow(m_categoryLbl, m_categoryTxt),
                    new TableRow(m_supplierLbl, m_supplierTxt),
                    // Fill empty space
                    null
                }
            };

            m_cancelBtn = EtoUtils.CreateButton(75,22);
            m_cancelBtn.Text = "Cancel";
            m_cancelBtn.ID = "m_cancelBtn";

            m_okBtn = EtoUtils.CreateButton(75,22);
            m_okBtn.Text = "OK";
            m_okBtn.ID = "m_okBtn";

            this.Content = new TableLayout
            {
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Padding = EtoUtils.LayoutPadding,
                Rows =
                {
                    m_materialPropsGroupBox,
                    m_materialsGroupBox,
                    new TableLayout
                    {
                        Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                        Rows =
                        {
                            new TableRow(null, m_cancelBtn, m_okBtn)
                        }
                    }
                }
            };
        }

        #endregion

        #endregion
    }
}
