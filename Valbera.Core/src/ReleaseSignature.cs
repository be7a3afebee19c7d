using System.Security.Cryptography;

namespace Valbera.Core
{
    /// <summary>
    /// The detached signature published next to every built artefact, and the only one the host
    /// honours when it reports or installs an update.
    ///
    /// The keys are ECDSA P-256 over SHA-256, in SubjectPublicKeyInfo (base64) form; the
    /// signatures are DER-encoded.
    /// </summary>
    public static class ReleaseSignature
    {
        /// <summary>
        /// The extension the signature is published under, next to the file it signs.
        /// </summary>
        public const string Suffix = ".sig";

        /// <summary>Signs a file with a release private key (PKCS#8 DER, base64).</summary>
        /// <remarks>
        /// Returns the DER ECDSA signature over the file's bytes.
        /// </remarks>
        public static byte[] Sign(string path, string privateKeyPkcs8Base64)
        {
            // The key is imported fresh per call and disposed with it, so no private key material
            // outlives the signature.
            using var ecdsa = ECDsa.Create();
            // Trim lets a key pasted with a trailing newline still parse; any other malformed
            // base64 throws FormatException.
            ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKeyPkcs8Base64.Trim()), out _);
            using var stream = File.OpenRead(path);
            // The file is streamed rather than read whole, so large artefacts are hashed without
            // loading them into memory.
            return ecdsa.SignData(stream, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }

        /// <summary>
        /// The DER public key (SubjectPublicKeyInfo, base64) belonging to a private key — the
        /// form that goes into <see cref="PublicKeys"/>.
        /// </summary>
        public static string PublicKeyOf(string privateKeyPkcs8Base64)
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKeyPkcs8Base64.Trim()), out _);
            // Only the public half is exported; the result is the exact string form Verify
            // compares against.
            return Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo());
        }

        /// <summary>
        /// Are these the bytes of this file, signed by a key the host knows?
        ///
        /// Anything else — nothing, a truncated download, a signature over a different file, a key
        /// we don't recognise — is an answer, not an error, and it is unconditionally false: the
        /// host never installs what it cannot vouch for.
        /// </summary>
        public static bool Verify(string path, byte[] signature, IReadOnlyList<string>? keys = null)
        {
            // An empty or absent signature is rejected before the file is even opened, so a
            // missing path cannot throw here.
            if (signature is null || signature.Length == 0)
            {
                return false;
            }

            // Opened once and rewound per candidate key: Verify does not leave the stream
            // where it found it, and the file can be hundreds of megabytes.
            using var stream = File.OpenRead(path);
            // Passing keys replaces the built-in list entirely; an empty list means nothing
            // verifies.
            foreach (var key in keys ?? PublicKeys)
            {
                using var ecdsa = ECDsa.Create();
                // A key string that is not valid base64 or SubjectPublicKeyInfo throws here,
                // outside the catch, rather than returning false.
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key), out _);

                stream.Position = 0;
                try
                {
                    if (ecdsa.VerifyData(stream, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                    {
                        // The first matching key wins; later keys are not tried.
                        return true;
                    }
                }
                catch (CryptographicException)
                {
                    // A malformed signature is not true, for this key or any other.
                    continue;
                }
            }

            return false;
        }

        /// <summary>
        /// The release public keys, as DER SubjectPublicKeyInfo (base64), newest first.
        ///
        /// They are <i>ECDSA P-256</i> keys, verified over SHA-256. A signature verifies if it
        /// matches any one of them.
        /// </summary>
        public static readonly IReadOnlyList<string> PublicKeys = [
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE06s0qAVJMelCGkkPRGkDwoxLPfR8BWNHNuAIwQd4CD9SA5LQdBoOpDrvCbRHzy3jTAXPwWOjPxfmYgeZDE9vTw=="
        ];
    }
}
