namespace HotChocolate.Transport.Formatters;

/// <summary>
/// Creates the exceptions that the writers throw, so the throwing methods stay small.
/// </summary>
internal static class ThrowHelper
{
    public static ArgumentOutOfRangeException ChunkedPipeBufferWriter_AdvanceNegative(int bytes)
    {
        return new ArgumentOutOfRangeException(
            nameof(bytes),
            bytes,
            "Cannot advance by a negative number of bytes.");
    }

    public static ArgumentOutOfRangeException ChunkedPipeBufferWriter_AdvancePastBuffer()
    {
        return new ArgumentOutOfRangeException(
            "bytes",
            "Cannot advance past the end of the buffer.");
    }
}
