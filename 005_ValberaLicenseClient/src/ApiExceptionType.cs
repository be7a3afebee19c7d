using Valbera.Utils;

namespace Valbera.License.Client;

/// <summary>
/// Numeric values are fixed; 7 and 9 are not used. Negative values are client-side classifications.
/// </summary>
public enum ApiExceptionType
{
    [StringValue("ServerError")]
    ServerError = -2,

    [StringValue("InvalidResponse")]
    InvalidResponse = -1,

    [StringValue("Unknown")]
    Unknown = 0,

    [StringValue("CustomerNotFound")]
    CustomerNotFound = 1,

    [StringValue("ActivationNotFound")]
    ActivationNotFound = 2,

    [StringValue("ActivationExpired")]
    ActivationExpired = 3,

    [StringValue("ActivationNotMatchingFingerPrint")]
    ActivationNotMatchingFingerPrint = 4,

    [StringValue("ActivationNotActive")]
    ActivationNotActive = 5,

    [StringValue("MaxRegistrationsPerActivation")]
    MaxRegistrationsPerActivation = 6,

    [StringValue("InvalidEmail")]
    InvalidEmail = 8,

    [StringValue("NotEnoughCreditsForSkillSession")]
    NotEnoughCreditsForSkillSession = 10,

    [StringValue("SkillJobNotFound")]
    SkillJobNotFound = 11,

    [StringValue("UnlimitedSkillJobCreditLimit")]
    UnlimitedSkillJobCreditLimit = 12,

    [StringValue("CliAllowanceUsed")]
    CliAllowanceUsed = 13,
}
