using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;

namespace IxdeTo
{
	/// <summary>
	/// <para>Version of the GridView that we can use to control components based
	/// on a checkbox list. Is based pretty much on the <see cref="ZalmedexListBox{T}"/>
	/// but we use the reference of the item to change the source list values instead
	/// of using an internal list. This is useful if we want for example Identify the
	/// scale that is currently selected so we can do calculations or weird stuff.
	/// </para>
	/// </summary>
	public class ZalmedexCheckBoxGrid<T> : Eto.Forms.GridView<T> where T : class, ICheckable
	{
		public ZalmedexCheckBoxGrid()
		{
			ShowHeader = false;
			var checkBoxColumn = new GridColumn
			{
				Sortable = false,
				Resizable = false,
				Width = 20,
				DataCell = new CheckBoxCell { Binding = Binding.Property<ICheckable, bool?>(r => r.IsChecked) },
				Editable = true,
			};
			Columns.Add(checkBoxColumn);
			var itemColumn = new GridColumn
			{
				Sortable = false,
				Resizable = false,
				DataCell = new TextBoxCell { Binding = new DelegateBinding<ICheckable, string>(r => r.Name) },
				Editable = false
			};
			Columns.Add(itemColumn);
			CellClick += (s, a) =>
			{
				// A click past the end of the source is ignored. The cast throws if DataStore is
				// not an IndirectSource.
				if (a.Row < 0 || !(a.Row < ((IndirectSource<T>)DataStore).Source.Count))
				{
					return;
				}
				ICheckable item = ((IndirectSource<T>)DataStore).Source[a.Row];
				// When T is a class other than ICheckable, this cast yields null, so Grid in the
				// event args is null.
				CheckedChanged?.Invoke(this, new ZalmedexGridItemCheckedChangedEventArgs(this as ZalmedexCheckBoxGrid<ICheckable>, a.Row, item));
				ReloadData();
			};
		}

		/// <summary>
		/// Defaults to 1, so only the first checked item stays checked after enforcement runs.
		/// </summary>
		private int m_maximumChecked = 1;
		public int MaximumChecked
		{
			get
			{
				return m_maximumChecked;
			}
			set
			{
				m_maximumChecked = value;
				EnforceMaximum();
			}
		}

		public event EventHandler<ZalmedexGridItemCheckedChangedEventArgs> CheckedChanged;
		/// <summary>
		/// If the maximum checked boxes changes, we uncheck all the
		/// rows that go over the limit
		/// </summary>
		private void EnforceMaximum()
		{
			int count = 0;
			IndirectSource<T> source = DataStore as IndirectSource<T>;
			if (source == null)
			{
				return;
			}
			for (int i = 0; i < source.Source.Count; ++i)
			{
				// Items are kept in source order. The first MaximumChecked checked items remain,
				// and later ones are unchecked, so a maximum of 0 unchecks all.
				if (source.Source[i].IsChecked == true)
				{
					if (count >= MaximumChecked)
					{
						source.Source[i].IsChecked = false;
					}
					count++;
				}
			}
			ReloadData();
		}

		/// <summary>
		/// Utility function that gets the indices for all of the checked
		/// items
		/// </summary>
		public List<int> GetCheckedItems()
		{
			// Returns source positions, not display positions, and gives an empty list when no
			// source is set.
			List<int> indices = new List<int>();
			IndirectSource<T> source = DataStore as IndirectSource<T>;
			if (source == null)
			{
				return indices;
			}
			for (int i = 0; i < source.Source.Count; ++i)
			{
				if (source.Source[i].IsChecked == true)
				{
					indices.Add(i);
				}
			}
			return indices;
		}
	}
}
