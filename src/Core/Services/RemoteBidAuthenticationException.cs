namespace JalroRex.Core.Services;

/// <summary>
/// Indicates that an authenticated remote bid request was rejected.
/// </summary>
public sealed class RemoteBidAuthenticationException : InvalidOperationException
{
    /// <summary>
    /// Initializes the exception with a user-displayable message.
    /// </summary>
    /// <param name="message">The message describing the failure.</param>
    public RemoteBidAuthenticationException(string message)
        : base(message)
    {
    }
}
