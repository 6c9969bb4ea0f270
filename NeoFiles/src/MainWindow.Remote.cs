/*
 * Wires the search, duplicate, remote connection, hotlist, toolbar and update commands into the
 * window's command table and carries out the remote and hotlist parts itself. Remote work flows
 * from the connect dialog or an sftp, ftp or ftps URL into ConnectAsync, which builds an SFTP or
 * FTP source with the callbacks from Trust and shows it in a panel through GoAsync. Host
 * fingerprints, saved connections, hotlist entries and user buttons all live in Settings, and each
 * change is saved at once. User buttons either run a named command or start a program after
 * Placeholders has filled in the panels' state.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NeoFiles.Core.IO;
using NeoFiles.Core.Remote;
using NeoFiles.Dialogs;
using NeoFiles.Services;
using NeoFiles.Windows;

namespace NeoFiles;

/// <summary>Search, duplicates, FTP/SFTP connections, hotlist, user buttons and updates.</summary>
public sealed partial class MainWindow
{
    private void RegisterRemoteCommands()
    {
        Cmd("cm_Search", "Suchen …", () => new SearchWindow(this, LocalFolder(Active)) { Owner = this }.Show(), Key.F7, ModifierKeys.Alt);
        // The duplicates window goes through ShowThenReload, so both panels are read again after
        // it closes.
        Cmd("cm_Duplicates", "Doppelte Dateien …", () => ShowThenReload(new DuplicatesWindow(this, LocalFolder(Active))));
        Cmd("cm_Connect", "FTP/SFTP verbinden …", () => Connect(false), Key.F, ModifierKeys.Control);
        Cmd("cm_NewConnection", "Neue Verbindung …", () => Connect(true));
        Cmd("cm_Disconnect", "Trennen", async () =>
        {
            // Disconnecting only acts on an FTP or SFTP panel, which is switched to the local user
            // profile folder; a local panel is left untouched.
            if (Active.Source is FtpSource or SftpSource)
                await GoAsync(Active, LocalSource.Instance, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        });
        Cmd("cm_Hotlist", "Hotlist", ShowHotlist, Key.D, ModifierKeys.Control);
        Cmd("cm_AddHotlist", "Aktuellen Ordner hinzufügen", () =>
        {
            var location = Location(Active);
            // The entry's name is the last segment of the path; at a root such as "/", trimming
            // leaves nothing, so the full location is used as the name instead.
            Settings.Hotlist.Add(new HotlistEntry { Name = Path.GetFileName(Active.Path.TrimEnd('\\', '/')) is { Length: > 0 } n ? n : location, Path = location });
            Settings.Save();
            _status.Text = "Zur Hotlist hinzugefügt: " + location;
        });
        Cmd("cm_EditHotlist", "Hotlist bearbeiten …", () => { if (HotlistDialog.Show(this, Settings)) Settings.Save(); });
        Cmd("cm_ButtonBar", "Buttonleiste anpassen …", () =>
        {
            // A cancelled dialog changes nothing; after an accepted one the toolbar is rebuilt so
            // added or removed buttons show at once.
            if (!ButtonBarDialog.Show(this, Settings)) return;
            Settings.Save();
            BuildToolbar();
        });
        Cmd("cm_CheckUpdate", "Nach Updates suchen …", async () => await UpdateService.CheckAsync(this, quiet: false));
    }

    /// <summary>In a company build the update check and the company theme check run quietly after start.</summary>
    private async void StartupChecks()
    {
        // Without an update address both checks are skipped entirely.
        if (CompanyBranding.UpdateUrl is null) return;
        await UpdateService.CheckAsync(this, quiet: true);
        // A null result leaves the status bar unchanged.
        if (await CompanyBranding.CheckForUpdateAsync() is { } version)
            _status.Text = $"Neues Firmen-Design (Version {version}) ist ab dem nächsten Start aktiv.";
    }

    // ---------------------------------------------------------------- connections

    private async void Connect(bool startNew)
    {
        var conn = ConnectWindow.Show(this, Settings, startNew);
        // The dialog edits the saved connections, also when it is cancelled.
        Settings.Save();
        // A null result means the dialog was closed without choosing a connection.
        if (conn is not null) await ConnectAsync(Active, conn, conn.InitialPath);
    }

    /// <summary>
    /// Host keys already in KnownHosts ("host:port") are accepted; any other is asked for and
    /// stored once accepted. Certificates are asked with the text the connector gives.
    /// </summary>
    private RemoteTrust Trust() => new()
    {
        HostKey = (host, port, fingerprint) => Dispatcher.Invoke(() =>
        {
            // Dispatcher.Invoke runs each question on the UI thread and blocks the connector's
            // calling thread until the user answers. Fingerprints are keyed by host and port, so
            // the same host on ports 22 and 2222 is trusted separately.
            var key = $"{host}:{port}";
            Settings.KnownHosts.TryGetValue(key, out var known);
            // An exact match passes without asking; no stored entry gives a question, and a
            // different stored one gives a warning that the key changed.
            if (known == fingerprint) return true;
            var text = known is null
                ? $"Der Server {key} ist noch unbekannt.\n\nFingerabdruck (SHA-256):\n{fingerprint}\n\nDem Server vertrauen und verbinden?"
                : $"ACHTUNG: Der Schlüssel von {key} hat sich geändert!\n\nBisher: {known}\nJetzt:  {fingerprint}\n\nNur verbinden, wenn die Änderung bekannt ist. Trotzdem verbinden?";
            if (MessageDialog.Show(this, "Server-Schlüssel", text, MessageBoxButton.YesNo,
                    known is null ? DialogIcon.Question : DialogIcon.Warning) != MessageBoxResult.Yes) return false;
            // Only an accepted key is stored, replacing any older fingerprint for that host and
            // port, and it is saved at once so the next connect passes silently.
            Settings.KnownHosts[key] = fingerprint;
            Settings.Save();
            return true;
        }),
        Certificate = (host, certificate, errors) => Dispatcher.Invoke(() =>
            MessageDialog.Show(this, "Zertifikat", $"Das Zertifikat von {host} wurde nicht bestätigt ({errors}).\n\n{certificate}\n\nTrotzdem verbinden?",
                MessageBoxButton.YesNo, DialogIcon.Warning) == MessageBoxResult.Yes),
    };

    /// <summary>Opens conn by its protocol and shows path in the panel; a failure is shown.</summary>
    private async Task ConnectAsync(FilePanel p, RemoteConnection conn, string path)
    {
        _status.Text = $"Verbinde mit {conn.Host} …";
        try
        {
            // The connectors time out by themselves; the trust questions may take the user longer.
            IFileSource source = conn.Protocol == RemoteProtocol.Sftp
                ? await SftpSource.ConnectAsync(conn, Trust(), default)
                : await FtpSource.ConnectAsync(conn, Trust(), default);
            // A blank path opens the server root "/".
            await GoAsync(p, source, string.IsNullOrWhiteSpace(path) ? "/" : path);
            _status.Text = "Verbunden: " + source.DisplayName;
        }
        catch (Exception ex)
        {
            // Every exception, from connecting or from opening the first folder, ends here and is
            // reported in both the status bar and a dialog.
            _status.Text = "Verbindung fehlgeschlagen";
            MessageDialog.Show(this, "Verbinden", $"Verbindung zu {conn.Host} fehlgeschlagen:\n{ex.Message}", MessageBoxButton.OK, DialogIcon.Error);
        }
    }

    /// <summary>
    /// sftp://, ftp://, ftps:// locations: the open connection, else the saved one of that scheme
    /// and host, else a new one for that host.
    /// </summary>
    private async Task OpenRemoteUrlAsync(FilePanel p, Uri uri)
    {
        // The URL path is unescaped, so %20 becomes a space before it is used as the remote
        // folder.
        var path = Uri.UnescapeDataString(uri.AbsolutePath);
        // Uri gives -1 when neither the URL nor its scheme supplies a port, which becomes 0 here
        // and matches any saved port. Uri knows 21 as the ftp default, so an ftp URL without a
        // port still matches only connections on port 21.
        var port = uri.Port > 0 ? uri.Port : 0;
        // Scheme must match exactly, and the host is compared case-insensitively.
        bool Fits(RemoteConnection c) => c.Scheme == uri.Scheme && string.Equals(c.Host, uri.Host, StringComparison.OrdinalIgnoreCase)
            && (port == 0 || c.EffectivePort == port);
        // The tabs of both panels are searched first, so a server that is already open is reused
        // instead of connecting again.
        var open = _left.Tabs.Concat(_right.Tabs).Select(t => t.Source)
            .FirstOrDefault(s => s is FtpSource f && Fits(f.Connection) || s is SftpSource x && Fits(x.Connection));
        if (open is not null)
        {
            await GoAsync(p, open, path);
            return;
        }
        // With no open and no saved match, a connection is built from the URL alone and not added
        // to Settings.Connections. ftps maps to explicit FTPS, and any other scheme that is not
        // sftp maps to plain FTP.
        var conn = Settings.Connections.FirstOrDefault(Fits) ?? new RemoteConnection
        {
            Name = uri.Host, Host = uri.Host, Port = port, User = Uri.UnescapeDataString(uri.UserInfo),
            Protocol = uri.Scheme switch { "sftp" => RemoteProtocol.Sftp, "ftps" => RemoteProtocol.FtpsExplicit, _ => RemoteProtocol.Ftp },
        };
        await ConnectAsync(p, conn, path);
    }

    /// <summary>The panel's place as the hotlist and the location resolver take it.</summary>
    private static string Location(FilePanel p) => p.Source switch
    {
        FtpSource f => $"{f.Connection.Scheme}://{f.Connection.Host}{(f.Connection.Port > 0 ? ":" + f.Connection.Port : "")}{p.Path}",
        SftpSource s => $"sftp://{s.Connection.Host}{(s.Connection.Port > 0 ? ":" + s.Connection.Port : "")}{p.Path}",
        ListSource l => l.Home ?? p.Path,
        _ => p.Path,
    };

    // ---------------------------------------------------------------- hotlist

    private void ShowHotlist()
    {
        // The menu opens centred on the active list. Hotlist entries come first, then a separator
        // only if there were any, then the add and edit commands.
        var menu = new ContextMenu { PlacementTarget = Active.List, Placement = System.Windows.Controls.Primitives.PlacementMode.Center };
        foreach (var h in Settings.Hotlist)
        {
            var item = new MenuItem { Header = h.Name, InputGestureText = h.Path };
            var path = h.Path;
            // Active is read at click time, so the entry opens in whichever panel is active then,
            // and focus returns to that panel's list afterwards.
            item.Click += async (_, _) => { await OpenLocationAsync(Active, path); Active.List.Focus(); };
            menu.Items.Add(item);
        }
        if (menu.Items.Count > 0) menu.Items.Add(new Separator());
        foreach (var name in new[] { "cm_AddHotlist", "cm_EditHotlist" })
        {
            // Captions come from the command table, so both commands must already be registered by
            // RegisterRemoteCommands.
            var item = new MenuItem { Header = _commands[name].Caption };
            item.Click += (_, _) => RunCommand(name);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    // ---------------------------------------------------------------- user buttons

    private void BuildToolbar()
    {
        // Clearing first lets this run again after the button bar dialog without duplicating
        // buttons; the settings button is always added last.
        _toolbar.Children.Clear();
        foreach (var b in Settings.UserButtons)
        {
            // The buttons are not focusable, so clicking one leaves keyboard focus in the file
            // list. The tooltip is trimmed so that a button without parameters shows just its
            // command.
            var button = new Button { Content = b.Name, ToolTip = (b.Command + " " + b.Parameters).Trim(), Margin = new Thickness(0, 0, 4, 0), Focusable = false };
            var ub = b;
            button.Click += (_, _) => RunUserButton(ub);
            _toolbar.Children.Add(button);
        }
        var edit = new Button { Content = "⚙", ToolTip = _commands["cm_ButtonBar"].Caption, Focusable = false };
        edit.Click += (_, _) => RunCommand("cm_ButtonBar");
        _toolbar.Children.Add(edit);
    }

    /// <summary>A cm_ command runs inside; any other program starts with its placeholders filled in.</summary>
    private void RunUserButton(UserButton b)
    {
        // The cm_ prefix is matched case-insensitively. RunCommand returns false for a name that
        // is not in the command table, and that is reported instead of starting a program.
        if (b.Command.StartsWith("cm_", StringComparison.OrdinalIgnoreCase))
        {
            if (!RunCommand(b.Command))
                MessageDialog.Show(this, b.Name, $"Unbekannter Befehl „{b.Command}“.", MessageBoxButton.OK, DialogIcon.Warning);
            return;
        }
        // An empty StartIn falls back to the active panel's local folder; a StartIn that is given
        // may itself contain placeholders.
        var folder = b.StartIn.Length > 0 ? Placeholders(b.StartIn) : LocalFolder(Active);
        Start(Placeholders(b.Command), Placeholders(b.Parameters), folder);
    }

    /// <summary>
    /// %P current folder, %T the other panel's folder, %N name under the cursor, %F its full path,
    /// %S the marked files' full paths (quoted), %L a temporary file listing them one per line.
    /// </summary>
    private string Placeholders(string text)
    {
        // Active and Other are read once, so every placeholder refers to the same pair of panels.
        // The selection's paths are gathered once for both %S and %L.
        var (p, o) = (Active, Other);
        var selection = p.Selection.Select(e => e.FullPath).ToList();
        // %N and %F become empty when nothing is focused or the cursor is on the parent entry. %S
        // quotes each path and joins them with spaces, so two files give "C:\a.txt" "C:\b.txt".
        var result = text
            .Replace("%P", p.Path).Replace("%T", o.Path)
            .Replace("%N", p.Focused is { IsParent: false } n ? n.Name : "")
            .Replace("%F", p.Focused is { IsParent: false } f ? f.FullPath : "")
            .Replace("%S", string.Join(" ", selection.Select(s => $"\"{s}\"")));
        // The list file is written only when %L occurs. Its name carries a GUID in N format (32
        // hex digits, no hyphens), so every call makes a new file in the temp folder.
        if (result.Contains("%L"))
        {
            var list = Path.Combine(Path.GetTempPath(), $"neofiles-liste-{Guid.NewGuid():N}.txt");
            File.WriteAllLines(list, selection);
            result = result.Replace("%L", list);
        }
        return result;
    }
}
