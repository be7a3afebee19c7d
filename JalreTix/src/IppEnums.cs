namespace JalreTix;

/// <summary>IPP operation codes (the values of <see cref="Ipp"/>).</summary>
public enum IppOperation : ushort
{
    PrintJob = Ipp.PrintJob,
    ValidateJob = Ipp.ValidateJob,
    CreateJob = Ipp.CreateJob,
    SendDocument = Ipp.SendDocument,
    CancelJob = Ipp.CancelJob,
    GetJobAttributes = Ipp.GetJobAttributes,
    GetJobs = Ipp.GetJobs,
    GetPrinterAttributes = Ipp.GetPrinterAttributes,
}

/// <summary>IPP status codes (the values of <see cref="Ipp"/>).</summary>
public enum IppStatus : ushort
{
    Ok = Ipp.StatusOk,
    BadRequest = Ipp.StatusBadRequest,
    Forbidden = Ipp.StatusForbidden,
    NotFound = Ipp.StatusNotFound,
    InternalError = Ipp.StatusInternalError,
    OperationNotSupported = Ipp.StatusOperationNotSupported,
}

/// <summary>
/// IPP tags: the group delimiters (the values of <see cref="Ipp"/>) and the value tags.
/// </summary>
public enum IppTags : byte
{
    OperationAttributesTag = Ipp.OperationGroup,
    JobAttributesTag = Ipp.JobGroup,
    EndOfAttributesTag = Ipp.EndOfAttributes,
    PrinterAttributesTag = Ipp.PrinterGroup,

    Integer = 0x21,
    Boolean = 0x22,
    Enum = 0x23,
    Resolution = 0x32,
    RangeOfInteger = 0x33,
    BegCollection = 0x34,
    EndCollection = 0x37,
    Text = 0x41,
    Name = 0x42,
    Keyword = 0x44,
    Uri = 0x45,
    Charset = 0x47,
    NaturalLanguage = 0x48,
    MimeType = 0x49,
    MemberAttrName = 0x4A,
}

/// <summary>Values of "job-state".</summary>
public enum IppJobState
{
    Pending = 3,
    PendingHeld = 4,
    Processing = 5,
    ProcessingStopped = 6,
    Canceled = 7,
    Aborted = 8,
    Completed = 9,
}

/// <summary>Values of "printer-state".</summary>
public enum IppPrinterState
{
    Idle = 3,
    Processing = 4,
    Stopped = 5,
}

/// <summary>Values of "print-quality".</summary>
public enum IppQuality
{
    Draft = 3,
    Normal = 4,
    High = 5,
}

/// <summary>Values of "orientation-requested".</summary>
public enum IppOrientation
{
    Portrait = 3,
    Landscape = 4,
    ReverseLandscape = 5,
    ReversePortrait = 6,
}
