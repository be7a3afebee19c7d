/*
 * Implements a Tag function for MultiParse expressions that tests file-type tags and pushes a
 * boolean result. With one argument it asks whether any input file in the parameter model has a
 * type that carries the tag. With two arguments it checks a named file type, and an unknown type
 * id yields false.
 */
using Valbera.Integration;
using Valbera.Integration.Meta;
using Valbera.Integration.Utils;
using System.Collections.Generic;
using System.Linq;
using MultiParse;

namespace Valbera.Core
{
    public class MPTag : MPFunction
	{
		private readonly ParameterModel _parameterModel;

		public MPTag(ParameterModel parameterModel)
			: base("Tag", false)
		{
			_parameterModel = parameterModel;
		}

		public override void Execute(Stack<dynamic> output, int arguments)
		{
			if (arguments != 1 && arguments != 2)
			{
				throw new InvalidArgumentCountException(1, "Tag()");
			}

			dynamic result = false;

			if (arguments == 1)
			{
				//Any InputFile is this type provided
				var tagName = (string)PopOrGet(output);

                // Distinct avoids looking up the same file type twice, and ids that FileTypes.Get
                // cannot resolve are dropped.
                result = ((FileInput[])_parameterModel.Dictionary["InputFiles"])
                    .Select(e => e.FileTypeId).Distinct()
                    .Select(e => FileTypes.Get(e))
                    .Where(e => e != null)
                    .ToList()
                    .Where(e => e.Is(tagName)).Any();
			}
			else
			{
				//Check tag on given html tag
				var fileTypeId = (string)PopOrGet(output);
				var tagName = (string)PopOrGet(output);

				if (FileTypes.List.Value.ContainsKey(fileTypeId))
				{
					result = FileTypes.List.Value[fileTypeId].Is(tagName);
				}
			}

			output.Push(result);
		}
	}
}
