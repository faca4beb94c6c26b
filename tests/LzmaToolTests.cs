/*
 * Round-trips repeated text through LzmaTool as byte arrays, as slices of a larger array and as
 * files. It checks that short, corrupt or missing input yields null or false rather than an
 * exception.
 */
using System;
using System.IO;
using System.Text;
using Swift.Lib;
using Xunit;

public class LzmaToolTests
{
    static byte[] data = Encoding.UTF8.GetBytes(string.Concat(System.Linq.Enumerable.Repeat("lzma round trip, ", 200)));

    [Fact]
    public void RoundTripsBytes()
    {
        byte[] packed = LzmaTool.CompressBytes(data);
        // Placing the packed bytes at offset 3 of a larger buffer exercises the offset-and-length
        // overload.
        byte[] framed = new byte[packed.Length + 3];
        Array.Copy(packed, 0, framed, 3, packed.Length);

        Assert.True(packed.Length < data.Length);
        Assert.Equal(data, LzmaTool.UncompressBytes(packed));
        Assert.Equal(data, LzmaTool.UncompressBytes(framed, 3, packed.Length));
        // The fourth argument reserves that many zeroed bytes ahead of the decoded data: 4 zeros,
        // then the text.
        byte[] withHead = LzmaTool.UncompressBytes(framed, 3, packed.Length, 4);
        Assert.Equal(new byte[4], withHead[..4]);
        Assert.Equal(data, withHead[4..]);
    }

    [Fact]
    public void RoundTripsFiles()
    {
        string src = Path.GetTempFileName();
        string packed = src + ".lzma";
        string back = src + ".back";
        File.WriteAllBytes(src, data);

        Assert.True(LzmaTool.CompressFile(src, packed));
        Assert.True(LzmaTool.UncompressFile(packed, back));
        Assert.Equal(data, File.ReadAllBytes(back));
        Assert.True(LzmaTool.SafeCompressFile(src, packed));
        Assert.True(LzmaTool.SafeUncompressFile(packed, back));
        Assert.Equal(data, File.ReadAllBytes(back));
        // The safe variants leave no .tmp file beside the target once done.
        Assert.False(File.Exists(back + ".tmp"));

        foreach (string f in new[] { src, packed, back })
            File.Delete(f);
    }

    [Fact]
    public void ShortOrCorruptInputAndMissingFilesFail()
    {
        byte[] corrupt = LzmaTool.CompressBytes(data);
        corrupt[0] = 0xFF;

        // Twelve zero bytes, whole or as a slice, are expected to decode to null.
        Assert.Null(LzmaTool.UncompressBytes(new byte[12]));
        Assert.Null(LzmaTool.UncompressBytes(new byte[20], 10, 12));
        Assert.Null(LzmaTool.UncompressBytes(corrupt));
        Assert.Null(LzmaTool.UncompressBytes(corrupt, 0, corrupt.Length));
        Assert.Null(LzmaTool.UncompressBytes(corrupt, 0, corrupt.Length, 2));
        // Missing source files return false instead of throwing.
        Assert.False(LzmaTool.CompressFile("/nonexistent/src", Path.GetTempFileName()));
        Assert.False(LzmaTool.SafeUncompressFile("/nonexistent/src", Path.GetTempFileName()));
    }
}
