/*
 * Converts between command-line arguments and ProgramArgs. Parse goes through each non-blank token
 * in turn, sets the first matching option, and treats any unrecognised token as an input pattern.
 * AbsoluteInputPatterns later resolves relative patterns against the WorkingDirectory that Parse
 * recorded. Serialize writes a ProgramArgs back to a single argument string: options in a fixed
 * order, then input patterns, with values escaped through EscapeArgs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Valbera.Core;
using Valbera.Integration.Utils;

namespace Valbera.Utils
{
    public static class ProgramArgsUtils
    {
        public static ProgramArgs Parse(string args)
        {
            // The string overload splits the text with SplitArgs and hands the pieces to the array
            // overload.
            return Parse(args.SplitArgs().ToArray());
        }

        public static ProgramArgs Parse(string[] splitArgs)
        {
            // Args keeps the raw array. WorkingDirectory is the process's current directory at the
            // moment of parsing, not at the moment of use.
            var parsed = new ProgramArgs
            {
                Args = splitArgs,
                WorkingDirectory = Directory.GetCurrentDirectory()
            };
            // For a null or empty array, InputPatterns and ViewerFiles are left unassigned.
            if (splitArgs != null && splitArgs.Any())
            {
                Match match;

                var inputPatterns = new List<string>();
                // Options are matched without regard to case, using the current culture. The first
                // branch that matches wins.
                splitArgs.Where(e => e != null && e.Trim().Length > 0)
                    .ForEach(e =>
                    {
                        // These four flags must match the token exactly. A near miss such as
                        // "-showx" falls through and becomes an input pattern.
                        if (e.Equals("-suppress-updates", StringComparison.CurrentCultureIgnoreCase))
                            parsed.SuppressUpdate = true;
                        else if (e.Equals("-show", StringComparison.CurrentCultureIgnoreCase))
                            parsed.ShowInViewer = true;
                        else if (e.Equals("-cloud", StringComparison.CurrentCultureIgnoreCase))
                            parsed.ForceCloud = true;
                        else if (e.Equals("-no-splash", StringComparison.CurrentCultureIgnoreCase))
                            parsed.NoSplash = true;
                        else if (e.StartsWith("-allow-multiple-instance", StringComparison.CurrentCultureIgnoreCase) ||
                                 e.StartsWith("-allowMultipleInstance", StringComparison.CurrentCultureIgnoreCase))
                        {
                            parsed.AllowMultipleInstance = true;
                        }
                        else if (e.StartsWith("-recipe=", StringComparison.CurrentCultureIgnoreCase))
                            parsed.RecipePath = e.Substring(8, e.Length - 8);
                        else if (e.StartsWith("-blueprint=", StringComparison.CurrentCultureIgnoreCase))
                            parsed.BlueprintPath = e.Substring(11, e.Length - 11);
                        else if (e.StartsWith("-command=", StringComparison.CurrentCultureIgnoreCase))
                            parsed.Command = e.Substring(9, e.Length - 9);
                        else if (e.StartsWith("-subcommand=", StringComparison.CurrentCultureIgnoreCase))
                            parsed.Subcommand = e.Substring(12, e.Length - 12);
                        else if (e.StartsWith("-load=", StringComparison.CurrentCultureIgnoreCase))
                            parsed.LoadPlugin = e.Substring(6, e.Length - 6);
                        else if (e.StartsWith("-run-in-agent", StringComparison.CurrentCultureIgnoreCase))
                            parsed.RunInAgent = true;
                        else if (e.StartsWith("-run", StringComparison.CurrentCultureIgnoreCase))
                            parsed.Run = true;
                        else if (e.StartsWith("-exit-when-finished", StringComparison.CurrentCultureIgnoreCase))
                            parsed.ExitWhenFinished = true;
                        else if (e.StartsWith("-output-filename-template=", StringComparison.CurrentCultureIgnoreCase))
                            parsed.OutputPathTemplate = e.Substring("-output-filename-template=".Length);
                        else if (e.StartsWith("-output-path-template=", StringComparison.CurrentCultureIgnoreCase))
                            parsed.OutputPathTemplate = e.Substring("-output-path-template=".Length);
                        else if (e.StartsWith("-output-directory=", StringComparison.CurrentCultureIgnoreCase))
                            parsed.OutputDirectory = e.Substring("-output-directory=".Length);
                        else if (e.StartsWith("-log=", StringComparison.CurrentCultureIgnoreCase))
                            parsed.LogFile = e.Substring("-log=".Length);
                        else if ((match = Regex.Match(e, @"-uisize=(\d*)x(\d*)")).Success)
                        {
                            parsed.UiWidth = int.Parse(match.Groups[1].Value);
                            parsed.UiHeight = int.Parse(match.Groups[2].Value);
                        }
                        else if ((match = Regex.Match(e, @"-uiscale=(([0-9]*[.])?[0-9]+)")).Success)
                        {
                            var uiScale = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                            parsed.UiScale = uiScale;
                        }
                        else
                        {
                            // A leftover token passes through DebugSamples.Resolve. It is kept
                            // only if the result contains no invalid path characters; otherwise it
                            // is dropped without notice.
                            var resolved = DebugSamples.Resolve(e);

                            if (resolved.IndexOfAny(Path.GetInvalidPathChars()) == -1)
                                inputPatterns.Add(resolved);
                        }
                    });
                parsed.InputPatterns = inputPatterns.ToArray();
                // With -show set, ViewerFiles refers to the same array instance as InputPatterns.
                if (parsed.ShowInViewer)
                    parsed.ViewerFiles = parsed.InputPatterns;
            }

            return parsed;
        }

        /// <summary>
        /// A null pattern list or a null WorkingDirectory returns InputPatterns unchanged. With
        /// WorkingDirectory C:\work, the pattern data\a.csv becomes C:\work\data\a.csv.
        /// </summary>
        public static string[] AbsoluteInputPatterns(ProgramArgs args)
        {
            if (args.InputPatterns == null || args.WorkingDirectory == null)
                return args.InputPatterns;

            return args.InputPatterns.Select(pattern =>
            {
                // Surrounding spaces and quotes are removed both for the rooted check and for the
                // path that is built. Empty or already-rooted patterns keep their original text,
                // quotes included.
                var trimmed = pattern.Trim().Trim('"');
                if (trimmed.Length == 0 || Path.IsPathRooted(trimmed))
                    return pattern;

                try
                {
                    return Path.GetFullPath(Path.Combine(args.WorkingDirectory, trimmed));
                }
                catch (Exception)
                {
                    // Any pattern that GetFullPath rejects is returned in its original form, so a
                    // single bad pattern does not fail the whole conversion.
                    return pattern;
                }
            }).ToArray();
        }

        public static string Serialize(ProgramArgs args)
        {
            // Each helper adds a trailing space after what it writes. Those spaces separate the
            // options, and the final Trim removes the last one.
            var builder = new StringBuilder();
            void AddBool(bool value, string name)
            {
                if (value)
                    builder.Append($"-{name} ");
            }

            // A null or empty value is left out.
            void AddString(string value, string name)
            {
                if (!string.IsNullOrEmpty(value))
                    builder.Append($"-{name}={value.EscapeArgs()} ");
            }

            void AddDouble(double? value, string name)
            {
                // A null or zero scale is left out, and 1.5 is written as "-uiscale=1.5".
                if (value != null && value != 0)
                    builder.Append($"-{name}={value.Value.ToString(CultureInfo.InvariantCulture)} ");
            }

            void AddRect(int? width, int? height, string name)
            {
                // Both sizes must be present. A width of 1280 and a height of 720 are written as
                // "-uisize=1280x720".
                if (width != null && height != null)
                    builder.Append($"-{name}={width}x{height} ");
            }

            // Only the options listed here are written. NoSplash, ShowInViewer, ExitWhenFinished
            // and Subcommand are not, and the template is always written under the path-template
            // name.
            AddBool(args.SuppressUpdate, "suppress-updates");
            AddBool(args.ForceCloud, "cloud");
            AddString(args.BlueprintPath, "blueprint");
            AddBool(args.AllowMultipleInstance, "allow-multiple-instance");
            AddString(args.RecipePath, "recipe");
            AddString(args.Command, "command");
            AddString(args.LoadPlugin, "load");
            AddBool(args.RunInAgent, "run-in-agent");
            AddBool(args.Run, "run");
            AddString(args.OutputPathTemplate, "output-path-template");
            AddString(args.OutputDirectory, "output-directory");
            AddRect(args.UiWidth, args.UiHeight, "uisize");
            AddDouble(args.UiScale, "uiscale");
            AddString(args.LogFile, "log");
                
            // Input patterns come after all options, each one escaped separately.
            if (args.InputPatterns != null)
            {
                foreach (var input in args.InputPatterns)
                    builder.Append($"{input.EscapeArgs()} ");
            }

            return builder.ToString().Trim();
        }
    }
}
