/*
 * Plain settable property bag for one skill option: title, URI, markdown, parameters, tags and a
 * string-taking command, with no logic.
 */
using System.Collections.Generic;
using System.Reactive;
using ReactiveUI;

namespace Valbera.ViewModels.Main.RecipeEditor.Steps;

public class SkillOptionViewModel
{
    public string Title { get; set; }

    public string Uri { get; set; }

    public string Markdown { get; set; }

    public Dictionary<string, object> Parameters { get; set; }

    public ReactiveCommand<string, Unit> InternalUriCommand { get; set; }

    public List<string> Tags { get; set; }
}
