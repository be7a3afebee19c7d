/*
 * Contract for producing a fingerprint string through one parameterless call.
 */
namespace Valbera.Core;

public interface IFingerPrintService
{
    string GetFingerPrint();
}
