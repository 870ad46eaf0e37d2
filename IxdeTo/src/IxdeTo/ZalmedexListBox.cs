using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;
using ComponentModel = System.ComponentModel;

namespace IxdeTo
{
	/// <summary>
	/// <para>Technically is no something akin to a custom listbox, but instead it's
	/// a Grid that only contains a single column. Since Grids are the Listbox
	/// counterpart that Eto has, and they also support things like check columns
	/// and more customizable cells, this is the better control for making custom
	/// list control like the available size list and <see cref="PatternListbox"/>
	/// </para>
	/// <para>Since the data for this grid is
	/// a collection of <see cref="GridImageListItem"/> and the data item is basically
	/// a Grade delta, a string and an image, we can create a readonly version that doesn't
	/// contain the buttons or the editable cells.</para>
	///	NOTE: There are a couple of things this class does much better than the default listbox:
	///   - Renders Check Boxes with the actual Style of the host PC 
	///   - List boxes are implemented with mixed rendering where Eto renders the text bot the
	///     OS renders the scroll bar. with these guys is also an scrollbar invalidation
	/// </summary>
	public class ZalmedexListBox<T>: Eto.Forms.GridView<T> where T: class
	{
		public string BoundPropertyName { get; set; }
		public ZalmedexListBox(string boundPropertyName)
		{
			ShowHeader = false;
			BoundPropertyName = boundPropertyName;
			// check if the item contains a "Checked" bindable property
			bool hasChecked = false;
			// The check column is added only if T has a public property named exactly "Checked".
			// That column binds by name, so its type must work with a checkbox.
			foreach (var property in typeof(T).GetProperties())
			{
				if (property.Name == "Checked")
				{
					hasChecked = true;
					break;
				}
			}
			if (hasChecked)
			{
				Columns.Add(new GridColumn
				{
					Sortable = false,
					Resizable = false,
					DataCell = new CheckBoxCell(nameof(ImageListCheckItem.Checked)),
					Editable = true
				});
			}
			Columns.Add(new GridColumn
			{
				Sortable = true,
				Resizable = false,
				DataCell = new TextBoxCell(BoundPropertyName),
				Editable = false
			});
		}
	}
}
