/*
 * Shows a modal Eto dialog for editing one pattern part in a Rhino document: its name, category,
 * material, type, allowance, rotation and per-pair count, with a rotated thumbnail and read-only
 * area and perimeter. The constructor seeds default properties on the part, builds the controls,
 * fills the type list, localizes labels, loads the part's values and only then wires the change
 * handlers, so loading does not fire them. The type choice is held in m_semantic, and OK writes it
 * and the other fields back into the part. The Select and alignment buttons run Rhino pickers
 * through PatternNodePushButton and change the part's nodes, annotations or alignment at once.
 */
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using IxdeTo.Exchange;
using IxdeTo.Parts;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.UI;
using Material = IxdeTo.Exchange.Material;


namespace FenreRio.UX
{
	/// <summary>
	/// Dialog bound to one PatternPart; it reads and writes that part's Properties by the
	/// PatternPart property-name keys.
	/// </summary>
	public class PatternPartEtoDialog : PatternNodeEtoDialog
	{
		/// <summary>
		/// Rhinodoc associated with the Dialog.
		/// </summary>
		private RhinoDoc m_doc;
		
		/// <summary>
		/// JPattern.Parts.Part that the dialog is representing.
		/// </summary>
		private PatternPart m_part;

		/// <summary>
		/// PartManager containing all of the parts in the model.
		/// </summary>
		private PartManager m_pMan;

		/// <summary>
		/// Names offered in the name drop-down.
		/// </summary>
		private HashSet<String> m_nameList;

		/// <summary>
		/// List of unique categories belonging to currently existing parts in the model.
		/// </summary>
		private HashSet<String> m_catList;

		/// <summary>
		/// Positions of the four type entries in m_semanticCombo, assigned in FillForm in the same
		/// order the items are added.
		/// </summary>
		private int m_upperIdx;
		private int m_soleIdx;
		private int m_shellIdx;
		private int m_anythingIdx;
		/// <summary>
		/// Pending type shown in the combo; written to the part only in OnOkClicked.
		/// </summary>
		private PatternPart.Semantic m_semantic;

		private const int NameInputWidth = 230;
		private const int PropSpacing = 6;
		/// <summary>
		/// Side of the square thumbnail view; thumbnails are rendered at m_thumbBox.Width.
		/// </summary>
		private const int ThumbBoxSide = 210;

		public GroupBox m_propBox;
		private TextBox m_areaView;
		private Label m_areaLbl;
		private TextBox m_perimeterView;
		private Label m_perimeterLbl;
		private DropDown m_materialCombo;
		private Label m_materialLbl;
		private DropDown m_semanticCombo;
		private Label m_semanticLbl;
		private CustomEtoNumericStepper m_allowUpDown;
		private Label m_allowLbl;
		private CustomEtoNumericStepper m_partRotationUpDown;
		private Label m_partRotationLbl;
		private CustomEtoNumericStepper m_perPairUpdown;
		private Label m_perpairLbl;
		private ImageView m_thumbBox;
		private Button m_forgetBtn;
		private ComboBox m_nameInput;
		private Label m_nameLbl;
		private ComboBox m_catInput;
		private Label m_catLbl;
		private Button m_materialManagerBtn;
		private Button m_setAlignBtn;
		private Button m_selectObjBtn;
		private Button m_okBtn;

		/// <summary>
		/// Common names still offered after any removals by the forget button; built in FillInForm
		/// during construction.
		/// </summary>
		public HashSet<String> Names
		{
			get { return m_nameList; }
		}

		public HashSet<String> Categories
		{
			get { return m_catList; }
		}

		/// <summary>
		/// commonNames and categoryNames are sorted in place by FillInForm, so the caller's lists
		/// are reordered.
		/// </summary>
		public PatternPartEtoDialog(RhinoDoc doc, PartManager man, PatternPart part, List<string> commonNames, List<string> categoryNames)
		{
			m_doc = doc;
			m_semantic = part.PartSemantic;
			
			// A part whose stored type is Upper or Sole but which has mixed grading starts as
			// Anything, so the combo shows "Unspecified".
			if(m_semantic == PatternPart.Semantic.Upper || m_semantic == PatternPart.Semantic.Sole)
			{
				if(part.HasMixedSemantic()) m_semantic = PatternPart.Semantic.Anything;
			}
			
			m_part = part;
			m_pMan = man;

			// Seeds material and per-pair defaults with Add before FillInForm reads these same
			// keys back.
			m_part.Properties.Add(PatternPart.MaterialGuidPropName, Material.DefaultMaterialId.ToString());
			m_part.Properties.Add(PatternPart.MaterialPropName, Material.DefaultMaterialName);
			m_part.Properties.Add(PatternPart.PerPairPropName, "2");

			// Order matters: controls must exist before FillForm sets the type indexes, and those
			// indexes must exist before FillInForm selects one.
			InitializeComponent();
			FillForm();
			LocalizeForm();
			FillInForm(commonNames, categoryNames);
			SetupIcons();
			MapEvents();
		}

		#region Helper Methods

		/// <summary>
		/// Makes Enter trigger OnOkClicked.
		/// </summary>
		public override void SetDefaultButton() => DefaultButton = m_okBtn;
			
		protected override void SafeOnShown()
		{
			BringToFront();
			m_nameInput.Focus();
		}

		#endregion

		#region UI Methods

		/// <summary>
		/// Sets up UI strings that are localized with the JPattern.I18n.Tr() utility method.
		/// </summary>
		private void LocalizeForm()
		{
			Title = I18n.Tr("Create new part");
			m_nameLbl.Text = I18n.Tr("Name");
			m_areaLbl.Text = I18n.Tr("Area");
			m_perimeterLbl.Text = I18n.Tr("Perimeter");
			m_materialLbl.Text = I18n.Tr("Material");
			m_allowLbl.Text = I18n.Tr("Allowance");
			m_semanticLbl.Text = I18n.Tr("Type");
			m_partRotationLbl.Text = I18n.Tr("Rotation");
			m_perpairLbl.Text = I18n.Tr("Per Pair");
			m_catLbl.Text = I18n.Tr("Category");
			m_selectObjBtn.Text = I18n.Tr("Select");
			m_okBtn.Text = I18n.Tr("OK");
			m_materialManagerBtn.Text = I18n.Tr("Materials") + "...";
			m_forgetBtn.ToolTip = I18n.Tr("Forget current part name");
			m_okBtn.ToolTip = I18n.Tr("Amount of padding that is added to the part for assessment calculation");
			m_setAlignBtn.ToolTip = I18n.Tr("Set alignment point for printed graphics");
		}

		private void SetupIcons()
		{
			m_setAlignBtn.Image = UXUtils.GetEtoBitmap("ic_pick-point_24");
			m_setAlignBtn.ImagePosition = ButtonImagePosition.Overlay;
			m_forgetBtn.Image = UXUtils.GetEtoBitmap("ic_pannel_delet");
		}

		/// <summary>
		/// Event handler triggered when user changes name of part. Just changes form color if user's chosen name is valid and not already in use by another part.
		/// </summary>
		private void OnNameChanged(object sender, System.EventArgs e)
		{
			string curName;
			if(m_nameInput.SelectedValue == null) curName = m_nameInput.Text;
			else curName = m_nameInput.SelectedValue.ToString();
			// Turns the box red when the name belongs to a different existing part (keeping the
			// part's own name is allowed) or fails PartLike.IsNameValid; this only colors the box
			// and does not block OK.
			if((curName != m_part.Name && m_pMan.FindIndex(curName) != -1) || (PartLike.IsNameValid(curName) == false))
				m_nameInput.BackgroundColor = Eto.Drawing.Colors.IndianRed;
			else m_nameInput.BackgroundColor = Eto.Drawing.Colors.White;
		}

		private void OnOkClicked(object sender, System.EventArgs e)
		{
			// Takes the typed text, not SelectedValue, as the final name.
			m_part.SetName(m_nameInput.Text);
			m_part.SetSemantic(m_semantic);
			m_part.Category = m_catInput.Text.Trim();
			double allowan = m_allowUpDown.Value;
			if(m_part.Properties.HasProperty(PatternPart.AllowancePropName)) 
				m_part.Properties[PatternPart.AllowancePropName] = allowan.ToInvariantString();
			else m_part.Properties.Add(PatternPart.AllowancePropName, allowan.ToInvariantString());

			// Falls back to the default material when no material is selected.
			var mat = m_materialCombo.SelectedValue as Material ?? MaterialManager.GetDefaultMaterial();
			m_part.Properties[PatternPart.MaterialGuidPropName] = mat.Id.ToString();
			m_part.Properties[PatternPart.MaterialPropName] = mat.Name;

			// The stepper holds degrees but the property stores radians with four decimals, e.g.
			// 90 becomes "1.5708".
			string rotationValue = RhinoMath.ToRadians(Convert.ToDouble(m_partRotationUpDown.Value)).ToInvariantString("F4");
			if(m_part.Properties.HasProperty(PatternPart.RotationPropName))
				m_part.Properties[PatternPart.RotationPropName] = rotationValue;
			else m_part.Properties.Add(PatternPart.RotationPropName, rotationValue);

			string perPairVal = Convert.ToInt32(m_perPairUpdown.Value).ToString();
			if(m_part.Properties.HasProperty(PatternPart.PerPairPropName))
				m_part.Properties[PatternPart.PerPairPropName] = perPairVal;
			else m_part.Properties.Add(PatternPart.PerPairPropName, perPairVal);

			DialogResult = DialogResult.Ok;
			Close();
		}

		protected override void OnLoadComplete(EventArgs e)
		{
			base.OnLoadComplete(e);
			m_thumbBox.Invalidate();
		}

		private void OnSelectObjects(object sender, System.EventArgs e)
		{
			// Work runs inside PatternNodePushButton. The part's current nodes are preselected so
			// the user edits the existing membership rather than starting empty.
			PatternNodePushButton((object snd, EventArgs args) =>
			{
				m_doc.Objects.UnselectAll();
				foreach(PatternNode node in m_part.Nodes) m_doc.Objects.Select(node.RhinoId);
				m_doc.Views.Redraw();

				var selectedObjects = new List<RhinoObject>();
				using(GetObject go = new GetObject())
				{
					go.SetCommandPrompt(I18n.Tr("Please select the object to include in the part"));
					// If AddToSelection returns false, the handler returns before touching the
					// part.
					if(!AddToSelection(go)) return;

					for(int i = 0; i < go.ObjectCount; i++) selectedObjects.Add(go.Object(i).Object());
				}

				m_doc.Objects.UnselectAll();

				// Text objects become annotations; every other object is resolved through
				// NodeRegistry, and anything that is not a PatternNode is dropped. The HashSet
				// removes duplicate nodes.
				var annotations = new List<Guid>();
				var selectedNodes = new HashSet<PatternNode>();
				foreach(var obj in selectedObjects)
				{
					var annot = obj as TextObject;
					if(annot != null) annotations.Add(annot.Id);
					else
					{
						var node = NodeRegistry.AcquireNode(obj.Document, obj) as PatternNode;
						if(node != null) selectedNodes.Add(node);
					}
				}

				// Annotations and nodes are both replaced by the new selection, not merged with
				// it.
				m_part.ClearAnnotation();
				foreach(var annot in annotations) m_part.AddAnnotationObj(annot);

				m_part.RemapNodes(new List<PatternNode>(selectedNodes));
				m_part.RequiresRedraw = true;
				// The thumbnail uses the stepper's current rotation, converted from degrees to
				// radians.
				var thumOpts = new PartThumbnailOptions(m_thumbBox.Width, RhinoMath.ToRadians(System.Convert.ToDouble(m_partRotationUpDown.Value)),
														PartThumbnailOptions.Mark.None, false, false, null, false);

				var thumbnail = m_part.GetThumbnailSmooth(thumOpts);
				UpdateArea();
				m_thumbBox.Image = thumbnail.ToEto();
			});

			m_selectObjBtn.Focus();
		}

		#endregion

		#region Form Manipulation Methods
		/// <summary>
		/// Both values are shown with three decimals in invariant format.
		/// </summary>
		private void UpdateArea()
		{
			m_areaView.Text = m_part.Area.ToInvariantString("F3");
			m_perimeterView.Text = m_part.Peripheral.ToInvariantString("F3");
		}

		/// <summary>
		/// Fills in form when dialog is first created, with data extracted from existing part provided in constructor.
		/// </summary>
		/// <param name="commonNames">Names offered in the name drop-down.</param>
		private void FillInForm(List<string> commonNames, List<string> categoryNames)
		{
			m_nameInput.Text = m_part.Name;

			commonNames.Sort();
			foreach(string name in commonNames)
				m_nameInput.Items.Add(name);

			categoryNames.Sort();
			m_catInput.DataStore = categoryNames;
			m_catInput.UpdateBindings();
			// IndexOf gives -1 when the part's category is not among categoryNames.
			m_catInput.SelectedIndex = categoryNames.IndexOf(m_part.Category);

			RefreshMaterialList(m_part.Properties[PatternPart.MaterialPropName]);

		 	// The stored rotation is in radians, so the stepper gets it converted to degrees; a
		 	// NaN result leaves the stepper unchanged.
		 	double rotationProp = m_part.Properties[PatternPart.RotationPropName].ToDouble(0.0);
		 	if(!double.IsNaN(rotationProp)) m_partRotationUpDown.Value = RhinoMath.ToDegrees(rotationProp);
			// Per-pair is only loaded when the stored string parses as an integer.
			if(int.TryParse(m_part.Properties[PatternPart.PerPairPropName], out var iPerPair)) m_perPairUpdown.Value = System.Convert.ToDouble(iPerPair);

			var allow = m_part.Properties[PatternPart.AllowancePropName].ToDouble(0.0);
			m_allowUpDown.Value = allow;
			m_allowUpDown.MaxValue = 10000;
			UpdateArea();

			// rotationProp is already in radians, so it is passed straight through, unlike the
			// handlers that convert the stepper's degrees.
			var thumbOpts = new PartThumbnailOptions(m_thumbBox.Width, rotationProp, PartThumbnailOptions.Mark.None, false, false, null, false);
			m_thumbBox.Image = m_part.GetThumbnailSmooth(thumbOpts).ToEto();

			//part rotation event
			m_partRotationUpDown.ValueChanged += (s, e) => OnRotationValueChanged();

			//name remove event
			m_forgetBtn.Click += OnForgetName;

			// Copies the sorted lists; later forget-name removals touch only m_nameList and the
			// combo items.
			m_nameList = new HashSet<String>(commonNames);
			m_catList = new HashSet<String>(categoryNames);

			//
			// Settle combo semantic dropdown menu
			//
			SetSemanticCombo(m_semantic);
		}

		/// <summary>
		/// A semantic outside these four cases leaves the combo selection as it is.
		/// </summary>
		private void SetSemanticCombo(PatternPart.Semantic semantic)
		{
			switch(semantic)
			{
				case PatternPart.Semantic.Upper:
					m_semanticCombo.SelectedIndex = m_upperIdx;
					break;
				case PatternPart.Semantic.Sole:
					m_semanticCombo.SelectedIndex = m_soleIdx;
					break;
				case PatternPart.Semantic.Shell:
					m_semanticCombo.SelectedIndex = m_shellIdx;
					break;
				case PatternPart.Semantic.Anything:
					m_semanticCombo.SelectedIndex = m_anythingIdx;
					break;
			}
		}

		private void OnRotationValueChanged()
		{
			//Update part and image to show correct value
			m_part.RequiresRedraw = true;
			var thumbOpts = new PartThumbnailOptions(m_thumbBox.Width, RhinoMath.ToRadians(System.Convert.ToDouble(m_partRotationUpDown.Value)), 
													 PartThumbnailOptions.Mark.None, false, false, null, false);
			var thumb = m_part.GetThumbnailSmooth(thumbOpts);
			m_thumbBox.Image = thumb.ToEto();
		}

		/// <summary>
		/// Does nothing unless the typed name is in m_nameList. Otherwise it removes the name from
		/// the set and the first matching combo item, leaving the typed text in place.
		/// </summary>
		private void OnForgetName(object sender, System.EventArgs e)
		{
			string curName = m_nameInput.Text;
			if(m_nameList.Contains(curName))
			{
				m_nameList.Remove(curName);
				for(int i = 0; i < m_nameInput.Items.Count; i++)
				{
					if(m_nameInput.Items[i].ToString() == curName)
					{
						m_nameInput.Items.RemoveAt(i);
						break;
					}
				}
			}
		}
		#endregion

		#region Event Methods
		protected override void MapEvents()
		{
			m_nameInput.SelectedValueChanged += OnNameChanged;
			// Both picking an item and typing validate the name.
			m_nameInput.TextInput += OnNameChanged;
			m_okBtn.Click += OnOkClicked;
			m_selectObjBtn.Click += OnSelectObjects;
			m_semanticCombo.SelectedValueChanged += OnSemanticComboChanged;
			m_materialManagerBtn.Click += OnShowMaterialManager;
			m_setAlignBtn.Click += OnSetAlignmentPointClick;

			m_thumbBox.MouseDown += OnImageMouseDown;
			// MouseMove shares the handler, so dragging with the primary button held keeps
			// updating the rotation.
			m_thumbBox.MouseMove += OnImageMouseDown;

			//Cancel button is overriden internally, so no need for it here
		}

		/// <summary>
		/// Turns the pointer's direction from the thumbnail center into a rotation in degrees.
		/// </summary>
		private void OnImageMouseDown(object sender, MouseEventArgs e)
		{
			if(e.Buttons != MouseButtons.Primary) return;

			var pos = e.Location;
			float xcent = m_thumbBox.Bounds.Width / 2f;
			float ycent = m_thumbBox.Bounds.Height / 2f;
			// Normalizes the position to about -1..1 around the center; for a 210-pixel box, a
			// click at (210,105) gives (1,0).
			pos.X = (pos.X - xcent) / xcent;
			pos.Y = (pos.Y - ycent) / ycent;
			// Negated because screen Y grows downward. A click straight above the center gives
			// (0,-1), atan2 gives -90°, and negating yields 90.
			double newRotation = -RhinoMath.ToDegrees(Math.Atan2(pos.Y, pos.X));
			// Negative angles are shifted into 0..360.
			if(newRotation < 0) newRotation += 360;
			else if(newRotation > 360) newRotation %= 360;

			// Snaps to 5° steps, e.g. 47.3 becomes 45. Setting Value raises
			// OnRotationValueChanged, which redraws the thumbnail.
			m_partRotationUpDown.Value = Math.Round(newRotation / 5) * 5;
		}
		#endregion

		// Eto form controls
		#region Windows Form Designer generated code
		protected override void FillForm()
		{
			// Items are added in index order; changing the order requires changing the matching
			// index fields.
			m_semanticCombo.Items.Add(I18n.Tr("Upper"));
			m_upperIdx = 0;
			m_semanticCombo.Items.Add(I18n.Tr("Sole"));
			m_soleIdx = 1;
			m_semanticCombo.Items.Add(I18n.Tr("Shell"));
			m_shellIdx = 2;
			m_semanticCombo.Items.Add(I18n.Tr("Unspecified"));
			m_anythingIdx = 3;
		}

		private void OnSemanticComboChanged(object sender, EventArgs e)
		{
			// A declined override reverts to the part's stored type, not to the previous combo
			// choice.
			var oldSemantic = m_part.PartSemantic;
			bool overriding = false;
			if(m_semanticCombo.SelectedIndex == m_upperIdx)
			{
				m_semantic = PatternPart.Semantic.Upper;
				// Only Upper and Sole ask for confirmation, and only when the part has mixed
				// grading; Shell and Anything are applied without asking.
				if(m_part.HasMixedSemantic()) overriding = true;
			}
			else if(m_semanticCombo.SelectedIndex == m_soleIdx)
			{
				m_semantic = PatternPart.Semantic.Sole;
				if(m_part.HasMixedSemantic()) overriding = true;
			}
			else if(m_semanticCombo.SelectedIndex == m_shellIdx)
				m_semantic = PatternPart.Semantic.Shell;
			else if(m_semanticCombo.SelectedIndex == m_anythingIdx)
				m_semantic = PatternPart.Semantic.Anything;

			if(overriding)
			{
				var oic = MessageBox.Show(I18n.Tr("Please note that the part contains both upper and sole grading, assigning will override the current settings"),
										  I18n.Tr("Assign type to part"), MessageBoxButtons.YesNo, MessageBoxType.Information);
				// Any answer other than Yes restores the stored type and resets the combo
				// selection.
				if(oic != DialogResult.Yes)
				{
					m_semantic = oldSemantic;
					SetSemanticCombo(m_semantic);
				}
			}
		}

		private void RefreshMaterialList(string oldMaterialName = null)
		{
			// Reloads materials from file each time, so edits made in the material manager appear
			// here.
			MaterialManager.ReadFromFile();
			var materials = MaterialManager.GetSortedMaterials();

			m_materialCombo.DataStore = materials;

			// With no name given, the first material is selected.
			if(string.IsNullOrEmpty(oldMaterialName)) m_materialCombo.SelectedIndex = 0;
			else
			{
				var oldmat = MaterialManager.GetMaterialByName(oldMaterialName);
				// The name must resolve to a material still present in MaterialManager.Materials;
				// otherwise the first entry is selected.
				if(oldmat != null && MaterialManager.Materials.ContainsKey(oldmat.Id))
				{
					int idx = materials.FindIndex(str => str.Id == oldmat.Id);
					// If the id is missing from the sorted list, the previous selection is left
					// unchanged.
					if(idx >= 0) m_materialCombo.SelectedIndex = idx;
				}
				else m_materialCombo.SelectedIndex = 0;
			}
		}

		private void OnShowMaterialManager(object sender, EventArgs e)
		{
			using(var dialog = new MaterialManagerDialog())
			{
				dialog.Owner = this;
				// Key mappings are turned off while the child dialog is modal and turned back on
				// afterwards.
				DisableKeyMappings();
				EtoUtils.ShowModalEto(dialog);
				EnableKeyMappings();
				// Only an Ok result refreshes the list, selecting the manager's chosen material
				// or, when none was chosen, the first entry.
				if(dialog.DialogResult == DialogResult.Ok)
					RefreshMaterialList(dialog.SelectedMaterial?.Name);
			}
		}

		private void OnSetAlignmentPointClick(object sender, EventArgs e)
		{
			// Point3d.Unset marks "no pick"; it is read after PatternNodePushButton returns.
			Point3d pickedPt = Point3d.Unset;
			PatternNodePushButton((object snd, EventArgs args) =>
			{
				using(var gp = new GetPoint())
				{
					gp.SetCommandPrompt(I18n.Tr("Pick an alignment point on the document"));
					if(gp.Get() == GetResult.Point)
						pickedPt = gp.Point();
				}
			});

			// A cancelled pick leaves the part's alignment unchanged.
			if(pickedPt != Point3d.Unset)
			{
				m_part.AlignmentVector = GetAlignmentVector(pickedPt, out var len);
				m_part.AlignmentPointNormalizedLength = len;
			}
		}

		/// <summary>
		/// Projects the point onto the part's outer boundary and returns the vector from that
		/// closest point to the picked point. normalizedLength is the share of the curve's length
		/// from its domain start up to the projection: on a 100-unit curve, a projection 25 units
		/// along gives 0.25. With no boundary or no closest point, it returns Unset and NaN.
		/// </summary>
		private Vector3d GetAlignmentVector(Point3d pnt, out double normalizedLength)
		{
			normalizedLength = double.NaN;
			var alignVec = Vector3d.Unset;
			var outline = m_part.GetExternalBoundary();
			if(outline == null) return alignVec;

			var curve = outline.GetCachedCurve();
			if(curve.ClosestPoint(pnt, out double t))
			{
				normalizedLength = curve.GetLength(new Interval(curve.Domain.Min, t)) / curve.GetLength();
				var projPt = curve.PointAt(t);
				alignVec = new Vector3d(pnt - projPt);
			}

			return alignVec;
		}

		/// <summary>
		/// A ClientSize of (-1,-1) lets the dialog size to its content above the 420x315 minimum.
		/// The layout has the name row on top, then the property table beside the thumbnail, then
		/// the button row. The null cell in that row separates the left buttons from Select and OK.
		/// </summary>
		void InitializeComponent()
		{
			ClientSize = new Size(-1, -1);
			MinimumSize = new Size(420, 315);
			Resizable = false;
			ID = nameof(PatternPartEtoDialog);

			var propTable = new TableLayout { Spacing = new Size(PropSpacing, PropSpacing) };
			m_catInput = EtoUtils.CreateCombo(Convert.ToInt32(115.0), 21, null);
			m_catInput.TabIndex = 300;
			m_catLbl = EtoUtils.CreateLabel(null, 21);
			propTable.Rows.Add(new TableRow { Cells = { m_catLbl, m_catInput } });

			m_areaView = EtoUtils.CreateTextBox(120, 21);
			m_areaView.Enabled = false;
			m_areaLbl = EtoUtils.CreateLabel(null, 21);
			propTable.Rows.Add(new TableRow { Cells = { m_areaLbl, m_areaView } });
			
			m_perimeterView = EtoUtils.CreateTextBox(120, 21);
			m_perimeterView.Enabled = false;
			m_perimeterLbl = EtoUtils.CreateLabel(null, 21);
			propTable.Rows.Add(new TableRow { Cells = { m_perimeterLbl, m_perimeterView } });

			m_materialCombo = EtoUtils.CreateDropDown(120, 21, null);
			m_materialCombo.TabIndex = 1;
			m_materialLbl = EtoUtils.CreateLabel(null, 21);
			propTable.Rows.Add(new TableRow { Cells = { m_materialLbl, m_materialCombo } });

			m_semanticCombo = EtoUtils.CreateDropDown(120, 21, null);
			m_semanticCombo.TabIndex = 2;
			m_semanticLbl = EtoUtils.CreateLabel(null, 21);
			propTable.Rows.Add(new TableRow { Cells = { m_semanticLbl, m_semanticCombo } });

			m_allowUpDown = EtoUtils.CreateNumericUpDown(2, 0.1);
			m_allowUpDown.TabIndex = 3;
			m_allowLbl = EtoUtils.CreateLabel(null, 21);
			propTable.Rows.Add(new TableRow { Cells = { m_allowLbl, m_allowUpDown } });

			m_partRotationUpDown = EtoUtils.CreateNumericUpDown(2, 0.1);
			m_partRotationUpDown.TabIndex = 4;
			m_partRotationLbl = EtoUtils.CreateLabel(null, 21);
			propTable.Rows.Add(new TableRow { Cells = { m_partRotationLbl, m_partRotationUpDown } });

			m_perPairUpdown = EtoUtils.CreateNumericUpDown(0, 1);
			m_perPairUpdown.TabIndex = 5;
			m_perpairLbl = EtoUtils.CreateLabel(null, 21);
			propTable.Rows.Add(new TableRow { Cells = { m_perpairLbl, m_perPairUpdown } });

			// <Thumbnail box>
			m_thumbBox = new ImageView { Size = new Size(ThumbBoxSide, ThumbBoxSide) };
			// </Thumbnail box>

			// <Name group>
			m_nameInput = new ComboBox { Width = NameInputWidth };
			m_nameInput.TabIndex = 200;
			m_nameLbl = EtoUtils.CreateLabel(null, 21);
			m_forgetBtn = EtoUtils.CreateSquareButton(22, null);
			m_forgetBtn.TabIndex = 1;
			// </Name group>

			// <Bottom row>
			m_materialManagerBtn = EtoUtils.CreateButton(75, 22);
			m_materialManagerBtn.TabIndex = 6;
			m_setAlignBtn = EtoUtils.CreateSquareButton(22, null);
			m_setAlignBtn.TabIndex = 10;
			m_selectObjBtn = EtoUtils.CreateButton(75, 22);
			m_selectObjBtn.TabIndex = 7;
			m_okBtn = EtoUtils.CreateButton(75, 22);
			m_okBtn.TabIndex = 8;

			// </Bottom row>
			// <Group boxes>
			m_propBox = EtoUtils.CreateGroupBox();
			m_propBox.Text = I18n.Tr("Properties");
			m_propBox.Content = new StackLayout
			{
				Spacing = PropSpacing,
				Orientation = Orientation.Horizontal,
				Items = { propTable, m_thumbBox }
			};
			// </Group boxes>
			// 
			// Layout starts here
			// 
			var topPanel = new StackLayout
			{
				Padding = EtoUtils.LayoutPadding,
				Spacing = EtoUtils.ControlSpacing,
				Orientation = Orientation.Horizontal,
				VerticalContentAlignment=VerticalAlignment.Top,
				Items = { m_forgetBtn, m_nameInput, m_nameLbl }
			};

			var panel1 = new StackLayout
			{
				Padding = EtoUtils.LayoutPadding,
				Items = { m_propBox }
			};

			var panel2 = new TableLayout
			{
				Padding = EtoUtils.LayoutPadding,
				Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
				Rows = { new TableRow { Cells = { m_materialManagerBtn, m_setAlignBtn, null, m_selectObjBtn, m_okBtn } } }
			};

			Padding = EtoUtils.DialogPadding;
			Content = new TableLayout
			{
				Rows = { topPanel, panel1, panel2 }
			};
			Content.UpdateBindings(BindingUpdateMode.Source);
			Content.Invalidate();
		}
		#endregion
	}
}
