using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows;

namespace NeoFiles.Services;

/// <summary>Windows clipboard interchange: CF_HDROP file list plus the Explorer Preferred-DropEffect.</summary>
public static class FileClipboard
{
    private const string DropEffect = "Preferred DropEffect";

    /// <summary>Put paths on the clipboard so they paste into Explorer/other apps.</summary>
    public static void Set(IEnumerable<string> paths, bool cut)
    {
        StringCollection list = new();
        foreach (string p in paths) list.Add(p);
        DataObject data = new();
        data.SetFileDropList(list);
        // Explorer honours DROPEFFECT_MOVE (2, cut) / COPY|LINK (5) published in the Preferred drop effect stream.
        data.SetData(DropEffect, new MemoryStream(BitConverter.GetBytes(cut ? 2 : 5)));
        // A plain-text copy, one path per line, for targets that accept only text.
        data.SetText(string.Join(Environment.NewLine, list.Cast<string>()));
        // copy: true keeps the data on the clipboard after the application exits.
        Clipboard.SetDataObject(data, copy: true);
    }

    /// <summary>Read a file drop list; returns list + true if the clipboard asked for a move (cut).</summary>
    public static (List<string> paths, bool cut) Get()
    {
        try
        {
            IDataObject? data = Clipboard.GetDataObject();
            // No file list means an empty result that is not a cut.
            if (data is null || !data.GetDataPresent(DataFormats.FileDrop)) return (new(), false);
            List<string> paths = ((string[]?)data.GetData(DataFormats.FileDrop))?.ToList() ?? new();
            bool cut = false;
            // The effect stream may be absent or shorter than four bytes; then the paste is
            // treated as a copy.
            if (data.GetData(DropEffect) is MemoryStream ms && ms.Length >= 4)
            {
                // Copy publishes 5, which has the move bit (2) clear, so it reads back as not cut.
                byte[] b = new byte[4];
                _ = ms.Read(b, 0, 4);
                cut = (BitConverter.ToInt32(b, 0) & 2) != 0;            // DROPEFFECT_MOVE
            }
            return (paths, cut);
        }
        catch { return (new(), false); }
    }

    public static bool HasFiles()
    {
        // Any failure to access the clipboard, for example when another process holds it, reports
        // no files.
        try { return Clipboard.ContainsFileDropList(); }
        catch { return false; }
    }
}
