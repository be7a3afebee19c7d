using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace Valbera.Utils
{
	public static class EnumUtils
	{
		/// <summary>
		/// Uses a Description attribute if present, else title-cases the name with underscores as
		/// spaces, so MY_VALUE becomes "My Value".
		/// </summary>
		public static string Description(this Enum value)
		{
			// A value with no named member (combined flags or an undefined number) gives a null
			// field and falls back to the title-cased text.
			var fi = value.GetType().GetField(value.ToString());
			var attributes = fi?.GetCustomAttributes(typeof(DescriptionAttribute), false);
			if (attributes != null && attributes.Any())
			{
				return (attributes.First() as DescriptionAttribute)?.Description;
			}
			{
				var textInfo = CultureInfo.CurrentCulture.TextInfo;
				return textInfo.ToTitleCase(textInfo.ToLower(value.ToString().Replace("_", " ")));
			}
		}

		public static IEnumerable<EnumDescription> GetAllValuesAndDescriptions(Type t)
		{
			if (!t.IsEnum)
			{
				throw new ArgumentException("t must be an enum type");
			}
			return Enum.GetValues(t).Cast<Enum>()
				.Select(e => new EnumDescription
				{
					Value = e,
					Description = e.Description()
				}).ToList();
		}

		/// <summary>
		///     Gets the assigned string from a Enum instance
		/// </summary>
		public static string GetStringValue(this Enum value, Type attribute = null)
		{
			if (attribute == null)
			{
				attribute = typeof(StringValue);
			}

			string output = null;
			var type = value.GetType();

			var fi = type.GetField(value.ToString());
			if (fi != null)
			{
				// Only StringValue attributes are read; another attribute type passed in makes the
				// cast fail and the result null.
				if (fi.GetCustomAttributes(attribute, false) is StringValue[] attrs && attrs.Length > 0)
				{
					output = attrs[0].Value;
				}
			}

			return output;
		}
	}
}
