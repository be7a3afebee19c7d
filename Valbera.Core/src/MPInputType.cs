/*
 * Expression function InputType(id) that pushes true when the given id is among the file type ids
 * given at construction.
 */
using System.Collections.Generic;
using System.Linq;
using MultiParse;

namespace Valbera.Core;

/// <summary>
/// Check if the input was accepted of a certain type.
/// </summary>
public class MPInputType : MPFunction
{
    private readonly string[] _fileTypeIds;
    public MPInputType(string[] fileTypeIds) : base("InputType", false)
    {
        _fileTypeIds = fileTypeIds;
    }

    public override void Execute(Stack<object> output, int arguments)
    {
        if (arguments != 1)
        {
            throw new InvalidArgumentCountException(1, "InputType()");
        }

        var fileType = (string)PopOrGet(output);

        // An exact string match against the array; an empty array always gives false.
        output.Push(_fileTypeIds.Contains(fileType));
    }
}
