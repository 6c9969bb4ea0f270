/*
 * Shows the stored FTP/SFTP connections in a list beside an edit form and hands the chosen one
 * back to the caller. The entry shown in the form is `_current`. Show copies an entry into the
 * controls, and Save writes the controls back into it. Save runs before any switch to another
 * entry, so edits are not lost. Refresh rebinds the list and selects an entry, which fires the
 * selection handler. The static Show runs the dialog and then removes every entry that has no
 * host.
 */
using System.Windows;
using System.Windows.Controls;
using NeoFiles.Core.Remote;
using NeoFiles.Dialogs;
using NeoFiles.Services;

namespace NeoFiles.Windows;

/// <summary>Auswahl und Bearbeitung gespeicherter FTP-/SFTP-Verbindungen.</summary>
public sealed class ConnectWindow : FormDialog
{
    /// <summary>
    /// Set only by the connect button after a full save succeeds. It stays null when the dialog is
    /// closed any other way, and the static Show returns it as is.
    /// </summary>
    public RemoteConnection? Result { get; private set; }

    private readonly AppSettings _settings;
    private readonly ListBox _list = new() { Height = 300, Width = 230 };
    private readonly TextBox _name = new();
    private readonly TextBox _host = new();
    private readonly TextBox _port = new();
    private readonly TextBox _user = new();
    private readonly TextBox _path = new();
    private readonly TextBox _key = new();
    private readonly PasswordBox _password = new();
    private readonly ComboBox _protocol = new();
    private readonly CheckBox _passive = new() { Content = "Passiver Modus (FTP)", IsChecked = true, Margin = new Thickness(0, 8, 0, 0) };
    /// <summary>
    /// The entry the form is bound to. Save writes into it, Show fills the form from it, and null
    /// makes Save return false.
    /// </summary>
    private RemoteConnection? _current;

    private ConnectWindow(AppSettings settings, bool startNew)
    {
        _settings = settings;
        Title = "FTP / SFTP verbinden";
        var root = new Grid { Width = 720 };
        root.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(new() { Width = new GridLength(18) });
        root.ColumnDefinitions.Add(new());

        var left = new StackPanel();
        left.Children.Add(Caption("GESPEICHERTE VERBINDUNGEN"));
        left.Children.Add(_list);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        var newBtn = new Button { Content = "Neu", Margin = new Thickness(0, 0, 6, 0) };
        newBtn.Click += (_, _) => NewConnection();
        var copyBtn = new Button { Content = "Kopie", Margin = new Thickness(0, 0, 6, 0) };
        copyBtn.Click += (_, _) =>
        {
            if (_current == null) return;
            // Writes the form into the current entry first, so the copy takes the values as
            // currently typed rather than the last stored ones. A form that does not save makes
            // no copy.
            if (!Save(silent: false)) return;
            var copy = new RemoteConnection
            {
                Name = _current.Name + " (Kopie)", Protocol = _current.Protocol, Host = _current.Host, Port = _current.Port,
                User = _current.User, Password = _current.Password, InitialPath = _current.InitialPath,
                Passive = _current.Passive, PrivateKeyFile = _current.PrivateKeyFile,
            };
            _settings.Connections.Add(copy);
            // Refresh selects the copy, and the selection handler and Show make it `_current`. The
            // form then shows the copy, not the original.
            Refresh(copy);
        };
        var delBtn = new Button { Content = "Löschen" };
        delBtn.Click += (_, _) =>
        {
            if (_current == null) return;
            _settings.Connections.Remove(_current);
            // Clearing `_current` first means the selection handler's Save returns false at once.
            // This keeps the form from being written into the removed entry.
            _current = null;
            Refresh(_settings.Connections.FirstOrDefault());
        };
        row.Children.Add(newBtn);
        row.Children.Add(copyBtn);
        row.Children.Add(delBtn);
        left.Children.Add(row);
        root.Children.Add(left);

        var form = new StackPanel();
        Grid.SetColumn(form, 2);

        void Field(string label, Control control)
        {
            form.Children.Add(Lbl(label));
            form.Children.Add(control);
        }

        form.Children.Add(Caption("VERBINDUNG"));
        Field("Name", _name);
        // The item order here fixes the indices that Show and Save map to RemoteProtocol: 0 SFTP,
        // 1 FTP, 2 explicit FTPS, 3 implicit FTPS. Reordering the items needs both switches
        // changed too.
        foreach (var p in new[] { "SFTP (SSH)", "FTP (unverschlüsselt)", "FTPS (explizit, TLS)", "FTPS (implizit)" }) _protocol.Items.Add(p);
        Field("Protokoll", _protocol);
        // Server + Port: Portfeld lässt sich leer lassen (Standardport je Protokoll)
        var hostline = new Grid();
        hostline.ColumnDefinitions.Add(new());
        hostline.ColumnDefinitions.Add(new() { Width = new GridLength(90) });
        var hostCol = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
        hostCol.Children.Add(Lbl("Server"));
        hostCol.Children.Add(_host);
        var portCol = new StackPanel();
        Grid.SetColumn(portCol, 1);
        portCol.Children.Add(Lbl("Port (leer = Standard)"));
        portCol.Children.Add(_port);
        hostline.Children.Add(hostCol);
        hostline.Children.Add(portCol);
        form.Children.Add(hostline);
        Field("Benutzer (leer = anonym bei FTP)", _user);
        Field("Kennwort (wird verschlüsselt gespeichert)", _password);
        Field("Privater Schlüssel (SFTP, optional)", _key);
        Field("Startordner", _path);
        form.Children.Add(_passive);
        form.Children.Add(ErrorText);
        var buttons = Buttons("Verbinden", () =>
        {
            // A non-silent save, so an empty host or a bad port shows an error and keeps the
            // dialog open.
            if (!Save()) return;
            Result = _current;
            Accept();
        });
        form.Children.Add(buttons);
        root.Children.Add(form);
        Content = root;

        _list.SelectionChanged += (_, _) =>
        {
            // Refresh also raises this event, both when it clears ItemsSource (no item) and when
            // it sets SelectedItem. The type check skips null, and the comparison skips the entry
            // already shown. Before switching, the form goes silently into the old entry.
            if (_list.SelectedItem is RemoteConnection c && c != _current)
            {
                Save(silent: true);  // ungültigen Eintrag stillschweigend verwerfen
                Show(c);
            }
        };
        // With startNew, or with no stored connections (FirstOrDefault gives null), nothing is
        // shown here. NewConnection then adds a blank entry and selects it.
        Refresh(startNew ? null : _settings.Connections.FirstOrDefault());
        if (startNew || _settings.Connections.Count == 0) NewConnection();
    }

    private void NewConnection()
    {
        // Keeps edits to the previous entry before the form is loaded with the new one.
        Save(silent: true);
        var c = new RemoteConnection { Name = "Neue Verbindung", Protocol = RemoteProtocol.Sftp, InitialPath = "/" };
        _settings.Connections.Add(c);
        Refresh(c);
        _host.Focus();
    }

    private void Refresh(RemoteConnection? select)
    {
        // Connections is a plain list without change notification. Clearing and resetting
        // ItemsSource makes the ListBox re-read added and removed entries.
        _list.ItemsSource = null;
        _list.ItemsSource = _settings.Connections;
        if (select != null) { _list.SelectedItem = select; Show(select); }
    }

    private void Show(RemoteConnection c)
    {
        _current = c;
        _name.Text = c.Name;
        // Mirrors the switch in Save. Any protocol value not listed appears as SFTP.
        _protocol.SelectedIndex = c.Protocol switch { RemoteProtocol.Ftp => 1, RemoteProtocol.FtpsExplicit => 2, RemoteProtocol.FtpsImplicit => 3, _ => 0 };
        _host.Text = c.Host;
        // Port 0 stands for the protocol's default and shows as an empty field. Save turns an
        // empty field back into 0.
        _port.Text = c.Port > 0 ? c.Port.ToString() : "";
        _user.Text = c.User;
        _password.Password = c.Password;
        _key.Text = c.PrivateKeyFile ?? "";
        _path.Text = c.InitialPath;
        _passive.IsChecked = c.Passive;
    }

    /// <param name="silent">kein Fehlerdialog, sondern false zurückmelden (Nebenwirkung: Eintrag bleibt ohne Host liegen)</param>
    private bool Save(bool silent = false)
    {
        if (_current == null) return false;
        if (!silent && _host.Text.Trim().Length == 0) { ShowError("Bitte einen Server angeben."); return false; }
        // Port leer ist erlaubt (den Client-Standardport übernehmen lassen); ein nicht-leerer, aber ungültiger
        // Port ist ein Fehler – statt stillschweigend auf den Standard zurückzufallen, melden.
        if (_port.Text.Trim().Length > 0 && (!int.TryParse(_port.Text, out var p) || p < 1 || p > 65535))
        {
            if (!silent) ShowError("Ungültiger Port.");
            return false;
        }
        // A blank name falls back to the trimmed host text, which after a silent save may itself
        // be empty.
        _current.Name = _name.Text.Trim().Length > 0 ? _name.Text.Trim() : _host.Text.Trim();
        _current.Protocol = _protocol.SelectedIndex switch { 1 => RemoteProtocol.Ftp, 2 => RemoteProtocol.FtpsExplicit, 3 => RemoteProtocol.FtpsImplicit, _ => RemoteProtocol.Sftp };
        _current.Host = _host.Text.Trim();
        // Reached only with a blank or valid port, so a failed parse here means blank and gives 0.
        _current.Port = int.TryParse(_port.Text, out var port) ? port : 0;
        _current.User = _user.Text.Trim();
        _current.Password = _password.Password;
        _current.PrivateKeyFile = _key.Text.Trim().Length > 0 ? _key.Text.Trim() : null;
        // A blank start folder is stored as the root "/".
        _current.InitialPath = _path.Text.Trim().Length > 0 ? _path.Text.Trim() : "/";
        _current.Passive = _passive.IsChecked == true;
        return true;
    }

    /// <summary>Liefert die gewählte Verbindung.</summary>
    public static RemoteConnection? Show(Window owner, AppSettings settings, bool startNew)
    {
        // Blocks until the dialog closes. The cleanup after it runs whether the dialog was
        // accepted or cancelled.
        var dlg = new ConnectWindow(settings, startNew) { Owner = owner };
        dlg.ShowDialog();
        // einen nie befüllten Eintrag (Neu angelegt, aber nichts eingetragen) nicht mitspeichern
        settings.Connections.RemoveAll(c => string.IsNullOrWhiteSpace(c.Host));
        return dlg.Result;
    }
}
