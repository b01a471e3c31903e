/*
 * Finds and remembers the s&box editor this account uses, and builds the process start for opening
 * a project. A chosen folder is stored as a JSON string in a per-account settings file.
 * CheckFolder validates any folder before it is used or saved. Resolve prefers the saved folder
 * over the caller's automatic lookup. ProjectStartInfo launches the validated editor, or falls
 * back to the shell's file association when nothing is saved.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Genesis.Studio.Core;

/// <summary>Resolves the s&box installation location chosen for this account.</summary>
public static class SboxInstallation
{
    /// <summary>Per-account location setting; this never changes machine-wide Steam or game state.</summary>
    public static string SettingsPath
    {
        get
        {
            var root = Environment.GetEnvironmentVariable("GENESIS_STUDIO_INSTALL_ROOT");
            // GENESIS_STUDIO_INSTALL_ROOT replaces the whole folder only when it is set and
            // non-empty; otherwise the file sits under LocalApplicationData/Genesis/Studio.
            return Path.Combine(string.IsNullOrEmpty(root) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Genesis", "Studio") : root, "sbox-location.json");
        }
    }

    public static string? SelectedFolder
    {
        get
        {
            // No settings file means no choice was saved; a file holding JSON null also yields
            // null, and callers treat that the same way.
            if (!File.Exists(SettingsPath)) return null;
            return JsonSerializer.Deserialize<string>(File.ReadAllText(SettingsPath));
        }
    }

    public static SboxAssociationResult CheckFolder(string folder)
    {
        try
        {
            var executable = Path.Combine(Path.GetFullPath(folder), "sbox-dev.exe");
            if (!File.Exists(executable)) return new SboxAssociationResult(false, null, "Choose the s&box installation folder containing sbox-dev.exe.");
            // ReadWrite and Delete sharing let the check open the executable while another process
            // already has it open.
            using var stream = File.Open(executable, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Windows executables start with the bytes M and Z; a file shorter than two bytes
            // gives -1 and fails the check.
            var first = stream.ReadByte(); var second = stream.ReadByte();
            if (first != 'M' || second != 'Z') return new SboxAssociationResult(false, null, "That folder does not contain a valid s&box editor executable. Repair s&box in Steam or choose another folder.");
            return new SboxAssociationResult(true, executable, "s&box folder: " + Path.GetDirectoryName(executable));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return new SboxAssociationResult(false, null, "The selected s&box folder is unavailable: " + ex.Message);
        }
    }

    public static SboxAssociationResult Resolve(Func<SboxAssociationResult> automatic)
    {
        try
        {
            var selected = SelectedFolder;
            // A saved folder wins even if it has become invalid, so that failure is reported
            // instead of silently switching to the automatic result.
            return string.IsNullOrEmpty(selected) ? automatic() : CheckFolder(selected);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new SboxAssociationResult(false, null, "The saved s&box location could not be read. Choose the folder again. " + ex.Message);
        }
    }

    public static SboxAssociationResult SaveFolder(string folder)
    {
        var result = CheckFolder(folder);
        if (!result.Succeeded) return result;
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        var pending = SettingsPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The stored value is the normalised directory taken from the check, not the caller's raw
        // text. It is written to a uniquely named side file and then moved over the settings in
        // one step.
        File.WriteAllText(pending, JsonSerializer.Serialize(Path.GetDirectoryName(result.ExecutablePath)));
        File.Move(pending, SettingsPath, true);
        return result;
    }

    /// <summary>Opens the s&box project, in the chosen editor when an s&box folder was selected.</summary>
    public static ProcessStartInfo ProjectStartInfo(string project)
    {
        project = Path.GetFullPath(project);
        if (!File.Exists(project)) throw new FileNotFoundException("The s&box project was not found.", project);
        var selected = SelectedFolder;
        // With no saved folder, the project file itself is opened through the shell, so the
        // system's file association chooses the program.
        if (string.IsNullOrEmpty(selected)) return new ProcessStartInfo(project) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(project) };
        var result = CheckFolder(selected);
        if (!result.Succeeded) throw new InvalidOperationException(result.Message + " Choose the s&box folder again in Studio.");
        var editor = new ProcessStartInfo(result.ExecutablePath!) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(project) };
        // ArgumentList quotes each item separately, so a project path containing spaces reaches
        // the editor as one argument.
        editor.ArgumentList.Add("-project"); editor.ArgumentList.Add(project);
        return editor;
    }
}
