/*
 * Runs the main window of a remote-screen session app: it checks or activates a license, then lets
 * the user host a session or join others as a guest in tabs. Hosting publishes a 9-digit ID and a
 * 6-digit PIN through a relay, polls until a peer pairs, asks the local user for consent, then
 * runs an encrypted tile transport beside a heartbeat. If a helper executable is installed,
 * hosting is handed to AttendedHostBridge and watched by polling instead. StartHostAsync sets the
 * shared session fields and StopSessionAsync clears them, and UI work from background loops goes
 * through the Dispatcher. Started with --attended-host, the window stays hidden and answers bridge
 * callbacks.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DokuView.Models;
using DokuView.Services;
namespace DokuView;
public partial class MainWindow:Window{
 /// <summary>
 /// The relay client is built in the constructor because it needs the license service.
 /// </summary>
 private readonly LicenseService _license=new();private readonly RelayClient _relay;
private CancellationTokenSource? _sessionCancellation;private CryptoSession? _crypto;
private TileStreamTransport? _tiles;
/// <summary>
/// An empty _code means no session; most checks test for a 9-digit _code instead of null.
/// </summary>
private WriteableBitmap? _remoteBitmap;private string _code="",_token="",_role="",_hostPin="";private bool _approved;
private Window? _indicator;private SessionChatWindow? _chat;private Button? _hostChatButton;
/// <summary>
/// The gate lets only one input send run at a time. _lastMouseMove is a tick count used to throttle
/// moves. _formattingSessionId stops GuestCodeInput_TextChanged from reacting to its own edit.
/// </summary>
private readonly SemaphoreSlim _controlSendGate=new(1,1);private long _lastMouseMove;private bool _formattingSessionId;private bool _suppressPasteKeyUp;private bool _helperHostActive;private CancellationTokenSource? _bridgeCancellation;
private readonly bool _helperOnly;
/// <summary>
/// On close, the bridge is cancelled, every guest tab is stopped in turn, and then the local
/// session is stopped without touching the UI. In helper mode the bridge serves the three pairing
/// callbacks and the window hides as soon as it loads.
/// </summary>
public MainWindow(){InitializeComponent();var version=typeof(MainWindow).Assembly.GetName().Version;VersionText.Text=$"DokuView {version?.Major}.{version?.Minor}.{version?.Build} · stream adattivo cifrato.";_relay=new(_license);PreviewKeyDown+=RemoteWindow_KeyDown;PreviewKeyUp+=RemoteWindow_KeyUp;GuestCodeInput.TextChanged+=GuestCodeInput_TextChanged;Loaded+=async(_,_)=>await CheckLicenseAsync();Closed+=async(_,_)=>{ _bridgeCancellation?.Cancel();foreach(var tab in SessionTabs.Items.OfType<TabItem>().Select(item=>item.Content).OfType<GuestSessionTab>().ToArray())await tab.StopAsync();await StopSessionAsync(false);};_helperOnly=Environment.GetCommandLineArgs().Contains("--attended-host");if(_helperOnly){_bridgeCancellation=new();_=AttendedHostBridge.ServeAsync(EnsureHostPairingAsync,StopHostPairingAsync,IsPairingActiveAsync,_bridgeCancellation.Token);Loaded+=(_,_)=>Hide();}}
/// <summary>
/// Without a saved license the activation view is shown at once. Otherwise validation retries every
/// 4 seconds with no limit, but only on HTTP, timeout or JSON errors. Activation rejects codes
/// shorter than 19 characters after trimming and shows any failure message in LicenseStatus.
/// </summary>
private async Task CheckLicenseAsync(){if(!_license.HasSavedLicense){WaitingView.Visibility=Visibility.Collapsed;LicenseView.Visibility=Visibility.Visible;LicenseExpiryText.Text="Licenza: attivazione richiesta";return;}while(true){try{var valid=await _license.ValidateAsync();WaitingView.Visibility=Visibility.Collapsed;LicenseView.Visibility=valid?Visibility.Collapsed:Visibility.Visible;HomeView.Visibility=valid?Visibility.Visible:Visibility.Collapsed;LicenseStatus.Text=valid?"":"Inserisci un codice valido per continuare.";LicenseExpiryText.Text=valid?LicenseExpiry():"Licenza: attivazione richiesta";return;}catch(Exception exception)when(exception is HttpRequestException or TaskCanceledException or JsonException){WaitingStatus.Text="Internet non disponibile. Riprovo automaticamente…";LicenseExpiryText.Text="Licenza: in attesa della connessione";await Task.Delay(TimeSpan.FromSeconds(4));}}}private async void Activate_Click(object sender,RoutedEventArgs e){var code=LicenseCodeInput.Text.Trim();if(code.Length<19){LicenseStatus.Text="Il codice non è completo.";return;}ActivateButton.IsEnabled=false;LicenseStatus.Text="Attivazione…";try{await _license.ActivateAsync(code);WaitingView.Visibility=Visibility.Collapsed;LicenseView.Visibility=Visibility.Collapsed;HomeView.Visibility=Visibility.Visible;LicenseExpiryText.Text=LicenseExpiry();}catch(Exception exception){LicenseStatus.Text=exception.Message;}finally{ActivateButton.IsEnabled=true;}}
private async void StartHost_Click(object sender,RoutedEventArgs e)=>await StartHostAsync();
private async Task StartHostAsync(){
 // Any running session is torn down first, leaving the UI as it is, so a second click never leaves
 // two sessions live.
 await StopSessionAsync(resetUi:false);
 SetBusy(true,"Creazione sessione…");
 try{
  var helperPath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"DokuViewHostLiteHelper","DokuViewHostLite.exe");
  // In helper mode the process is itself the helper, so it never delegates to itself.
  if(!_helperOnly&&File.Exists(helperPath)){
   var pair=await AttendedHostBridge.StartAsync();
   // The helper path sets no _token or _crypto, so StopSessionAsync skips the relay close and only
   // stops the bridge.
   _helperHostActive=true;_role="host";_code=pair.Code;_hostPin=pair.Pin;
   _sessionCancellation=new();HostCodeText.Text=FormatCode(_code);HostPinText.Text=_hostPin;HostCodePanel.Visibility=Visibility.Visible;
   StartHostButton.Content="Annulla sessione";
   // The same button now cancels the session. StopSessionAsync swaps the handler back.
   StartHostButton.Click-=StartHost_Click;StartHostButton.Click+=Stop_Click;
   SetBusy(false,"Host UAC attivo · consenso sul PC condiviso");
   _=MonitorHelperAsync(_sessionCancellation.Token);
   return;
  }
  // The range 100,000,000 to 999,999,999 always gives exactly 9 digits, which the Length==9 checks
  // elsewhere rely on. The PIN is zero-padded, so 4217 becomes "004217".
  _role="host";_code=RandomNumberGenerator.GetInt32(100_000_000,1_000_000_000).ToString();
  var pin=RandomNumberGenerator.GetInt32(0,1_000_000).ToString("D6");
  _hostPin=pin;
  // The crypto session is derived from code, PIN and role. Its verifier, public key and proof go
  // to the relay, which returns the token used in every later call.
  _crypto=new(_code,pin,_role);_sessionCancellation=new();
  _token=await _relay.CreateAsync(RequestFor(_crypto),_sessionCancellation.Token);
  HostCodeText.Text=FormatCode(_code);HostPinText.Text=pin;HostCodePanel.Visibility=Visibility.Visible;
  StartHostButton.Content="Annulla sessione";
  StartHostButton.Click-=StartHost_Click;StartHostButton.Click+=Stop_Click;
  SetBusy(false,"In attesa dell’ospite");
  _=RunHostAsync(_sessionCancellation.Token);
 }catch(Exception exception){SetBusy(false);await FailAsync(exception);}}

/// <summary>
/// Polls the bridge every 3 seconds. When it reports inactive, the session is stopped on the UI
/// thread, but only if this window still thinks a helper host is active.
/// </summary>
private async Task MonitorHelperAsync(CancellationToken ct){
 try{
  while(!ct.IsCancellationRequested){
   await Task.Delay(TimeSpan.FromSeconds(3),ct);
   if(!await AttendedHostBridge.ActiveAsync(ct)){
    // InvokeAsync with an async lambda yields an operation wrapping a Task. The first await
    // unwraps it and the second waits for the stop to finish.
    await await Dispatcher.InvokeAsync(async()=>{if(_helperHostActive)await StopSessionAsync();});
    return;
   }
  }
 }catch(OperationCanceledException) when(ct.IsCancellationRequested){}
 catch(Exception error){await Dispatcher.InvokeAsync(()=>FooterStatus.Text="Helper UAC non raggiungibile: "+error.Message);}
}
/// <summary>
/// Polls the relay every 900 ms. On pairing, the peer key and proof complete the key exchange
/// before the user is asked. Refusing stops the session. Accepting tells the relay, updates the
/// status UI and shows the always-on-top indicator.
/// </summary>
private async Task RunHostAsync(CancellationToken cancellationToken){try{while(!cancellationToken.IsCancellationRequested){var status=await _relay.StatusAsync(_code,_role,_token,cancellationToken);if(status.Closed)throw new InvalidOperationException("The session was closed.");if(status.Paired&&status.PeerPublicKey is not null&&status.PeerProof is not null){ _crypto!.Complete(status.PeerPublicKey,status.PeerProof);if(!await Dispatcher.InvokeAsync(()=>MessageBox.Show(this,"Un operatore vuole visualizzare lo schermo e controllare mouse e tastiera.\n\nVuoi consentire questa sessione?","Richiesta DokuView",MessageBoxButton.YesNo,MessageBoxImage.Question)==MessageBoxResult.Yes)){await StopSessionAsync(true);return;}_approved=true;await _relay.ApproveAsync(_code,_token,cancellationToken);await Dispatcher.InvokeAsync(()=>{HostStatusText.Text="Sessione attiva · schermo e controllo remoto";RelayDot.Fill=new SolidColorBrush(Color.FromRgb(76,195,138));RelayText.Text="Sessione attiva";ShowIndicator();});
// The host transport gets no frame display callback, and chat is wired after ShowIndicator has
// created the chat window.
_tiles=CreateTileTransport();WireHostChat(_tiles);
// Transport and heartbeat run together. A closed session or a transport error faults WhenAll, and
// the catch turns that into FailAsync. Join_Click keeps only the digits typed; service mode drops
// the PIN requirement, so a 9-digit ID alone is enough there.
await Task.WhenAll(_tiles.RunAsync(cancellationToken),HeartbeatLoopAsync(cancellationToken));return;}await Task.Delay(900,cancellationToken);}}catch(OperationCanceledException){}catch(Exception exception){await Dispatcher.InvokeAsync(async()=>await FailAsync(exception));}}private void Join_Click(object sender,RoutedEventArgs e){var code=new string(GuestCodeInput.Text.Where(char.IsDigit).ToArray());var pin=new string(GuestPinInput.Text.Where(char.IsDigit).ToArray());var service=GuestServiceCheck.IsChecked==true;if(code.Length!=9||(!service&&pin.Length!=6)){MessageBox.Show(this,service?"Inserisci un ID di 9 cifre.":"Inserisci un ID di 9 cifre e un PIN di 6 cifre.","DokuView",MessageBoxButton.OK,MessageBoxImage.Information);return;}GuestPinInput.Text="";OpenGuestTab(code,pin,service);}
private void JoinAdditional_Click(object sender,RoutedEventArgs e){var code=new string(AdditionalCodeInput.Text.Where(char.IsDigit).ToArray());var pin=new string(AdditionalPinInput.Text.Where(char.IsDigit).ToArray());var service=AdditionalServiceCheck.IsChecked==true;if(code.Length!=9||(!service&&pin.Length!=6)){MessageBox.Show(this,service?"Inserisci un ID di 9 cifre.":"Inserisci un ID di 9 cifre e un PIN di 6 cifre.","DokuView",MessageBoxButton.OK,MessageBoxImage.Information);return;}AdditionalCodeInput.Text=AdditionalPinInput.Text="";OpenGuestTab(code,pin,service);}
/// <summary>
/// Each guest session lives in its own tab, not in the window's session fields. StartAsync is not
/// awaited. When a closed tab leaves one item, the tab strip hides and home returns.
/// </summary>
private void OpenGuestTab(string code,string pin,bool serviceHost){var tab=new GuestSessionTab(code,pin,serviceHost);var item=new TabItem{Header=FormatCode(code),Content=tab};tab.CodeChanged+=updated=>item.Header=FormatCode(updated.Code);tab.Closed+=closed=>{SessionTabs.Items.Remove(item);if(SessionTabs.Items.Count==1){SessionTabs.Visibility=Visibility.Collapsed;HomeView.Visibility=Visibility.Visible;}};SessionTabs.Items.Add(item);HomeView.Visibility=Visibility.Collapsed;SessionTabs.Visibility=Visibility.Visible;SessionTabs.SelectedItem=item;tab.StartAsync();}
/// <summary>
/// The ticket is honoured only if the license validates and the granted license code matches the
/// active one, ignoring case. It opens as a service tab with an empty PIN, and a minimized window
/// is restored.
/// </summary>
public async Task OpenPortalTicketAsync(string ticket){try{if(!await _license.ValidateAsync())throw new InvalidOperationException("Attiva la licenza DokuView prima di aprire il collegamento dal portale.");var grant=await _relay.RedeemLaunchAsync(ticket);if(!string.Equals(grant.LicenseCode,_license.State.Code,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Il collegamento appartiene a una licenza diversa.");OpenGuestTab(grant.Code,"",true);if(WindowState==WindowState.Minimized)WindowState=WindowState.Normal;Activate();}catch(Exception exception){MessageBox.Show(this,exception.Message,"Collegamento dal portale",MessageBoxButton.OK,MessageBoxImage.Information);}}
private void SessionTabs_SelectionChanged(object sender,SelectionChangedEventArgs e){
 // A tab losing selection releases its pointer so remote buttons are not left held down.
 foreach(var removed in e.RemovedItems.OfType<TabItem>().Select(item=>item.Content).OfType<GuestSessionTab>())
  _=removed.ReleasePointerAsync();
 // SelectionChanged bubbles up from nested selectors, so the source check makes only the tab
 // control's own changes move focus.
 if(SessionTabs is not null&&ReferenceEquals(e.Source,SessionTabs)&&SessionTabs.SelectedItem is TabItem selected&&selected.Content is GuestSessionTab tab)
  tab.FocusRemote();
}
/// <summary>
/// Guest side: polls every 500 ms until the host approves, throwing if the relay reports the
/// session closed. Frames are then routed to DisplayFrameAsync.
/// </summary>
private async Task WaitForApprovalAndStartGuestAsync(CancellationToken cancellationToken){try{while(!cancellationToken.IsCancellationRequested){var status=await _relay.StatusAsync(_code,_role,_token,cancellationToken);if(status.Closed)throw new InvalidOperationException("La sessione è stata chiusa.");if(status.Approved)break;await Task.Delay(500,cancellationToken);}_approved=true;await Dispatcher.InvokeAsync(()=>{FooterStatus.Text="Approvazione ricevuta · avvio stream adattivo…";RemoteStatusText.Text="Sessione approvata · connessione stream…";});_tiles=CreateTileTransport(DisplayFrameAsync);await GuestMediaLoopAsync(cancellationToken);}catch(OperationCanceledException){}catch(Exception exception){await Dispatcher.InvokeAsync(async()=>await FailAsync(exception));}}
private async Task GuestMediaLoopAsync(CancellationToken cancellationToken){try{await Task.WhenAll(_tiles!.RunAsync(cancellationToken),HeartbeatLoopAsync(cancellationToken));}catch(OperationCanceledException){}catch(Exception error){await Dispatcher.InvokeAsync(async()=>await FailAsync(error));}}
/// <summary>
/// The transport's status callback throws once the relay reports the session closed. Its error
/// callback posts to the footer without blocking the caller.
/// </summary>
private TileStreamTransport CreateTileTransport(Func<byte[],int,int,CancellationToken,Task>? display=null)=>new(_role,_code,_token,_crypto??throw new InvalidOperationException("Encryption is not initialized."),display,async()=>{if((await _relay.StatusAsync(_code,_role,_token,_sessionCancellation?.Token??CancellationToken.None)).Closed)throw new InvalidOperationException("La sessione è stata chiusa.");},error=>Dispatcher.BeginInvoke(()=>FooterStatus.Text=error.Message));
private async Task DisplayFrameAsync(byte[] frame,int width,int height,CancellationToken cancellationToken){
 // The bitmap is rebuilt only when the frame size changes. Stride is width×4 for Bgra32, so a
 // 1920-pixel row is 7680 bytes and the frame must hold width×height×4 bytes.
 await Dispatcher.InvokeAsync(()=>{cancellationToken.ThrowIfCancellationRequested();if(_remoteBitmap is null||_remoteBitmap.PixelWidth!=width||_remoteBitmap.PixelHeight!=height)_remoteBitmap=new(width,height,96,96,System.Windows.Media.PixelFormats.Bgra32,null);_remoteBitmap.WritePixels(new(0,0,width,height),frame,width*4,0);RemoteImage.Source=_remoteBitmap;RemoteStatusText.Text="Stream cifrato · controllo consentito";FooterStatus.Text="Video adattivo · riconnessione automatica";});
}
/// <summary>
/// Checks the relay every 15 seconds. Throwing on close faults the WhenAll that runs it.
/// </summary>
private async Task HeartbeatLoopAsync(CancellationToken cancellationToken){while(!cancellationToken.IsCancellationRequested){if((await _relay.StatusAsync(_code,_role,_token,cancellationToken)).Closed)throw new InvalidOperationException("The session was closed.");await Task.Delay(TimeSpan.FromSeconds(15),cancellationToken);}}
private CreateRequest RequestFor(CryptoSession crypto)=>new(){ Code=_code,Verifier=crypto.Verifier,PublicKey=crypto.PublicKey,Proof=crypto.Proof};
private async void Stop_Click(object sender,RoutedEventArgs e)=>await StopSessionAsync();
private void CopySessionId_Click(object sender,RoutedEventArgs e){
 // Nothing is copied unless a full 9-digit ID exists.
 if(_code.Length!=9)return;
 Clipboard.SetText(FormatCode(_code));
 HostStatusText.Text="ID copiato negli appunti";
}
/// <summary>
/// Setting Text raises this event again, and the flag stops the recursion. Digits are capped at 9,
/// so "1234567890" becomes "123 456 789", and the caret moves to the end.
/// </summary>
private void GuestCodeInput_TextChanged(object sender,TextChangedEventArgs e){
 if(_formattingSessionId)return;
 var formatted=FormatCode(new string(GuestCodeInput.Text.Where(char.IsDigit).Take(9).ToArray()));
 if(GuestCodeInput.Text==formatted)return;
 _formattingSessionId=true;GuestCodeInput.Text=formatted;GuestCodeInput.CaretIndex=formatted.Length;_formattingSessionId=false;
}
/// <summary>
/// Stop order: bridge (errors ignored), then cancellation. The field is cleared before Cancel so
/// re-entrant calls find nothing to cancel. The relay close runs only with full credentials, then
/// transport, token source and crypto are disposed.
/// </summary>
private async Task StopSessionAsync(bool resetUi=true){
 if(_helperHostActive){_helperHostActive=false;try{await AttendedHostBridge.StopAsync();}catch{}}
 var cancellationToken=_sessionCancellation;_sessionCancellation=null;cancellationToken?.Cancel();if(_code.Length==9&&_token.Length>0&&_role.Length>0)await _relay.CloseAsync(_code,_role,_token);
 if(_tiles is not null)await _tiles.DisposeAsync();_tiles=null;cancellationToken?.Dispose();_crypto?.Dispose();_crypto=null;
 _approved=false;_code=_token=_role=_hostPin="";
 _indicator?.Close();_indicator=null;_chat?.End();_chat=null;_hostChatButton=null;
 // Both handlers are removed before StartHost_Click is added back, so exactly one handler is
 // attached whatever state the button was in.
 if(resetUi){HomeView.Visibility=Visibility.Visible;RemoteView.Visibility=Visibility.Collapsed;HostCodePanel.Visibility=Visibility.Collapsed;RemoteImage.Source=null;_remoteBitmap=null;StartHostButton.Content="Crea sessione";StartHostButton.Click-=Stop_Click;StartHostButton.Click-=StartHost_Click;StartHostButton.Click+=StartHost_Click;RelayDot.Fill=new SolidColorBrush(Color.FromRgb(167,173,175));RelayText.Text="Pronto";FooterStatus.Text="";if(_helperOnly)Hide();}}
/// <summary>
/// Cancellation is not treated as a failure. Other errors stop the session before the message box
/// appears.
/// </summary>
private async Task FailAsync(Exception error){if(error is OperationCanceledException)return;await StopSessionAsync();MessageBox.Show(this,error.Message,"DokuView",MessageBoxButton.OK,MessageBoxImage.Warning);}
private void SetBusy(bool busy,string? text=null){StartHostButton.IsEnabled=!busy;JoinButton.IsEnabled=!busy;if(text is not null){RelayText.Text=text;FooterStatus.Text=text;}}
private void ShowIndicator(){
 // Sending through the chat fails with a message while no transport exists yet.
 _chat??=new SessionChatWindow(text=>_tiles?.SendChatAsync(text,_sessionCancellation?.Token??CancellationToken.None)??Task.FromException(new InvalidOperationException("La chat è ancora in avvio.")));
 var panel=new DockPanel{LastChildFill=true};
 var stop=new Button{Content="Termina",Background=System.Windows.Media.Brushes.White,Foreground=System.Windows.Media.Brushes.Black,Padding=new(10,4,10,4),Margin=new(4,6,6,6)};
 stop.Click+=async(_,_)=>await StopSessionAsync();DockPanel.SetDock(stop,Dock.Right);panel.Children.Add(stop);
 _hostChatButton=new Button{Content="Chat",Background=System.Windows.Media.Brushes.White,Foreground=System.Windows.Media.Brushes.Black,Padding=new(10,4,10,4),Margin=new(4,6,2,6)};
 _hostChatButton.Click+=(_,_)=>{_hostChatButton.Content="Chat";_chat?.Open();};DockPanel.SetDock(_hostChatButton,Dock.Right);panel.Children.Add(_hostChatButton);
 panel.Children.Add(new TextBlock{Text="● DokuView · controllo remoto",Foreground=System.Windows.Media.Brushes.White,FontWeight=FontWeights.Bold,VerticalAlignment=VerticalAlignment.Center,Margin=new(12,0,0,0)});
 // The bar sits 420 px left of the work area's right edge and 15 px below its top. It is topmost
 // and kept out of the taskbar.
 _indicator=new Window{Width=405,Height=44,WindowStyle=WindowStyle.None,ResizeMode=ResizeMode.NoResize,Topmost=true,ShowInTaskbar=false,Background=new SolidColorBrush(Color.FromRgb(184,36,43)),Content=panel,Left=SystemParameters.WorkArea.Right-420,Top=SystemParameters.WorkArea.Top+15};
 // Dragging starts only from the label, so presses on the buttons still reach them.
 panel.MouseLeftButtonDown+=(_,e)=>{if(e.OriginalSource is TextBlock)_indicator?.DragMove();};
 _indicator.Show();
}
private void WireHostChat(TileStreamTransport transport){
 // ShowIndicator usually creates the chat window first, so ??= keeps that instance.
 _chat??=new SessionChatWindow(text=>transport.SendChatAsync(text,_sessionCancellation?.Token??CancellationToken.None));
 // The ReferenceEquals checks drop events from a transport already replaced or cleared by
 // StopSessionAsync.
 transport.ChatReady+=()=>Dispatcher.BeginInvoke(()=>{if(ReferenceEquals(_tiles,transport)&&_hostChatButton is not null)_hostChatButton.IsEnabled=true;});
 transport.ChatReceived+=text=>Dispatcher.BeginInvoke(()=>{if(!ReferenceEquals(_tiles,transport)||_chat is null)return;_chat.Append("Operatore",text);_chat.Open();});
}
private async Task SendInputAsync(InputEvent input){
 // Input goes out only for an approved guest with a live session. Host windows ignore local mouse
 // and key events here.
 if(_role!="guest"||!_approved||_sessionCancellation is null)return;
 await _controlSendGate.WaitAsync();
 try{await _tiles!.SendInputAsync(input,_sessionCancellation.Token);}
 catch(OperationCanceledException){}
 catch(Exception e){FooterStatus.Text=e.Message;}
 finally{_controlSendGate.Release();}
}
/// <summary>
/// Maps a pointer to 0..1 coordinates on the letterboxed image. For example, an 800×600 control
/// showing 1920×1080 gives scale 0.4167, so the image is 800×450 with top 75, and a click at
/// (400,300) maps to (0.5,0.5). Points in the bars return false.
/// </summary>
private bool RemotePoint(MouseEventArgs e,out double x,out double y){x=y=0;if(RemoteImage.Source is not BitmapSource bitmap||RemoteImage.ActualWidth<=0||RemoteImage.ActualHeight<=0)return false;var scale=Math.Min(RemoteImage.ActualWidth/bitmap.PixelWidth,RemoteImage.ActualHeight/bitmap.PixelHeight);var width=bitmap.PixelWidth*scale;var height=bitmap.PixelHeight*scale;var left=(RemoteImage.ActualWidth-width)/2;var top=(RemoteImage.ActualHeight-height)/2;var p=e.GetPosition(RemoteImage);if(p.X<left||p.Y<top||p.X>left+width||p.Y>top+height)return false;x=(p.X-left)/width;y=(p.Y-top)/height;return true;}
/// <summary>
/// Moves closer than 45 ms to the last one sent are dropped.
/// </summary>
private async void RemoteImage_MouseMove(object sender,MouseEventArgs e){var now=Environment.TickCount64;if(now-_lastMouseMove<45||!RemotePoint(e,out var x,out var y))return;_lastMouseMove=now;await SendInputAsync(new(){Type="move",X=x,Y=y});}
/// <summary>
/// Capturing the mouse makes the matching button-up arrive even if released outside the image.
/// </summary>
private async void RemoteImage_MouseDown(object sender,MouseButtonEventArgs e){if(RemotePoint(e,out var x,out var y)){RemoteImage.Focus();RemoteImage.CaptureMouse();await SendInputAsync(new(){Type="down",X=x,Y=y,Button=e.ChangedButton==MouseButton.Right?"right":"left"});}}
/// <summary>
/// Capture is released even when the point falls outside the image.
/// </summary>
private async void RemoteImage_MouseUp(object sender,MouseButtonEventArgs e){if(RemotePoint(e,out var x,out var y))await SendInputAsync(new(){Type="up",X=x,Y=y,Button=e.ChangedButton==MouseButton.Right?"right":"left"});RemoteImage.ReleaseMouseCapture();}
private async void RemoteImage_MouseWheel(object sender,MouseWheelEventArgs e)=>await SendInputAsync(new(){Type="wheel",Delta=e.Delta});
private async void RemoteWindow_KeyDown(object sender,KeyEventArgs e){if(_role!="guest"||!_approved||RemoteView.Visibility!=Visibility.Visible)return;
 // Ctrl+V is handled locally. Clipboard text up to 65536 UTF-8 bytes is sent as one paste-text
 // event, and key repeats are ignored.
 if(e.Key==Key.V&&((e.KeyboardDevice.Modifiers&ModifierKeys.Control)==ModifierKeys.Control)){
  // The flag swallows the matching V key-up so the remote never sees a key-up without its
  // key-down.
  e.Handled=true;if(e.IsRepeat)return;_suppressPasteKeyUp=true;
  try{
   if(Clipboard.ContainsText()){
    var text=Clipboard.GetText();
    if(!string.IsNullOrEmpty(text)&&System.Text.Encoding.UTF8.GetByteCount(text)<=65536){await SendInputAsync(new(){Type="paste-text",Text=text});return;}
   }
   FooterStatus.Text="Copia prima un testo (max 64 KB), poi premi Ctrl+V.";
  }catch(System.Runtime.InteropServices.ExternalException){FooterStatus.Text="Impossibile leggere gli appunti locali. Riprova.";}
  return;
 }
 // Alt combinations arrive as Key.System, with the real key in SystemKey, before mapping to a
 // virtual-key code.
 e.Handled=true;var key=KeyInterop.VirtualKeyFromKey(e.Key==Key.System?e.SystemKey:e.Key);await SendInputAsync(new(){Type="keydown",Key=key});}
private async void RemoteWindow_KeyUp(object sender,KeyEventArgs e){if(_role!="guest"||!_approved||RemoteView.Visibility!=Visibility.Visible)return;if(e.Key==Key.V&&_suppressPasteKeyUp){_suppressPasteKeyUp=false;e.Handled=true;return;}e.Handled=true;var key=KeyInterop.VirtualKeyFromKey(e.Key==Key.System?e.SystemKey:e.Key);await SendInputAsync(new(){Type="keyup",Key=key});}
/// <summary>
/// Only 9-character codes are grouped 3-3-3, and anything else passes through unchanged. Expiry is
/// stored as Unix seconds.
/// </summary>
private static string FormatCode(string code)=>code.Length==9?$"{code[..3]} {code[3..6]} {code[6..]}":code;private string LicenseExpiry()=>$"Licenza valida fino al {DateTimeOffset.FromUnixTimeSeconds(_license.State.ExpiresAt):dd/MM/yyyy}";
private void HideWindow_Click(object sender, RoutedEventArgs e) { Hide(); }
/// <summary>
/// Runs on the UI thread. A host session is started only if none exists, and a missing 9-digit code
/// or 6-digit PIN afterwards is an error. The window is then shown for the consent prompt.
/// </summary>
private async Task<(string Code, string Pin)> EnsureHostPairingAsync() { return await await Dispatcher.InvokeAsync(async () => { if (_code.Length != 9) await StartHostAsync(); if (_code.Length != 9 || _hostPin.Length != 6) throw new InvalidOperationException("La sessione host non è stata creata."); Show(); Activate(); return (_code, _hostPin); }); }
private async Task StopHostPairingAsync() { await await Dispatcher.InvokeAsync(async () => await StopSessionAsync()); }
/// <summary>
/// Pairing counts as active only with a 9-digit code and a live cancellation source.
/// </summary>
private async Task<bool> IsPairingActiveAsync() { return await Dispatcher.InvokeAsync(() => _code.Length == 9 && _sessionCancellation is not null); }
}
