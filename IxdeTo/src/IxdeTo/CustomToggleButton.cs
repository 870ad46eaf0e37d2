/*
 * A button that flips its checked state on each click and swaps its image and background between
 * the on and off values. It raises CheckedChanged after every assignment, even when the value does
 * not change.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;
namespace IxdeTo
{
	public class CustomToggleButton: Eto.Forms.Button
	{
		public delegate void CheckedChangedHandler(Object s, EventArgs e);
		public event CheckedChangedHandler CheckedChanged;
		public Eto.Drawing.Color ColorOn
		{
			get { return m_colorOn; }
			set { m_colorOn = value; }
		}
		public Eto.Drawing.Color ColorOff
		{
			get { return m_colorOff; }
			set { m_colorOff = value; }
		}
		public Eto.Drawing.Image ImageOn
		{
			get { return m_imageOn; }
			set { m_imageOn = value; }
		}
		public Eto.Drawing.Image ImageOff
		{
			get { return m_imageOff; }
			set { m_imageOff = value; }
		}
		private Eto.Drawing.Image m_imageOn;
		private Eto.Drawing.Image m_imageOff;
		private Eto.Drawing.Color m_colorOn = SystemColors.ControlBackground;
		private Eto.Drawing.Color m_colorOff = SystemColors.ControlBackground;
		private bool m_isChecked;
		public bool Checked
		{
			get => m_isChecked;
			set
			{
				m_isChecked = value;
				if (value && m_imageOn != null)
				{
					Image = m_imageOn;
				}
				else if (!value && m_imageOff != null)
				{
					Image = m_imageOff;
				}

				// The background changes only when the on and off colors differ, so with both left
				// at ControlBackground the button keeps its existing background.
				if (value && m_colorOn != m_colorOff)
				{
					BackgroundColor = m_colorOn;
				}
				else if (!value && m_colorOff != m_colorOn)
				{
					BackgroundColor = m_colorOff;
				}
				CheckedChanged?.Invoke(this, EventArgs.Empty);
			}
		}
		public CustomToggleButton(
			bool isChecked,
			Color? colorOn = null,
			Color? colorOff = null,
			Image imageOn = null,
			Image imageOff = null)
		{
			if (colorOn != null)
			{
				ColorOn = colorOn.Value;
			}
			if (colorOff != null)
			{
				ColorOff = colorOff.Value;
			}

			ImageOn = imageOn;
			ImageOff = imageOff;
			// Checked is set last so that its first update uses the images and colors assigned
			// above; this also raises CheckedChanged before any outside handler can attach.
			Checked = isChecked;
		}
		protected override void OnClick(EventArgs e)
		{
			base.OnClick(e);
			Checked = !Checked;
		}
	}
}
