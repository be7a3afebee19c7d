/*
 * Holds the alias name and the two extensions for the alias dialog, and builds a sample command
 * line from them.
 */
using Valbera.Integration.Utils;
using Valbera.Theme.Controls.MessageBox;
using ReactiveUI;

namespace Valbera.ViewModels.Dialogs;

public class CreateCommandLineAliasViewModel : MessageBoxViewModel
{
    private string _name;

    public CreateCommandLineAliasViewModel(string fromExtension, string toExtension, string command)
    {
        ContentTemplateKey = "CreateCommandLineAliasDataTemplate";
        FromExtension = fromExtension;
        ToExtension = toExtension;
        // Name is assigned after the extensions, so the CliExample notice raised in the setter
        // already sees both.
        Name = command;
    }
    
    public string Name
    {
        get => _name;
        set
        {
            // Keeps at most the first 50 characters before escaping, so a 60-character entry loses
            // its last 10; value must not be null, since its Length is read.
            var escapedValue = StringUtils.FriendlyUrl(value.Substring(0, Math.Min(value.Length, 50)), false);
            if (_name == escapedValue)
                return;
            this.RaiseAndSetIfChanged(ref _name, escapedValue);
            // CliExample is computed from Name, so it needs its own change notice here.
            this.RaisePropertyChanged(nameof(CliExample));
        }
    }
    
    public string FromExtension { get; set; }
    public string ToExtension { get; set; }
    
    public string CliExample => $">{Name?.TrimEnd('-')} -i file.{FromExtension} -o file.{ToExtension}";
}
