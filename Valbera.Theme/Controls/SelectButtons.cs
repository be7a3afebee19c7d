using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace Valbera.Theme.Controls;

/// <summary>
/// A list whose items stand side by side as buttons; the selected one is the option chosen.
/// </summary>
public class SelectButtons : ListBox
{
    protected override Type StyleKeyOverride => typeof(ListBox);

    public SelectButtons()
    {
        ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel());
        Classes.Add("SelectButtons");
    }
}
