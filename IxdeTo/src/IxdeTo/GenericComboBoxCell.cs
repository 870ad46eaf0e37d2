using Eto.Drawing;
using Eto.Forms;
namespace IxdeTo
{
	/// <summary>
	/// <para> since we can't inherit from <see cref="Eto.Forms.ComboBoxCell"/> we have
	/// to rely on untyped <see cref="Eto.Forms.CustomCell"/>
	/// </para>
	/// <para>
	/// for a comboBox what we need to do is on <see cref="CustomCell.OnCreateCell(CellEventArgs)"/>
	/// create a normal comboBox as the cell content. We won't bind the comboBox but
	/// since nested DataContext has no effect on the parent DataContext, we can set the
	/// proper items list with <see cref="CustomCell.OnConfigureCell(CellEventArgs, Control)"/>
	/// at runtime when the thread hits the item for the current row. By that time the DataContext
	/// of the parent has been properly updated with the corresponding Item and we have a
	/// static items.
	/// </para>
	/// <para>Then we with <see cref="CustomCell.OnGetIdentifier"/> we have to generate a different
	/// ID for each row, otherwise Eto uses the default of looking the combobox in the same 
	/// location, and since it's the same for all the rows, it crashes. To create a unique
	/// string id, we just generate a unique id with the DataItem.ToString()
	/// </para>
	/// </summary>
	public class GenericComboBoxCell<T>: Eto.Forms.CustomCell
	{
		/// <summary>
		/// This name is stored but never used in the cell.
		/// </summary>
		private string m_textBindingPropertyName;
		private string m_selectedValuePropertyName;
		public GenericComboBoxCell(
			string textBindingPropertyName,
			string selectedValuePropertyName)
		{
			m_textBindingPropertyName = textBindingPropertyName;
			m_selectedValuePropertyName = selectedValuePropertyName;
		}

		/// <summary>
		/// Creates the combobox cell
		/// </summary>
		protected override Control OnCreateCell(CellEventArgs args)
		{
			// since the mapping parent is the container, we need
			// to return a control that encapsulates the comboBox
			// not the comboBox itself, otherwise the invalidation
			// removes the comboBox for no reason
			Panel panel = new Panel
			{
				BackgroundColor = Colors.Transparent,
				Width = 40,
				Height = 16,
				Padding = 0
			};
			// The combo binds its selected value to a property of the row's Value2 object. Rows
			// whose item has no Value2 bind to nothing.
			ComboBox cb = new ComboBox
			{
				ID = $"m_cellCombo_{args.Row}",
				Width = 40,
				Height = 16
			};
			// since we can't bind the value in the custom cell, but at least
			// we can bind the right value so the DataItem gets synced correctly
			cb.SelectedValueBinding.BindDataContext($"Value2.{m_selectedValuePropertyName}", DualBindingMode.OneWay);
			cb.SelectedIndexChanged += (o, ea) =>
			{
				// Selection changes are pushed back to the data item, because the one-way binding
				// does not do that by itself.
				cb.UpdateBindings(BindingUpdateMode.Source);
			};
			panel.Content = cb;
			return panel;
		}

		/// <summary>
		/// Configures the cell. We can't bind the control in <see cref="OnCreateColumn(DataGridViewColumn)"/>
		/// so we need to set these properties on runtime. (especially the items list)
		/// </summary>
		protected override void OnConfigureCell(CellEventArgs args, Eto.Forms.Control control)
		{
			base.OnConfigureCell(args, control);
			if (!(control is Panel panel) || !(panel.Content is ComboBox comboBox))
			{
				return;
			}
			// we have to force bindings configuration since nested bindings don't propgate
			comboBox.UpdateBindings(BindingUpdateMode.Source);
			// this is the important one, since we can make the comboBox refresh
			// the items list by moving back and forth between items
			comboBox.DataContext = args.Item;
			comboBox.Width = 40;
			// Size is set again here because pooled controls can keep a size from another row.
			comboBox.Height = 16; //important to set the control every time
			// in this particular cell we also set the proper colors
			panel.Width = 40;
			panel.Height = 16;

			comboBox.Invalidate();
		}

		/// <summary>
		/// sets the string ID for the comboBox. Otherwise Eto can't distinguish between comboboxes
		/// on different rows and keeps the default value (the cell item property). This is unique
		/// for each <see cref="SizeGradeItem"/> since the item will only be the property value,that's why
		/// we use a generic name and the row number
		/// </summary>
		protected override string OnGetIdentifier(CellEventArgs args)
		{
			// The identifier depends on the item's ToString. Items with equal strings share a
			// cached control, and a null item falls back to the row index.
			return args.Item?.ToString()??$"m_cellCombo_{args.Row}";
		}
	}
}
