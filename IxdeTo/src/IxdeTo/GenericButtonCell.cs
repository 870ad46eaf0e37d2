using System;
using Eto.Drawing;
using Eto.Forms;

namespace IxdeTo
{
	/// <summary>
	/// A custom data cell for displaying a button in a <see cref="Eto.Forms.GridView"/>.
	/// This allows each row in a grid to hold its own <see cref="Eto.Forms.Button"/> without
	/// duplicate controls, because resources outside the cell views are limited. The button updates its
	/// content with the grid item's data after each update.
	/// </summary>
	/// <remarks>
	/// NOTE: Based on the GrasshopperImageCell() code from McNeel https://developer.rhino3d.com/guides/rhinocommon/custom-cell-grid-edit/
	/// </remarks>
	/// <seealso cref="CustomImageCell"/>
	/// <seealso cref="ButtonGridCell"/>
	public class GenericButtonCell : CustomCell
	{
		string m_textBindingPropertyName;
		Action<Object, GridCellMouseEventArgs> ClickHandler;
		public GenericButtonCell(string textBindingPropertyName, Action<Object, GridCellMouseEventArgs> clickHandler)
		{
			m_textBindingPropertyName = textBindingPropertyName;
			ClickHandler = clickHandler;
		}

		protected override Eto.Forms.Control OnCreateCell(CellEventArgs args)
		{
			// since the mapping parent is the container, we need
			// to return a control that encapsulates the button
			// not the button itself, otherwise the invalidation
			// removes the button for no reason
			// needed to add padding to avoid overly wide buttons
			Panel panel = new Panel
			{
				BackgroundColor = Colors.Transparent,
				Padding = 4
			};
			// A click reports the row and item last set on the panel by OnConfigureCell.
			Button button = new Button
			{
				ID = $"m_cellButton_{args.Row}",
				BackgroundColor = Colors.LightGrey,
				Height= 48
			};

			button.TextBinding.BindDataContext(m_textBindingPropertyName, DualBindingMode.OneWay);
			button.UpdateBindings(BindingUpdateMode.Source);
			
			button.Click += (s, e) =>
			{
				// Builds grid-style click args so handlers get the row and item. The column is -1
				// and there is no grid or location.
				Tuple<int, object> current = panel.Tag as Tuple<int, object> ?? Tuple.Create(args.Row, args.Item);
				GridCellMouseEventArgs gridEventArgs = new GridCellMouseEventArgs(
					null,
					current.Item1,
					-1,
					current.Item2,
					MouseButtons.Primary,
					Keys.None,
					PointF.Empty,
					null,
					1.0f);

				ClickHandler.Invoke(s, gridEventArgs);
			};
			button.Cursor = Cursors.Pointer;

			panel.Content = button;
			return panel;
		}

		protected override void OnConfigureCell(CellEventArgs args, Control control)
		{
			base.OnConfigureCell(args, control);
			control.Tag = Tuple.Create(args.Row, args.Item);
			// OnCreateCell returns a Panel, so this cast gives null for those cells and the method
			// returns early.
			Button button = control as Button;
			if (button == null)
			{
				return;
			}

			button.UpdateBindings(BindingUpdateMode.Source);
			button.DataContext = args.Item;

			button.Invalidate();
		}

		protected override string OnGetIdentifier(CellEventArgs args)
		{
			// Items with equal ToString share a cached control. A null item falls back to the row
			// index.
			return args.Item?.ToString() ?? $"m_cellButton_{args.Row}";
		}
	}
}
