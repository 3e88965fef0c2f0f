/*
 * Exception type that only passes a message to the base Exception.
 */
namespace TordaRen.ProcessCommunication.Common.Exceptions;

public class PipeMisconfiguredException(string message)
    : Exception(message)
{
}
