using System;
using Eto.Forms;
namespace IxdeTo
{
	/// <summary>
	/// custom class to fix the weird mouse wheel control which
	/// breaks on an <see cref="Eto.Forms.NumericStepper"/>
	/// if you use the mouse wheel to scroll the value decreases
	/// twice the amount the stepper value is
	/// that is because Eto thinks the value has
	/// been changed by the user and for it to rollback, it decreases
	/// the value two times more, inserting an event in the prompt
	/// </summary>
	public class CustomEtoNumericStepper: Eto.Forms.NumericStepper
	{
		private bool m_inhibitEvents;

		/// <summary>
		/// The wheel only steps the value while the pointer is over the control. Without this,
		/// wheel scrolling a parent would change the number.
		/// </summary>
		private bool m_hover;
		
		// Exists to compensate for the value rollback of the base stepper
		private double m_originalValue;

		protected override void OnMouseEnter(MouseEventArgs e)
		{
			base.OnMouseEnter(e);
			m_hover = true;
		}

		protected override void OnMouseLeave(MouseEventArgs e)
		{
			base.OnMouseLeave(e);
			m_hover = false;
		}

		/// <summary>
		/// The step direction comes from the sign of the wheel delta, and no step is taken beyond
		/// MinValue or MaxValue. The event is always marked handled, so the base stepper never
		/// applies its own wheel change.
		/// </summary>
		protected override void OnMouseWheel(MouseEventArgs e)
		{
			if (m_hover)
			{
				var increment = e.Delta.Height > 0 ? Increment : -Increment;
				if (increment < 0 && Value <= MinValue)
				{
					return;
				}
				if (increment > 0 && Value >= MaxValue)
				{
					return;
				}
				Value += increment;
			}
			e.Handled = true;
		}

		/// <summary>
		/// The new getter returns the tracked value rather than base.Value. Code that reads through
		/// a NumericStepper reference still gets base.Value.
		/// </summary>
		public new double Value
		{
			get { return m_originalValue;}
			set
			{
				// The inhibit flag stops OnValueChanged from copying back base.Value while it is
				// being set.
				m_inhibitEvents = true;
				m_originalValue = value;
				base.Value = value;
				m_inhibitEvents = false;
			}
		}

		protected override void OnValueChanged(EventArgs e)
		{
			if (!m_inhibitEvents)
			{
				// User edits made through the base control still update the tracked value.
				m_originalValue = base.Value;
			}
			base.OnValueChanged(e);
		}

	}
}
