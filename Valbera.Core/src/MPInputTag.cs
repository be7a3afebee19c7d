/*
 * Expression function that tests a tag. With one argument it asks whether any of the input file
 * types given at construction is that tag. With two it asks the same of one named file type. The
 * name is a constructor argument, so the same logic can be registered under several function
 * names.
 */
using System.Collections.Generic;
using System.Linq;
using Valbera.Integration.Meta;
using MultiParse;

namespace Valbera.Core;

/// <summary>
/// Check if the input has a tag or a type is.
/// </summary>
public class MPInputTag : MPFunction
{
    private readonly string[] _fileTypeIds;
    private readonly string _name;

    public MPInputTag(string[] fileTypeIds, string name) : base(name, false)
    {
        _fileTypeIds = fileTypeIds;
        _name = name;
    }

    public override void Execute(Stack<object> output, int arguments)
    {
        if (arguments != 1 && arguments != 2)
        {
            throw new InvalidArgumentCountException(1, "InputTag()");
        }

        var tagged = false;
        if (arguments == 1)
        {
            var tagName = (string)PopOrGet(output);

            // Ids that FileTypes.Get cannot resolve are dropped, so an empty or unknown id list
            // yields false.
            tagged = _fileTypeIds
                .Select(x => FileTypes.Get(x))
                .Where(e => e != null)
                .ToList()
                .Any(e => e.Is(tagName));
        }
        else
        {
            var fileType = (string)PopOrGet(output);
            var tagName = (string)PopOrGet(output);

            // An unknown file type id yields false instead of throwing.
            if (FileTypes.List.Value.ContainsKey(fileType))
            {
                tagged = FileTypes.List.Value[fileType].Is(tagName);
            }
        }
        output.Push(tagged);
    }
}
