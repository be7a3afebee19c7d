/*
 * Steps of the agents flow, declared as Choose, Review and Done.
 */
namespace Valbera.ViewModels.Agents;

public enum AgentsStep
{
    Choose,
    Review,
    Done
}
