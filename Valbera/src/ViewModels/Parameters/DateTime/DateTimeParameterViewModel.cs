/*
 * Holds a nullable date-time Value, mirrored into the parameter by its controller, and an
 * IsNullable flag; both are generated reactive properties that raise change notifications.
 */
using Valbera.Core.Plugins.Manifests.Parameters.DateTime;
using ReactiveUI.SourceGenerators;

namespace Valbera.ViewModels.Parameters.DateTime;

public partial class DateTimeParameterViewModel : ParameterViewModel
{
    public DateTimeParameterViewModel(DateTimeParameter parameter) : base(parameter)
    {
    }

    [Reactive]
    public partial System.DateTime? Value { get; set; }
    
    [Reactive]
    public partial bool IsNullable { get; set; }
}
