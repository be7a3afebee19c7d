/*
 * Lists the states a Linux CLI link check can report.
 */
using System.Reflection;
using Valbera.Core.Plugins;
using Valbera.Core.Recipes;

namespace Valbera.Core.Agents;

public enum LinuxCliLinkState
{
    NotAppImage,
    Missing,
    Current,
    Stale,
    Foreign
}
