/*
 * Provides an ItemsControl that exposes a selected index and insert and select commands as direct
 * Avalonia properties, which a parent can bind or an item template can invoke. The constructor
 * installs a default select command that writes its int argument into SelectedIndex.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using AvaloniaProperty = Avalonia.AvaloniaProperty;
using ReactiveUI;

namespace Valbera.Views.Shared;

public partial class RecipeList : ItemsControl
{
  /// <summary>
  /// Direct properties keep their values in the plain backing fields below, read and written
  /// through these accessor lambdas.
  /// </summary>
  public static readonly DirectProperty<RecipeList, int> SelectedIndexProperty =
    AvaloniaProperty.RegisterDirect<RecipeList, int>(nameof(SelectedIndex),
      (RecipeList o) => o.SelectedIndex,
      (o, v) => o.SelectedIndex = v);

  public static readonly DirectProperty<RecipeList, ICommand> InsertCommandProperty =
    AvaloniaProperty.RegisterDirect<RecipeList, ICommand>(nameof(InsertCommand),
      (RecipeList o) => o.InsertCommand,
      (o, v) => o.InsertCommand = v);

  public static readonly DirectProperty<RecipeList, ICommand> SelectCommandProperty =
    AvaloniaProperty.RegisterDirect<RecipeList, ICommand>(nameof(SelectCommand),
      (RecipeList o) => o.SelectCommand,
      (o, v) => o.SelectCommand = v);
  
  int _selectedIndex;
  ICommand _insertCommand;
  ICommand _selectCommand;
  
  public int SelectedIndex
  {
    get => _selectedIndex;
    // SetAndRaise updates the field and raises a property change only when the new value differs.
    set => SetAndRaise(SelectedIndexProperty, ref _selectedIndex, value);
  }
  public ICommand InsertCommand
  {
    get => _insertCommand;
    set => SetAndRaise(InsertCommandProperty, ref _insertCommand, value);
  }
  public ICommand SelectCommand
  {
    get => _selectCommand;
    set => SetAndRaise(SelectCommandProperty, ref _selectCommand, value);
  }
  
  public RecipeList()
  {
    InitializeComponent();
    
    // Executing this command with parameter 3 sets SelectedIndex to 3. A binding or caller can
    // still replace the command afterwards.
    SelectCommand = ReactiveCommand.Create((int i) =>
    {
      SelectedIndex = i;
    });
  }
}
