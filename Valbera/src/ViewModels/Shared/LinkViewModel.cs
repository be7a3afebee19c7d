/*
 * Holds a link's display text, its URL and the command it runs, all settable after construction.
 */
using System.Reactive;
using ReactiveUI;

namespace Valbera.ViewModels.Shared;

public class LinkViewModel(string text, string url, ReactiveCommand<string, Unit> command)
{
    public string Text { get; set; } = text;

    public string Url { get; set; } = url;

    public ReactiveCommand<string, Unit> Command { get; set; } = command;
}
