/*
 * A plain enum whose members A through D and LessOrEqual have the values 0 to 4.
 */
namespace Valbera.Core;

public enum EnmMajorPartUpdated
{
    A,
    B,
    C,
    D,
    LessOrEqual
}
