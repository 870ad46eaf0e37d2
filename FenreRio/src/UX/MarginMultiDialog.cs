/*
 * Previews and picks how many successive margins to build from a MarginNode and how far apart they
 * are. The constructor builds the controls, applies translated texts, maps shortcut keys and loads
 * the starting values, and only then attaches handlers. After that, each stepper change or flip
 * toggle recomputes the chained margin curves and hands them to DynamicDraw for the viewport
 * preview. OK copies the stepper values into OffsetValue and LineCount for the caller to read.
 */
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace FenreRio.UX
{
	public class MarginMultiDialog : PatternNodeEtoDialog
	{
		#region private members

		//Node Adjusted
		private MarginNode m_node;

		private RhinoDoc m_doc;

		//Form controls
		private GroupBox m_groupBox;
		private ImageView m_countIcon, m_offsetIcon;
		private CustomEtoNumericStepper m_offsetUpDown, m_countUpDown;
		private Button m_flipBtn, m_okBtn;

		#endregion private members

		public double OffsetValue { get; private set; }
		public int LineCount { get; private set; }

		#region form specs

		private Padding m_gBoxPadding = new( 5, 2, 5, 0 );
		private Size m_gBoxSpacing = new( 7, 3 );

		#endregion form specs

		#region Public Methods

		public MarginMultiDialog(MarginNode node, double startOff, int startCount)
		{
			m_node = node;

			m_doc = node.GetDoc();

			OffsetValue = startOff;
			LineCount = startCount;
			// InitializeComponent must run first, because the localize and fill steps touch the
			// controls it creates.
			InitializeComponent();
			LocalizeForm();
			MapEvents();
			// Values are filled before ValueChanged is hooked below, so filling draws nothing; the
			// explicit DrawPreview at the end draws the first preview.
			FillForm();

			//Add buttons behaviors
			m_okBtn.Click += ( snd, e ) =>
			{
				DialogResult = DialogResult.Ok;

				// The properties change only here, so after any other close they still hold the
				// constructor arguments.
				OffsetValue = m_offsetUpDown.Value;
				LineCount = (int)m_countUpDown.Value;

				Close();
			};

			m_flipBtn.Click += ( snd, e ) =>
			{
				// Flip is stored on the node itself, so the toggle stays on m_node whether or not
				// OK is pressed.
				m_node.Flip = !m_node.Flip;
				DrawPreview();
			};

			m_countUpDown.ValueChanged += DrawPreview;
			m_offsetUpDown.ValueChanged += DrawPreview;

			DrawPreview();
		}

		//Localize form specific texts
		private void LocalizeForm()
		{
			Title = I18n.Tr("Multiple margins");

			//UI Elements
			m_groupBox.Text = I18n.Tr("Properties");

			m_countIcon.ToolTip = I18n.Tr("Number of margins");
			m_offsetIcon.ToolTip = I18n.Tr("Distance between each margin");

			m_flipBtn.ToolTip = I18n.Tr("Switch margin side (T)");
		}

		public override void SetDefaultButton()
		{
			DefaultButton = m_okBtn;
		}

		//Fill the dialog with existing data
		protected override void FillForm()
		{
			m_offsetUpDown.Value = OffsetValue;
			m_countUpDown.Value = LineCount;
		}

		protected override void MapEvents()
		{
			MapKey( Keys.T, () => m_flipBtn.PerformClick() );
			MapKey( Keys.Enter, () => m_okBtn.PerformClick() );

			MapMouseButton( MouseButtons.Middle, () => m_okBtn.PerformClick() );
		}

		private void DrawPreview(object? sender = null, EventArgs? evt = null)
		{
			// The list is built once and captured by the closure, so every redraw repaints these
			// same curves until the next value change.
			var marginList = CreateMarginsList( m_offsetUpDown.Value, (int)m_countUpDown.Value );

			DynamicDraw.DrawFunc = ( DrawEventArgs e ) =>
			{
				foreach (var line in marginList)
				{
					e.Display.DrawCurve( line, NodeSettings.PreviewColor );
				}
			};

			m_doc.Views.Redraw();
		}

		private List<Curve> CreateMarginsList(double off, double count)
		{
			var list = new List<Curve>();

			var parent = m_node.GetParentGeometry();

			// Both offset points on the node are overwritten, so the node keeps the last offset
			// previewed.
			m_node.OffsetPoints[0].Offset = off;
			m_node.OffsetPoints[1].Offset = off;

			// Each margin is built from the previous result, not from the parent: with count 3,
			// curves come from the parent, then from the first result, then from the second. A
			// null result stops the chain, and only the curves built so far are returned.
			for (int i = 0; i < count; i++)
			{
				var r = m_node.CreateGeometry( parent );
				if (r == null)
				{
					RhinoApp.WriteLine( I18n.Tr( "Cannot continue to create margins" ) );
					break;
				}
				list.Add( r );
				parent = r;
			}

			return list;
		}

		#endregion Public Methods

		//Initialize the Form
		private void InitializeComponent()
		{
			MinimumSize = new Size( 100, 100 );

			Padding = EtoUtils.DialogPadding;

			m_countIcon = new ImageView { Style = "dflt-dlg-icon", Image = EtoUtils.ToEto( Icons.ic_margin_count ) };

			m_countUpDown = new CustomEtoNumericStepper
			{
				Increment = 1,
				MinValue = 1
			};

			m_offsetIcon = new ImageView { Style = "dflt-dlg-icon", Image = EtoUtils.ToEto( Icons.ic_margin_distance ) };

			m_offsetUpDown = EtoUtils.CreateNumericUpDown( 2, 0.5 );
			m_offsetUpDown.ID = "m_offsetUpDown";

			m_flipBtn = new Button { Style = "dflt-dlg-sq-btn", Image = EtoUtils.ToEto( Icons.ic_margin_switch_side ) };

			m_groupBox = new GroupBox
			{
				Padding = m_gBoxPadding,
				Text = "Properties",
				Content = new TableLayout
				{
					Spacing = m_gBoxSpacing,
					Rows =
					{
						new TableRow( m_countIcon, m_countUpDown.NonStretchableInRow(), m_flipBtn ),
						new TableRow( m_offsetIcon, m_offsetUpDown, null )
					}
				}
			};


			m_okBtn = new Button { Text = "OK" };

			var mainLayout = new TableLayout();
			mainLayout.Spacing = new Size( EtoUtils.ControlSpacing, EtoUtils.ControlSpacing );
			mainLayout.Rows.Add( ( TableLayout.Horizontal( m_groupBox ) ) );
			mainLayout.Rows.Add( ( TableLayout.Horizontal( null, m_okBtn ) ) );

			Content = mainLayout;
		}
	}
}
