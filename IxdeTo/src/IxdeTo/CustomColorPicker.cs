/*
 * A button that paints the chosen color as its background. On click it opens a color dialog owned
 * by the given window and stores the confirmed color. Setting the color raises PropertyChanged so
 * that bound values follow it.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;
using ComponentModel = System.ComponentModel;
namespace IxdeTo
{
	public class CustomColorPicker : Eto.Forms.Button, ComponentModel.INotifyPropertyChanged
	{
		public event ComponentModel.PropertyChangedEventHandler PropertyChanged;
		Color m_selectedColor = Colors.Black;
		public Color SelectedColor
		{
			get => m_selectedColor;
			set
			{
				m_selectedColor = value;
				BackgroundColor = m_selectedColor;
				PropertyChanged?.Invoke(this, new ComponentModel.PropertyChangedEventArgs(nameof(SelectedColor)));
			}
		}

		public CustomColorPicker(Eto.Forms.Window owner, Color currentColor)
		{
			SelectedColor = currentColor;

			Click += (s, e) =>
			{
				using (var colorDialog = new Eto.Forms.ColorDialog())
				{
					colorDialog.Color = currentColor;
					// Rebuilds the color with alpha 1 so the dialog starts fully opaque.
					colorDialog.Color = new Color(colorDialog.Color, 1f);
					if (colorDialog.ShowDialog(owner) == DialogResult.Ok)
					{
						SelectedColor = colorDialog.Color;
					}
				}
			};
		}
	}
}
