/*
 * An exception type for update failures, with an optional inner cause.
 */
namespace Companion.Launcher.Updates;

public sealed class UpdateException : Exception
{
    public UpdateException(string message, Exception? inner = null) : base(message, inner) { }
}
