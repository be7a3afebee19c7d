/*
 * Defines the conversion command line, builds it into a System.CommandLine root command with
 * checks across options, turns a parse result into the arguments of a run, and runs the
 * conversion. The constructor creates every option, and it has to run before CreateRoot or Bind
 * can use them. CreateRoot registers the options and validator and hands RunAsync to the host as
 * the action. RunAsync calls Bind, which reads each option and merges skill parameters from -p,
 * --parameters-json and unmatched --Name tokens. Bind then gets a recipe from ResolveRecipe,
 * either a loaded file or one ad-hoc step. RunAsync creates the output folder, builds the service
 * provider and awaits App.
 */
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Parsing;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Valbera.Core;
using Valbera.Core.Meta;
using Valbera.Core.Recipes;
using Valbera.Integration;

namespace Valbera.CLI
{
    /// <summary>The conversion command: <c>lordaza</c> with at least --input and --command (or --recipe).</summary>
    public sealed class ConvertCommand
    {
        /// <summary>--command, also -c, sets the command.</summary>
        public const string CommandCanonicalAlias = "--command";

        /// <summary>--recipe names a recipe file.</summary>
        public const string RecipeCanonicalAlias = "--recipe";

        /// <summary>
        /// Copy-paste-runnable examples of this command.
        /// </summary>
        public static readonly string[] Examples = new[]
        {
            "lordaza -i photo.heic -c \"convert to jpg\"",
            "lordaza -i \"*.png\" -c \"resize\" --ImageResize 800,600,Fit,Pixels,true --output-dir out --json"
        };

        /// <summary>
        /// Free-text command. The validator requires either this or --recipe. ResolveRecipe uses it
        /// only when no recipe file is given, and splits a "name:sub" form there.
        /// </summary>
        public Option<string> Command { get; }

        /// <summary>
        /// Becomes the SkillId of the ad-hoc recipe step. It has no effect when a recipe file is
        /// given.
        /// </summary>
        public Option<string> Skill { get; }

        /// <summary>
        /// Required, and one token may carry several paths or patterns. Bind passes each one
        /// through DebugSamples.Resolve.
        /// </summary>
        public Option<string[]> Inputs { get; }

        public Option<bool> Recursive { get; }

        /// <summary>
        /// Cannot be combined with --output-dir. When --output-dir is set, Bind replaces this value
        /// with the folder's full path.
        /// </summary>
        public Option<string> Output { get; }

        public Option<string> OutputTemplate { get; }

        /// <summary>
        /// Bind replaces this with Overwrite when --overwrite is set. For a recipe file, it
        /// overrides the file's strategy only when it is not Default.
        /// </summary>
        public Option<OutputFileNameConflictStrategies> OutputConflict { get; }

        public Option<Valbera.CLI.LogLevel> LogLevel { get; }

        public Option<CloudPolicy> Cloud { get; }

        /// <summary>
        /// When set, skill parameters given as --Name tokens are rejected, and Command and Skill
        /// are ignored.
        /// </summary>
        public Option<FileInfo> Recipe { get; }

        /// <summary>
        /// Each value must hold a ':' after at least one character. The validator reports any value
        /// that does not.
        /// </summary>
        public Option<string[]> Parameters { get; }

        public Option<string> LocalPluginName { get; }

        public Option<string> MetaUrl { get; }

        public Option<string> BlueprintPath { get; }

        public Option<bool> PressAnyKeyToContinue { get; }

        public Option<bool> DebuggerAttach { get; }

        public Option<bool> SuppressUpdates { get; }

        /// <summary>
        /// CreateRoot limits this to "json" or "none". Only "json" turns on ProgressJson.
        /// </summary>
        public Option<string> Progress { get; }

        public Option<string> ParametersJson { get; }

        public Option<bool> DryRun { get; }

        public Option<string> OutputDir { get; }

        public Option<bool> Overwrite { get; }

        /// <summary>
        /// Parsed by ParseTimeout. It is null when the option is absent or the value is rejected.
        /// </summary>
        public Option<System.TimeSpan?> Timeout { get; }

        /// <summary>Defines all options of the command.</summary>
        public ConvertCommand()
        {
            this.Command = new Option<string>(CommandCanonicalAlias, "-c")
            {
                Description = "Command, i.e. \"convert to jpg\""
            };

            this.Skill = new Option<string>("--skill")
            {
                Hidden = true
            };

            var inputOption = new Option<string[]>("--input", "-i")
            {
                Description = "Input files - absolute, relative or pattern",
                Required = true,
                AllowMultipleArgumentsPerToken = true
            };
            this.Inputs = inputOption;

            this.Recursive = new Option<bool>("--recursive", "-r")
            {
                Description = "Find files in subdirectories"
            };

            var outputOption = new Option<string>("--output", "-o")
            {
                Description = "Output folder, or the output file name when the path is not an existing folder and ends in an extension"
            };
            this.Output = outputOption;

            this.OutputTemplate = new Option<string>("--output-template")
            {
                Description = "Output path template, i.e. \"<Filename>.<Extension>\""
            };

            // Because the value comes from a factory when the option is not given, the option
            // result is then Implicit. The --overwrite check in the validator depends on that.
            this.OutputConflict = new Option<OutputFileNameConflictStrategies>("--output-conflict")
            {
                Description = "Strategy to use if there are conflicting filenames",
                DefaultValueFactory = _ => OutputFileNameConflictStrategies.Default
            };

            this.LogLevel = new Option<Valbera.CLI.LogLevel>("--loglevel")
            {
                Description = "Log level",
                DefaultValueFactory = _ => Valbera.CLI.LogLevel.Normal
            };

            this.Cloud = new Option<CloudPolicy>("--cloud")
            {
                Description = "Cloud policy (Disallowed keeps every file on this computer)",
                DefaultValueFactory = _ => CloudPolicy.Allowed
            };

            this.Recipe = new Option<FileInfo>(RecipeCanonicalAlias)
            {
                Description = "Path to recipe file"
            };

            this.Parameters = new Option<string[]>("--parameters", "-p")
            {
                Description = "Skill parameters, one name:value per argument: -p Quality:80 Format:cube (or --Quality 80; 'lordaza skills describe' lists them)",
                AllowMultipleArgumentsPerToken = true
            };

            this.LocalPluginName = new Option<string>("--load")
            {
                Description = "Plugin name to load locally, i.e \"[Valbera.Plugin.PluginName]\"",
                Hidden = true
            };

            this.MetaUrl = new Option<string>("--meta-url")
            {
                Hidden = true
            };

            this.BlueprintPath = new Option<string>("--blueprint")
            {
                Hidden = true
            };

            this.PressAnyKeyToContinue = new Option<bool>("--press-any-key-to-continue")
            {
                Hidden = true
            };

            this.DebuggerAttach = new Option<bool>("--debugger-attach")
            {
                Hidden = true
            };

            this.SuppressUpdates = new Option<bool>("--suppress-updates")
            {
                Hidden = true
            };

            var progressOption = new Option<string>("--progress")
            {
                Description = "Progress format: json writes NDJSON events to stderr",
                HelpName = "json"
            };
            this.Progress = progressOption;

            var parametersJsonOption = new Option<string>("--parameters-json")
            {
                Description = "Skill parameters as one JSON object, e.g. '{\"Quality\":80}' (same as -p)",
                HelpName = "json"
            };
            this.ParametersJson = parametersJsonOption;

            this.DryRun = new Option<bool>("--dry-run")
            {
                Description = "Show which skill(s) would run, with which parameters, local or cloud; run nothing"
            };

            var outputDirOption = new Option<string>("--output-dir")
            {
                Description = "Folder to write the outputs to (created if missing)",
                HelpName = "folder"
            };
            this.OutputDir = outputDirOption;

            this.Overwrite = new Option<bool>("--overwrite")
            {
                Description = "Replace existing files with the same name (default: never overwrite, add a number)"
            };

            // CustomParser replaces the default TimeSpan conversion, so "90", "90s", "5m" and "1h"
            // are accepted and anything else becomes a parse error.
            var timeoutOption = new Option<System.TimeSpan?>("--timeout")
            {
                Description = "Stop after this long: seconds, or 90s, 5m, 1h (exit 7, half-written outputs removed)",
                HelpName = "duration",
                CustomParser = ParseTimeout
            };
            this.Timeout = timeoutOption;
        }

        /// <summary>Builds the root System.CommandLine command: all options, validation, then the host's pipeline.</summary>
        public RootCommand CreateRoot(CliHost host)
        {
            // The host contributes its own --json and user-agent options. Bind reads JsonOption
            // back from the host.
            var rootCommand = new RootCommand("Valbera: convert, resize, compress and edit files from the command line.")
            {
                Inputs, Output, Command, Skill, Parameters, Recursive, OutputTemplate, LogLevel, Recipe, Cloud,
                OutputConflict, PressAnyKeyToContinue, DebuggerAttach, SuppressUpdates, Progress, ParametersJson, DryRun, OutputDir, Overwrite,
                Timeout, LocalPluginName, BlueprintPath, host.JsonOption, host.UserAgentOption
            };

            // Debug endpoint options are added beside the regular ones.
            foreach (var debugOption in DebugEndpoints.Options())
            {
                rootCommand.Options.Add(debugOption);
            }

            // Restricts the allowed values on the shared Progress option instance.
            Progress.AcceptOnlyFromAmong("json", "none");

            // Skill options may be named after the skill's parameters (-p Name:value, or --Name value).
            rootCommand.TreatUnmatchedTokensAsErrors = false;

            // Cross-option checks that System.CommandLine can't express, as validator errors.
            rootCommand.Validators.Add(result =>
            {
                // The validator reads values from the command result, so options that were not
                // given come back as their defaults or null.
                string command = result.GetValue(Command);
                FileInfo recipeFile = result.GetValue(Recipe);

                // With neither a command nor a recipe, one error is reported and the later checks
                // are skipped.
                if (string.IsNullOrWhiteSpace(command) && recipeFile == null)
                {
                    result.AddError("Either '" + Command.Name + "' or '" + Recipe.Name + "' is required.");
                    return;
                }

                // IndexOf(':') < 1 catches both a missing colon (-1) and a leading one (0).
                // "Quality:80" passes, while "Quality" and ":80" are listed as not understood.
                List<string> parameters = (result.GetValue(Parameters) ?? System.Array.Empty<string>()).Where(p => p.IndexOf(':') < 1).ToList();

                if (parameters.Any())
                {
                    result.AddError("Parameters must be name:value, one per argument (-p Quality:80 Format:cube). Not understood: " + string.Join(", ", parameters.Select(p => "'" + p + "'")));
                }

                // Neither option has a default value, so a non-null value means it was given.
                if (result.GetValue(Output) != null && result.GetValue(OutputDir) != null)
                {
                    result.AddError("Use either '--output' or '--output-dir', not both.");
                }

                // --overwrite is shorthand for '--output-conflict Overwrite': asking for both is conflicting.
                if (result.GetValue(Overwrite))
                {
                    // The option result is non-null when the option has a result, and Implicit
                    // when its value came from the DefaultValueFactory. Only an explicit
                    // --output-conflict next to --overwrite is an error.
                    OptionResult conflictResult = result.GetResult(OutputConflict);

                    if (conflictResult != null && !conflictResult.Implicit)
                    {
                        result.AddError("Use either '--overwrite' or '--output-conflict', not both.");
                    }
                }
            });

            // The host runs RunAsync once parsing and validation succeed.
            host.SetAction(rootCommand, context => RunAsync(context));

            return rootCommand;
        }

        /// <summary>Turns a '--timeout' value (90, 90s, 5m, 1h) into a TimeSpan, reporting bad input as a parse error.</summary>
        internal static System.TimeSpan? ParseTimeout(ArgumentResult result)
        {
            // Only the first token is read, trimmed. Without a token the result is null and no
            // error is added.
            string value = result.Tokens.Count > 0 ? result.Tokens[0].Value.Trim() : null;

            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            // The last character is lowercased, so "5M" reads as minutes. A trailing digit is not
            // a letter, so it means no suffix.
            char suffix = char.ToLowerInvariant(value[value.Length - 1]);
            bool hasSuffix = char.IsLetter(suffix);
            string numberText = hasSuffix ? value.Substring(0, value.Length - 1) : value;

            // The number is parsed with the invariant culture and must be greater than zero.
            // "1.5h" works, while "0", "-5s" and "1,5h" are rejected.
            if (!double.TryParse(numberText, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) || number <= 0)
            {
                result.AddError("'" + value + "' is not a duration: use seconds (90) or 90s, 5m, 1h.");

                return null;
            }

            // No suffix defaults to seconds, so "90" gives 90 seconds. "5m" has suffix 'm' and
            // number text "5", which gives 5 minutes.
            switch (hasSuffix ? suffix : 's')
            {
                case 'm': return System.TimeSpan.FromMinutes(number);
                case 'h': return System.TimeSpan.FromHours(number);
                case 's': return System.TimeSpan.FromSeconds(number);
            }

            // Reached for a letter suffix other than m, h or s, for example "3d".
            result.AddError("'" + value + "' is not a duration: use seconds (90) or 90s, 5m, 1h.");

            return null;
        }

        /// <summary>Binds the parse result to the arguments of the run.</summary>
        public CliArguments Bind(ParseResult parseResult, string workingDirectory, CliHost host = null)
        {
            // Get is the local function at the end of the method. It reads each option from the
            // same parse result.
            string[] inputFilePathsAndNameFilters = Get(Inputs);
            string output = Get(Output);
            string command = Get(Command);
            string skillId = Get(Skill);
            FileInfo recipeFile = Get(Recipe);
            // --overwrite takes precedence over --output-conflict. The validator has already
            // rejected giving both explicitly.
            OutputFileNameConflictStrategies outputConflictStrategy = Get(Overwrite) ? OutputFileNameConflictStrategies.Overwrite : Get(OutputConflict);
            // -p pairs form the base dictionary. JSON parameters are merged in next, with the
            // option name as the label.
            Dictionary<string, object> commandParams = ParameterParser.FromPairs(Get(Parameters) ?? System.Array.Empty<string>());
            ParameterParser.Merge(commandParams, ParameterParser.FromJson(Get(ParametersJson)), "--parameters-json");

            // Tokens that match no option are left unmatched because the root command does not
            // treat them as errors. They are parsed here as --Name value skill parameters.
            var unmatchedTokens = parseResult.UnmatchedTokens.ToList();
            var skillNameParameters = ParameterParser.FromTokens(unmatchedTokens);

            // A recipe file carries its own parameters, so flag-style parameters next to it are a
            // usage error, raised before anything runs.
            if (skillNameParameters.Count > 0 && recipeFile != null)
            {
                throw new CliErrorException(CliError.Usage("Skill parameters (" + string.Join(", ", skillNameParameters.Keys.Select(k => "--" + k)) + ") cannot be given with --recipe: put them in the recipe file."));
            }

            // Flag-style parameters are merged last, into the same dictionary that the ad-hoc
            // recipe step receives.
            ParameterParser.Merge(commandParams, skillNameParameters, "--Name");

            // The folder is resolved against the working directory and given a trailing separator.
            // With "out" in /work, the output becomes /work/out/.
            if (Get(OutputDir) is string outputDir)
            {
                output = System.IO.Path.GetFullPath(System.IO.Path.Combine(workingDirectory, outputDir));

                if (!System.IO.Path.EndsInDirectorySeparator(output))
                {
                    output += System.IO.Path.DirectorySeparatorChar;
                }
            }

            // Without a host there is no --json option to read, so JSON output stays off.
            bool json = host != null && parseResult.GetValue(host.JsonOption);

            if (json && Get(LogLevel) == Valbera.CLI.LogLevel.Headless)
            {
                throw new CliErrorException(CliError.Usage("--json cannot be combined with --loglevel Headless: --json already keeps stdout to the result document."));
            }
            // Under the MCP server transport, overwriting existing files takes the explicit --overwrite flag;
            // an overwrite strategy from anywhere else falls back to the default.
            bool onMcpSurface = host?.Surface == "mcp";
            // command is passed by ref because ResolveRecipe may adjust its spelling and strip a
            // ":subcommand" part. ParametersFromCommandLine below reads the updated value.
            Recipe resolvedRecipe = ResolveRecipe(recipeFile, ref command, skillId, commandParams, output, Get(OutputTemplate), outputConflictStrategy, workingDirectory);

            // On the MCP surface, an Overwrite strategy from a recipe file or --output-conflict
            // falls back to Default unless --overwrite itself was given.
            if (onMcpSurface
                && !Get(Overwrite)
                && resolvedRecipe.OutputFileNameConflictStrategy == OutputFileNameConflictStrategies.Overwrite)
            {
                resolvedRecipe.OutputFileNameConflictStrategy = OutputFileNameConflictStrategies.Default;
            }

            // OutputDirectoryToCreate is set only when --output-dir was given, so a folder named
            // through --output is never created here.
            var arguments = new CliArguments
            {
                InputPaths = inputFilePathsAndNameFilters,
                InputRecursive = Get(Recursive),
                WorkingDirectory = workingDirectory,
                Recipe = resolvedRecipe,
                LogLevel = Get(LogLevel),
                MetaUrl = Get(MetaUrl),
                LocalPluginName = Get(LocalPluginName),
                CloudPolicy = Get(Cloud),
                OnMcpSurface = onMcpSurface,
                PressAnyKeyToContinue = Get(PressAnyKeyToContinue),
                DebuggerAttach = Get(DebuggerAttach),
                SuppressUpdates = Get(SuppressUpdates),
                BlueprintPath = Get(BlueprintPath),
                Json = json,
                // Any format other than "json" (None) leaves stderr silent, same as not asking at all.
                ProgressJson = string.Equals(Get(Progress), "json", System.StringComparison.OrdinalIgnoreCase),
                DryRun = Get(DryRun),
                Timeout = Get(Timeout),
                OutputDirectoryToCreate = Get(OutputDir) != null ? output : null,
                UnmatchedTokens = unmatchedTokens,
                FlagParameterNames = skillNameParameters.Keys.ToList(),
                ParametersFromCommandLine = recipeFile == null && !string.IsNullOrEmpty(command)
            };

            // Input paths are replaced element by element, which keeps their order.
            if (arguments.InputPaths != null)
            {
                // Debug sample inputs are resolved to their files.
                arguments.InputPaths = arguments.InputPaths.Select(DebugSamples.Resolve).ToArray();
            }

            return arguments;

            T Get<T>(Option<T> option) => parseResult.GetValue(option);
        }

        private async Task<int> RunAsync(CliContext context)
        {
            // The current process directory is the working directory, so relative inputs and
            // output folders resolve against it.
            CliArguments arguments = Bind(context.ParseResult, System.IO.Directory.GetCurrentDirectory(), context.Host);
            arguments.Agent = context.Agent;
            // The static console progress flag is set before any services are built, so output
            // written afterwards uses the chosen format.
            CliConsole.ProgressJson = arguments.ProgressJson;
            // Created up front so the outputs have a folder to go to. Dry runs create nothing.
            string outputDirectoryToCreate = arguments.OutputDirectoryToCreate;

            // Dry runs create nothing, even when --output-dir names a missing folder.
            if (outputDirectoryToCreate != null && !arguments.DryRun)
            {
                try
                {
                    System.IO.Directory.CreateDirectory(outputDirectoryToCreate);
                }
                catch (System.Exception exc) when (exc is System.IO.IOException || exc is System.UnauthorizedAccessException || exc is System.ArgumentException || exc is System.NotSupportedException)
                {
                    throw new CliErrorException(CliError.Usage("The output folder '" + outputDirectoryToCreate + "' could not be created: " + exc.Message));
                }
            }

            CoreServices coreServices = context.Core;
            // The conversion services are built from the host's service collection together with
            // the bound arguments.
            var services = Services.AddConversionServices(context.Host.Services, coreServices, arguments);
            var serviceProvider = services.BuildServiceProvider();
            App app = serviceProvider.GetRequiredService<App>();

            // The debugger is launched before the app runs, so the whole conversion can be stepped
            // through.
            if (arguments.DebuggerAttach) Debugger.Launch();

            // The app's return value becomes the process exit code. Cancellation comes from the
            // host context.
            int exitCode = await app.RunAsync(context.CancellationToken);

            // The pause happens after the run has finished, just before the exit code is returned.
            if (arguments.PressAnyKeyToContinue)
            {
                System.Console.WriteLine("Press any key to continue...");
                System.Console.Read();
            }

            return exitCode;
        }

        /// <summary>The recipe to run: a recipe file, an ad-hoc single-command recipe, or an empty one.</summary>
        private Recipe ResolveRecipe(FileInfo recipeFile, ref string command, string skillId, Dictionary<string, object> commandParams, string output, string outputTemplate, OutputFileNameConflictStrategies userConflictStrategy, string workingDirectory)
        {
            Recipe recipe;

            if (recipeFile != null)
            {
                // A missing file is reported by its full path before any load is attempted.
                if (!recipeFile.Exists)
                {
                    throw new CliErrorException(CliError.Usage("The recipe '" + recipeFile.FullName + "' does not exist."));
                }

                try
                {
                    recipe = Valbera.Core.Recipes.Recipe.Load(recipeFile.FullName);
                }
                catch (CliErrorException)
                {
                    throw;
                }
                catch (System.Exception exc)
                {
                    throw new CliErrorException(CliError.Usage("The recipe '" + recipeFile.FullName + "' could not be read: " + exc.Message));
                }

                // A Default strategy from the command line leaves the recipe file's own strategy
                // in place.
                if (userConflictStrategy != OutputFileNameConflictStrategies.Default)
                {
                    recipe.OutputFileNameConflictStrategy = userConflictStrategy;
                }
            }
            else
            {
                // Ad-hoc recipes start with an empty step list. With no command they stay empty,
                // as the validator allows when a recipe file was given.
                recipe = new Recipe
                {
                    Sequence = new List<IRecipeStep>(),
                    OutputFileNameConflictStrategy = userConflictStrategy
                };

                if (!string.IsNullOrEmpty(command))
                {
                    // Spelling is adjusted before the split, so the subcommand comes from the
                    // adjusted text.
                    command = Spelling.Adjust(command);

                    string subcommand = "*";

                    // "convert:jpg" gives command "convert" and subcommand "jpg". Without a colon
                    // the subcommand stays "*". With "a:b:c", the part "c" is dropped.
                    if (command.IndexOf(':') > -1)
                    {
                        string[] parts = command.Split(':');
                        command = parts[0];
                        subcommand = parts[1];
                    }

                    // The step receives the merged parameter dictionary from Bind.
                    recipe.Sequence.Add(new RecipeStep { Command = command, Subcommand = subcommand, Parameters = commandParams, SkillId = skillId });
                    recipe.Name = command;
                }
            }

            // The recipe's own folder and template are combined with the command-line output and
            // template. Item1 is the output directory and Item2 is the path template.
            var parsed = OutputParser.Parse(recipe.OutputDirectory, recipe.OutputPathTemplate, output, outputTemplate, workingDirectory);
            recipe.OutputDirectory = parsed.Item1;
            recipe.OutputPathTemplate = parsed.Item2;

            return recipe;
        }
    }
}
