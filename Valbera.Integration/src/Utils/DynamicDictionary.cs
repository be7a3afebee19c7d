/*
 * Lets a dictionary be read and written as dynamic members, with names matched regardless of case.
 * The backing dictionary is exposed to Json.NET for serialization.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Dynamic;

namespace Valbera.Integration.Utils {
    public class DynamicDictionary : DynamicObject {
        [JsonProperty]
        public readonly Dictionary<string, object> Dictionary;

        public DynamicDictionary(Dictionary<string, object> dictionary = null) {
            var comparer = StringComparer.OrdinalIgnoreCase;
            // The passed dictionary is copied, so later changes to it don't show here; keys
            // differing only by case make the copy throw.
            this.Dictionary = (dictionary != null)
                ? new Dictionary<string, object>(dictionary, comparer)
                : new Dictionary<string, object>(comparer);
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result) {
            return this.Dictionary.TryGetValue(binder.Name, out result);
        }

        public override bool TrySetMember(SetMemberBinder binder, object value) {
            this.Dictionary[binder.Name] = value;
            return true;
        }
    }
}
