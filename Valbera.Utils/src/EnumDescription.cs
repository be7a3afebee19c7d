/*
 * Holds an enum value with its display text, as filled by EnumUtils.GetAllValuesAndDescriptions.
 */
namespace Valbera.Utils
{
	public class EnumDescription
	{
		public object Value { get; set; }
		public string Description { get; set; }
	}
}
