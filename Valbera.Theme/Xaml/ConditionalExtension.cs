using System.Collections;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace Valbera.Theme.Xaml;

/// <summary>
/// A binding to <see cref="Path"/> that gives <see cref="True"/> or <see cref="False"/>:
/// from a boolean source it gives one of the two values; with a boolean
/// <see cref="TargetType"/> it tells whether the source equals <see cref="True"/> (and writes
/// True or False back in a two-way binding).
/// </summary>
public class ConditionalExtension
{
    public string Path { get; set; } = ".";
    public string? True { get; set; }
    public string? False { get; set; }
    public BindingMode Mode { get; set; } = BindingMode.Default;
    public Type? TargetType { get; set; }
    public Type? SourceType { get; set; }

    public object ProvideValue(IServiceProvider serviceProvider) => new ReflectionBinding(Path)
    {
        Mode = Mode,
        Converter = new ConditionalConverter(this),
        // Names in the path such as $parent[ListBoxItem] are Avalonia controls.
        TypeResolver = (_, name) => typeof(Control).Assembly.GetType("Avalonia.Controls." + name)!
    };

    private sealed class ConditionalConverter(ConditionalExtension owner) : IValueConverter
    {
        private bool ToBoolean => owner.TargetType == typeof(bool);

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            ToBoolean
                ? string.Equals(value?.ToString(), owner.True, StringComparison.OrdinalIgnoreCase)
                : ValueConversion.To(value is true ? owner.True : owner.False, targetType);

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            ToBoolean
                ? ValueConversion.To(value is true ? owner.True : owner.False, targetType)
                : string.Equals(value?.ToString(), owner.True, StringComparison.OrdinalIgnoreCase);
    }
}

internal static class ValueConversion
{
    /// <summary>
    /// A value written in markup as text, made into the type of the property it is set on.
    /// </summary>
    public static object? To(string? text, Type type)
    {
        var target = Nullable.GetUnderlyingType(type) ?? type;
        if (text is null || target == typeof(object) || target == typeof(string)) return text;
        if (target.IsEnum) return Enum.Parse(target, text, true);
        var converter = System.ComponentModel.TypeDescriptor.GetConverter(target);
        if (converter.CanConvertFrom(typeof(string))) return converter.ConvertFromInvariantString(text);
        return System.Convert.ChangeType(text, target, CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// A binding to <see cref="Path"/> that is true when the value is a non-empty string or a
/// non-empty list.
/// </summary>
public class IsNotNullOrEmptyExtension
{
    public string Path { get; set; } = ".";

    public object ProvideValue(IServiceProvider serviceProvider) => new ReflectionBinding(Path)
    {
        Converter = new FuncValueConverter<object?, bool>(value => value switch
        {
            null => false,
            string text => text.Length > 0,
            IEnumerable items => items.Cast<object?>().Any(),
            _ => true
        })
    };
}

/// <summary>
/// False for the last item of the ItemsControl the element stands in, true for the others (a
/// separator after every item but the last).
/// </summary>
public class FalseIfLastExtension
{
    public object ProvideValue(IServiceProvider serviceProvider)
    {
        var itemsControl = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) };
        return new MultiBinding
        {
            Bindings =
            {
                new ReflectionBinding("."),
                new ReflectionBinding(nameof(ItemsControl.ItemCount)) { RelativeSource = itemsControl },
                new ReflectionBinding(nameof(ItemsControl.Items)) { RelativeSource = itemsControl }
            },
            Converter = new FuncMultiValueConverter<object?, bool>(values =>
            {
                var list = values.ToList();
                return list[2] is not IEnumerable items || !Equals(items.Cast<object?>().LastOrDefault(), list[0]);
            })
        };
    }
}
