/*
 * Decides which s&box executable will open .sbproj projects and reports a success flag, the
 * executable path and a user-facing message. Check defers to SboxInstallation.Resolve, which uses
 * a saved folder when one exists and otherwise runs CheckAutomatic. CheckAutomatic asks Windows
 * for the .sbproj open association, filters it through the injectable Check overload, then
 * confirms the file starts with a Windows executable header. Failure appends the same recovery
 * instructions to every reason it reports.
 */
namespace Genesis.Studio.Core;

using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

public static class SboxAssociationCheck
{
    [DllImport("Shlwapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int AssocQueryStringW(uint flags, uint association, string association_string, string extra, StringBuilder output, ref uint output_length);

    public static SboxAssociationResult Check()
    {
        return SboxInstallation.Resolve(CheckAutomatic);
    }

    private static SboxAssociationResult CheckAutomatic()
    {
        var result = Check(ResolveExecutable, File.Exists);
        if (!result.Succeeded) return result;

        try
        {
            // Sharing ReadWrite and Delete keeps the open from failing when another process
            // already holds the file for writing or deletion.
            using var stream = File.Open(result.ExecutablePath!, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var mz = stream.ReadByte();
            var pe = stream.ReadByte();
            // Windows executables begin with the bytes 'M' (0x4D) and 'Z' (0x5A); a file shorter
            // than two bytes makes ReadByte return -1 and fails this test too.
            if (mz != 0x4d || pe != 0x5a)
            {
                return Failure("The associated s&box executable is invalid. Repair s&box in Steam.");
            }

            return result;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Failure("The associated s&box executable is not readable: " + ex.Message);
        }
    }

    /// <summary>
    /// Takes the resolver and the existence test as delegates, so the decision logic runs without
    /// touching the registry or disk. The name test accepts only sbox-dev.exe or sbox.exe in any
    /// letter case, so an association with editor.exe fails even when that file exists.
    /// </summary>
    public static SboxAssociationResult Check(Func<string?> resolveExecutable, Func<string, bool> fileExists)
    {
        try
        {
            var executablePath = resolveExecutable();
            if (string.IsNullOrWhiteSpace(executablePath))
                return Failure("Windows has no application associated with .sbproj files.");
            if (!fileExists(executablePath))
                return Failure("The s&box project association points to a missing application: " + executablePath);

            var executableName = Path.GetFileName(executablePath);
            if (!executableName.Equals("sbox-dev.exe", StringComparison.OrdinalIgnoreCase) &&
                !executableName.Equals("sbox.exe", StringComparison.OrdinalIgnoreCase))
            {
                return Failure("Windows opens .sbproj files with a different application: " + executablePath);
            }

            return new(true, executablePath, "s&box project association found.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or System.ComponentModel.Win32Exception)
        {
            return Failure("Windows's s&box project association could not be checked: " + ex.Message);
        }
    }

    private static SboxAssociationResult Failure(string reason) => new(false, null,
        reason + "\n\nInstall s&box through Steam if needed, or click Choose s&box folder beside Installation in Studio and select the folder containing sbox-dev.exe. Then click Launch again to retry. Your tool remains installed.");

    private static string? ResolveExecutable()
    {
        if (!OperatingSystem.IsWindows()) return null;

        // ASSOCF_NONE = 0, ASSOCSTR_EXECUTABLE = 2.
        const uint none = 0;
        const uint executable = 2;
        // 32768 characters covers the longest extended-length Windows path; size is passed in
        // characters and updated by the call.
        var buffer = new StringBuilder(32768);
        var size = (uint)buffer.Capacity;
        var result = AssocQueryStringW(none, executable, ".sbproj", "open", buffer, ref size);
        // A return of 0 (S_OK) means the buffer holds the executable path; any other HRESULT
        // yields null, which Check reports as no associated application.
        return result == 0 ? buffer.ToString() : null;
    }
}
