namespace Valbera.Core.Plugins.Manifests.Parameters;

/// <summary>
///     One problem a parameter found with its value.
/// </summary>
public class ValidationError
{
    public string ErrorText { get; set; }

    public IParameter Parameter { get; set; }

    public int StepIndex { get; set; }

    public override string ToString() => ErrorText;
}
