/*
 * Exposes a string-keyed dictionary as dynamic members: reading obj.Name looks up "Name", and
 * assigning obj.Name adds or replaces it.
 */
using System.Collections.Generic;
using System.Dynamic;

namespace Valbera.Utils
{
	public class DynamicDictionary : DynamicObject
	{
		public readonly Dictionary<string, object> Dictionary;

		/// <summary>
		/// A passed dictionary is used directly, so member writes show up in the caller's instance.
		/// </summary>
		public DynamicDictionary(Dictionary<string, object> dictionary = null)
		{
			Dictionary = dictionary ?? new Dictionary<string, object>();
		}

		/// <summary>
		/// A missing key returns false, leaving the dynamic binder to report the member as not
		/// found.
		/// </summary>
		public override bool TryGetMember(GetMemberBinder binder, out object result)
		{
			return Dictionary.TryGetValue(binder.Name, out result);
		}

		public override bool TrySetMember(SetMemberBinder binder, object value)
		{
			Dictionary[binder.Name] = value;
			return true;
		}
	}
}
