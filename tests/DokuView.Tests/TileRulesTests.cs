/*
 * Checks that TileCanvas rebuilds exactly what TileEncoder encodes from 256×128 frames of 4 bytes
 * per pixel, filled with seeded, repeatable noise. After a keyframe, three frames follow: a
 * changed strip, a 64-pixel shift right and a partial restore. Each of them must cost under a
 * quarter of the keyframe's bytes. The canvas must also throw InvalidDataException on an older
 * packet, a corrupted one or a truncated one.
 */
using DokuView.Services;
using Xunit;

namespace DokuView.Tests;

public class TileRulesTests
{
    const int Width = 256, Height = 128;

    internal static byte[] Noise(int seed, int width = Width, int height = Height)
    {
        var frame = new byte[width * height * 4];
        new Random(seed).NextBytes(frame);
        return frame;
    }

    static byte[] ShiftedRight(byte[] frame, int pixels)
    {
        // Starting from a copy keeps the left columns as they were. With pixels at 64, each row
        // copies 192 pixels (768 bytes) to byte offset 256.
        var shifted = frame.ToArray();
        for (var row = 0; row < Height; row++)
            Buffer.BlockCopy(frame, row * Width * 4, shifted, (row * Width + pixels) * 4, (Width - pixels) * 4);
        return shifted;
    }

    [Fact]
    public void CanvasRebuildsEveryEncodedFrameByteForByte()
    {
        var encoder = new TileEncoder();
        var canvas = new TileCanvas();
        var keyframe = Noise(1);
        var changed = keyframe.ToArray();
        Array.Fill(changed, (byte)7, 0, 64 * 4);
        var moved = ShiftedRight(changed, 64);
        var restored = moved.ToArray();
        Buffer.BlockCopy(keyframe, 0, restored, 0, 64 * 4);
        var sizes = new List<int>();
        foreach (var frame in new[] { keyframe, changed, moved, restored })
        {
            var packets = encoder.Encode(frame, Width, Height);
            sizes.Add(packets.Sum(packet => packet.Length));
            // Apply returns true only for the last packet of a frame, so three packets expect
            // false, false, true.
            Assert.Equal(packets.Select(_ => false).Skip(1).Append(true), packets.Select(canvas.Apply));
            Assert.Equal(frame, canvas.Bytes);
        }
        Assert.All(sizes.Skip(1), size => Assert.True(size < sizes[0] / 4));
    }

    [Fact]
    public void CanvasRefusesSequenceGapsAndTruncatedPackets()
    {
        var encoder = new TileEncoder();
        var first = encoder.Encode(Noise(2), Width, Height).Single();
        encoder.ForceKeyframe = true;
        var second = encoder.Encode(Noise(3), Width, Height).Single();
        var canvas = new TileCanvas();
        Assert.True(canvas.Apply(second));
        Assert.Throws<InvalidDataException>(() => canvas.Apply(first));
        var laterBatch = encoder.Encode(Noise(4), Width, Height).Single();
        laterBatch[17] = 1; laterBatch[19] = 2;
        Assert.Throws<InvalidDataException>(() => canvas.Apply(laterBatch));
        Assert.Throws<InvalidDataException>(() => new TileCanvas().Apply(first[..^10]));
    }
}
