/*
 * Avalonia user control whose visual layout is defined in its paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Valbera.Views.Main.RecipeEditor;

public partial class CreditSummary : UserControl
{
	public CreditSummary()
	{
		this.InitializeComponent();
	}
}
