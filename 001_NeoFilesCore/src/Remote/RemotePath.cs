namespace NeoFiles.Core.Remote;

/// <summary>Remote-Pfade sind Unix-artig. Nur hier gehört die Rechnerei hin.</summary>
internal static class RemotePath {
    /// <summary>
    /// Null or empty gives "/". For example, "a\\b//c/" becomes "/a/b/c".
    /// </summary>
    public static string Normalize(string? path) {
        if (string.IsNullOrEmpty(path)) return "/";
        path = path.Replace('\\', '/');
        if (!path.StartsWith('/')) path = "/" + path;
        while (path.Contains("//")) path = path.Replace("//", "/");
        return path.Length <= 1 ? path : path.TrimEnd('/');
    }

    public static string? Parent(string path) {
        path = Normalize(path);
        // Root has no parent, and "/a" yields "/".
        if (path == "/") return null;
        var i = path.LastIndexOf('/');
        return i <= 0 ? "/" : path.Substring(0, i);
    }

    public static string Combine(string dir, string name) =>
        Normalize(dir.TrimEnd('/') + "/" + name.Replace('\\', '/'));
}
