/*
 * A Rhino image button whose image is set once from the constructor argument.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino.UI.Controls;
namespace IxdeTo
{
	public class CustomImageButton : Rhino.UI.Controls.ImageButton
	{
		public CustomImageButton(Image image)
		{
			Image = image;
		}
	}
}
