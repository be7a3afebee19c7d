namespace Valbera.Core.Annotations;



/// <summary>
/// An annotation that marks a value as possibly null. It has no members and no runtime behaviour,
/// and only tools read it.
/// </summary>
[AttributeUsage(
  AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field |
  AttributeTargets.Event | AttributeTargets.Interface | AttributeTargets.Parameter | AttributeTargets.Delegate |
  AttributeTargets.GenericParameter)]
public sealed class CanBeNullAttribute : Attribute { }

/// <summary>
/// Indicates that the value of marked element could never be <c>null</c>.
/// </summary>
[AttributeUsage(
  AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field |
  AttributeTargets.Event | AttributeTargets.Interface | AttributeTargets.Parameter | AttributeTargets.Delegate |
  AttributeTargets.GenericParameter)]
public sealed class NotNullAttribute : Attribute { }

/// <summary>
/// Indicates that the collection or enumerable value could never contain <c>null</c> elements.
/// </summary>
[AttributeUsage(
  AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Delegate)]
public sealed class ItemNotNullAttribute : Attribute { }

/// <summary>
/// Indicates that the collection or enumerable value might contain <c>null</c> elements.
/// </summary>
[AttributeUsage(
  AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Delegate)]
public sealed class ItemCanBeNullAttribute : Attribute { }

/// <summary>
/// Indicates that the marked method builds a string from a format pattern and arguments.
/// The named parameter holds the format pattern.
/// </summary>
[AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Delegate)]
public sealed class StringFormatMethodAttribute : Attribute {
  /// <summary>
  /// The argument names the parameter that holds the format pattern, not the pattern itself.
  /// </summary>
  public StringFormatMethodAttribute([NotNullAttribute] string formatParameterName) {
    FormatParameterName = formatParameterName;
  }
  [NotNullAttribute] public string FormatParameterName { get; private set; }
}

/// <summary>
/// Indicates that the marked element takes one of a limited set of values, named by <see cref="Name"/>.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, AllowMultiple = true)]
public sealed class ValueProviderAttribute : Attribute {
  /// <summary>
  /// Name identifies the set of allowed values. AllowMultiple lets one element carry several
  /// providers.
  /// </summary>
  public ValueProviderAttribute([NotNullAttribute] string name) {
    Name = name;
  }
  [NotNullAttribute] public string Name { get; private set; }
}

/// <summary>
/// Indicates that the marked string parameter names one of the parameters of the calling method.
/// </summary>
[AttributeUsage(AttributeTargets.Parameter)]
public sealed class InvokerParameterNameAttribute : Attribute { }

/// <summary>
/// Indicates that the marked method is used to notify that a property value has changed.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute {
  /// <summary>
  /// With no argument, ParameterName stays null, which is why that property is marked CanBeNull.
  /// </summary>
  public NotifyPropertyChangedInvocatorAttribute() { }
  public NotifyPropertyChangedInvocatorAttribute([NotNullAttribute] string parameterName) {
    ParameterName = parameterName;
  }
  [CanBeNullAttribute] public string ParameterName { get; private set; }
}

/// <summary>
/// Allows to explicitly specify contract checks which must be performed when calling annotated method.
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public sealed class ContractAnnotationAttribute : Attribute {
  /// <summary>
  /// This forwards with forceFullStates set to false.
  /// </summary>
  public ContractAnnotationAttribute([NotNullAttribute] string contract)
    : this(contract, false) { }
  public ContractAnnotationAttribute([NotNullAttribute] string contract, bool forceFullStates) {
    Contract = contract;
    ForceFullStates = forceFullStates;
  }
  [NotNullAttribute] public string Contract { get; private set; }
  public bool ForceFullStates { get; private set; }
}

/// <summary>
/// Marks element as localizable.
/// </summary>
[AttributeUsage(AttributeTargets.All)]
public sealed class LocalizationRequiredAttribute : Attribute {
  /// <summary>
  /// With no argument, the element is marked as localizable.
  /// </summary>
  public LocalizationRequiredAttribute() : this(true) { }
  public LocalizationRequiredAttribute(bool required) {
    Required = required;
  }
  public bool Required { get; private set; }
}

/// <summary>
/// Indicates that the value of a marked type (or its derivatives) cannot be compared using
/// '==' or '!=' operators and <c>Equals()</c> should be used instead
/// If applied to an interface, warning is applied all the inheritors.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface)]
public sealed class CannotApplyEqualityOperatorAttribute : Attribute { }

/// <summary>
/// When applied to a target attribute, specifies a requirement for any type marked
/// with the target attribute to implement or inherit specific type or types.
/// </summary>
/// <example>
/// <code>
/// [BaseTypeRequired(typeof(IComponent)] // Specify requirement
/// public class ComponentAttribute : Attribute { }
/// 
/// [Component] // ComponentAttribute requires implementing IComponent interface
/// public class MyComponent : IComponent { }
/// </code>
/// </example>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
[BaseTypeRequired(typeof(Attribute))]
public sealed class BaseTypeRequiredAttribute : Attribute {
  /// <summary>
  /// This attribute applies itself, which limits it to attribute classes.
  /// </summary>
  public BaseTypeRequiredAttribute([NotNullAttribute] Type baseType) {
    BaseType = baseType;
  }
  [NotNullAttribute] public Type BaseType { get; private set; }
}

/// <summary>
/// Indicates that the marked symbol is used implicitly (e.g. via reflection, in external library),
/// so this symbol will not be marked as unused (as well as by other usage inspections).
/// </summary>
[AttributeUsage(AttributeTargets.All)]
public sealed class UsedImplicitlyAttribute : Attribute {
  /// <summary>
  /// The overloads forward to the two-flag constructor and use Default for whichever flag is not
  /// given.
  /// </summary>
  public UsedImplicitlyAttribute()
    : this(ImplicitUseKindFlags.Default, ImplicitUseTargetFlags.Default) { }

  public UsedImplicitlyAttribute(ImplicitUseKindFlags useKindFlags)
    : this(useKindFlags, ImplicitUseTargetFlags.Default) { }

  public UsedImplicitlyAttribute(ImplicitUseTargetFlags targetFlags)
    : this(ImplicitUseKindFlags.Default, targetFlags) { }

  /// <summary>
  /// The flags are stored as given and are not validated.
  /// </summary>
  public UsedImplicitlyAttribute(ImplicitUseKindFlags useKindFlags, ImplicitUseTargetFlags targetFlags) {
    UseKindFlags = useKindFlags;
    TargetFlags = targetFlags;
  }

  public ImplicitUseKindFlags UseKindFlags { get; private set; }
  public ImplicitUseTargetFlags TargetFlags { get; private set; }
}

/// <summary>
/// Indicates that the return value of the method invocation must be used.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class MustUseReturnValueAttribute : Attribute {
  public MustUseReturnValueAttribute() { }
  public MustUseReturnValueAttribute([NotNullAttribute] string justification) {
    Justification = justification;
  }
  [CanBeNullAttribute] public string Justification { get; private set; }
}
