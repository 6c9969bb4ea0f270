using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows;
using NeoFiles.Core.Updates;
using NeoFiles.Dialogs;

namespace NeoFiles.Services;

/// <summary>
/// Program update: check latest.json, download and verify the new exe beside the running one,
/// swap it in at exit and start it.
/// </summary>
public static class UpdateService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    private static string ExePath => Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "NeoFiles.exe");
    /// <summary>The verified download waiting for the swap at exit.</summary>
    private static string PendingPath => ExePath + ".update";
    /// <summary>The replaced exe; a running file cannot be deleted, only renamed.</summary>
    private static string OldPath => ExePath + ".old";

    public static string LocalVersion =>
        Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0";

    /// <summary>Removes what an earlier swap left behind.</summary>
    public static void CleanupLeftovers()
    {
        try { if (File.Exists(OldPath)) File.Delete(OldPath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>At exit: puts a downloaded update in place of the running exe and starts it.</summary>
    public static void RestartIfPending()
    {
        if (!File.Exists(PendingPath)) return;
        try
        {
            File.Move(ExePath, OldPath, overwrite: true);
            File.Move(PendingPath, ExePath);
            Process.Start(new ProcessStartInfo(ExePath) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception) { }
    }

    /// <summary>
    /// Checks for a newer version and, when the user agrees, downloads and verifies it. Quiet:
    /// no message when there is no offer or the check fails.
    /// </summary>
    public static async Task CheckAsync(Window owner, bool quiet)
    {
        try
        {
            var json = await Http.GetStringAsync(CompanyBranding.UpdateUrl ?? UpdateCheck.DefaultUrl);
            var offer = UpdateCheck.Evaluate(json, LocalVersion);
            if (offer is null)
            {
                if (!quiet) MessageDialog.Show(owner, "Update", $"NeoFiles {UpdateCheck.SplitInformational(LocalVersion).Version} ist aktuell.", MessageBoxButton.OK, DialogIcon.Info);
                return;
            }
            if (MessageDialog.Show(owner, "Update", $"Version {offer.Label} ist verfügbar" +
                    (offer.Size > 0 ? $" ({Core.Model.SizeFormat.Short(offer.Size)})" : "") + ".\n\nJetzt herunterladen? Sie wird beim Beenden installiert.",
                    MessageBoxButton.YesNo, DialogIcon.Question) != MessageBoxResult.Yes) return;

            var data = await Http.GetByteArrayAsync(offer.DownloadUrl);
            if (!Convert.ToHexString(SHA256.HashData(data)).Equals(offer.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Die Prüfsumme des Downloads stimmt nicht.");
            if (data.Length > 4 && data[0] == (byte)'P' && data[1] == (byte)'K')
            {
                // A ZIP download: the exe inside is the update.
                using var zip = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read);
                var exe = zip.Entries.FirstOrDefault(e => e.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidDataException("Das Archiv enthält keine .exe.");
                using var ms = new MemoryStream();
                using (var es = exe.Open()) es.CopyTo(ms);
                data = ms.ToArray();
            }
            await File.WriteAllBytesAsync(PendingPath, data);
            if (!quiet) MessageDialog.Show(owner, "Update", $"Version {offer.Label} wird beim Beenden installiert.", MessageBoxButton.OK, DialogIcon.Info);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException
            or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidDataException)
        {
            if (!quiet) MessageDialog.Show(owner, "Update", "Die Update-Prüfung ist fehlgeschlagen:\n" + ex.Message, MessageBoxButton.OK, DialogIcon.Error);
        }
    }
}
