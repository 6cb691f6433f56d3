/*
 * Exceptions for a missing item and a rejected operation.
 */
namespace Oblatix.ManicTime.Server;

public class NotFoundException(string message) : Exception(message);

public class OperationValidationException(string message) : Exception(message);
