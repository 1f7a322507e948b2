/*
 * Adds ReadAllBytes to Stream, returning the stream's content as a new byte array.
 */
using System;
using System.Collections.Generic;
using System.IO;

public static class StreamExtensions
{
    public static byte[] ReadAllBytes(this Stream instream)
    {
        // MemoryStream.ToArray copies the whole buffer regardless of Position, while the CopyTo
        // path below reads only from the current position onward.
        if (instream is MemoryStream)
            return ((MemoryStream)instream).ToArray();

        using (var memoryStream = new MemoryStream())
        {
            instream.CopyTo(memoryStream);
            return memoryStream.ToArray();
        }
    }
}
