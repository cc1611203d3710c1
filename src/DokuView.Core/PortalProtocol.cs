/*
 * Registers the dokuview scheme for the current Windows user so such links launch this executable
 * with the link as its argument, and reads the ticket back from those links.
 */
using Microsoft.Win32;

namespace DokuView.Services;

/// <summary>The dokuview: launch links that the portal opens: dokuview://open?ticket=...</summary>
public static class PortalProtocol
{
    const string Scheme = "dokuview";

    public static void RegisterCurrentUser()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        using var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{Scheme}");
        key.SetValue("", "URL:DokuView");
        key.SetValue("URL Protocol", "");
        using var command = key.CreateSubKey(@"shell\open\command");
        command.SetValue("", $"\"{Environment.ProcessPath}\" \"%1\"");
    }

    /// <summary>
    /// Yields null unless the argument is an absolute dokuview URI carrying a non-empty ticket
    /// parameter.
    /// </summary>
    public static string? Ticket(string argument)
        => Uri.TryCreate(argument, UriKind.Absolute, out var link) && link.Scheme == Scheme
            && System.Web.HttpUtility.ParseQueryString(link.Query)["ticket"] is { Length: > 0 } ticket ? ticket : null;
}
