/*
 * Defines the package manifest and the checks that gate it. Read refuses linked paths,
 * deserializes the JSON manifest without regard to property-name case and then runs Validate,
 * which checks compatibility, the id, the version and name, the launch contract and every
 * inventory entry. Resolve is the shared path gate: it rejects unsafe relative paths and maps safe
 * ones under a root, and InstalledPackage uses it to locate its launch target. Hash returns a
 * file's SHA-256 as uppercase hex, which the manifest's case-insensitive hash pattern accepts.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace Genesis.Studio.Delivery;

public sealed record PackageFile(string Path, long Bytes, string Sha256);
public sealed record PackageManifest(
    int Schema, string Id, string Name, string Description, string Version, string Platform,
    int StudioApi, string EntryPoint, string LaunchKind, PackageFile[] Files);

public static class PackageContract
{
    public const int Api = 1;
    public const string StudioId = "genesis-studio";
    public const string ManifestName = "genesis-package.json";
    public static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    public static string Root => Environment.GetEnvironmentVariable("GENESIS_STUDIO_INSTALL_ROOT")
        is { Length: > 0 } r ? Path.GetFullPath(r)
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Genesis", "Studio", "Delivery");

    public static void Validate(PackageManifest m)
    {
        // Schema and StudioApi must both equal Api, which is 1, and Platform must match exactly,
        // with case counting.
        if (m.Schema != Api || m.Platform != "sbox" || m.StudioApi != Api)
            throw new InvalidDataException("Incompatible package. Install a compatible Genesis Studio for s&box release.");
        ValidateId(m.Id);
        if (!Version.TryParse(m.Version, out _) || string.IsNullOrWhiteSpace(m.Name) || m.Name.Length > 120)
            throw new InvalidDataException("Invalid package version or name.");
        // The extension must fit the kind: "editor" needs a name ending in .sbproj, and "desktop"
        // needs one ending in .exe, so "Tool/Run.exe" passes only as desktop.
        if (m.LaunchKind is not ("desktop" or "editor")
            || !m.EntryPoint.EndsWith(m.LaunchKind == "editor" ? ".sbproj" : ".exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Unsupported tool launch contract.");
        // The temp path serves only as a dummy root so that Resolve runs its path checks; the
        // returned path is discarded.
        Resolve(Path.GetTempPath(), m.EntryPoint);
        if (m.Files is null || m.Files.Length is < 1 or > 100000)
            throw new InvalidDataException("Invalid package inventory.");
        // Paths are compared without regard to case, so "A.txt" and "a.txt" count as duplicates,
        // and the entry-point lookup at the end ignores case as well.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var f in m.Files)
        {
            Resolve(Path.GetTempPath(), f.Path);
            if (!seen.Add(f.Path) || f.Path.Equals(ManifestName, StringComparison.OrdinalIgnoreCase)
                || f.Bytes < 0 || !Regex.IsMatch(f.Sha256 ?? "", "^[A-Fa-f0-9]{64}$"))
                throw new InvalidDataException("Invalid or duplicate file: " + f.Path);
            // The checked sum throws OverflowException instead of wrapping; the limit 8L << 30 is
            // 8,589,934,592 bytes.
            total = checked(total + f.Bytes);
            if (total > 8L << 30) throw new InvalidDataException("Package exceeds 8 GiB.");
            var file = Path.GetFileName(f.Path);
            if ((file.StartsWith("Sandbox.", StringComparison.OrdinalIgnoreCase) && file.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                || file.Equals("sbox.exe", StringComparison.OrdinalIgnoreCase)
                || file.Equals("sbox-dev.exe", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("s&box engine binaries must not be distributed.");
        }
        if (!seen.Contains(m.EntryPoint)) throw new InvalidDataException("Launch target is not in the inventory.");
    }

    public static void ValidateId(string id)
    {
        // The \z anchor matches only at the true end, so a trailing newline fails; valid ids run
        // from 3 to 64 characters.
        if (!Regex.IsMatch(id ?? "", "^[a-z][a-z0-9-]{2,63}\\z"))
            throw new InvalidDataException("Invalid package identifier.");
    }

    public static string Resolve(string root, string relative)
    {
        // Examples: "a//b" fails on its empty segment, "bin/./x.dll" on the "." segment, and
        // "logs/nul.txt" on a reserved device name.
        if (string.IsNullOrEmpty(relative) || relative.Contains('\\') || relative.Contains(':') || relative.StartsWith('/')
            || relative.Split('/').Any(p => p is "" or "." or ".." || p.EndsWith('.') || p.EndsWith(' ')
                || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || Regex.IsMatch(p, "^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])($|\\.)", RegexOptions.IgnoreCase)))
            throw new InvalidDataException("Unsafe package path: " + relative);
        return Path.GetFullPath(Path.Combine(root, relative));
    }

    public static void NoLinks(string path)
    {
        // The loop walks from the full path up through each ancestor to the root, and any existing
        // one that is a reparse point stops it.
        for (var p = Path.GetFullPath(path); !string.IsNullOrEmpty(p); p = Path.GetDirectoryName(p))
            if (Path.Exists(p) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Linked installation paths are not supported: " + p);
    }

    public static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }

    public static PackageManifest Read(string path)
    {
        NoLinks(path);
        var m = JsonSerializer.Deserialize<PackageManifest>(File.ReadAllText(path), Json)
            ?? throw new InvalidDataException("Empty manifest.");
        Validate(m);
        return m;
    }
}

public sealed record InstalledPackage(PackageManifest Manifest, string Directory, string? Error = null)
{
    /// <summary>
    /// The value is recomputed on every access, so an unsafe entry point throws here.
    /// </summary>
    public string EntryPoint => PackageContract.Resolve(Directory, Manifest.EntryPoint);
}
