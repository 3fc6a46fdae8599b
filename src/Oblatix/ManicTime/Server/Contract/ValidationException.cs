/*
 * An exception that carries only a message, used to report validation failures.
 */
namespace Oblatix.ManicTime.Server.Contract;

public class ValidationException : Exception
{
    public ValidationException(string message) : base(message)
    {
    }
}
