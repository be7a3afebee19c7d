/*
 * Lists the error classifications an ApiException can carry. Each member pairs a fixed integer
 * with a StringValue text that matches the member name. LicenseService sets ServerError for 502,
 * 503 and other failed statuses, and InvalidResponse when a signed response fails its check. For
 * 401 it passes the header code straight into ApiException.
 */
using Valbera.Utils;

namespace Valbera.License.Client;

/// <summary>
/// Numeric values are fixed; 7 and 9 are not used. Negative values are client-side classifications.
/// Members from NotFound on are the error codes the service sends in X-Valbera-Error and callers match.
/// </summary>
public enum ApiExceptionType
{
    /// <summary>
    /// ServerError is also the type for every failed status except 401. In that case the
    /// error-header code, or the reason phrase, becomes the message rather than the type.
    /// </summary>
    [StringValue("ServerError")]
    ServerError = -2,

    /// <summary>
    /// PostAndValidateResponse raises this when the response deserializes to null or its signature
    /// over the request id fails.
    /// </summary>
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

    /// <summary>
    /// This is the only type whose message LicenseService replaces, using the trimmed response body
    /// when that body is not blank.
    /// </summary>
    [StringValue("CliAllowanceUsed")]
    CliAllowanceUsed = 13,

    [StringValue("NotFound")]
    NotFound = 14,

    [StringValue("InsufficientCredits")]
    InsufficientCredits = 15,

    [StringValue("LicenseDeviceCapExceeded")]
    LicenseDeviceCapExceeded = 16,

    [StringValue("SubscriptionRequired")]
    SubscriptionRequired = 17,

    [StringValue("PreconditionFailed")]
    PreconditionFailed = 18,

    [StringValue("ValidationError")]
    ValidationError = 19,

    [StringValue("LicenseKeyNotFound")]
    LicenseKeyNotFound = 20,

    [StringValue("NoActivationsAvailable")]
    NoActivationsAvailable = 21,

    /// <summary>
    /// The upper-case members keep their header spelling in both the name and the StringValue text.
    /// </summary>
    [StringValue("REJECTED")]
    REJECTED = 22,

    [StringValue("GONE")]
    GONE = 23,

    [StringValue("UNAUTHORIZED")]
    UNAUTHORIZED = 24,

    [StringValue("NOT_FOUND")]
    NOT_FOUND = 25,

    [StringValue("LOCKED")]
    LOCKED = 26,
}
