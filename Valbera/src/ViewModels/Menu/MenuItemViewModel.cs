/*
 * Describes one menu entry as a header with an optional command and optional child items. Each
 * constructor turns a different action shape into one ReactiveCommand that receives the item
 * itself. A MenuItemSeparator is an entry whose header is "-".
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Threading.Tasks;
using DynamicData;
using ReactiveUI;
using Valbera.Core;
using Valbera.Core.Plugins;

namespace Valbera.ViewModels.Menu;

public class MenuItemSeparator : MenuItemViewModel
{
    public MenuItemSeparator() : base("-")
    { } 
}

public class MenuItemViewModel
{
    public MenuItemViewModel(string header, Action<MenuItemViewModel>? action) : this(header, ReactiveCommand.Create<MenuItemViewModel>(action))
    { }

    public MenuItemViewModel(string header, Action? action) : this(header, ReactiveCommand.Create<MenuItemViewModel>(_ => action()))
    { }

    public MenuItemViewModel(string header, Func<Task>? taskFactory) : this(header, ReactiveCommand.CreateFromTask<MenuItemViewModel>(_ => taskFactory()))
    { }
    /// <summary>
    /// The wrapped parameterless command is started with Execute().Subscribe() and is not awaited,
    /// so the menu command finishes at once.
    /// </summary>
    public MenuItemViewModel(string header, ReactiveCommand<Unit, Unit>? command) : this(header, ReactiveCommand.Create<MenuItemViewModel>(_ => command.Execute().Subscribe()))
    { }
    public MenuItemViewModel(string header, ReactiveCommand<MenuItemViewModel, Unit>? command)
    {
        Header = header;
        Command = command;
    }

    /// <summary>
    /// This is a submenu entry: it has no command, and its children are copied into an observable
    /// collection that the view can watch.
    /// </summary>
    public MenuItemViewModel(string header, params MenuItemViewModel[] items) : this(header, (ReactiveCommand<MenuItemViewModel, Unit>?)null)
    {
        Items = new ObservableCollection<MenuItemViewModel>(items);
    }

    public string Header { get; set; }

    public object? Tag { get; set; }

    public string IsEnabled { get; set; }

    public ReactiveCommand<MenuItemViewModel, Unit>? Command { get; set; }

    public IList<MenuItemViewModel>? Items { get; set; }
}
