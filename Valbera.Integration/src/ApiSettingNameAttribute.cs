/*
 * Marks a property with the settings key that ApiSettings reads to fill it; it applies only to
 * properties and is not inherited.
 */
namespace Valbera.Integration
{
    [System.AttributeUsage(System.AttributeTargets.Property, Inherited = false)]
    public class ApiSettingNameAttribute : System.Attribute
    {
        private string _name;

        public ApiSettingNameAttribute(string name)
        {
            _name = name;
        }

        public virtual string Name { get { return _name; } }
    }
}
