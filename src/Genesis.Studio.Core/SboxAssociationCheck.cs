/*
 * Verifies that Windows opens .sbproj files with s&box. A shell association query finds the
 * registered executable, and rule checks test that it exists and has the right file name. The
 * automatic path also checks that the file starts with the MZ executable header. Check() hands
 * that automatic check to SboxInstallation.Resolve, and each failure built here carries the same
 * appended guidance and no executable path.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Genesis.Studio.Core;

public sealed record SboxAssociationResult(bool Succeeded, string? ExecutablePath, string Message);

public static class SboxAssociationCheck
{
    [DllImport("Shlwapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int AssocQueryStringW(
        uint flags,
        uint associationString,
        string association,
        string? extra,
        StringBuilder output,
        ref uint outputLength);

    public static SboxAssociationResult Check()
    {
        return SboxInstallation.Resolve(CheckAutomatic);
    }

    private static SboxAssociationResult CheckAutomatic()
    {
        var association = Check(ResolveExecutable, File.Exists);
        if (!association.Succeeded)
        {
            return association;
        }

        try
        {
            // Sharing read, write and delete lets the file be opened while other processes hold it
            // open.
            using var executable = File.Open(
                association.ExecutablePath!,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // ReadByte returns -1 at end of file, so a file shorter than two bytes also fails the
            // MZ header test.
            if (executable.ReadByte() != 'M' ||
                executable.ReadByte() != 'Z')
            {
                return Failure("The associated s&box executable is invalid. Repair s&box in Steam.");
            }

            return association;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Failure("The associated s&box executable is not readable: " + exception.Message);
        }
    }

    /// <summary>
    /// Rules run in order: no path, then a missing file, then a file name other than sbox-dev.exe
    /// or sbox.exe ignoring case, so a path ending in SBOX.EXE passes.
    /// </summary>
    public static SboxAssociationResult Check(
        Func<string?> resolveExecutable,
        Func<string, bool> fileExists)
    {
        try
        {
            var executable = resolveExecutable();
            if (string.IsNullOrWhiteSpace(executable))
            {
                return Failure("Windows has no application associated with .sbproj files.");
            }

            if (!fileExists(executable))
            {
                return Failure("The s&box project association points to a missing application: " + executable);
            }

            var name = Path.GetFileName(executable);
            if (!name.Equals("sbox-dev.exe", StringComparison.OrdinalIgnoreCase) &&
                !name.Equals("sbox.exe", StringComparison.OrdinalIgnoreCase))
            {
                return Failure("Windows opens .sbproj files with a different application: " + executable);
            }

            return new SboxAssociationResult(true, executable, "s&box project association found.");
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or
            System.Security.SecurityException or System.ComponentModel.Win32Exception)
        {
            return Failure("Windows's s&box project association could not be checked: " + exception.Message);
        }
    }

    private static SboxAssociationResult Failure(string reason) =>
        new(
            false,
            null,
            reason +
            "\n\nInstall s&box through Steam if needed, or click Choose s&box folder beside Installation in Studio and select the folder containing sbox-dev.exe. Then click Launch again to retry. Your tool remains installed.");

    private static string? ResolveExecutable()
    {
        // Off Windows no association exists, which Check reports as having no associated
        // application.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        // The buffer and its length are counted in characters; AssocQueryStringW updates the
        // length, and any non-zero HRESULT is reported as no association.
        var output = new StringBuilder(32_768);
        var outputLength = (uint)output.Capacity;
        // The query type named executable, used with the open verb, asks for the program path
        // registered to open .sbproj.
        const uint executable = 2;
        var result = AssocQueryStringW(0, executable, ".sbproj", "open", output, ref outputLength);
        if (result != 0)
        {
            return null;
        }

        return output.ToString();
    }
}
