/*
 * Exercises ChunkedPipeBufferWriter against real pipes. Small writes stay in the writer's chunk
 * until a flush, and large requests go straight to the pipe behind the already-buffered bytes.
 * Completion, discarding, cancellation, argument checks and pooling through Rent and Dispose are
 * also covered. RecordingPipeWriter sits between the writer and a pipe where a test must see which
 * size hints and byte counts reach the pipe.
 */
using System.IO.Pipelines;
using System.Text;
using HotChocolate.Transport.Formatters;
using Xunit;

namespace BackEnd.Tests;

public class ChunkedPipeBufferWriterTests
{
    private const int Threshold = ChunkedPipeBufferWriter.DirectWriteThreshold;

    [Fact]
    public async Task SmallWrites_StayInTheChunk_UntilFlush()
    {
        var pipe = new Pipe();
        using var writer = ChunkedPipeBufferWriter.Rent(pipe.Writer, false);

        Write(writer, "ab");
        "cd"u8.CopyTo(writer.GetMemory(2).Span);
        writer.Advance(2);
        // Nothing has reached the pipe yet, so both writes are still held in the chunk.
        Assert.Equal(0, pipe.Writer.UnflushedBytes);

        await writer.FlushAsync();
        Assert.False(writer.HasBuffer);
        Assert.Equal("abcd", Read(pipe));
    }

    [Fact]
    public async Task LargeRequest_IsServedByThePipe_AfterTheBufferedBytes()
    {
        var pipe = new Pipe();
        using var writer = ChunkedPipeBufferWriter.Rent(pipe.Writer, false);

        Write(writer, "ab");
        // Asking for Threshold bytes bypasses the chunk, so the buffered "ab" is copied into the
        // pipe first and "cd" follows it directly.
        Write(writer, "cd", Threshold);
        Assert.Equal(4, pipe.Writer.UnflushedBytes);
        // A small write goes back into the chunk, and the flush still keeps the order ab, cd, ef.
        Write(writer, "ef");

        await writer.FlushAsync();
        Assert.Equal("abcdef", Read(pipe));
    }

    [Fact]
    public async Task SmallRequest_ThatDoesNotFit_CopiesTheChunkAndReusesIt()
    {
        // With a pause threshold of 0 the pipe never applies backpressure, so flushes don't wait
        // for a reader.
        var pipe = new Pipe(new PipeOptions(pauseWriterThreshold: 0));
        using var writer = ChunkedPipeBufferWriter.Rent(pipe.Writer, false);

        var first = writer.GetMemory(1);
        first.Span.Fill((byte)'a');
        // Leaves 10 free bytes in the chunk, so the request for 20 below cannot fit.
        writer.Advance(first.Length - 10);
        var second = writer.GetMemory(20);
        Assert.Equal(first.Length - 10, pipe.Writer.UnflushedBytes);
        // Span equality compares start and length, so this proves the same chunk was emptied and
        // handed out again after its bytes moved to the pipe.
        Assert.True(first.Span == second.Span);

        Write(writer, "b");
        await writer.FlushAsync();
        Assert.Equal(new string('a', first.Length - 10) + "b", Read(pipe));
    }

    [Theory]
    [InlineData(true, new[] { 2048, 4096, 8192, 16384, 16384, 20000, 2048, 2048, 0, 2048 })]
    [InlineData(false, new[] { 2048, 2048, 2048, 2048, 2048, 20000, 2048, 2048, 0, 2048 })]
    public async Task DirectRequests_GrowTheHint_OnlyAfterFilledSpans(bool growPipeSpans, int[] expected)
    {
        var pipe = new Pipe(new PipeOptions(pauseWriterThreshold: 0));
        var recorder = new RecordingPipeWriter(pipe.Writer);
        using var writer = ChunkedPipeBufferWriter.Rent(recorder, growPipeSpans);

        // Asks for a span, then advances by its length minus unused, so unused 0 marks a span that
        // was filled completely.
        void WriteDirect(int sizeHint, int unused)
        {
            writer.Advance(writer.GetSpan(sizeHint).Length - unused);
        }

        for (var i = 0; i < 5; i++)
        {
            WriteDirect(Threshold, 0);
        }

        WriteDirect(20000, 10000);
        WriteDirect(Threshold, 0);
        await writer.FlushAsync();
        WriteDirect(Threshold, 0);
        Write(writer, "x");
        WriteDirect(Threshold, 0);
        Assert.Equal(expected, recorder.SizeHints);
    }

    [Fact]
    public async Task Complete_WritesTheBufferedBytes_UnlessFaulted()
    {
        var pipe = new Pipe();
        using (var writer = ChunkedPipeBufferWriter.Rent(pipe.Writer, false))
        {
            Write(writer, "abc");
            // Complete on a clean writer still pushes the buffered "abc" into the pipe before
            // completing it.
            writer.Complete();
        }

        var result = await pipe.Reader.ReadAsync();
        Assert.True(result.IsCompleted);
        Assert.Equal("abc", Encoding.UTF8.GetString(result.Buffer));

        var faultedPipe = new Pipe();
        var recorder = new RecordingPipeWriter(faultedPipe.Writer);
        var error = new InvalidOperationException();
        using (var writer = ChunkedPipeBufferWriter.Rent(recorder, false))
        {
            Write(writer, "abc");
            writer.Complete(error);
        }

        // Completing with an error writes none of the buffered bytes, and the reader then throws
        // that same exception.
        Assert.Equal(0, recorder.WrittenBytes);
        Assert.Same(error, await Assert.ThrowsAsync<InvalidOperationException>(
            async () => await faultedPipe.Reader.ReadAsync()));
    }

    [Fact]
    public async Task Discard_DropsTheBufferedBytes()
    {
        var pipe = new Pipe();
        using var writer = ChunkedPipeBufferWriter.Rent(pipe.Writer, false);

        Write(writer, "ab");
        // The "ab" held in the chunk is dropped, so only the later write gets flushed.
        writer.Discard();
        Write(writer, "cd");

        await writer.FlushAsync();
        Assert.Equal("cd", Read(pipe));
    }

    [Fact]
    public async Task CancelPendingFlush_CancelsThePipesFlush()
    {
        var pipe = new Pipe();
        using var writer = ChunkedPipeBufferWriter.Rent(pipe.Writer, false);

        writer.CancelPendingFlush();
        Assert.True((await writer.FlushAsync()).IsCanceled);
    }

    [Fact]
    public async Task Advance_OutOfRange_Throws_AndKeepsTheBufferedBytes()
    {
        var pipe = new Pipe();
        using var writer = ChunkedPipeBufferWriter.Rent(pipe.Writer, false);

        Write(writer, "abc");
        var negative = Assert.Throws<ArgumentOutOfRangeException>(() => writer.Advance(-1));
        // A negative count reports its value, while a count past the span's end reports none, and
        // neither call loses "abc".
        Assert.Equal(-1, negative.ActualValue);
        var pastEnd = Assert.Throws<ArgumentOutOfRangeException>(() => writer.Advance(writer.GetSpan().Length + 1));
        Assert.Null(pastEnd.ActualValue);

        await writer.FlushAsync();
        Assert.Equal("abc", Read(pipe));
    }

    [Fact]
    public void Rent_HandsOutADisposedWriterAgain_ButNeverARentedOne()
    {
        var pipe = new Pipe();
        var first = ChunkedPipeBufferWriter.Rent(pipe.Writer, false);
        var second = ChunkedPipeBufferWriter.Rent(pipe.Writer, false);
        Assert.NotSame(first, second);

        first.Dispose();
        second.Dispose();
        // After both are disposed, the next Rent hands back the first writer.
        Assert.Same(first, ChunkedPipeBufferWriter.Rent(pipe.Writer, false));

        // A second Dispose must not put the writer back into the emptied cache.
        second.Dispose();
        var third = ChunkedPipeBufferWriter.Rent(pipe.Writer, false);
        // The third writer is a new instance, because the second Dispose did not add second back.
        Assert.NotSame(first, third);
        Assert.NotSame(second, third);
    }

    private static void Write(PipeWriter writer, string text, int sizeHint = 0)
    {
        // Requests at least text.Length bytes, which equals the UTF-8 size only for the ASCII text
        // these tests use.
        writer.Advance(Encoding.UTF8.GetBytes(text, writer.GetSpan(Math.Max(sizeHint, text.Length))));
    }

    private static string Read(Pipe pipe)
    {
        // The data must already be readable without waiting, so this also checks that the flush
        // actually happened.
        Assert.True(pipe.Reader.TryRead(out var result));
        var text = Encoding.UTF8.GetString(result.Buffer);
        // Consumes everything read, so a later Read starts with new data.
        pipe.Reader.AdvanceTo(result.Buffer.End);
        return text;
    }

    /// <summary>
    /// Passes everything on to a real pipe writer, recording the size hints asked for and the
    /// bytes advanced.
    /// </summary>
    private sealed class RecordingPipeWriter(PipeWriter inner) : PipeWriter
    {
        /// <summary>
        /// Holds hints from both GetMemory and GetSpan in call order, matching the expected arrays
        /// in DirectRequests_GrowTheHint_OnlyAfterFilledSpans.
        /// </summary>
        public List<int> SizeHints { get; } = [];

        public long WrittenBytes { get; private set; }

        public override void Advance(int bytes)
        {
            // Adds up every Advance, so it stays 0 when no bytes were passed on to the pipe.
            WrittenBytes += bytes;
            inner.Advance(bytes);
        }

        public override Memory<byte> GetMemory(int sizeHint = 0)
        {
            SizeHints.Add(sizeHint);
            return inner.GetMemory(sizeHint);
        }

        public override Span<byte> GetSpan(int sizeHint = 0)
        {
            SizeHints.Add(sizeHint);
            return inner.GetSpan(sizeHint);
        }

        public override ValueTask<FlushResult> FlushAsync(CancellationToken cancellationToken = default)
        {
            return inner.FlushAsync(cancellationToken);
        }

        public override void CancelPendingFlush()
        {
            inner.CancelPendingFlush();
        }

        public override void Complete(Exception? exception = null)
        {
            inner.Complete(exception);
        }
    }
}
