/*
 * An exception type adding no members; only its parameterless constructor exists, so it carries
 * the default message.
 */
using System;

namespace Valbera.CLI;

public class FatalException : Exception
{

}
