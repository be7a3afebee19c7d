/*
 * A failure triggers fallback only if the manifest names a fallback skill and the exception is a
 * FallbackException or matches FallbackOnException.
 */
using Valbera.Integration.Exceptions;
using Valbera.Core.Plugins.Manifests;
using Valbera.Core.Utils;

namespace Valbera.Core;

public static class FallbackExceptionExtensions
{
    public static bool IsFallbackException(this Exception exception, AbstractSkillManifest manifest)
    {
        if (string.IsNullOrEmpty(manifest.FallbackSkillId)) return false;

        return exception is FallbackException || ExceptionMatcher.IsMatch(exception, manifest.FallbackOnException);
    }
}
