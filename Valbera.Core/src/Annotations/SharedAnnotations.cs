/*
 * Assertion condition kinds and collection access flags; UpdatedContent is
 * ModifyExistingContent|4, giving the value 6.
 */
using System;

namespace Valbera.Core.Annotations;

public enum AssertionConditionType
{
    IS_TRUE,
    IS_FALSE,
    IS_NULL,
    IS_NOT_NULL
}

[Flags]
public enum CollectionAccessType
{
    None = 0,
    Read = 1,
    ModifyExistingContent = 2,
    UpdatedContent = ModifyExistingContent | 4
}
