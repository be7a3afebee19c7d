/*
 * Finds the non-abstract types in this assembly that implement IViewFor and registers a factory
 * for each with a Splat resolver. StartScan runs the reflection scan on a background task.
 * Register waits for that task, or scans synchronously if StartScan was never called. It then
 * registers each view as a lazy singleton or as a new instance per resolve.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using ReactiveUI;
using Splat;

namespace Valbera;

public static class ViewRegistrations
{
    /// <summary>
    /// ServiceType is the resolver key. Contract comes from ViewContractAttribute and may be null.
    /// </summary>
    public sealed record Registration(Type View,
        Type ServiceType,
        string? Contract,
        bool Singleton);

    /// <summary>
    /// Stays null until StartScan runs, and is shared with Register.
    /// </summary>
    private static Task<IReadOnlyList<Registration>>? _scan;

    public static void StartScan()
    {
        _scan = Task.Run(() => Scan(typeof(ViewRegistrations).Assembly));
    }

    public static void Register(IMutableDependencyResolver resolver)
    {
        // Blocks until the background scan finishes, so an exception thrown by Scan surfaces here.
        IReadOnlyList<Registration> registrations = _scan?.GetAwaiter().GetResult()
                                                    ?? Scan(typeof(ViewRegistrations).Assembly);

        foreach (Registration r in registrations)
        {
            // Captures r, and foreach gives it a fresh variable each iteration, so each factory
            // builds its own view type.
            Func<object?> factory = () =>
                Activator.CreateInstance(r.View)
                ?? throw new Exception($"Failed to instantiate type {r.View.FullName}.");

            if (r.Singleton)
                resolver.RegisterLazySingleton(factory, r.ServiceType, r.Contract);
            else
                resolver.Register(factory, r.ServiceType, r.Contract);
        }
    }

    /// <summary>
    /// Discovers Avalonia/ReactiveUI views in a specific assembly.
    /// </summary>
    public static IReadOnlyList<Registration> Scan(Assembly assembly)
    {
        // ServiceType becomes the first implemented interface that itself extends IViewFor, such
        // as IViewFor<T>.
        return assembly.DefinedTypes
                       .Where(ti => ti.ImplementedInterfaces.Contains(typeof(IViewFor)) &&
                                    !ti.IsAbstract &&
                                    ti.GetCustomAttribute<ExcludeFromViewRegistrationAttribute>() == null)
                       .Select(ti => (Type: ti, InterfaceType: ti.ImplementedInterfaces.FirstOrDefault(t => t.GetTypeInfo()
                                                                   .ImplementedInterfaces.Contains(typeof(IViewFor)))))
                       .Where(x => x.InterfaceType != null)
                       .Select(x =>
                       {
                           // Activator.CreateInstance in Register needs a public parameterless
                           // constructor. One such view aborts the whole scan.
                           if (!x.Type.DeclaredConstructors.Any(c =>
                                   c.IsPublic && c.GetParameters().Length == 0))
                               throw new Exception(
                                   $"Failed to register type {x.Type.FullName} because it's missing a parameterless constructor.");

                           return new Registration(x.Type.AsType(),
                               x.InterfaceType!,
                               x.Type.GetCustomAttribute<ViewContractAttribute>()?.Contract,
                               x.Type.GetCustomAttribute<SingleInstanceViewAttribute>() != null);
                       })
                       .ToList();
    }
}
