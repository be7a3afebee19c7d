/*
 * Compiles and runs C# script text with Roslyn scripting, one script at a time per instance, after
 * prepending using directives and adding assembly references. While a script runs, a handler on
 * the default load context's Resolving event passes names it cannot find to the injected context's
 * Load method, and the handler is removed afterwards. Scripts evaluate to a Task or Task<T>, which
 * is then awaited in turn.
 */
using Valbera.Integration;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;

namespace Valbera.Core.Plugins
{
    public class ScriptExecutor(AssemblyLoadContext ctx) : IScriptExecutor
    {
        private readonly AssemblyLoadContext _ctx = ctx;

        /// <summary>
        /// One slot, so runs on the same executor never overlap, and neither do the subscribe and
        /// unsubscribe of the Resolving handler around them.
        /// </summary>
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Written as using directives ahead of every script; caller uses are merged in with Union,
        /// which drops duplicates and keeps these first.
        /// </summary>
        private readonly string[] _defaultUses = [
            "System",
            "System.Text",
            "System.Threading",
            "System.Threading.Tasks",
            "System.Collections.Generic",
            "System.Linq"
            ];

        /// <summary>
        /// Load is protected on AssemblyLoadContext, so it is reached by reflection with the
        /// NonPublic instance flag; the result is null if no such method is found.
        /// </summary>
        private MethodInfo? GetLoadMethod()
        {
            return typeof(AssemblyLoadContext).GetMethod("Load", BindingFlags.Instance | BindingFlags.NonPublic);
        }

        private Assembly? OverrideResolved(AssemblyLoadContext context, AssemblyName name)
        {
            // Skips the lookup when the asking context is the injected one, which is the case when
            // the default context itself was injected, so Load is not called on the context that
            // is already failing.
            if (context == _ctx)
                return null;

            var loadMethod = GetLoadMethod();

            // A result that is not an Assembly, including null from Load, becomes null, and the
            // default context then reports the name as unresolved.
            return loadMethod?.Invoke(_ctx, [name]) as Assembly;
        }

        public async Task<T> Execute<T>(string script, CancellationToken ct, object? globals = null, string[]? imports = null, Assembly?[]? references = null, string[]? uses = null)
        {
            // If the token is cancelled while waiting, the exception leaves before the try, so
            // Release is not called for a slot that was never taken.
            await _semaphore.WaitAsync(ct);

            try
            {

                AssemblyLoadContext.Default.Resolving += OverrideResolved;

                var options = PrepareOptions(imports, references);

                script = PrepareScript(script, _defaultUses.Union(uses ?? []).ToArray());

                // The first await finishes compiling and running the script, which yields a
                // Task<T>; the second waits for that task and returns its value.
                return await await CSharpScript.EvaluateAsync<Task<T>>(script, options, globals, cancellationToken: ct);
            }
            finally
            {
                // Done in finally so the handler does not stay on the process-wide default context
                // after a failure or cancellation.
                AssemblyLoadContext.Default.Resolving -= OverrideResolved;

                _semaphore.Release();
            }
        }
        

        public async Task Execute(string script, CancellationToken ct, object? globals = null, string[]? imports = null, Assembly?[]? references = null, string[]? uses = null)
        {
            await _semaphore.WaitAsync(ct);

            try
            {
                AssemblyLoadContext.Default.Resolving += OverrideResolved;


                var options = PrepareOptions(imports, references);

                script = PrepareScript(script, _defaultUses.Union(uses ?? []).ToArray());

                await await CSharpScript.EvaluateAsync<Task>(script, options, globals, cancellationToken: ct);
            }
            finally
            {
                AssemblyLoadContext.Default.Resolving -= OverrideResolved;

                _semaphore.Release();
            }

        }
        /// <summary>
        /// For example, uses [System, System.Linq] and the script "return 1;" give "using System;"
        /// and "using System.Linq;" on their own lines, followed by "return 1;".
        /// </summary>
        private static string PrepareScript(string script, string[] uses)
        {
            var sb = new StringBuilder();

            foreach (string use in uses)
            {
                sb.AppendLine($"using {use};");
            }

            sb.Append(script);

            return sb.ToString();
        }

        private static ScriptOptions PrepareOptions(string[]? imports, Assembly?[]? references)
        {
            // The LINQ and collection assemblies are referenced for every script; caller
            // references are added on top of them.
            var options = ScriptOptions.Default
                .AddReferences(typeof(Enumerable).Assembly, typeof(List<>).Assembly)
                .WithImports("System")
                .WithImports("System.Threading")
                .WithImports("System.Threading.Tasks");

            if (references != null)
            {
                foreach (var reference in references)
                {
                    options = options.AddReferences(reference);
                }
            }

            if (imports != null)
            {
                foreach (string import in imports)
                {
                    options = options.WithImports(import);
                }
            }

            return options;
        }
    }
}
