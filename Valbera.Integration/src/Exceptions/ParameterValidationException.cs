/*
 * Bundles parameter validation failures into one exception; the list reference is stored as given,
 * and no message is set.
 */
namespace Valbera.Integration.Exceptions
{
    using System;
    using System.Collections.Generic;

    public class ParameterValidationException : Exception
    {
        public ParameterValidationException(List<ParameterValidationError> errors)
        {
            this.Errors = errors;
        }

        public List<ParameterValidationError> Errors { get; set; }
    }
}
