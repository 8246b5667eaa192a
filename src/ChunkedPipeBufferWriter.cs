using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipelines;

namespace HotChocolate.Transport.Formatters;

/// <summary>
/// A buffer writer that writes to an internal buffer and copies to a <see cref="PipeWriter"/>
/// when the buffer fills up or <see cref="FlushAsync"/> is called.
/// </summary>
/// <remarks>
/// The first call to <see cref="GetSpan"/> or <see cref="GetMemory"/> rents a 64KB chunk from the shared array pool.
/// Subsequent calls fill that chunk. When a request exceeds remaining capacity, the content written so far
/// is copied to the pipe, and the same chunk is reused. Requests of at least
/// <see cref="DirectWriteThreshold"/> bytes are served directly by the pipe writer.
/// </remarks>
internal sealed class ChunkedPipeBufferWriter : PipeWriter, IDisposable
{
    private const int ChunkSize = 1024 * 64;

    [ThreadStatic]
    private static ChunkedPipeBufferWriter? s_cached;

    /// <summary>
    /// Requests at or above this threshold bypass the internal buffer and go directly to the
    /// pipe writer, avoiding an unnecessary copy for large payloads.
    /// </summary>
    internal const int DirectWriteThreshold = 2048;

    /// <summary>
    /// The cap applied to the progressive pipeSizeHint, bounding how large the PipeWriter's
    /// internal scratch buffer can grow.
    /// </summary>
    internal const int MaxPipeSizeHint = 16384;

    private PipeWriter? _pipe;
    private byte[] _buffer = [];
    private int _position;
    private bool _writeToPipe;
    private bool _rented;
    private long _unflushedBytes;
    private int _pipeSpanLength;
    private bool _pipeSpanFilled;
    private bool _growPipeSpans;

    private ChunkedPipeBufferWriter()
    {
    }

    public static ChunkedPipeBufferWriter Rent(
        PipeWriter pipe,
        bool growPipeSpans)
    {
        // Taking the cached instance clears the slot, so one writer is never handed out twice on
        // the same thread.
        var writer = s_cached ?? new ChunkedPipeBufferWriter();

        s_cached = null;
        writer._pipe = pipe;
        writer._growPipeSpans = growPipeSpans;
        writer._rented = true;

        return writer;
    }

    internal bool HasBuffer => _buffer.Length != 0;

    public override void Advance(int bytes)
    {
        // Only the single Advance that follows a direct GetSpan or GetMemory goes to the pipe; the
        // flag is cleared before advancing so later Advance calls target the buffer.
        if (_writeToPipe)
        {
            _writeToPipe = false;
            _pipe!.Advance(bytes);
            _unflushedBytes += bytes;
            // A pipe span counts as filled when the caller left less than DirectWriteThreshold
            // bytes unused; only then does the next direct request ask for a larger block.
            // Example: a 4096-byte span advanced by 3000 leaves 1096, so it is filled.
            _pipeSpanFilled = _pipeSpanLength - bytes < DirectWriteThreshold;
            return;
        }

        // The unsigned compare also rejects negative counts, because they wrap to large values.
        if ((uint)bytes > (uint)(_buffer.Length - _position))
        {
            ThrowAdvanceOutOfRange(bytes);
        }

        _position += bytes;
    }

    public override Memory<byte> GetMemory(int sizeHint = 0)
    {
        if (EnsureCapacity(sizeHint))
        {
            return _buffer.AsMemory(_position);
        }

        var memory = _pipe!.GetMemory(GetPipeSizeHint(sizeHint));
        _pipeSpanLength = memory.Length;
        return memory;
    }

    public override Span<byte> GetSpan(int sizeHint = 0)
    {
        if (EnsureCapacity(sizeHint))
        {
            return _buffer.AsSpan(_position);
        }

        var span = _pipe!.GetSpan(GetPipeSizeHint(sizeHint));
        _pipeSpanLength = span.Length;
        return span;
    }

    public override ValueTask<FlushResult> FlushAsync(
        CancellationToken cancellationToken = default)
    {
        CopyToPipe();
        ReleaseBuffer();
        ResetPipeSizeHint();
        return _pipe!.FlushAsync(cancellationToken);
    }

    public override void CancelPendingFlush()
    {
        _pipe!.CancelPendingFlush();
    }

    public override void Complete(Exception? exception = null)
    {
        // On a faulted completion the buffered bytes are dropped rather than written.
        if (exception is null)
        {
            CopyToPipe();
        }

        ReleaseBuffer();
        ResetPipeSizeHint();
        _pipe!.Complete(exception);
    }

    public void Discard()
    {
        _writeToPipe = false;
        ReleaseBuffer();
    }

    private void CopyToPipe()
    {
        if (_position > 0)
        {
            _pipe!.Write(_buffer.AsSpan(0, _position));
            _unflushedBytes += _position;
            _pipeSpanFilled = false;
            _position = 0;
        }
    }

    private void ReleaseBuffer()
    {
        if (_buffer.Length != 0)
        {
            ArrayPool<byte>.Shared.Return(_buffer);
            _buffer = [];
            _position = 0;
        }
    }

    private int GetPipeSizeHint(int sizeHint)
    {
        if (!_growPipeSpans || !_pipeSpanFilled)
        {
            return sizeHint;
        }

        // Grows the hint with the bytes written since the last flush, capped at MaxPipeSizeHint.
        // Example: 40000 unflushed bytes and a sizeHint of 2048 give 16384.
        var hint = (int)Math.Min(_unflushedBytes, MaxPipeSizeHint);
        return Math.Max(sizeHint, hint);
    }

    private void ResetPipeSizeHint()
    {
        _unflushedBytes = 0;
        _pipeSpanFilled = false;
    }

    private bool EnsureCapacity(int sizeHint)
    {
        // Cleared on every request so a pipe span that is never advanced does not redirect a later
        // Advance.
        _writeToPipe = false;

        // Large requests are served by the pipe, so buffered bytes must be copied first to keep
        // the output in write order.
        if (sizeHint >= DirectWriteThreshold)
        {
            CopyToPipe();
            _writeToPipe = true;
            return false;
        }

        if (sizeHint < 1)
        {
            sizeHint = 1;
        }

        if (_buffer.Length == 0)
        {
            _buffer = ArrayPool<byte>.Shared.Rent(ChunkSize);
        }
        else if (_buffer.Length - _position < sizeHint)
        {
            // Copying resets the position to zero, so the whole 64KB chunk is free again for any
            // request below the threshold.
            CopyToPipe();
        }

        return true;
    }

    [DoesNotReturn]
    private static void ThrowAdvanceOutOfRange(int bytes)
    {
        if (bytes < 0)
        {
            throw ThrowHelper.ChunkedPipeBufferWriter_AdvanceNegative(bytes);
        }

        throw ThrowHelper.ChunkedPipeBufferWriter_AdvancePastBuffer();
    }

    public void Dispose()
    {
        // Makes a repeated Dispose a no-op, so the buffer is not returned to the pool twice.
        if (!_rented)
        {
            return;
        }

        ReleaseBuffer();
        ResetPipeSizeHint();
        _pipe = null;
        _writeToPipe = false;
        _growPipeSpans = false;
        _rented = false;

        // Only the first writer disposed on a thread is cached; a second one is left for the
        // garbage collector.
        s_cached ??= this;
    }
}
