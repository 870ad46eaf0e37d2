using Eto.Drawing;
using Eto.Forms;

namespace IxdeTo
{
	/// <summary>
	/// cell class for <see cref="JPattern.Grade.SizeItem"/> grid, to show the 
	/// name of said size item. It inherits from <see cref="Eto.Forms.CustomCell"/>
	/// since these columns are untyped
	/// </summary>
	public class SizeNameCell : CustomCell
	{
		protected override Control OnCreateCell(CellEventArgs e)
		{
			return new TextBox()
			{
				AllowDrop = false,
				ShowBorder = false
			};
		}

		protected override void OnConfigureCell(CellEventArgs e, Eto.Forms.Control control)
		{
			base.OnConfigureCell(e, control);
			if (!(e.Item is SizeGridItem item))
			{
				return;
			}

			if (control is TextBox tb)
			{

				if (item.IsSampleSize)
				{
					// Bold is only ever applied, never removed. A pooled box reused for a
					// non-sample row can keep the bold font.
					tb.Font = new Eto.Drawing.Font(tb.Font.FamilyName, tb.Font.Size, FontStyle.Bold);
				}
				// need to set the proper color scheme based on if it's selected
				if (e.CellState == CellStates.Selected)
				{
					tb.BackgroundColor = SystemColors.Highlight;
					tb.TextColor = SystemColors.HighlightText;
				}
				else
				{
					tb.BackgroundColor = item.SizeColor;
					tb.TextColor = Utility.GetForeEtoColorFromBack(item.SizeColor);
				}
			}
		}

		protected override string OnGetIdentifier(CellEventArgs args)
		{
			// Cells are cached by size name, so two sizes with the same name share a control.
			return (args.Item as SizeGridItem)?.SizeName ?? "";
		}
	}

	/// <summary>
	/// A variation of <see cref="SizeNameCell"/>that uses a read-only textbox.
	///
	/// NOTE: the difference is we can't call the parent textbox since both textbox and
	/// readonly textbox inherit from <see cref="TextControl"></see> and in order to determine
	/// if the cell went by default or with readonly binding, we need to first get the
	/// original value and modify it with the proper binding.
	/// </summary>
	public class NonEditableSizeNameCell : SizeNameCell
	{
		/// <summary>
		/// Reuses the base text box and only makes it read-only with a two-way binding to SizeName.
		/// It assumes the base still creates a TextBox.
		/// </summary>
		protected override Eto.Forms.Control OnCreateCell(CellEventArgs e)
		{
			TextBox textBox = base.OnCreateCell(e) as TextBox;

			textBox.ReadOnly = true;
			textBox.BindDataContext<string>("Text", nameof(SizeGridItem.SizeName), DualBindingMode.TwoWay);
			return textBox;
		}
	}

	/// <summary>
	/// Generic class for <see cref="JPattern.Grade.SizeItem"/> incremenet for 
	/// SizeGrid and <see cref="JPattern.Grade.GradeRule"/> delta for GradeGrid.
	/// It's the same control for both grids because they are the same type
	/// in the non nested version of the grid, so it's the same double increment
	/// for any given <see cref="IDisplayCurveNode"/> in a point set or <see cref="JPattern.Grade.StackNode"/> in a set
	/// of horizontal rules
	/// </summary>
	public class IncrementCell : CustomCell
	{
		protected string m_propertyName;
		public IncrementCell(string propertyName)
		{
			m_propertyName = propertyName;
		}
		protected override Control OnCreateCell(CellEventArgs e)
		{
			var maskedTextBox = new MaskedTextBox<double>
			{
				ShowBorder = false,
				Provider = new EtoUtils.SizeMaskedTextProvider()
			};
			// The binding is one-way, so typing does not write back to the item through it.
			maskedTextBox.BindDataContext<string>("Value", m_propertyName, DualBindingMode.OneWay);
			maskedTextBox.UpdateBindings(BindingUpdateMode.Source); // set initial value from source

			return maskedTextBox;
		}

		protected override void OnConfigureCell(CellEventArgs e, Eto.Forms.Control control)
		{
			base.OnConfigureCell(e, control);

			if (!(e.Item is SizeGridItem item))
			{
				return;
			}

			if (!(control is MaskedTextBox<double> container))
			{
				return;
			}

			if (item.IsSampleSize)
			{
				container.Font = new Eto.Drawing.Font(container.Font.FamilyName, container.Font.Size, FontStyle.Bold);
			}

			// need to set the proper color scheme based on if it's selected
			if (e.CellState == CellStates.Selected)
			{
				container.BackgroundColor = SystemColors.Highlight;
				container.TextColor = SystemColors.HighlightText;
			}
			else
			{
				// The sample size shows its own colour, while other rows use alternating stripes.
				// The text colour is derived from the background for contrast.
				Eto.Drawing.Color backColor = item.IsSampleSize ? item.SizeColor : item.RowColor;
				container.BackgroundColor = backColor;
				container.TextColor = Utility.GetForeEtoColorFromBack(backColor);
			}
		}
		protected override string OnGetIdentifier(CellEventArgs args)
		{
			return (args.Item as SizeGridItem)?.SizeName ?? "";
		}
	}

	/// <summary>
	/// <para>
	/// A generic item for the simple size grid. It's simple since is not
	/// nested. this is, each row has a given size value. The <see cref="GradeGridItem"></see>
	/// expands upon it with a nested grid that exposes the Delta for deeper customization.
	/// The common properties are the <see cref="JPattern.Grade.SizeItem"/> instance and the name
	/// to be able to rename multiple columns. Each column will also try to update the <see cref="JPattern.Grade.SizeItem.Name"/>
	/// instance but it is considered a rename only if the dataset has been modified by
	/// the user (this is tracked by the dialog)
	/// </para>
	/// </summary>
	public class SizeGridItem : GridItem
	{
		protected IxdeTo.SizeItem m_size;
		protected string m_name;
		public bool IsSampleSize;
		protected int m_index;
		public string SizeName { get => m_name; set => m_name = value; }
		public Eto.Drawing.Color SizeColor => m_size.Color.ToEto();
		/// <summary>
		/// Odd indexes are grey and even ones white, for example 0 is white and 1 is grey.
		/// </summary>
		public Eto.Drawing.Color RowColor => m_index % 2 != 0 ? Eto.Drawing.Colors.LightGrey : Eto.Drawing.Colors.White;
		public SizeGridItem(IxdeTo.SizeItem size, bool isSampleSize, int index)
		{
			m_size = size;
			IsSampleSize = isSampleSize;
			m_index = index;
			// The editable name starts as a copy, so changing SizeName does not rename the
			// SizeItem.
			m_name = size.Name;
		}
	}
}
