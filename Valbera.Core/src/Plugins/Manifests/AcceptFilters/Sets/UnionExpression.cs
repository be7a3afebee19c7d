/*
 * Set expression for accept filters that combines the string sets produced by its two operands,
 * shown as "(left + right)".
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Valbera.Core.PathTemplates;
using Valbera.Integration;

namespace Valbera.Core.Plugins.Manifests.AcceptFilters.Sets
{
    public class UnionExpression : BinaryExpression
    {
        public UnionExpression(AbstractExpression left, AbstractExpression right) : base(left, right)
        {
        }

        public override void GetDisplayName(TextWriter writer)
        {
            writer.Write("(");
            Left.GetDisplayName(writer);
            writer.Write(" + ");
            Right.GetDisplayName(writer);
            writer.Write(")");
        }
        
        /// <summary>
        /// Both sides are always evaluated, left first. The result is a new set holding each
        /// element of either side once, so {a,b} and {b,c} give {a,b,c}.
        /// </summary>
        public override HashSet<string> Evaluate(string manifestId, IThroughResolver throughResolver)
        {
            var left = Left.Evaluate(manifestId, throughResolver);
            var right = Right.Evaluate(manifestId, throughResolver);

            return left.Union(right).ToHashSet();
        }
    }
}
