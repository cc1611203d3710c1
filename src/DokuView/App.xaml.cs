using System;
using System.Linq;
using System.Windows;
using DokuView.Services;

namespace DokuView;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        try
        {
            // Keep the URL handler aligned with the executable users actually run.
            PortalProtocol.RegisterCurrentUser();
        }
        catch
        {
            // A blocked registry write must not prevent using DokuView manually.
        }

        // The first argument that parses as a portal ticket wins; any further ticket arguments are
        // ignored.
        var ticket = e.Args.Select(PortalProtocol.Ticket).FirstOrDefault(value => value is not null);
        if (ticket is null) return;

        // Deferred to idle so the main window exists first; if it is not a MainWindow, the ticket
        // is dropped.
        Dispatcher.BeginInvoke(async () =>
        {
            if (MainWindow is MainWindow main) await main.OpenPortalTicketAsync(ticket);
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }
}
