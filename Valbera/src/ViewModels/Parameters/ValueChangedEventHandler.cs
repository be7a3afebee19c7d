/*
 * Event signature for value changes, with a nullable sender and ValueChangedEventArgs.
 */
namespace Valbera.ViewModels.Parameters;

public delegate void ValueChangedEventHandler(object? sender, ValueChangedEventArgs e);
