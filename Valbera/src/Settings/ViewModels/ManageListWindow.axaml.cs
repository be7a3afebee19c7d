/*
 * Holds the state for a window showing a list of strings: its title, the list, the selected index
 * and an externally assigned remove command.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Valbera.Theme.Utils;
using Valbera.ViewModels;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Path = System.IO.Path;

namespace Valbera.Settings.ViewModels {
    public partial class ManageListWindowViewModel : ViewModelBase {
        public ReactiveCommand<Unit, Unit>? RemoveCommand { get; set; }
        public string Title { get; set; }

        /// <summary>
        /// Starts at -1, meaning no item is selected.
        /// </summary>
        [Reactive]
        private int _selectedIndex = -1;

        [Reactive]
        private ObservableCollection<string> _list;
    }
}
