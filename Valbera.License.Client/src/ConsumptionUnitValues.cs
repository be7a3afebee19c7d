/*
 * Lists the units a metered job can be counted in, each with a fixed integer value starting at 1
 * and a wire name set by EnumMember.
 */
using System.Runtime.Serialization;

namespace Valbera.License.Client;

public enum ConsumptionUnitValues
{
    [EnumMember(Value = "JOB")] JOB = 1,
    /// <summary>
    /// Serializes as the singular CONVERSION, not the plural member name.
    /// </summary>
    [EnumMember(Value = "CONVERSION")] CONVERSIONS = 2,
    [EnumMember(Value = "JOB_MINUTES")] JOB_MINUTES = 3,
    [EnumMember(Value = "FILE_COUNT")] FILE_COUNT = 4,
    [EnumMember(Value = "FILE_SIZE_MB")] FILE_SIZE_MB = 5,
    [EnumMember(Value = "WORDS")] WORDS = 6,
    [EnumMember(Value = "CHARACTERS")] CHARACTERS = 7,
    [EnumMember(Value = "SECONDS")] SECONDS = 8,
    [EnumMember(Value = "MINUTES")] MINUTES = 9,
    [EnumMember(Value = "TOKENS")] TOKENS = 10,
    [EnumMember(Value = "IMAGES")] IMAGES = 11,
}
