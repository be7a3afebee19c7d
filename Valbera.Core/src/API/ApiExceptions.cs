namespace Valbera.API.Exceptions;

// What the conversion service refuses with; the desktop app's job runner shows a message for each.

public class InsufficientConversionMinutesException(string message = null) : Exception(message);

public class InvalidActivationException(string message = null) : Exception(message);

public class MaxHourlyCloudRequestsExceededException(string message = null) : Exception(message);

public class MaxDailyCloudRequestsExceededException(string message = null) : Exception(message);

public class MaxMonthlyCloudRequestsExceededException(string message = null) : Exception(message);
