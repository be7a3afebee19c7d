/*
 * IsFileCountUnit returns true for CONVERSIONS, FILE_COUNT and IMAGES and false for any other
 * ConsumptionUnitValues member.
 */
namespace Valbera.License.Client
{
    public static class ConsumptionUnitHelpers
    {
        public static bool IsFileCountUnit(ConsumptionUnitValues type)
        {
            switch (type)
            {
                case ConsumptionUnitValues.CONVERSIONS:
                case ConsumptionUnitValues.FILE_COUNT:
                case ConsumptionUnitValues.IMAGES:
                    return true;

                default:
                    return false;
            }
        }
    }
}
