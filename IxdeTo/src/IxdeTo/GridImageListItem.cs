using System;
using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;
using ComponentModel = System.ComponentModel;
namespace IxdeTo
{
	/// <summary>
	/// Model for an GridImageListBoxCell and GridImageListBoxCheckCell cell.
	/// This provides a simple way of creating a fully rendered cell (text + image).
	/// </summary>
	public class GridImageListItem : GridItem
	{
		/// <summary>
		/// Values holds the text at index 0 and the image at index 1. Cells read those positions,
		/// so the order must stay.
		/// </summary>
		public string Text { get => Convert.ToString(Values[0]); }
		public Bitmap Image { get => Values[1] as Bitmap; }
		string m_key = "";
		public string Key
		{
			get
			{
				return m_key;
			}
			set
			{
				m_key = value;
			}
		}
		
		public GridImageListItem(string text, Bitmap image, string key = null)
		{
			Values = new object[] {
				text, image
			};
			// A null key is stored as an empty string, so Key never returns null.
			m_key = key ?? "";
		}
	}

	/// <summary>
	/// Version of <see cref="GridImageListItem"/> that contains a third boolean element
	/// that allows the use of checkboxes
	/// </summary>
	public class ImageListCheckItem : GridImageListItem, ComponentModel.INotifyPropertyChanged
	{
		public new event ComponentModel.PropertyChangedEventHandler PropertyChanged;
		public new bool? Checked
		{
			// Convert.ToBoolean turns a null stored at index 2 into false, so the getter never
			// returns null.
			get => Convert.ToBoolean(Values[2]);
			set
			{
				Values[2] = value;
				PropertyChanged?.Invoke(this, new ComponentModel.PropertyChangedEventArgs(nameof(Checked)));
			}
		}
	
		public ImageListCheckItem(bool? checkedState, string text, Bitmap image, string key = null) : base(text, image, key)
		{
			// Replaces the base array with a three-slot array, adding the check state at index 2.
			Values = new object[] { text, image, checkedState };
		}
	}
}
