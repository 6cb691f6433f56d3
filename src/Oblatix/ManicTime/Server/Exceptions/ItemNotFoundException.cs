/*
 * An exception that carries only a message, for an item that was not found.
 */
namespace Oblatix.ManicTime.Server.Exceptions;

public class ItemNotFoundException(string message) : Exception(message);
