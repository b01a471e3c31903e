/*
 * Stores a user-chosen s&box installation folder in a small JSON file and turns it into either an
 * editor executable path or a launch command. Resolve gives the saved folder priority over the
 * automatic Windows-association check, and ProjectStartInfo likewise either runs sbox-dev.exe
 * directly or hands the project to the shell. CheckFolder is the validation step shared by saving,
 * resolving and launching.
 */
namespace Genesis.Studio.Core;
using System.Diagnostics; using System.Text.Json;
using System.IO;
public static class SboxInstallation
{
 /// <summary>
 /// GENESIS_STUDIO_INSTALL_ROOT, when non-empty, replaces the default
 /// LocalApplicationData\Genesis\Studio directory.
 /// </summary>
 public static string SettingsPath=>Path.Combine(Environment.GetEnvironmentVariable("GENESIS_STUDIO_INSTALL_ROOT") is {Length:>0} r?r:Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Genesis","Studio"),"sbox-location.json");
 /// <summary>
 /// The file holds one JSON string; a file containing null gives null, which Resolve and
 /// ProjectStartInfo treat as no selection.
 /// </summary>
 public static string? SelectedFolder=>File.Exists(SettingsPath)?JsonSerializer.Deserialize<string>(File.ReadAllText(SettingsPath)):null;
 /// <summary>
 /// Unlike the association check, only sbox-dev.exe is accepted here, and it must start with the MZ
 /// bytes; a malformed folder string raises ArgumentException or NotSupportedException and becomes
 /// a failure result.
 /// </summary>
 public static SboxAssociationResult CheckFolder(string folder){try{string exe=Path.Combine(Path.GetFullPath(folder),"sbox-dev.exe");if(!File.Exists(exe))return new(false,null,"Choose the s&box installation folder containing sbox-dev.exe.");using var x=File.Open(exe,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete);if(x.ReadByte()!=0x4d||x.ReadByte()!=0x5a)return new(false,null,"That folder does not contain a valid s&box editor executable. Repair s&box in Steam or choose another folder.");return new(true,exe,"s&box folder: "+Path.GetDirectoryName(exe));}catch(Exception x) when(x is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException){return new(false,null,"The selected s&box folder is unavailable: "+x.Message);}}
 /// <summary>
 /// An empty or absent saved value falls back to the automatic check, but a saved folder that no
 /// longer validates fails rather than falling back.
 /// </summary>
 public static SboxAssociationResult Resolve(Func<SboxAssociationResult> automatic){try{string? saved=SelectedFolder;return saved is {Length:>0}?CheckFolder(saved):automatic();}catch(Exception x) when(x is IOException or UnauthorizedAccessException or JsonException){return new(false,null,"The saved s&box location could not be read. Choose the folder again. "+x.Message);}}
 /// <summary>
 /// The folder is validated before anything is written; the value is written to a uniquely named
 /// temp file and then moved over the settings file, so the file is replaced whole rather than
 /// written in place. The stored value is the directory of the normalised executable path.
 /// </summary>
 public static SboxAssociationResult SaveFolder(string folder){var checkedFolder=CheckFolder(folder);if(!checkedFolder.Succeeded)return checkedFolder;Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);var temp=SettingsPath+"."+Guid.NewGuid().ToString("N")+".tmp";File.WriteAllText(temp,JsonSerializer.Serialize(Path.GetDirectoryName(checkedFolder.ExecutablePath)!));File.Move(temp,SettingsPath,true);return checkedFolder;}
 /// <summary>Prefer the user-selected editor. Otherwise preserve the Windows association path.</summary>
 public static ProcessStartInfo ProjectStartInfo(string project){project=Path.GetFullPath(project); if(!File.Exists(project))throw new FileNotFoundException("The s&box project was not found.",project); if(SelectedFolder is not {Length:>0} saved)return new(project){UseShellExecute=true,WorkingDirectory=Path.GetDirectoryName(project)!}; var result=CheckFolder(saved); if(!result.Succeeded)throw new InvalidOperationException(result.Message+" Choose the s&box folder again in Studio."); return new(result.ExecutablePath!){UseShellExecute=false,WorkingDirectory=Path.GetDirectoryName(project)!,ArgumentList={"-project",project}};}
}
/// <summary>
/// Every failure built in these checks carries a null ExecutablePath; Message holds either the
/// failure reason or a confirmation line for display.
/// </summary>
public sealed record SboxAssociationResult(bool Succeeded,string? ExecutablePath,string Message);
