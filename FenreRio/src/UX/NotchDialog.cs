/*
 * Edits a NotchNode's size, shape, distance along its parent curve, intersecting object, flip and
 * normal flag, with a live preview. The constructor copies some node state into fields and builds
 * the controls. It then localizes them, fills them from the node and maps shortcuts, and only then
 * hooks change events. Every edit goes through OnPreview, which writes the whole form back into
 * the node and, when DynamicDraw is set, redraws the notch. This means the node is changed during
 * editing, not only when OK is pressed. Point and object picks run a Rhino get inside
 * PatternNodePushButton.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Eto.Forms;
using Eto.Drawing;
using Rhino.Geometry;

using rd = Rhino.Display;
using ri = Rhino.Input;
using ruc = Rhino.UI.Controls;
using IxdeTo;
using Rhino.UI;
using Icons = FenreRio.Icons;

namespace FenreRio.UX
{
	public class NotchDialog : PatternNodeEtoDialog
	{
		#region dialog

		protected Rhino.RhinoDoc m_doc;
		protected NotchNode m_node;
		protected Curve m_targetCurve;
		/// <summary>
		/// Flip and normal state are kept here rather than in controls. WriteBackNode copies them
		/// to the node on every preview.
		/// </summary>
		protected bool m_flip;
		protected bool m_isNormal;

		protected bool m_inhibitEvents;

		protected GroupBox m_generalBox;
		protected CustomEtoNumericStepper m_widthStepper;
		protected ImageView m_widthImage;
		protected CustomEtoNumericStepper m_heightStepper;
		protected ImageView m_heightImage;
		protected CustomEtoNumericStepper m_radiusStepper;
		protected ImageView m_radiusImage;
		protected RadioButton m_radioV;
		protected ImageView m_imageV;
		protected RadioButton m_radioU;
		protected ImageView m_imageU;
		protected RadioButton m_radioS;
		protected ImageView m_imageS;
		protected RadioButton m_radioA1;
		protected ImageView m_imageA1;
		protected Button m_flipBtn;

		protected GroupBox m_distanceBox;
		protected CustomEtoNumericStepper m_distanceStepper;
		protected ImageView m_distanceImage;
		protected Button m_pickDistanceBtn;

		protected GroupBox m_isectBox;
		/// <summary>
		/// Guid.Empty means the notch is placed by distance. Any other value makes WriteBackNode
		/// set Kind to Intersection.
		/// </summary>
		protected Guid m_intersectingObj = Guid.Empty;
		protected Button m_intersectionBtn;
		protected CheckBox m_isectNormalChk;
		protected ImageView m_isectNormalImage;

		protected Button m_okBtn;

		public NotchDialog(NotchNode node)
		{
			m_node = node;
			m_doc = node.GetDoc();
			m_targetCurve = node.GetParentGeometry();
			m_flip = node.Flip;
			m_isNormal = node.IsNormal;

			ID = "NotchDialog";

			// InitializeComponent must run first, because the next three calls touch the controls
			// it creates. FillForm runs before any ValueChanged or CheckedChanged handler is
			// attached, so filling the form triggers no previews.
			InitializeComponent();
			LocalizeForm();
			FillForm();
			MapEvents();

			m_okBtn.Click += OnOk;
			m_intersectionBtn.Click += OnSelectIntersecting;
			m_pickDistanceBtn.Click += OnPickDistance;
			m_flipBtn.Click += OnFlipClicked;
			m_isectNormalChk.CheckedChanged += OnNormalClicked;
			m_widthStepper.ValueChanged += OnPropertyValueChanged;
			m_heightStepper.ValueChanged += OnPropertyValueChanged;
			m_radiusStepper.ValueChanged += OnPropertyValueChanged;
			m_distanceStepper.ValueChanged += OnPropertyValueChanged;
			// The distance stepper has two handlers, run in subscription order. An edit first
			// previews with the old intersecting object, then OnDistanceChanged clears it and
			// previews again as a distance notch.
			m_distanceStepper.ValueChanged += OnDistanceChanged;

			m_radioV.CheckedChanged += PreviewDelegate;
			m_radioU.CheckedChanged += PreviewDelegate;
			m_radioS.CheckedChanged += PreviewDelegate;
			m_radioA1.CheckedChanged += PreviewDelegate;
			m_imageV.MouseUp += OnCheckboxImagesClick;
			m_imageU.MouseUp += OnCheckboxImagesClick;
			m_imageS.MouseUp += OnCheckboxImagesClick;
			m_imageA1.MouseUp += OnCheckboxImagesClick;

			// Draws the initial preview from the values just filled in.
			OnPreview();
		}

		public override void SetDefaultButton() { DefaultButton = m_okBtn; }
		protected override void OnClosing(CancelEventArgs e)
		{
			base.OnClosing(e);

			// Removes the radio handlers so that check changes during closing no longer call
			// OnPreview.
			m_radioV.CheckedChanged -= PreviewDelegate;
			m_radioU.CheckedChanged -= PreviewDelegate;
			m_radioS.CheckedChanged -= PreviewDelegate;
			m_radioA1.CheckedChanged -= PreviewDelegate;
		}

		/// <summary>
		/// Clicking the icon next to a radio checks that radio. Its CheckedChanged handler then
		/// refreshes the preview.
		/// </summary>
		void OnCheckboxImagesClick(object? sender, EventArgs e)
		{
			if (sender == m_imageV) m_radioV.Checked = true;
			if (sender == m_imageU) m_radioU.Checked = true;
			if (sender == m_imageS) m_radioS.Checked = true;
			if (sender == m_imageA1) m_radioA1.Checked = true;
		}

		void OnDistanceChanged(object? sender, EventArgs e)
		{
			// Typing a distance drops any intersecting object, which switches the notch back to
			// distance placement.
			m_intersectingObj = System.Guid.Empty;
			OnPreview();
		}

		void OnPropertyValueChanged(object? sender, EventArgs e)
		{
			OnPreview();
		}

		protected virtual void LocalizeForm()
		{
			Title = I18n.Tr("Notch properties");

			m_generalBox.Text = I18n.Tr("General");

			m_widthStepper.ToolTip = I18n.Tr("Width");
			m_heightStepper.ToolTip = I18n.Tr("Height");
			m_flipBtn.ToolTip = I18n.Tr("Flip (T)");
			m_flipBtn.Image = Icons.ic_notch_flip.ToEto();
			m_flipBtn.Text = I18n.Tr("Flip");

			m_distanceBox.Text = I18n.Tr("Distance");

			m_distanceStepper.ToolTip = I18n.Tr("Distance");
			m_pickDistanceBtn.ToolTip = I18n.Tr("Pick on the curve (R)");
			m_isectBox.Text = I18n.Tr("Intersection");
			m_intersectionBtn.ToolTip = I18n.Tr("Select intersecting (E)");
			m_isectNormalChk.ToolTip = I18n.Tr("Notch is normal");

			m_radioV.ToolTip = I18n.Tr("V shape");
			m_radioU.ToolTip = I18n.Tr("U shape");
			m_radioA1.ToolTip = I18n.Tr("Arc1 shape");
			m_radioS.ToolTip = I18n.Tr("Square shape");

			m_okBtn.Text = I18n.Tr("OK");
			m_okBtn.ToolTip = I18n.Tr("You can use right click or space to accept");

			m_intersectionBtn.Text = I18n.Tr("Pick");

			m_intersectionBtn.Image = Icons.ic_notch_intersection.ToEto();
			m_distanceImage.Image = Icons.ic_notch_distance.ToEto();
			m_pickDistanceBtn.Text = I18n.Tr("Pick");
			m_pickDistanceBtn.Image = Icons.ic_pickon_curve_position_24.ToEto();
			m_widthImage.Image = Icons.ic_notch_width.ToEto();
			m_heightImage.Image = Icons.ic_notch_height.ToEto();
			m_radiusImage.Image = Icons.ic_radius_24.ToEto();
			m_imageV.Image = Icons.ic_notch_type_V.ToEto();
			m_imageU.Image = Icons.ic_notch_type_U.ToEto();
			m_imageS.Image = Icons.ic_notch_type_S.ToEto();
			m_imageA1.Image = Icons.ic_notch_type_A1.ToEto();
			m_isectNormalImage.Image = Icons.ic_notch_normal_32.ToEto();
		}

		protected override void FillForm()
		{
			m_widthStepper.Value = m_node.Width;
			m_heightStepper.Value = m_node.Height;
			m_radiusStepper.Value = m_node.SmoothRadius;
			m_distanceStepper.Value = m_node.ActualDistance;
			m_intersectingObj = m_node.IntersectingObject;

			m_isectNormalChk.Checked = m_node.IsNormal;

			switch (m_node.Shape)
			{
				case NotchNode.ShapeType.V: m_radioV.Checked = true; break;
				case NotchNode.ShapeType.U: m_radioU.Checked = true; break;
				case NotchNode.ShapeType.Square: m_radioS.Checked = true; break;
				case NotchNode.ShapeType.Arc1: m_radioA1.Checked = true; break;
			}
		}

		protected override void MapEvents()
		{
			MapKey(Eto.Forms.Keys.T, () => m_flipBtn.PerformClick());
			MapKey(Eto.Forms.Keys.R, () => m_pickDistanceBtn.PerformClick());
			MapKey(Eto.Forms.Keys.E, () => m_intersectionBtn.PerformClick());
			MapKey(Eto.Forms.Keys.Space, () => m_okBtn.PerformClick());
			MapMouseButton(MouseButtons.Alternate, () => m_okBtn.PerformClick());
		}

		/// <summary>
		/// Copies the form into the node and returns whether the shape changed. Kind follows
		/// m_intersectingObj. With isMulti true, flip and the intersecting object are left as they
		/// are on the node. Only one grouped radio can be checked, so at most one shape assignment
		/// applies.
		/// </summary>
		protected virtual bool WriteBackNode(bool isMulti = false)
		{
			m_node.Width = (double)(m_widthStepper.Value);
			m_node.Height = (double)(m_heightStepper.Value);
			m_node.SmoothRadius = (double)(m_radiusStepper.Value);
			m_node.IsNormal = m_isNormal;

			if (m_intersectingObj == Guid.Empty)
				m_node.Kind = NotchNode.Sort.Distance;
			else
				m_node.Kind = NotchNode.Sort.Intersection;

			double distanceVal = (double)m_distanceStepper.Value;
			// A NaN stepper value leaves the node's existing distance untouched.
			if (!double.IsNaN(distanceVal))
				m_node.ActualDistance = distanceVal;

			if (!isMulti)
			{
				m_node.Flip = m_flip;
				m_node.IntersectingObject = m_intersectingObj;
			}

			var oldShape = m_node.Shape;

			if (m_radioV.Checked)
				m_node.Shape = NotchNode.ShapeType.V;
			if (m_radioU.Checked)
				m_node.Shape = NotchNode.ShapeType.U;
			if (m_radioS.Checked)
				m_node.Shape = NotchNode.ShapeType.Square;
			if (m_radioA1.Checked)
				m_node.Shape = NotchNode.ShapeType.Arc1;

			return oldShape != m_node.Shape;
		}

		/// <summary>
		/// Picks a point on the target curve; free points off the curve are not allowed. While the
		/// point moves, the curve domain is cut at the closest parameter u. For example, with
		/// domain 0..10 and u = 4, DistanceFromStart measures the length over 0..4, otherwise over
		/// 4..10. That length is used to draw a trial notch.
		/// </summary>
		protected virtual void OnPickDistance(object? sender, EventArgs e)
		{
			PatternNodePushButton((snd, args) =>
			{
				using var gp = new ri.Custom.GetPoint();
				gp.SetCommandPrompt(I18n.Tr("Please select the point on curve to add the notch"));
				gp.Constrain(m_targetCurve, allowPickPoint: false);
				gp.DynamicDraw += (obj, evt) =>
				{
					if (m_targetCurve.ClosestPoint(evt.CurrentPoint, out double u))
					{
						var domain = m_targetCurve.Domain;
						if (m_node.DistanceFromStart)
							domain.T1 = u;
						else
							domain.T0 = u;
						var crv = m_node.CreateDistanceBasedGeometry(m_targetCurve, m_node.DistanceFromStart, m_targetCurve.GetLength(domain), m_node.Flip, "");
						evt.Display.DrawCurve(crv, NodeSettings.PreviewColor);
					}
				};
				if (gp.Get() != ri.GetResult.Point)
					return;

				var pickedPoint = gp.Point();

				var l = m_targetCurve.GetLength();
				// Raises the stepper's maximum to the full curve length so the picked distance is
				// not clamped. The maximum is never lowered.
				if (m_distanceStepper.MaxValue < l)
					m_distanceStepper.MaxValue = l;

				var d = NotchNode.GetActualDistance(m_targetCurve, pickedPoint, m_node.DistanceFromStart);
				m_node.Kind = NotchNode.Sort.Distance;
				m_node.ActualDistance = d;
				// Setting the stepper fires its ValueChanged handlers, which already preview and
				// clear the intersecting object. The next two lines repeat this explicitly.
				m_distanceStepper.Value = d;
				m_intersectingObj = System.Guid.Empty;
				OnPreview();
			});
		}

		/// <summary>
		/// Lets the user pick the object the notch intersects. The node's parent object and the
		/// node's own Rhino object are rejected with a logged error, leaving the previous choice in
		/// place.
		/// </summary>
		protected virtual void OnSelectIntersecting(object? sender, EventArgs e)
		{
			PatternNodePushButton((snd, args) =>
			{
				using (var gs = new CustomGetObject(m_doc, Rhino.Commands.RunMode.Interactive))
				{
					// Objects already selected are ignored, so the user must make a fresh pick.
					gs.DisablePreSelect();
					gs.SetCommandPrompt(I18n.Tr("Please select intersecting object"));
					if (gs.Get() == ri.GetResult.Object)
					{
						Rhino.DocObjects.RhinoObject obj = gs.Obj;

						if (obj.Id == m_node.GetParentObject(m_doc).Id)
						{
							Logger.Error("Cannot use self intersection for notches");
							return;
						}

						if (obj.Id == m_node.RhinoId)
						{
							Logger.Error("Cannot use itself for intersection");
							return;
						}

						var selParam = gs.SelectionParam;
						m_intersectingObj = obj.Id;
						// The selection parameter is stored as a hint for locating the
						// intersection. OnPreview's WriteBackNode already sets Kind to
						// Intersection because the Guid is now non-empty.
						m_node.IntersectionHint = selParam;
						OnPreview();
						m_node.Kind = NotchNode.Sort.Intersection;
					}
				}
			});
		}

		void PreviewDelegate(object? sender = null, EventArgs? evt = null) {
			OnPreview();
		}

		/// <summary>
		/// Writes the form into the node and, when DynamicDraw is set, builds the notch on the
		/// current target curve and redraws the views.
		/// </summary>
		protected virtual void OnPreview()
		{
			var changed = WriteBackNode(false);
			if (DynamicDraw != null)
			{
				DynamicDraw.CurveToDraw = m_node.CreateNotchGeometry(m_targetCurve);
				m_doc.Views.Redraw();
			}
		}

		protected virtual void OnOk(object? sender, EventArgs evt)
		{
			// Writes with isMulti false, so flip and the intersecting object are stored as well.
			WriteBackNode();
			DialogResult = DialogResult.Ok;
			Close();
		}
		protected virtual void OnNormalClicked(object? sender, EventArgs evt)
		{
			m_inhibitEvents = true;
			// An indeterminate checkbox state is read as false.
			m_isNormal = m_isectNormalChk.Checked.GetValueOrDefault();
			PreviewDelegate();
			m_inhibitEvents = false;
		}

		/// <summary>
		/// In distance mode, flipping only reverses direction. In intersection mode, the node swaps
		/// its base and intersecting objects, and both the Guid and the target curve are re-read.
		/// m_flip toggles only when RequireFlip was already set, and RequireFlip toggles every
		/// time. Starting from false, the first click leaves m_flip unchanged and sets RequireFlip;
		/// the second click toggles m_flip and clears it.
		/// </summary>
		protected virtual void OnFlipClicked(object? sender, EventArgs evt)
		{
			if (m_node.Kind == NotchNode.Sort.Intersection)
			{
				m_node.SwapBaseAndIntersect();
				m_intersectingObj = m_node.IntersectingObject;

				m_targetCurve = m_node.GetParentGeometry();
				if (m_node.RequireFlip) m_flip = !m_flip;
				m_node.RequireFlip = !m_node.RequireFlip;
			}
			else
			{
				// reverse direction
				m_flip = !m_flip;
			}

			PreviewDelegate();
		}
		#endregion dialog

		/// <summary>
		/// Builds the layout: the general, distance and intersection boxes sit in one row, with OK
		/// right-aligned under the intersection box. Each radio is created with the previous one so
		/// all four share a group. Width and height have a minimum of 0.1, while radius and
		/// distance have a minimum of 0. The texts set here are replaced by LocalizeForm.
		/// </summary>
		void InitializeComponent()
		{
			this.Title = "Notch properties";
			this.MinimumSize = new Size(400, 100);
			this.Padding = EtoUtils.ControlSpacing;

			m_generalBox = new GroupBox { Text = "General", ID = "m_generalBox", Padding = 4 };
			m_widthStepper = new CustomEtoNumericStepper { MinValue = 0.1, Increment = 0.1, DecimalPlaces = 2, ID = "m_widthStepper" };
			m_widthImage = new ImageView { Style = "dflt-dlg-icon", ID = "m_widthImage" };
			m_heightStepper = new CustomEtoNumericStepper { MinValue = 0.1, Increment = 0.1, DecimalPlaces = 2, ID = "m_heightStepper" };
			m_heightImage = new ImageView { Style = "dflt-dlg-icon", ID = "m_heightImage" };
			m_radiusStepper = new CustomEtoNumericStepper { MinValue = 0, Increment = 0.1, DecimalPlaces = 2, ID = "m_radiusStepper" };
			m_radiusImage = new ImageView { Style = "dflt-dlg-icon", ID = "m_radiusImage" };
			m_radioV = new RadioButton { ID = "m_radioV" };
			m_radioU = new RadioButton(m_radioV) { ID = "m_radioU" };
			m_radioS = new RadioButton(m_radioU) { ID = "m_radioS" };
			m_radioA1 = new RadioButton(m_radioS) { ID = "m_radioA1" };
			m_imageV = new ImageView { Style = "dflt-dlg-icon", ID = "m_imageV" };
			m_imageU = new ImageView { Style = "dflt-dlg-icon", ID = "m_imageU" };
			m_imageS = new ImageView { Style = "dflt-dlg-icon", ID = "m_imageS" };
			m_imageA1 = new ImageView { Style = "dflt-dlg-icon", ID = "m_imageA1" };
			m_flipBtn = new Button { Style = "dflt-dlg-left-img-btn", ID = "m_flipBtn" , Width = 80 };
			m_generalBox.Content = new TableLayout
			{
				Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
				Rows =
				{
					TableLayout.Horizontal(EtoUtils.ControlSpacing,
						m_widthStepper, m_widthImage,
						m_heightStepper, m_heightImage,
						m_radiusStepper, m_radiusImage),
					TableLayout.Horizontal(EtoUtils.ControlSpacing,
						m_radioV, m_imageV,
						m_radioU, m_imageU,
						m_radioS, m_imageS,
						m_radioA1, m_imageA1, null,
						m_flipBtn),
				},
			};

			m_distanceBox = new GroupBox { Text = "Distance", ID = "m_distanceBox" , Padding = 4 };
			m_distanceStepper = new CustomEtoNumericStepper { MinValue = 0.0, Increment = 0.1, DecimalPlaces = 2, ID = "m_distanceStepper" };
			m_distanceImage = new ImageView { Style = "dflt-dlg-icon", ID = "m_distanceImage"};
			m_pickDistanceBtn = new Button { Text = "Pick", ID = "m_pickDistanceBtn", Style = "dflt-dlg-left-img-btn", Width = 80 };
			m_distanceBox.Content = new TableLayout
			{
				Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
				Rows =
				{
					TableLayout.Horizontal(EtoUtils.ControlSpacing,
						m_distanceStepper, m_distanceImage),
					m_pickDistanceBtn,
				},
			};

			m_isectBox = new GroupBox { Text = "Intersection", ID = "m_isectBox", Padding = 4 };
			m_intersectionBtn = new Button { Text = "Pick", ID = "m_intersectionBtn", Style = "dflt-dlg-left-img-btn", Width = 80 };
			m_isectNormalChk = new CheckBox { ID = "m_isectNormalChk" };
			m_isectNormalImage = new ImageView { Style = "dflt-dlg-icon", ID = "m_isectNormalImage" };
			m_isectBox.Content = TableLayout.Horizontal(EtoUtils.ControlSpacing, 
				m_intersectionBtn, m_isectNormalChk, m_isectNormalImage);

			m_okBtn = new Button { Text = "OK", ID = "m_okBtn", Width = 80 };
			this.Content = new TableLayout
			{
				Padding = 4,
				Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
				Rows =
				{
					new TableRow(
						m_generalBox,
						m_distanceBox,
						new TableLayout
						{
							Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
							Rows =
							{
								m_isectBox,
								TableLayout.Horizontal(EtoUtils.ControlSpacing, null, m_okBtn)
							}
						}
					)
				}
			};
		}
	}
}
