using System;
using System.Collections.Generic;

namespace Wellano.Common
{
	/// <summary>
	/// SAP language keys: the two-letter (ISO) key and SAP's one-character key (table T002).
	/// </summary>
	internal static class SapLanguageKey
	{
		private static readonly Dictionary<string, string> oneCharKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			{ "ZH", "1" }, { "TH", "2" }, { "KO", "3" }, { "RO", "4" }, { "SL", "5" }, { "HR", "6" }, { "MS", "7" },
			{ "UK", "8" }, { "ET", "9" }, { "AR", "A" }, { "HE", "B" }, { "CS", "C" }, { "DE", "D" }, { "EN", "E" },
			{ "FR", "F" }, { "EL", "G" }, { "HU", "H" }, { "IT", "I" }, { "JA", "J" }, { "DA", "K" }, { "PL", "L" },
			{ "ZF", "M" }, { "NL", "N" }, { "NO", "O" }, { "PT", "P" }, { "SK", "Q" }, { "RU", "R" }, { "ES", "S" },
			{ "TR", "T" }, { "FI", "U" }, { "SV", "V" }, { "BG", "W" }, { "LT", "X" }, { "LV", "Y" },
		};

		/// <summary>
		/// The one-character key of a language; a one-character key is returned as it is, an unknown key as empty.
		/// </summary>
		internal static string GetOneCharKey(string language)
		{
			if (string.IsNullOrEmpty(language))
				return string.Empty;
			language = language.Trim();
			if (language.Length <= 1)
				return language.ToUpperInvariant();
			return oneCharKeys.TryGetValue(language, out string key) ? key : string.Empty;
		}
	}
}
