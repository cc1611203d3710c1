using System.Runtime.InteropServices;
using DokuView.Models;

namespace DokuView.Services;

/// <summary>The Windows desktop: screen capture into BGRA (user32/gdi32) and input injection with SendInput.</summary>
internal static class WindowsDesktop
{
    private const int ScreenWidthMetric = 0, ScreenHeightMetric = 1;
    private const uint SourceCopy = 0x00CC0020, CaptureBlt = 0x40000000;
    private const uint InputMouse = 0, InputKeyboard = 1;
    private const uint MouseMove = 0x0001, LeftDown = 0x0002, LeftUp = 0x0004, RightDown = 0x0008, RightUp = 0x0010, Wheel = 0x0800, Absolute = 0x8000;
    private const uint KeyUp = 0x0002, Unicode = 0x0004;

    /// <summary>
    /// Field order and types mirror the native BITMAPINFOHEADER (40 bytes); Size is set from this
    /// layout, so reordering or retyping a field breaks GetDIBits.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public int Size, Width, Height;
        public short Planes, BitCount;
        public int Compression, SizeImage, XPelsPerMeter, YPelsPerMeter, ClrUsed, ClrImportant;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput { public int Dx, Dy, MouseData; public uint Flags, Time; public nint ExtraInfo; }
    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput { public ushort VirtualKey, ScanCode; public uint Flags, Time; public nint ExtraInfo; }
    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion { [FieldOffset(0)] public MouseInput Mouse; [FieldOffset(0)] public KeyboardInput Keyboard; }
    /// <summary>
    /// Marshal.SizeOf&lt;Input&gt; is passed to SendInput, which rejects every event unless it
    /// equals the native INPUT size; the union stays that size because MouseInput is its largest
    /// member.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Input { public uint Type; public InputUnion Data; }

    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] private static extern nint GetDC(nint window);
    [DllImport("user32.dll")] private static extern int ReleaseDC(nint window, nint dc);
    [DllImport("user32.dll", SetLastError = true)] private static extern uint SendInput(uint count, Input[] inputs, int size);
    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleBitmap(nint dc, int width, int height);
    [DllImport("gdi32.dll")] private static extern nint SelectObject(nint dc, nint gdiObject);
    [DllImport("gdi32.dll")] private static extern bool BitBlt(nint destination, int x, int y, int width, int height, nint source, int sourceX, int sourceY, uint operation);
    [DllImport("gdi32.dll")] private static extern int GetDIBits(nint dc, nint bitmap, uint start, uint lines, byte[] bits, ref BitmapInfoHeader info, uint usage);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint gdiObject);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(nint dc);

    /// <summary>
    /// Captures the primary screen only (metrics 0 and 1) as top-down BGRA, 4 bytes per pixel.
    /// </summary>
    public static (byte[] Frame, int Width, int Height) Capture()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("La cattura dello schermo richiede Windows.");
        int width = GetSystemMetrics(ScreenWidthMetric), height = GetSystemMetrics(ScreenHeightMetric);
        var screen = GetDC(0);
        var memory = CreateCompatibleDC(screen);
        var bitmap = CreateCompatibleBitmap(screen, width, height);
        var previous = SelectObject(memory, bitmap);
        try
        {
            // CaptureBlt also copies layered windows, which a plain SourceCopy leaves out.
            if (!BitBlt(memory, 0, 0, width, height, screen, 0, 0, SourceCopy | CaptureBlt))
                throw new InvalidOperationException("Impossibile catturare lo schermo.");
            // GetDIBits needs the bitmap not to be selected into a device context, so it is
            // swapped out before reading.
            SelectObject(memory, previous);
            // For example, 1920 × 1080 gives 8,294,400 bytes.
            var frame = new byte[width * height * 4];
            // The negative height asks for a top-down DIB, so row 0 is the top of the screen.
            // Compression 0 is uncompressed RGB.
            var info = new BitmapInfoHeader { Size = Marshal.SizeOf<BitmapInfoHeader>(), Width = width, Height = -height, Planes = 1, BitCount = 32 };
            // GetDIBits returns the number of scan lines copied; anything short of the full height
            // counts as failure.
            if (GetDIBits(memory, bitmap, 0, (uint)height, frame, ref info, 0) != height)
                throw new InvalidOperationException("Impossibile leggere lo schermo catturato.");
            // Uncompressed 32-bit GDI output carries no real alpha, so each fourth byte is set to
            // opaque before the frame is used as BGRA.
            for (var alpha = 3; alpha < frame.Length; alpha += 4) frame[alpha] = 255;
            return (frame, width, height);
        }
        finally
        {
            SelectObject(memory, previous);
            DeleteObject(bitmap);
            DeleteDC(memory);
            ReleaseDC(0, screen);
        }
    }

    /// <summary>
    /// Unknown event types build no inputs and send nothing. "down" and "up" move the pointer first
    /// so the click lands at X,Y. A wheel event carries no position and acts wherever the pointer
    /// already is. Pasted text goes as one Unicode key down/up pair per UTF-16 unit.
    /// </summary>
    public static void Inject(InputEvent input)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Il controllo remoto richiede Windows.");
        var right = input.Button == "right";
        var inputs = input.Type switch
        {
            "move" or "drag" => [Pointer(input, MouseMove | Absolute)],
            "down" => [Pointer(input, MouseMove | Absolute), Pointer(input, right ? RightDown : LeftDown)],
            "up" => [Pointer(input, MouseMove | Absolute), Pointer(input, right ? RightUp : LeftUp)],
            "wheel" => [Pointer(input, Wheel)],
            "keydown" or "keyup" => [Key((ushort)input.Key, '\0', input.Type == "keyup" ? KeyUp : 0)],
            "paste-text" => (input.Text ?? "").SelectMany(c => new[] { Key(0, c, Unicode), Key(0, c, Unicode | KeyUp) }).ToArray(),
            _ => Array.Empty<Input>(),
        };
        // SendInput returns how many events it inserted; only zero is treated as refusal.
        if (inputs.Length > 0 && SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>()) == 0)
            throw new InvalidOperationException("Windows ha rifiutato l'input remoto.");
    }

    /// <summary>
    /// X and Y are fractions of the screen, clamped to 0..1 and scaled to the 0..65535 absolute
    /// range; 0.5 gives 32768. Wheel delta goes in MouseData only for wheel events.
    /// </summary>
    private static Input Pointer(InputEvent input, uint flags) => new()
    {
        Type = InputMouse,
        Data = new() { Mouse = new() { Dx = (int)Math.Round(Math.Clamp(input.X, 0, 1) * 65535), Dy = (int)Math.Round(Math.Clamp(input.Y, 0, 1) * 65535), MouseData = flags == Wheel ? input.Delta : 0, Flags = flags } },
    };

    /// <summary>
    /// With the Unicode flag the character travels in ScanCode and VirtualKey is 0.
    /// </summary>
    private static Input Key(ushort virtualKey, char character, uint flags)
        => new() { Type = InputKeyboard, Data = new() { Keyboard = new() { VirtualKey = virtualKey, ScanCode = character, Flags = flags } } };
}
