/*
 * Writes each command-line argument as a UTF-8 line into a pooled chunked writer over an in-memory
 * pipe, then flushes, completes and disposes it before echoing the pipe's contents.
 */
using System.IO.Pipelines;
using System.Text;
using HotChocolate.Transport.Formatters;

var pipe = new Pipe();
var writer = ChunkedPipeBufferWriter.Rent(pipe.Writer, growPipeSpans: true);

foreach (var argument in args)
{
    var line = argument + "\n";
    var span = writer.GetSpan(Encoding.UTF8.GetByteCount(line));
    writer.Advance(Encoding.UTF8.GetBytes(line, span));
}

await writer.FlushAsync();
writer.Complete();
writer.Dispose();

var stream = pipe.Reader.AsStream();
Console.Write(await new StreamReader(stream, Encoding.UTF8).ReadToEndAsync());
