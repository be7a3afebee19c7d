namespace JalreTix;

/// <summary>
/// IPP (Internet Printing Protocol) constants.
/// IPP attributes use a binary data format with start tags defined by
/// "Groups" which define the operation type to an IPP server or how the
/// printer information was defined by the client.
/// </summary>
public static class Ipp
{
    #region operations
    /// <summary>
    /// IPP operation code: Print-Job.
    /// Requests printing of a job after submitting document data; mandatory baseline operation.
    /// </summary>
    public const ushort PrintJob = 0x0002;
    /// <summary>
    /// IPP operation code: Validate-Job.
    /// Asks the printer to validate job parameters without actually printing the job.
    /// </summary>
    public const ushort ValidateJob = 0x0004;
    /// <summary>
    /// IPP operation code: Create-Job.
    /// Creates a new, empty job object on the printer for later document submission.
    /// </summary>
    public const ushort CreateJob = 0x0005;
    /// <summary>
    /// IPP operation code: Send-Document.
    /// Sends a document file to an existing job created with Create-Job.
    /// </summary>
    public const ushort SendDocument = 0x0006;
    /// <summary>
    /// IPP operation code: Cancel-Job.
    /// Cancels and removes a job from the printer queue.
    /// </summary>
    public const ushort CancelJob = 0x0008;
    /// <summary>
    /// IPP operation code: Get-Job-Attributes.
    /// Retrieves attribute information for a single job.
    /// </summary>
    public const ushort GetJobAttributes = 0x0009;
    /// <summary>
    /// IPP operation code: Get-Jobs.
    /// Returns attributes for all jobs known to the printer.
    /// </summary>
    public const ushort GetJobs = 0x000A;
    /// <summary>
    /// IPP operation code: Get-Printer-Attributes.
    /// Retrieves printer capabilities and status information.
    /// </summary>
    public const ushort GetPrinterAttributes = 0x000B;
    #endregion

    #region StatusCodes
    /// <summary>
    /// Successful operation
    /// </summary>
    public const ushort StatusOk = 0x0000;
    /// <summary>
    /// Resource not found
    /// </summary>
    public const ushort StatusNotFound = 0x0406;
    /// <summary>
    /// client is authenticated but not authorized to perform this operation
    /// </summary>
    public const ushort StatusForbidden = 0x0401;
    /// <summary>
    /// Bad or malformed Request
    /// </summary>
    public const ushort StatusBadRequest = 0x0400;
    /// <summary>
    /// Internal Server Error
    /// </summary>
    public const ushort StatusInternalError = 0x0500;
    /// <summary>
    /// Operation not supported
    /// </summary>
    public const ushort StatusOperationNotSupported = 0x0501;
    #endregion

    /// <summary>
    /// delimiter tag for operation attributes
    /// </summary>
    public const byte OperationGroup = 0x01;
    /// <summary>
    /// delimiter tag for job attributes
    /// </summary>
    public const byte JobGroup = 0x02;
    /// <summary>
    /// delimiter tag indicating end of attributes
    /// </summary>
    public const byte EndOfAttributes = 0x03;
    /// <summary>
    /// delimiter tag for printer attributes
    /// </summary>
    public const byte PrinterGroup = 0x04;
}
