using System;
using System.Globalization;

namespace Wellano.Json
{
	/// <summary>
	/// A JSON number, kept as a decimal where it fits and as a double otherwise.
	/// </summary>
	internal struct Number
	{
		private readonly decimal decimalValue;
		private readonly double doubleValue;
		private readonly bool isDouble;

		public Number(decimal value)
		{
			this.decimalValue = value;
			this.doubleValue = 0;
			this.isDouble = false;
		}

		public Number(double value)
		{
			this.decimalValue = 0;
			this.doubleValue = value;
			this.isDouble = true;
		}

		public static bool TryParse(string text, NumberStyles styles, IFormatProvider provider, out Number? number)
		{
			if (decimal.TryParse(text, styles, provider, out decimal decimalValue))
			{
				number = new Number(decimalValue);
				return true;
			}
			if (double.TryParse(text, styles, provider, out double doubleValue))
			{
				number = new Number(doubleValue);
				return true;
			}
			number = null;
			return false;
		}

		public string ToString(IFormatProvider provider)
		{
			return this.isDouble ? this.doubleValue.ToString("R", provider) : this.decimalValue.ToString(provider);
		}

		public override string ToString()
		{
			return this.ToString(CultureInfo.InvariantCulture);
		}
	}
}
