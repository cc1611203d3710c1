/*
 * Carries a live screen as H.264 from a "host" to a "guest" through an ffmpeg child process, with
 * every chunk encrypted by the crypto session and moved by the caller's push and poll delegates.
 * In the RTP path, the host's ffmpeg encodes to RTP on a loopback UDP port, and the host packs the
 * received datagrams into length-prefixed batches. In the direct path, the host's ffmpeg writes a
 * raw H.264 byte stream to stdout, fed either by native macOS captures pumped into stdin or by a
 * synthetic test source. The guest polls and decrypts these chunks and either replays the
 * datagrams to a loopback port named in an SDP file or writes the stream into a decoder's stdin.
 * Either way it hands fixed-size BGRA frames to the frame callback. The two wire formats differ,
 * so the guest's path has to match what the host sends. RunAsync runs once and always ends by
 * disposing, which kills ffmpeg, closes the socket and deletes the temp directory.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace DokuView.Services;

/// <summary>
/// FFmpeg H.264 transport.
/// </summary>
public sealed partial class H264RelayTransport : IAsyncDisposable
{
    /// <summary>
    /// Every encoder and decoder scales to this size, so a decoded BGRA frame is always 1280 × 720
    /// × 4 = 3,686,400 bytes, whatever the captured screen size.
    /// </summary>
    public const int FrameWidth = 1280;
    public const int FrameHeight = 720;
    /// <summary>
    /// Sets the capture rate, the macOS pump period (1/20 s = 50 ms) and the GOP length, so "-g 20"
    /// gives one keyframe per second.
    /// </summary>
    public const int FrameRate = 20;
    /// <summary>
    /// Has to agree between the encoder's "-payload_type" argument and the m= and a= lines of the
    /// receiver SDP, or the decoder cannot map incoming RTP packets to H.264.
    /// </summary>
    private const int PayloadType = 102;
    private const uint SenderSsrc = 0x44564D32;
    /// <summary>
    /// After the first datagram of a batch arrives, the host keeps collecting further datagrams for
    /// at most this many milliseconds before pushing.
    /// </summary>
    private const int BatchWindowMs = 40;
    /// <summary>
    /// Soft size limit for one batch; collection stops once a batch comes within 2048 bytes of it.
    /// </summary>
    private const int MaxBatchBytes = 192 * 1024;
    /// <summary>
    /// Either "host" or "guest"; the constructor rejects any other value.
    /// </summary>
    private readonly string _role;
    private readonly CryptoSession _crypto;
    private readonly Func<byte[], CancellationToken, Task> _pushMedia;
    /// <summary>
    /// Takes the highest sequence seen so far and returns null or a new sequence with a list of
    /// encrypted chunks.
    /// </summary>
    private readonly Func<int, CancellationToken, Task<(int Sequence, IReadOnlyList<byte[]> Frames)?>> _pollMedia;
    /// <summary>
    /// Receives each decoded BGRA frame; ReadFramesAsync passes the same array every time and
    /// overwrites it after the callback's task completes.
    /// </summary>
    private readonly Func<byte[], CancellationToken, Task> _onFrame;
    /// <summary>
    /// Read only by the Windows gdigrab capture arguments.
    /// </summary>
    private readonly CaptureArea _captureArea;
    private readonly MediaTestOptions? _testOptions;
    /// <summary>
    /// The running ffmpeg; the macOS host replaces it on each encoder attempt, and StopFfmpegAsync
    /// kills and clears it.
    /// </summary>
    private Process? _ffmpeg;
    private UdpClient? _socket;
    private string? _tempDirectory;
    private bool _disposed;
    /// <summary>
    /// Rolling tail of ffmpeg stderr, written by the background reader in StartProcess and read by
    /// FfmpegFailure, so each access takes a lock on it.
    /// </summary>
    private readonly StringBuilder _ffmpegLog = new();

    public H264RelayTransport(
        string role,
        CryptoSession crypto,
        Func<byte[], CancellationToken, Task> pushMedia,
        Func<int, CancellationToken, Task<(int Sequence, IReadOnlyList<byte[]> Frames)?>> pollMedia,
        Func<byte[], CancellationToken, Task> onFrame,
        CaptureArea? captureArea = null,
        MediaTestOptions? testOptions = null)
    {
        if (role is not ("host" or "guest"))
            throw new ArgumentOutOfRangeException(nameof(role));
        _role = role;
        _crypto = crypto;
        _pushMedia = pushMedia;
        _pollMedia = pollMedia;
        _onFrame = onFrame;
        // With no capture area given, the capture region defaults to a 1280×720 rectangle at the
        // origin.
        _captureArea = captureArea ?? new CaptureArea(0, 0, FrameWidth, FrameHeight);
        _testOptions = testOptions;
    }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(H264RelayTransport));
        // A fresh GUID-named directory per run; only the RTP guest writes into it (the SDP file),
        // and DisposeAsync deletes it.
        _tempDirectory = Path.Combine(Path.GetTempPath(), $"dokuview-h264-{Guid.NewGuid():N}");
        Directory.CreateDirectory(_tempDirectory);
        // The finally disposes on every exit, including cancellation, so an instance is single-use
        // and a second RunAsync throws ObjectDisposedException.
        try
        {
            // The guest takes the direct stream path under the same conditions the host uses for
            // its direct paths: the DirectStream test flag, or no test options on macOS.
            if (_role == "host")
                await RunHostAsync(cancellationToken);
            else if (_testOptions?.DirectStream == true ||
                     (_testOptions is null && OperatingSystem.IsMacOS()))
                await RunDirectGuestAsync(cancellationToken);
            else
                await RunGuestAsync(cancellationToken);
        }
        finally { await DisposeAsync(); }
    }

    private async Task RunHostAsync(CancellationToken cancellationToken)
    {
        var ffmpeg = _testOptions?.FfmpegPath ?? FfmpegRuntime.Resolve();
        if (_testOptions?.DirectStream == true)
        {
            await RunSyntheticDirectHostAsync(ffmpeg, cancellationToken);
            return;
        }
        if (_testOptions is null && OperatingSystem.IsMacOS())
        {
            await RunMacDirectHostAsync(ffmpeg, cancellationToken);
            return;
        }

        // The socket is bound before ffmpeg starts, so the encoder's first RTP packets already
        // have a receiver.
        var port = FindFreeEvenUdpPort();
        _socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        // A 4 MiB receive buffer absorbs bursts such as keyframes while the relay is encrypting
        // and pushing the previous batch.
        _socket.Client.ReceiveBufferSize = 4 * 1024 * 1024;
        var encoder = EncoderStart(ffmpeg, port, cancellationToken);
        _ffmpeg = StartProcess(encoder);
        // RunContinuationsAsynchronously keeps TrySetResult inside the relay loop from running the
        // waiter's continuation inline on the relay's thread.
        var firstPacket = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var relay = RelayEncoderPacketsAsync(_socket, firstPacket, cancellationToken);
        // Fails fast if no packet arrives within the start timeout; after that the host runs for
        // as long as the relay loop does.
        await WaitForMediaStartAsync(firstPacket.Task, relay, _ffmpeg, cancellationToken);
        await relay;
    }

    private async Task RunMacDirectHostAsync(string ffmpeg, CancellationToken cancellationToken)
    {
        MacScreenCapture.EnsurePermission();
        Exception? nativeFailure = null;
        // The first attempt uses VideoToolbox (false); the second uses libx264 (true) and runs
        // only if the first failed without cancellation.
        foreach (var softwareEncoder in new[] { false, true })
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A per-attempt token lets the finally block stop this attempt's relay, pump and exit
            // wait without cancelling the caller's token.
            using var attemptCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The first frame is captured before ffmpeg launches, so a capture failure throws
            // before any process exists.
            var firstFrame = MacScreenCapture.Capture(FrameWidth, FrameHeight);
            // Clearing the log makes failure messages describe only the current encoder attempt.
            lock (_ffmpegLog) _ffmpegLog.Clear();
            _ffmpeg = StartProcess(MacStreamEncoderStart(ffmpeg, softwareEncoder));
            var firstPacket = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var relay = RelayEncodedStreamAsync(
                _ffmpeg.StandardOutput.BaseStream,
                firstPacket,
                attemptCancellation.Token);
            var pump = PumpMacFramesAsync(
                _ffmpeg.StandardInput.BaseStream,
                cancellationToken: attemptCancellation.Token,
                firstFrame: firstFrame);
            var processExit = _ffmpeg.WaitForExitAsync(attemptCancellation.Token);
            try
            {
                try
                {
                    await WaitForMediaStartAsync(firstPacket.Task, relay, _ffmpeg, cancellationToken);
                    // Once media has started, the end of any of the three tasks ends the attempt.
                    // Awaiting it rethrows its exception; a normal completion is turned into an
                    // error naming which part stopped.
                    var completed = await Task.WhenAny(relay, pump, processExit);
                    await completed;
                    var failure = completed == pump
                        ? "macOS screen capture stopped."
                        : completed == processExit
                            ? $"The macOS H.264 encoder stopped (exit {_ffmpeg.ExitCode})."
                            : "The macOS H.264 packet relay stopped.";
                    throw new InvalidOperationException(FfmpegFailure(failure));
                }
                catch (Exception exception) when (!softwareEncoder && !cancellationToken.IsCancellationRequested)
                {
                    nativeFailure = exception;
                }
            }
            finally
            {
                // Cleanup order: cancel the attempt, close stdin so ffmpeg sees end of input, kill
                // it, then observe the relay and pump tasks so their exceptions are not left
                // unobserved.
                attemptCancellation.Cancel();
                try { _ffmpeg.StandardInput.Close(); } catch { }
                await StopFfmpegAsync();
                try { await relay; } catch { }
                try { await pump; } catch { }
            }
        }

        throw new InvalidOperationException(
            $"macOS H.264 encoding failed with VideoToolbox and libx264. {nativeFailure?.Message} {FfmpegFailure(string.Empty)}".Trim());
    }

    /// <summary>
    /// Test-only host that encodes a lavfi test pattern straight to a raw H.264 stream on stdout,
    /// without screen capture.
    /// </summary>
    private async Task RunSyntheticDirectHostAsync(string ffmpeg, CancellationToken cancellationToken)
    {
        _ffmpeg = StartProcess(SyntheticStreamEncoderStart(ffmpeg));
        var firstPacket = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var relay = RelayEncodedStreamAsync(_ffmpeg.StandardOutput.BaseStream, firstPacket, cancellationToken);
        await WaitForMediaStartAsync(firstPacket.Task, relay, _ffmpeg, cancellationToken);
        await relay;
    }

    private async Task RunDirectGuestAsync(CancellationToken cancellationToken)
    {
        // Decrypted stream chunks go into the decoder's stdin in arrival order, and decoded frames
        // come out of its stdout.
        if (_onFrame == null) throw new InvalidOperationException("H.264 viewer is not initialized.");
        var ffmpeg = _testOptions?.FfmpegPath ?? FfmpegRuntime.Resolve();
        _ffmpeg = StartProcess(StreamDecoderStart(ffmpeg));
        var decoded = ReadFramesAsync(_ffmpeg.StandardOutput.BaseStream, cancellationToken);
        var ingress = RelayEncodedStreamToDecoderAsync(_ffmpeg.StandardInput.BaseStream, cancellationToken);
        var exited = _ffmpeg.WaitForExitAsync(cancellationToken);
        // Whichever of decoding, ingress or process exit finishes first ends the session; awaiting
        // it surfaces its exception, and a normal completion is still reported as a failure.
        var completed = await Task.WhenAny(decoded, ingress, exited);
        await completed;
        var failure = completed == decoded
            ? "The H.264 decoder stopped."
            : completed == exited
                ? $"The H.264 decoder stopped (exit {_ffmpeg.ExitCode})."
                : "The encrypted H.264 stream stopped.";
        throw new InvalidOperationException(FfmpegFailure(failure));
    }

    private async Task RunGuestAsync(CancellationToken cancellationToken)
    {
        if (_onFrame == null || _tempDirectory == null)
            throw new InvalidOperationException("H.264 viewer is not initialized.");
        var ffmpeg = _testOptions?.FfmpegPath ?? FfmpegRuntime.Resolve();
        // The port chosen here is written into the SDP so that the decoder receives on it; the
        // guest socket below only sends to it.
        var localPort = FindFreeEvenUdpPort();
        var sdpPath = Path.Combine(_tempDirectory, "receiver.sdp");
        await File.WriteAllTextAsync(sdpPath, ReceiverSdp(localPort), cancellationToken);
        // Not bound to a fixed port: it replays the host's datagrams to the loopback destination.
        _socket = new UdpClient(AddressFamily.InterNetwork);
        _socket.Client.SendBufferSize = 4 * 1024 * 1024;
        var destination = new IPEndPoint(IPAddress.Loopback, localPort);
        _ffmpeg = StartProcess(DecoderStart(ffmpeg, sdpPath));
        var decoded = ReadFramesAsync(_ffmpeg.StandardOutput.BaseStream, cancellationToken);
        var ingress = RelayDecoderPacketsAsync(_socket, destination, cancellationToken);
        // There is no process-exit watcher here; a dead decoder shows up as ReadFramesAsync
        // hitting end of stream.
        var completed = await Task.WhenAny(decoded, ingress);
        await completed;
        throw new InvalidOperationException(completed == decoded
            ? FfmpegFailure("The H.264 decoder stopped.")
            : "The H.264 relay stopped unexpectedly.");
    }

    /// <summary>
    /// Builds the host ffmpeg command line in order: global flags, input options with "-i", the
    /// scale filter, the codec choice, then the shared rate-control and RTP output options.
    /// </summary>
    private ProcessStartInfo EncoderStart(string ffmpeg, int port, CancellationToken cancellationToken)
    {
        var start = NewProcess(ffmpeg);
        if (_testOptions?.SyntheticCapture == true)
        {
            Add(start,
                "-f", "lavfi", "-re", "-i",
                $"testsrc2=size={FrameWidth}x{FrameHeight}:rate={FrameRate}");
        }
        else if (OperatingSystem.IsWindows())
        {
            // Captures the configured desktop region with the mouse cursor drawn in; the later
            // scale filter maps that region to 1280×720.
            Add(start,
                "-f", "gdigrab",
                "-framerate", FrameRate.ToString(),
                "-draw_mouse", "1",
                "-offset_x", _captureArea.X.ToString(),
                "-offset_y", _captureArea.Y.ToString(),
                "-video_size", $"{_captureArea.Width}x{_captureArea.Height}",
                "-i", "desktop");
        }
        else if (OperatingSystem.IsMacOS())
            throw new InvalidOperationException("macOS capture must use the native raw-frame path.");
        else throw new PlatformNotSupportedException("DokuView H.264 supports Windows and Apple Silicon macOS.");
        Add(start, "-vf", $"scale={FrameWidth}:{FrameHeight}", "-an");
        // Any test options force libx264; otherwise Windows uses the Media Foundation hardware
        // encoder in display-remoting mode.
        if (_testOptions != null)
        {
            Add(start, "-c:v", "libx264", "-preset", "ultrafast", "-tune", "zerolatency");
        }
        else if (OperatingSystem.IsWindows())
        {
            Add(start,
                "-c:v", "h264_mf",
                "-rate_control", "ld_vbr",
                "-scenario", "display_remoting",
                "-hw_encoding", "1");
        }
        else
        {
            Add(start,
                "-c:v", "h264_videotoolbox",
                "-realtime", "1",
                "-allow_sw", "1");
        }
        // Baseline profile with no B-frames and one keyframe every FrameRate frames. pkt_size=1200
        // keeps each RTP datagram at or below 1200 bytes, which the batching margin relies on.
        Add(start,
            "-profile:v", "baseline",
            "-level:v", "3.1",
            "-pix_fmt", "nv12",
            "-b:v", "1400k",
            "-maxrate", "2000k",
            "-bufsize", "350k",
            "-g", FrameRate.ToString(),
            "-keyint_min", FrameRate.ToString(),
            "-bf", "0",
            "-payload_type", PayloadType.ToString(),
            "-ssrc", SenderSsrc.ToString(),
            "-f", "rtp",
            $"rtp://127.0.0.1:{port}?pkt_size=1200");
        return start;
    }

    /// <summary>
    /// Reads raw BGRA frames of exactly FrameWidth×FrameHeight from stdin and writes a raw H.264
    /// elementary stream to stdout for RelayEncodedStreamAsync.
    /// </summary>
    private static ProcessStartInfo MacStreamEncoderStart(string ffmpeg, bool softwareEncoder)
    {
        var start = NewProcess(ffmpeg);
        start.RedirectStandardInput = true;
        Add(start,
            "-f", "rawvideo",
            "-pixel_format", "bgra",
            "-video_size", $"{FrameWidth}x{FrameHeight}",
            "-framerate", FrameRate.ToString(),
            "-i", "pipe:0",
            "-an");
        if (softwareEncoder)
        {
            Add(start,
                "-c:v", "libx264",
                "-preset", "ultrafast",
                "-tune", "zerolatency");
        }
        else
        {
            Add(start,
                "-c:v", "h264_videotoolbox",
                "-realtime", "1",
                "-allow_sw", "1");
        }
        Add(start,
            "-profile:v", "baseline",
            "-level:v", "3.1",
            "-pix_fmt", "nv12",
            "-b:v", "1400k",
            "-maxrate", "2000k",
            "-bufsize", "350k",
            "-g", FrameRate.ToString(),
            "-keyint_min", FrameRate.ToString(),
            "-bf", "0",
            "-f", "h264",
            "pipe:1");
        return start;
    }

    /// <summary>
    /// The same encoder settings as the macOS path, fed by a paced lavfi test pattern instead of
    /// stdin.
    /// </summary>
    private static ProcessStartInfo SyntheticStreamEncoderStart(string ffmpeg)
    {
        var start = NewProcess(ffmpeg);
        Add(start,
            "-f", "lavfi", "-re", "-i",
            $"testsrc2=size={FrameWidth}x{FrameHeight}:rate={FrameRate}",
            "-an",
            "-c:v", "libx264", "-preset", "ultrafast", "-tune", "zerolatency",
            "-profile:v", "baseline", "-level:v", "3.1", "-pix_fmt", "yuv420p",
            "-b:v", "1400k", "-maxrate", "2000k", "-bufsize", "350k",
            "-g", FrameRate.ToString(), "-keyint_min", FrameRate.ToString(), "-bf", "0",
            "-f", "h264", "pipe:1");
        return start;
    }

    /// <summary>
    /// Writes the pre-captured first frame at once, then recaptures into that same buffer on every
    /// 50 ms tick. Each write is awaited before the next capture overwrites the buffer.
    /// </summary>
    private static async Task PumpMacFramesAsync(
        Stream destination,
        byte[] firstFrame,
        CancellationToken cancellationToken)
    {
        await destination.WriteAsync(firstFrame, cancellationToken);
        await destination.FlushAsync(cancellationToken);
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1.0 / FrameRate));
        while (await timer.WaitForNextTickAsync(cancellationToken))
        {
            MacScreenCapture.CaptureInto(firstFrame, FrameWidth, FrameHeight);
            await destination.WriteAsync(firstFrame, cancellationToken);
        }
    }

    /// <summary>
    /// Opens the SDP file, which is why "file" is allowed alongside udp and rtp. Minimal probing
    /// and no buffering keep start-up delay low, and output is 1280×720 raw BGRA on stdout.
    /// </summary>
    private static ProcessStartInfo DecoderStart(string ffmpeg, string sdpPath)
    {
        var start = NewProcess(ffmpeg);
        Add(start,
            "-protocol_whitelist", "file,udp,rtp",
            "-fflags", "nobuffer",
            "-flags", "low_delay",
            "-probesize", "32",
            "-analyzeduration", "0",
            "-i", sdpPath,
            "-an",
            "-vf", $"scale={FrameWidth}:{FrameHeight}",
            "-pix_fmt", "bgra",
            "-f", "rawvideo", "pipe:1");
        return start;
    }

    /// <summary>
    /// A raw H.264 stream carries no timestamps, so +genpts makes ffmpeg generate them; this
    /// decoder probes more input than the RTP decoder does before it starts.
    /// </summary>
    private static ProcessStartInfo StreamDecoderStart(string ffmpeg)
    {
        var start = NewProcess(ffmpeg);
        start.RedirectStandardInput = true;
        Add(start,
            "-fflags", "+genpts",
            "-flags", "low_delay",
            "-probesize", "32768",
            "-analyzeduration", "100000",
            "-f", "h264",
            "-i", "pipe:0",
            "-an",
            "-vf", $"scale={FrameWidth}:{FrameHeight}",
            "-pix_fmt", "bgra",
            "-f", "rawvideo", "pipe:1");
        return start;
    }

    /// <summary>
    /// Chunks are whatever one read returns, up to 64 KiB, and are not aligned to NAL units; the
    /// guest only concatenates them in order. A zero-byte read means ffmpeg closed stdout, which is
    /// treated as a failure.
    /// </summary>
    private async Task RelayEncodedStreamAsync(
        Stream source,
        TaskCompletionSource firstPacket,
        CancellationToken cancellationToken)
    {
        var buffer = new byte[64 * 1024];
        while (!cancellationToken.IsCancellationRequested)
        {
            var count = await source.ReadAsync(buffer, cancellationToken);
            if (count == 0)
                throw new InvalidOperationException(FfmpegFailure("The H.264 encoder stream ended."));
            // The first successful read releases WaitForMediaStartAsync; later calls to
            // TrySetResult do nothing.
            firstPacket.TrySetResult();
            await _pushMedia(_crypto.Encrypt(buffer.AsSpan(0, count)), cancellationToken);
        }
    }

    private async Task RelayEncodedStreamToDecoderAsync(
        Stream destination,
        CancellationToken cancellationToken)
    {
        var sequence = 0;
        while (!cancellationToken.IsCancellationRequested)
        {
            var response = await _pollMedia(sequence, cancellationToken);
            if (response is not { } media) continue;
            // Math.Max keeps the sequence sent to the next poll from moving backwards if a
            // response reports a lower value.
            sequence = Math.Max(sequence, media.Sequence);
            foreach (var encrypted in media.Frames)
            {
                var bytes = _crypto.Decrypt(encrypted);
                await destination.WriteAsync(bytes, cancellationToken);
            }
            await destination.FlushAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Each push holds one encrypted batch of RTP datagrams, each prefixed by its length, collected
    /// from the first datagram until 40 ms pass or the size limit is near.
    /// </summary>
    private async Task RelayEncoderPacketsAsync(
        UdpClient socket,
        TaskCompletionSource firstPacket,
        CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            var first = await socket.ReceiveAsync(cancellationToken);
            firstPacket.TrySetResult();
            using var batch = new MemoryStream(MaxBatchBytes);
            WriteDatagram(batch, first.Buffer);
            var deadline = Stopwatch.StartNew();
            // Example: 1202-byte entries (a 2-byte prefix plus 1200 bytes) are added while the
            // length is under 196,608 − 2,048 = 194,560, so the last one leaves the batch at no
            // more than 195,762 bytes.
            while (batch.Length < MaxBatchBytes - 2048L && deadline.ElapsedMilliseconds < BatchWindowMs)
            {
                // Clamped to at least 1 ms so CancelAfter always gets a positive delay, even when
                // the window has just run out.
                var remaining = Math.Max(
                    1,
                    BatchWindowMs - (int)deadline.ElapsedMilliseconds);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(remaining);
                try
                {
                    var next = await socket.ReceiveAsync(timeout.Token);
                    WriteDatagram(batch, next.Buffer);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    break;
                }
            }
            await _pushMedia(_crypto.Encrypt(batch.ToArray()), cancellationToken);
        }
    }

    /// <summary>
    /// Entry format: a 2-byte big-endian length, then the datagram bytes. A 1200-byte datagram gets
    /// the prefix 0x04 0xB0. The checked cast throws OverflowException for datagrams over 65,535
    /// bytes.
    /// </summary>
    private static void WriteDatagram(Stream batch, byte[] datagram)
    {
        Span<byte> length = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(length, checked((ushort)datagram.Length));
        batch.Write(length);
        batch.Write(datagram);
    }

    /// <summary>
    /// Reverses WriteDatagram: it splits each decrypted batch back into datagrams and sends each to
    /// the decoder's SDP port in the original order.
    /// </summary>
    private async Task RelayDecoderPacketsAsync(
        UdpClient socket,
        IPEndPoint destination,
        CancellationToken cancellationToken)
    {
        var sequence = 0;
        while (!cancellationToken.IsCancellationRequested)
        {
            var response = await _pollMedia(sequence, cancellationToken);
            if (response is not { } media) continue;
            sequence = Math.Max(sequence, media.Sequence);
            foreach (var encrypted in media.Frames)
            {
                var batch = _crypto.Decrypt(encrypted);
                var offset = 0;
                while (offset + 2 <= batch.Length)
                {
                    var length = BinaryPrimitives.ReadUInt16BigEndian(batch.AsSpan(offset, 2));
                    offset += 2;
                    // A zero length, or a length running past the end of the batch, rejects the
                    // whole batch with an exception that ends the guest session.
                    if (length <= 0 || offset + length > batch.Length)
                        throw new InvalidOperationException("Invalid encrypted H.264 packet batch.");
                    await socket.SendAsync(batch.AsMemory(offset, length), destination, cancellationToken);
                    offset += length;
                }
                // A single byte left after the last entry is too short for a prefix and is
                // reported as truncation.
                if (offset != batch.Length)
                    throw new InvalidOperationException("Truncated encrypted H.264 packet batch.");
            }
        }
    }

    /// <summary>
    /// Fills exactly one frame across partial reads before each callback. A stream that ends in the
    /// middle of a frame throws rather than delivering the partial frame.
    /// </summary>
    private async Task ReadFramesAsync(Stream stream, CancellationToken cancellationToken)
    {
        // Always request the encoder/native capture wire format, independent of the remote screen size.
        const int frameByteCount = FrameWidth * FrameHeight * 4;
        var frame = new byte[frameByteCount];
        while (!cancellationToken.IsCancellationRequested)
        {
            var read = 0;
            while (read < frame.Length)
            {
                var count = await stream.ReadAsync(frame.AsMemory(read), cancellationToken);
                if (count == 0)
                    throw new InvalidOperationException(FfmpegFailure("The H.264 decoder stopped."));
                read += count;
            }
            await _onFrame(frame, cancellationToken);
        }
    }

    /// <summary>
    /// Lines are joined with CRLF, and the trailing empty element makes the text end in CRLF. The
    /// profile-level-id matches the baseline profile, level 3.1, that the encoder is asked for.
    /// </summary>
    private static string ReceiverSdp(int port) => string.Join("\r\n",
        "v=0",
        "o=- 0 0 IN IP4 127.0.0.1",
        "s=DokuView",
        "c=IN IP4 127.0.0.1",
        "t=0 0",
        $"m=video {port} RTP/AVP {PayloadType}",
        $"a=rtpmap:{PayloadType} H264/90000",
        $"a=fmtp:{PayloadType} packetization-mode=1;profile-level-id=42e01f;level-asymmetry-allowed=1",
        "a=recvonly",
        "");

    /// <summary>
    /// Stdout and stderr are always redirected; only the two stream-pipe paths also set
    /// RedirectStandardInput.
    /// </summary>
    private static ProcessStartInfo NewProcess(string path) => new(path)
    {
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardError = true,
        RedirectStandardOutput = true,
    };

    /// <summary>
    /// The first call on a start info also prepends -hide_banner and "-loglevel warning", so these
    /// global flags come before every input option and stderr carries only warnings and errors.
    /// </summary>
    private static void Add(ProcessStartInfo start, params string[] arguments)
    {
        if (!start.ArgumentList.Any())
        {
            AddRaw(start, "-hide_banner", "-loglevel", "warning");
        }
        AddRaw(start, arguments);
    }

    private static void AddRaw(ProcessStartInfo start, params string[] arguments)
    {
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
    }

    /// <summary>
    /// A background task drains stderr line by line into the shared log, which also keeps ffmpeg
    /// from stalling on a full stderr pipe. Past 16,000 characters the log is cut to its last
    /// 12,000.
    /// </summary>
    private Process StartProcess(ProcessStartInfo start)
    {
        var process = Process.Start(start) ?? throw new InvalidOperationException("Unable to start the H.264 media engine.");
        _ = Task.Run(async () =>
        {
            while (!process.HasExited)
            {
                var line = await process.StandardError.ReadLineAsync();
                if (line is null) break;
                lock (_ffmpegLog)
                {
                    _ffmpegLog.AppendLine(line);
                    if (_ffmpegLog.Length > 16000)
                        _ffmpegLog.Remove(0, _ffmpegLog.Length - 12000);
                }
            }
        });
        return process;
    }

    /// <summary>
    /// Appends the last four non-empty log lines, joined by " | ", to the message. An empty prefix
    /// yields only the log tail, and Trim drops the leading space.
    /// </summary>
    private string FfmpegFailure(string prefix)
    {
        lock (_ffmpegLog)
        {
            var lines = _ffmpegLog.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).TakeLast(4);
            return (prefix + " " + string.Join(" | ", lines)).Trim();
        }
    }

    /// <summary>
    /// Returns once the first packet arrives. If the relay ends first, awaiting it rethrows its
    /// error. If it ends without error, or 12 seconds pass, the exception reports whether ffmpeg
    /// exited and with what code.
    /// </summary>
    private async Task WaitForMediaStartAsync(
        Task firstPacket,
        Task relay,
        Process process,
        CancellationToken cancellationToken)
    {
        var timeout = Task.Delay(TimeSpan.FromSeconds(12), cancellationToken);
        var completed = await Task.WhenAny(firstPacket, relay, timeout);
        if (completed == firstPacket) return;
        if (completed == relay) await relay;
        // When the caller cancels, the delay task completes as cancelled; this line turns that
        // into OperationCanceledException rather than a timeout message.
        cancellationToken.ThrowIfCancellationRequested();
        throw new InvalidOperationException(process.HasExited
            ? FfmpegFailure($"The H.264 encoder stopped (exit {process.ExitCode}).")
            : FfmpegFailure("Timed out starting the H.264 encoder."));
    }

    /// <summary>
    /// Picks a random even port in 20,000–59,998 whose odd neighbour also binds on loopback, trying
    /// up to 30 times. Both probe sockets are released before the port is returned.
    /// </summary>
    private static int FindFreeEvenUdpPort()
    {
        for (var attempt = 0; attempt < 30; attempt++)
        {
            var port = Random.Shared.Next(20_000, 60_000) & ~1;
            try
            {
                using var first = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
                using var second = new UdpClient(new IPEndPoint(IPAddress.Loopback, port + 1));
                return port;
            }
            catch (SocketException)
            {
            }
        }
        throw new InvalidOperationException("No local media port is available.");
    }

    /// <summary>
    /// Idempotent: the socket goes first, which ends pending receives, then ffmpeg is stopped, then
    /// the temp directory is removed, ignoring deletion errors.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        _socket?.Dispose();
        _socket = null;
        await StopFfmpegAsync();
        if (_tempDirectory != null)
        {
            try { Directory.Delete(_tempDirectory, recursive: true); }
            catch { }
        }
    }

    /// <summary>
    /// Kills the whole process tree of a still-running ffmpeg and waits for it; an already-exited
    /// process is only disposed.
    /// </summary>
    private async Task StopFfmpegAsync()
    {
        if (_ffmpeg is { HasExited: false })
        {
            try { _ffmpeg.Kill(entireProcessTree: true); } catch { }
            try { await _ffmpeg.WaitForExitAsync(); } catch { }
        }
        _ffmpeg?.Dispose();
        _ffmpeg = null;
    }
    /// <summary>
    /// CoreGraphics P/Invoke helpers that grab the main display and scale it into a caller-owned
    /// BGRA buffer.
    /// </summary>
    private static class MacScreenCapture
    {
        /// <summary>
        /// Premultiplied-alpha-first combined with 32-bit little-endian order puts bytes in memory
        /// as B, G, R, A, which matches the "bgra" raw input the macOS encoder expects.
        /// </summary>
        private const uint AlphaPremultipliedFirst = 2;
        private const uint ByteOrder32Little = 8192;
        /// <summary>
        /// Sequential layout of doubles mirrors the native CGPoint, CGSize and CGRect layout, so
        /// CGRect can be passed by value.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private readonly struct CGPoint(double x, double y) { public readonly double X = x, Y = y; }
        [StructLayout(LayoutKind.Sequential)]
        private readonly struct CGSize(double width, double height) { public readonly double Width = width, Height = height; }
        [StructLayout(LayoutKind.Sequential)]
        private readonly struct CGRect(double x, double y, double width, double height)
        {
            public readonly CGPoint Origin = new(x, y);
            public readonly CGSize Size = new(width, height);
        }

        [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGMainDisplayID")]
        private static extern uint CGMainDisplayID();
        [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGDisplayCreateImage")]
        private static extern nint CGDisplayCreateImage(uint display);
        [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGColorSpaceCreateDeviceRGB")]
        private static extern nint CGColorSpaceCreateDeviceRGB();
        [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGBitmapContextCreate")]
        private static extern nint CGBitmapContextCreate(nint data, nuint width, nuint height, nuint bitsPerComponent, nuint bytesPerRow, nint colorSpace, uint bitmapInfo);
        [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGContextDrawImage")]
        private static extern void CGContextDrawImage(nint context, CGRect rectangle, nint image);
        [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGContextSetInterpolationQuality")]
        private static extern void CGContextSetInterpolationQuality(nint context, int quality);
        [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGContextFlush")]
        private static extern void CGContextFlush(nint context);
        [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGContextRelease")]
        private static extern void CGContextRelease(nint context);
        [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGColorSpaceRelease")]
        private static extern void CGColorSpaceRelease(nint colorSpace);
        [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGImageRelease")]
        private static extern void CGImageRelease(nint image);
        [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGPreflightScreenCaptureAccess")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool CGPreflightScreenCaptureAccess();
        [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGRequestScreenCaptureAccess")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool CGRequestScreenCaptureAccess();

        /// <summary>
        /// Checks for existing access first, then asks for it; if neither call reports access, it
        /// throws with instructions for the user.
        /// </summary>
        public static void EnsurePermission()
        {
            if (!OperatingSystem.IsMacOS()) return;
            if (CGPreflightScreenCaptureAccess()) return;
            if (CGRequestScreenCaptureAccess()) return;
            throw new InvalidOperationException(
                "Allow Screen Recording for DokuView in System Settings > Privacy & Security, then start the session again.");
        }

        public static byte[] Capture(int width, int height)
        {
            // Throws OverflowException instead of allocating a wrong-sized buffer if width ×
            // height × 4 overflows.
            var result = new byte[checked(width * height * 4)];
            CaptureInto(result, width, height);
            return result;
        }

        public static void CaptureInto(byte[] frame, int width, int height)
        {
            // The buffer has to be exactly width × height × 4 bytes, because the bitmap context
            // writes that many bytes into it.
            if (frame.Length != checked(width * height * 4))
                throw new ArgumentException("Invalid macOS capture buffer.", nameof(frame));
            var image = CGDisplayCreateImage(CGMainDisplayID());
            if (image == 0)
                throw new InvalidOperationException("macOS did not provide a screen frame. Check Screen Recording permission.");
            var pin = default(GCHandle);
            var colorSpace = nint.Zero;
            var context = nint.Zero;
            try
            {
                // Pinning lets the native bitmap context draw straight into the managed array
                // without the GC moving it.
                pin = GCHandle.Alloc(frame, GCHandleType.Pinned);
                colorSpace = CGColorSpaceCreateDeviceRGB();
                if (colorSpace == 0) throw new InvalidOperationException("Unable to create the macOS capture color space.");
                context = CGBitmapContextCreate(
                    pin.AddrOfPinnedObject(),
                    (nuint)width,
                    (nuint)height,
                    8,
                    (nuint)(width * 4),
                    colorSpace,
                    AlphaPremultipliedFirst | ByteOrder32Little);
                if (context == 0) throw new InvalidOperationException("Unable to create the macOS capture surface.");
                CGContextSetInterpolationQuality(context, 1);
                // The whole display image is stretched into the full width × height rectangle,
                // whatever the display's resolution or aspect ratio.
                CGContextDrawImage(context, new CGRect(0, 0, width, height), image);
                CGContextFlush(context);
            }
            finally
            {
                // Native objects are released in reverse order of creation; the display image is
                // always released, even when a later step threw.
                if (context != 0) CGContextRelease(context);
                if (colorSpace != 0) CGColorSpaceRelease(colorSpace);
                if (pin.IsAllocated) pin.Free();
                CGImageRelease(image);
            }
        }
    }
    /// <summary>
    /// Capture region in desktop pixels, used only for Windows gdigrab.
    /// </summary>
    public sealed record CaptureArea(int X, int Y, int Width, int Height);
    /// <summary>
    /// Non-null options make the host use libx264 and skip the native macOS path. SyntheticCapture
    /// selects the lavfi source on the RTP path, and DirectStream puts both roles on the pipe
    /// stream path.
    /// </summary>
    public sealed record MediaTestOptions(string FfmpegPath, bool SyntheticCapture = true, bool DirectStream = false);
}
