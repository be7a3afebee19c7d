/*
 * Attribute attaching a string to a member, read back by EnumUtils.GetStringValue.
 */
using System;

namespace Valbera.Utils
{
	public class StringValue : Attribute
	{
		public StringValue(string value)
		{
			Value = value;
		}

		public string Value { get; }

		public override string ToString()
		{
			return Value;
		}
	}
}
