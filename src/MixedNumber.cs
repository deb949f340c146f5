/*
 * A number box that can show placeholder text instead of its value while Mixed is set; typing a
 * valid number or spinning clears that state. DiscRecorder entries display by name.
 */
using System;
using System.Windows.Forms;
using System.Globalization;

namespace Velmevan.Media
{
	sealed class MixedNumber : NumericUpDown
	{
		const string MixedText = "Various values";
		public bool Mixed { get; private set; }
		bool valueChanged;
		
		public void ShowValue(decimal value, bool mixed)
		{
			// Mixed is cleared first so that text refreshes while Value is assigned show the
			// number.
			Mixed = false;
			Value = value;
			Mixed = mixed;
			UpdateEditText();
		}
		
		protected override void UpdateEditText()
		{
			if (Mixed)
				this.Text = MixedText;
			else
				base.UpdateEditText();
		}
		
		protected override void ValidateEditText()
		{
			if (Mixed && this.Text == MixedText)
				return;
			decimal number;
			// Unparseable text while mixed brings the placeholder back.
			if (Mixed && !decimal.TryParse(this.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out number)) {
				UpdateEditText();
				return;
			}
			bool wasMixed = Mixed;
			Mixed = false;
			valueChanged = false;
			base.ValidateEditText();
			// Leaving mixed state counts as a change even when Value equals the number held
			// before; a new number has already raised it.
			if (wasMixed && !valueChanged)
				this.OnValueChanged(EventArgs.Empty);
		}
		
		protected override void OnValueChanged(EventArgs e)
		{
			valueChanged = true;
			base.OnValueChanged(e);
		}
		
		public override void UpButton()
		{
			// Spinning always leaves mixed state.
			Mixed = false;
			base.UpButton();
		}
		
		public override void DownButton()
		{
			Mixed = false;
			base.DownButton();
		}
	}
	
	sealed class DiscRecorder
	{
		public string Id;
		public string Name;
		
		public override string ToString()
		{
			return Name;
		}
	}
}
