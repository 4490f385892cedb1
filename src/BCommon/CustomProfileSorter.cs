using System;
using System.Collections;
using System.Globalization;

namespace MelvaVex.BCommon
{
	/// <summary>
	/// Orders profile values: numbers by value and before text, text without regard to case.
	/// </summary>
	public class CustomProfileSorter : IComparer
	{
		public int Compare(object x, object y)
		{
			string a = x?.ToString() ?? "";
			string b = y?.ToString() ?? "";
			bool an = double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out double da);
			bool bn = double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out double db);
			if (an && bn)
			{
				return da.CompareTo(db);
			}
			if (an != bn)
			{
				return an ? -1 : 1;
			}
			return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
		}
	}
}
