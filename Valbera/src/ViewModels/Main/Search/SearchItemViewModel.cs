/*
 * View model for one search suggestion row, holding its display and highlight text; ToString
 * returns the display text.
 */
namespace Valbera.ViewModels.Main.Search;

public class SearchItemViewModel : ViewModelBase
{
    public SearchItemViewModel(string displayString = null)
    {
        DisplayString = displayString;
    }
    
    
    
    public string DisplayString { get; set; }
    
    public string HighlightString { get; set; }
    
    public override string ToString()
    {
        return DisplayString;
    }
}
