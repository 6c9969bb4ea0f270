/*
 * Holds the user's preferences and persists them as indented JSON at AppPaths.SettingsFile. Load
 * deserializes the file, falls back to defaults on any failure, then decrypts each connection's
 * ProtectedPassword into Password. Save does the reverse: it encrypts each Password into
 * ProtectedPassword, writes a temporary file and moves it over the settings file. Encryption uses
 * Windows DPAPI with CurrentUser scope, so a file carried to another account or machine loads with
 * empty passwords. Errors in Load and Save are swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using NeoFiles.Core.Ops;
using NeoFiles.Core.Remote;

namespace NeoFiles.Services;

/// <summary>Application settings persisted as JSON at AppPaths.SettingsFile.</summary>
public sealed class AppSettings
{
    /// <summary>
    /// System.Text.Json rejects NaN as a number by default, so the options allow named literals;
    /// without them Save would throw and the failure would be swallowed.
    /// </summary>
    public double WindowLeft { get; set; } = double.NaN;
    public double WindowTop { get; set; } = double.NaN;
    public double WindowWidth { get; set; } = 1500;
    public double WindowHeight { get; set; } = 920;
    public bool WindowMaximized { get; set; }

    public string Theme { get; set; } = "Neon";
    public PanelState Left { get; set; } = new();
    public PanelState Right { get; set; } = new();
    public bool RightActive { get; set; }

    public double SplitRatio { get; set; } = 0.5;

    public bool NaturalSort { get; set; } = true;
    public bool ShowHidden { get; set; }
    public bool ShowSystem { get; set; }
    public bool QuickSearchLetters { get; set; } = true;
    public bool DeleteToRecycleBin { get; set; } = true;
    public bool ConfirmDelete { get; set; } = true;
    public bool ShowCopyDialog { get; set; } = true;
    public string Editor { get; set; } = "notepad.exe";
    public string Terminal { get; set; } = "cmd.exe";

    public bool ShowToolbar { get; set; } = true;
    public bool ShowCommandLine { get; set; } = true;
    public bool ShowFunctionKeys { get; set; } = true;
    public bool ShowDriveButtons { get; set; } = true;
    public bool CompactRows { get; set; }
    public bool SizeShort { get; set; }
    public bool SelectFoldersWithGroup { get; set; }

    /// <summary>
    /// System.Text.Json assigns deserialized collections through the setters, so a list present in
    /// the file replaces these initial values entirely rather than merging with them.
    /// </summary>
    public List<HotlistEntry> Hotlist { get; set; } = new();
    public List<RemoteConnection> Connections { get; set; } = new();
    public Dictionary<string, string> KnownHosts { get; set; } = new();
    public List<UserButton> UserButtons { get; set; } = new();
    public List<string> CommandHistory { get; set; } = new();
    public List<string> SearchHistory { get; set; } = new();
    public List<string> SelectionMasks { get; set; } = new() { "*.*", "*.txt", "*.jpg;*.png;*.gif", "*.doc*;*.xls*;*.pdf" };
    public Dictionary<string, string> SavedSelections { get; set; } = new();

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(AppPaths.SettingsFile))
            {
                string json = File.ReadAllText(AppPaths.SettingsFile);
                // A file containing only the JSON literal null deserializes to null, which is
                // replaced by defaults here.
                AppSettings s = JsonSerializer.Deserialize<AppSettings>(json, Json) ?? new AppSettings();
                // A missing, empty or undecryptable ProtectedPassword yields an empty Password.
                foreach (RemoteConnection c in s.Connections) c.Password = Unprotect(c.ProtectedPassword);
                return s;
            }
        }
        catch { /* defaults */ }
        // Missing, unreadable or malformed files all end here with fresh defaults.
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            // This overwrites ProtectedPassword on the live connection objects before serializing.
            // An empty password, or one DPAPI fails to encrypt, becomes null.
            foreach (RemoteConnection c in Connections) c.ProtectedPassword = Protect(c.Password);
            // Writing to a side file first and then moving it over the target means a failed write
            // leaves the previous settings file intact.
            string tmp = AppPaths.SettingsFile + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
            File.Move(tmp, AppPaths.SettingsFile, overwrite: true);
        }
        catch { /* settings are best-effort */ }
    }

    private static string? Protect(string plain)
    {
        if (string.IsNullOrEmpty(plain)) return null;
        try { return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser)); }
        catch { return null; }
    }

    private static string Unprotect(string? data)
    {
        if (string.IsNullOrEmpty(data)) return "";
        // DPAPI rejects data from another user or tampered bytes, and FromBase64String rejects bad
        // text; both fall back to an empty string.
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(data), null, DataProtectionScope.CurrentUser)); }
        catch { return ""; }
    }
}
