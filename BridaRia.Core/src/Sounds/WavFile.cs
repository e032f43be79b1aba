namespace BridaRia.Core.Sounds;

// How long a WAV clip lasts. It is read from the file's own header (RIFF/WAVE
// fmt + data) rather than assumed.
public static class WavFile
{
    private const int TagLength = 4;
    private const int RiffHeaderLength = 12; // "RIFF" + size + "WAVE"
    private const int ChunkHeaderLength = 8; // tag + size
    private const int FormatBytesBeforeByteRate = 8; // format code + channels + sample rate

    public static TimeSpan? Duration(string path)
    {
        // A header cut short throws EndOfStreamException, an IOException, so it also yields null;
        // other exceptions propagate.
        try
        {
            using var stream = File.OpenRead(path);
            using var reader = new BinaryReader(stream);
            return Duration(stream, reader);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    // null when the file is not a readable WAV or carries no data chunk.
    private static TimeSpan? Duration(Stream stream, BinaryReader reader)
    {
        // Needs the whole 12-byte RIFF header before reading anything.
        if (stream.Length < RiffHeaderLength || Tag(reader) != "RIFF") return null;
        reader.ReadUInt32(); // the RIFF size: the file is measured, not trusted
        if (Tag(reader) != "WAVE") return null;

        // fmt must come before data; a data chunk met first yields null.
        uint bytesPerSecond = 0;
        // Stops once fewer than 8 bytes remain for a chunk header.
        while (stream.Position + ChunkHeaderLength <= stream.Length)
        {
            var tag = Tag(reader);
            var size = reader.ReadUInt32();
            // Chunks pad to an even boundary. A data chunk may run past the end
            // of a truncated file, so its length is clamped.
            var next = stream.Position + size + size % 2;

            if (tag == "data")
            {
                // Example: 1,000,000 bytes at 176,400 bytes per second last about 5.67 s.
                var audio = Math.Min(size, stream.Length - stream.Position);
                return bytesPerSecond == 0
                    ? null
                    : TimeSpan.FromSeconds((double)audio / bytesPerSecond);
            }

            if (tag == "fmt ")
            {
                // Format code (2 bytes), channels (2) and sample rate (4) precede the byte rate.
                reader.ReadBytes(FormatBytesBeforeByteRate);
                bytesPerSecond = reader.ReadUInt32();
            }

            // next is measured from after the size field, so odd sizes skip their pad byte; a
            // position past the end ends the loop.
            stream.Position = next;
        }
        return null;
    }

    /// <summary>
    /// Near the end ReadBytes may return fewer than 4 bytes; that string matches no tag.
    /// </summary>
    private static string Tag(BinaryReader reader) =>
        System.Text.Encoding.ASCII.GetString(reader.ReadBytes(TagLength));
}
