/*
 * Runs one remote-control session as the guest side. It validates the license, joins a relay
 * session through a key exchange, and polls until the remote side approves. It then streams
 * encrypted frames into a bitmap while a heartbeat checks that the session is still open, and it
 * carries chat and mouse/keyboard input back over the same transport. StartAsync must run first
 * and launches RunAsync in the background; input handlers funnel through SendInputAsync,
 * serialized by a semaphore. StopAsync tears everything down once and raises Closed, and FailAsync
 * routes errors through it before showing a message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DokuView.Models;
using DokuView.Services;

namespace DokuView;

public partial class GuestSessionTab : UserControl
{
    /// <summary>
    /// Closed is raised at the end of StopAsync's teardown; CodeChanged is raised when a takeover
    /// replaces the session code, so owners must re-read Code.
    /// </summary>
    public event Action<GuestSessionTab>? Closed;
    public event Action<GuestSessionTab>? CodeChanged;
    private readonly RelayClient _relay;
    private readonly LicenseService _license = new();
    /// <summary>
    /// Not readonly because a service-host takeover swaps in the replacement code, and every relay
    /// call reads the current value.
    /// </summary>
    private string _code;
    private readonly string _pin;
    private readonly bool _serviceHost;
    /// <summary>
    /// Created in StartAsync and set to null by StopAsync before cancelling, so SendInputAsync and
    /// the chat sender treat null as "stopped".
    /// </summary>
    private CancellationTokenSource? _cancellation;
    private CryptoSession? _crypto;
    private TileStreamTransport? _tiles;
    private SessionChatWindow? _chat;
    /// <summary>
    /// Async void handlers can overlap, so this gate lets only one input event be sent on the
    /// transport at a time.
    /// </summary>
    private readonly SemaphoreSlim _controlSendGate = new(1, 1);
    private WriteableBitmap? _bitmap;
    private string _token = "";
    /// <summary>
    /// Becomes true only after status polling reports approval; input, keyboard and
    /// secure-attention handling do nothing until then.
    /// </summary>
    private bool _approved;
    private bool _stopping;
    /// <summary>
    /// Set when Ctrl+V is consumed locally as a paste, so the matching V key-up is swallowed
    /// instead of forwarded.
    /// </summary>
    private bool _suppressPasteKeyUp;
    /// <summary>
    /// Tick count of the last forwarded move, used to throttle moves to at most one per 45 ms.
    /// </summary>
    private long _lastMouseMove;
    /// <summary>
    /// Holds "left" or "right" while a button is down and null otherwise; _lastPointer keeps the
    /// last normalized position so a release can be sent even without a fresh position.
    /// </summary>
    private string? _pressedButton;
    private (double X, double Y)? _lastPointer;

    public string Code => _code;

    public void FocusRemote() => RemoteImage.Focus();

    public async Task ReleasePointerAsync()
    {
        // The button is read and cleared before the await, so calls from both MouseMove and
        // MouseUp produce only one "up" event.
        var button = _pressedButton;
        if (button is null || _lastPointer is not var (x, y)) return;
        _pressedButton = null;
        RemoteImage.ReleaseMouseCapture();
        await SendInputAsync(new InputEvent { Type = "up", X = x, Y = y, Button = button });
    }

    public GuestSessionTab(string code, string pin, bool serviceHost = false)
    {
        InitializeComponent();
        _code = code;
        _pin = pin;
        _serviceHost = serviceHost;
        // A service host authenticates with the license code, joins through the service endpoint
        // and offers the secure-attention button.
        if (_serviceHost) SecureAttentionButton.Visibility = Visibility.Visible;
        _relay = new RelayClient(_license);
        // Preview events on the whole control see keys before child controls can handle them.
        PreviewKeyDown += Remote_KeyDown;
        PreviewKeyUp += Remote_KeyUp;
    }

    public async Task StartAsync()
    {
        try
        {
            if (!await _license.ValidateAsync()) throw new InvalidOperationException("Licenza DokuView non valida.");
            // Checked after the awaited validation because the tab may have been stopped while it
            // ran.
            if (_stopping) return;
            _cancellation = new();
            var authenticator = _serviceHost ? _license.State.Code : _pin;
            if (string.IsNullOrWhiteSpace(authenticator)) throw new InvalidOperationException("Il codice licenza non è disponibile su questa installazione.");
            JoinResponse joined;
            // Each attempt builds a fresh CryptoSession because a takeover changes _code, and the
            // previous session is disposed first.
            while (true)
            {
                _crypto?.Dispose();
                _crypto = new CryptoSession(_code, authenticator, "guest");
                var request = new CreateRequest { Code = _code, Verifier = _crypto.Verifier, PublicKey = _crypto.PublicKey, Proof = _crypto.Proof };
                try
                {
                    joined = _serviceHost ? await _relay.JoinServiceAsync(request, _cancellation.Token) : await _relay.JoinAsync(request, _cancellation.Token);
                    break;
                }
                catch (ServiceHostOccupiedException) when (_serviceHost)
                {
                    // Yes runs a takeover, waits for the replacement code and loops to join it; No
                    // stops the tab.
                    var decision = MessageBox.Show(
                        "Un altro operatore è già collegato a questo host.\n\nSì: termina la connessione attuale e prendi il controllo.\nNo: annulla.",
                        "Host già in uso", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (decision != MessageBoxResult.Yes) { await StopAsync(); return; }
                    RemoteStatusText.Text = "Chiusura della connessione precedente…";
                    var pending = await _relay.TakeOverServiceAsync(request, _cancellation.Token);
                    var replacement = await _relay.WaitForServiceReplacementAsync(pending, _code, _cancellation.Token);
                    _code = replacement;
                    CodeChanged?.Invoke(this);
                    RemoteStatusText.Text = "Connessione alla nuova sessione sicura…";
                }
            }
            _token = joined.Token;
            // Finishes the handshake with the peer's key and proof returned by the join.
            _crypto.Complete(joined.PeerPublicKey, joined.PeerProof);
            RemoteStatusText.Text = _serviceHost ? "Connessione al servizio remoto…" : "In attesa dell’approvazione sul computer remoto…";
            // Not awaited; RunAsync catches and reports its own errors.
            _ = RunAsync(_cancellation.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { await FailAsync(error); }
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Polls every 500 ms until the remote side approves; a closed session throws and ends
            // in FailAsync.
            while (true)
            {
                var status = await _relay.StatusAsync(_code, "guest", _token, cancellationToken);
                if (status.Closed) throw new InvalidOperationException("La sessione è stata chiusa.");
                if (status.Approved) break;
                await Task.Delay(500, cancellationToken);
            }
            _approved = true;
            await Dispatcher.InvokeAsync(() => RemoteStatusText.Text = "Sessione approvata · avvio stream…");
            // The transport gets the frame callback, a check that throws when the relay reports
            // the session closed, and a callback that shows transport errors in the status text.
            _tiles = new TileStreamTransport("guest", _code, _token, _crypto!, DisplayFrameAsync, async () =>
            {
                if ((await _relay.StatusAsync(_code, "guest", _token, cancellationToken)).Closed) throw new InvalidOperationException("La sessione è stata chiusa.");
            }, error => Dispatcher.BeginInvoke(() => RemoteStatusText.Text = error.Message));
            // Handlers capture this copy and compare it with _tiles, so events from a transport
            // that StopAsync has cleared are ignored.
            var chatTransport = _tiles;
            _chat = new SessionChatWindow(text => chatTransport.SendChatAsync(text, _cancellation?.Token ?? CancellationToken.None));
            await Dispatcher.InvokeAsync(() => ChatButton.Visibility = Visibility.Visible);
            chatTransport.ChatReady += () => Dispatcher.BeginInvoke(() => { if (ReferenceEquals(_tiles, chatTransport)) ChatButton.Visibility = Visibility.Visible; });
            chatTransport.ChatReceived += text => Dispatcher.BeginInvoke(() => { if (!ReferenceEquals(_tiles, chatTransport) || _chat is null) return; _chat.Append("Host", text); _chat.Open(); });
            await Dispatcher.InvokeAsync(() => SecureAttentionButton.IsEnabled = _serviceHost);
            await Dispatcher.InvokeAsync(() => RemoteImage.Focus());
            // Runs until the stream or heartbeat fails or cancellation occurs; a failure is
            // reported through FailAsync on the UI thread.
            await Task.WhenAll(_tiles.RunAsync(cancellationToken), HeartbeatAsync(cancellationToken));
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { await Dispatcher.InvokeAsync(async () => await FailAsync(error)); }
    }

    private async Task HeartbeatAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            var status = await _relay.StatusAsync(_code, "guest", _token, cancellationToken);
            if (status.Closed) throw new InvalidOperationException("La sessione è stata chiusa.");
            // Between status checks the heartbeat waits 15 seconds; a closed status throws and
            // stops the stream too via WhenAll's failure path.
            await Task.Delay(TimeSpan.FromSeconds(15), cancellationToken);
        }
    }

    /// <summary>
    /// Frames are BGRA32 rows of width*4 bytes; a 1920x1080 frame has a stride of 7680 and
    /// 8,294,400 bytes. The bitmap is reused unless the size changes.
    /// </summary>
    private async Task DisplayFrameAsync(byte[] frame, int width, int height, CancellationToken cancellationToken)
    {
        await Dispatcher.InvokeAsync(() =>
        {
            // Checked inside the dispatcher call so frames queued before a stop are not drawn
            // after teardown.
            cancellationToken.ThrowIfCancellationRequested();
            if (_bitmap is null || _bitmap.PixelWidth != width || _bitmap.PixelHeight != height)
                _bitmap = new WriteableBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
            _bitmap.WritePixels(new System.Windows.Int32Rect(0, 0, width, height), frame, width * 4, 0);
            RemoteImage.Source = _bitmap;
            RemoteStatusText.Text = "Stream cifrato · controllo consentito";
        });
    }

    private async void Stop_Click(object sender, RoutedEventArgs e) => await StopAsync();

    private void Chat_Click(object sender, RoutedEventArgs e)
    {
        ChatButton.Content = "Chat";
        _chat?.Open();
    }

    private async void SecureAttention_Click(object sender, RoutedEventArgs e)
    {
        // Secure attention is only sent for a service host after approval and once the transport
        // exists.
        if (!_serviceHost || !_approved || _tiles is null) return;
        await SendInputAsync(new InputEvent { Type = "secure-attention" });
        RemoteImage.Focus();
    }

    public async Task StopAsync()
    {
        // _stopping makes teardown run once; the token source is detached before cancelling so
        // concurrent senders see null.
        if (_stopping) return;
        _stopping = true;
        var cancellation = _cancellation;
        _cancellation = null;
        cancellation?.Cancel();
        try
        {
            // The relay is told to close only if a join produced a token.
            if (_token.Length > 0) await _relay.CloseAsync(_code, "guest", _token);
            if (_tiles is not null) await _tiles.DisposeAsync();
        }
        finally
        {
            _tiles = null;
            _chat?.End();
            _chat = null;
            ChatButton.Visibility = Visibility.Collapsed;
            _crypto?.Dispose();
            _crypto = null;
            cancellation?.Dispose();
            _approved = false;
            RemoteImage.Source = null;
            _bitmap = null;
            Closed?.Invoke(this);
        }
    }

    private async Task FailAsync(Exception error)
    {
        // Errors arriving after a stop began, or from cancellation, are dropped so no dialog
        // follows a deliberate close.
        if (_stopping || error is OperationCanceledException) return;
        await StopAsync();
        MessageBox.Show(error.Message, "DokuView", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private async Task SendInputAsync(InputEvent input)
    {
        // Input before approval or after a stop is dropped silently.
        if (!_approved || _cancellation is null || _tiles is null) return;
        await _controlSendGate.WaitAsync();
        try
        {
            await _tiles.SendInputAsync(input, _cancellation.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            // A failed send only shows its message; the session keeps running.
            RemoteStatusText.Text = error.Message;
        }
        finally
        {
            _controlSendGate.Release();
        }
    }

    /// <summary>
    /// Maps the mouse to 0..1 coordinates in the letterboxed image. For a 1000x500 control showing
    /// 1920x1080: scale = min(0.521, 0.463) = 0.463, width 888.9, left 55.6, top 0; a point at
    /// (500,250) gives x = 444.4/888.9 = 0.5, y = 0.5. clampOutside pins outside points to the edge
    /// instead of rejecting them.
    /// </summary>
    private bool RemotePoint(MouseEventArgs e, out double x, out double y, bool clampOutside = false)
    {
        x = y = 0;
        if (RemoteImage.Source is not BitmapSource image || RemoteImage.ActualWidth <= 0 || RemoteImage.ActualHeight <= 0) return false;
        var scale = Math.Min(RemoteImage.ActualWidth / image.PixelWidth, RemoteImage.ActualHeight / image.PixelHeight);
        var width = image.PixelWidth * scale;
        var height = image.PixelHeight * scale;
        var left = (RemoteImage.ActualWidth - width) / 2;
        var top = (RemoteImage.ActualHeight - height) / 2;
        var point = e.GetPosition(RemoteImage);
        if (!clampOutside && (point.X < left || point.Y < top || point.X > left + width || point.Y > top + height)) return false;
        x = Math.Clamp((point.X - left) / width, 0, 1);
        y = Math.Clamp((point.Y - top) / height, 0, 1);
        return true;
    }



    private async void RemoteImage_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // Detects a button released without a MouseUp reaching this control and sends the missing
        // release.
        if (_pressedButton == "left" && e.LeftButton != MouseButtonState.Pressed ||
            _pressedButton == "right" && e.RightButton != MouseButtonState.Pressed)
        {
            await ReleasePointerAsync();
            return;
        }
        var now = Environment.TickCount64;
        // While a button is held, positions outside the image are clamped so drags past the edge
        // still report.
        if (now - _lastMouseMove < 45 || !RemotePoint(e, out var x, out var y, _pressedButton is not null)) return;
        _lastMouseMove = now;
        _lastPointer = (x, y);
        await SendInputAsync(new InputEvent
        {
            Type = _pressedButton is { } ? "drag" : "move",
            X = x, Y = y, Button = _pressedButton
        });
    }

    private async void RemoteImage_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!RemotePoint(e, out var x, out var y)) return;
        RemoteImage.Focus();
        // Capture keeps move and up events arriving when the pointer leaves the image during a
        // press.
        RemoteImage.CaptureMouse();
        // Any button other than right is sent as "left".
        _pressedButton = e.ChangedButton == MouseButton.Right ? "right" : "left";
        _lastPointer = (x, y);
        await SendInputAsync(new InputEvent { Type = "down", X = x, Y = y, Button = _pressedButton });
    }

    private async void RemoteImage_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_pressedButton is null) return;
        // The release position is clamped to the image edge and recorded before the up event is
        // sent.
        if (RemotePoint(e, out var x, out var y, true)) _lastPointer = (x, y);
        await ReleasePointerAsync();
    }

    private async void RemoteImage_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        await SendInputAsync(new InputEvent { Type = "wheel", Delta = e.Delta });
    }

    private async void Remote_KeyDown(object sender, KeyEventArgs e)
    {
        if (!_approved) return;
        // Ctrl+V sends the local clipboard text as one paste event instead of forwarding keys;
        // auto-repeats are ignored.
        if (e.Key == Key.V && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            e.Handled = true;
            if (e.IsRepeat) return;
            // Set before reading the clipboard so the V key-up is swallowed even when nothing is
            // pasted.
            _suppressPasteKeyUp = true;
            try
            {
                if (System.Windows.Clipboard.ContainsText())
                {
                    var text = System.Windows.Clipboard.GetText();
                    // Pastes are limited to 65536 UTF-8 bytes; empty or larger text falls through
                    // to the hint message.
                    if (!string.IsNullOrEmpty(text) && System.Text.Encoding.UTF8.GetByteCount(text) <= 65536)
                    {
                        await SendInputAsync(new InputEvent { Type = "paste-text", Text = text });
                        return;
                    }
                }
                RemoteStatusText.Text = "Copia prima un testo (max 64 KB), poi premi Ctrl+V.";
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                RemoteStatusText.Text = "Impossibile leggere gli appunti locali. Riprova.";
            }
            return;
        }
        // Every other key is marked handled so the local window does not also act on it.
        e.Handled = true;
        // Alt combinations arrive as Key.System with the real key in SystemKey, then become a
        // Windows virtual-key code.
        var key = KeyInterop.VirtualKeyFromKey(e.Key == Key.System ? e.SystemKey : e.Key);
        await SendInputAsync(new InputEvent { Type = "keydown", Key = key });
    }

    private async void Remote_KeyUp(object sender, KeyEventArgs e)
    {
        if (!_approved) return;
        // Only the V key-up following a consumed paste is swallowed; the flag resets after one
        // use.
        if (e.Key == Key.V && _suppressPasteKeyUp)
        {
            _suppressPasteKeyUp = false;
            e.Handled = true;
            return;
        }
        e.Handled = true;
        var key = KeyInterop.VirtualKeyFromKey(e.Key == Key.System ? e.SystemKey : e.Key);
        await SendInputAsync(new InputEvent { Type = "keyup", Key = key });
    }
}
