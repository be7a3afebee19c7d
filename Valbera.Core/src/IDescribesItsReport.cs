/*
 * Contract for types that describe themselves into a passed ErrorReport.
 */
using MultiParse.Serialization.Reports;

namespace Valbera.Core;

public interface IDescribesItsReport
{
    void Describe(ErrorReport report);
}
