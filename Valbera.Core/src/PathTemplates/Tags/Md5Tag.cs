/*
 * Renders the MD5 digest of the whole input file as 32 lowercase hex characters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Valbera.Core.PathTemplates.Tags
{
    public class Md5Tag : AbstractTag
    {
        public Md5Tag(Dictionary<string, string> args) : base(args)
        {
        }

        public override Task<string> Render(RenderContext context)
        {
            using var md5 = MD5.Create();
            using var stream = File.OpenRead(context.InputFile);
            // BitConverter gives "AB-CD-...", and removing the hyphens and lowercasing yields
            // "abcd...". The file is read and hashed synchronously before the completed task is
            // returned.
            return Task.FromResult(BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant());
        }
    }
}
