/*
 * Parses numbers with the invariant culture, falling back to 0, and copies the values of matching
 * JSON keys into an object's public int and string fields through reflection.
 */
using System.Globalization;
using System.Reflection;
using CrossPromotion.SimpleJSON;

namespace CrossPromotion
{
	public static class Util
	{
		public static bool IsNullOrEmpty(string value)
		{
			return string.IsNullOrEmpty(value);
		}

		public static int IntValue(string value)
		{
			int result;
			// For example, "12" gives 12, while "1.5", "abc" or null give 0.
			return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : 0;
		}

		public static float FloatValue(string value)
		{
			float result;
			return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result) ? result : 0;
		}

		public static void DecodeTo<T>(JSONClass data, ref T target)
		{
			if (data == null)
				return;

			foreach (FieldInfo field in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Instance))
			{
				if (!data.ContainsKey(field.Name))
					continue;

				string value = data[field.Name].Value;
				// Fields of any other type, and fields whose name is not a key in data, keep their
				// value.
				if (field.FieldType == typeof(int))
					field.SetValue(target, IntValue(value));
				else if (field.FieldType == typeof(string))
					field.SetValue(target, value);
			}
		}
	}
}
