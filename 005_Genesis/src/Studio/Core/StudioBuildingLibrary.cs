/*
 * Keeps building saves under a Validated or Staging area of a library root and lists them newest
 * first. NewSaveLocation creates a uniquely named save directory; Register records a building
 * folder placed directly inside such a directory by writing library-entry.json beside it; List
 * reads those entries back. NoLinks guards the paths these methods read or create, so a symbolic
 * link or junction anywhere along them is rejected.
 */
namespace Genesis.Studio.Core;
using System.Text.Json;
using System.IO;
public static class StudioBuildingLibrary
{
 public static string Root=>Path.GetFullPath(Environment.GetEnvironmentVariable("GENESIS_STUDIO_BUILDINGS_ROOT")??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Genesis","Studio","Buildings"));
 public static string Area(bool validated)=>Path.Combine(Root,validated?"Validated":"Staging");
 /// <summary>
 /// The name is a yyyyMMdd-HHmmss UTC stamp, a dash and a 32-digit GUID, so two saves in the same
 /// second still get distinct names.
 /// </summary>
 public static string NewSaveLocation(bool validated){string folder=Path.Combine(Area(validated),DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N"));NoLinks(folder);Directory.CreateDirectory(folder);return folder;}
 /// <summary>
 /// The folder's parent must itself sit directly in the chosen area, so a valid folder is
 /// Area/&lt;save&gt;/&lt;building&gt;, and the entry file lands in &lt;save&gt;. A validated save
 /// counts as complete once validator-output.json exists, a staging save once building-package.json
 /// does. Without a name, the package's displayName is used, falling back to the folder name; the
 /// entry goes to a fixed .tmp file and is then moved into place.
 /// </summary>
 public static void Register(string folder,bool validated,string? name=null){folder=Path.GetFullPath(folder);NoLinks(folder);string area=Path.GetDirectoryName(folder)??"";if(!string.Equals(Path.GetDirectoryName(area),Area(validated),StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("The building must be saved in the Studio building library.");if(!File.Exists(Path.Combine(folder,validated?"validator-output.json":"building-package.json")))throw new InvalidDataException("The building save is incomplete.");string entryPath=Path.Combine(area,"library-entry.json");if(name==null){string package=Path.Combine(folder,validated?"package/building-package.json":"building-package.json");if(File.Exists(package)){NoLinks(package);using var document=JsonDocument.Parse(File.ReadAllText(package));if(document.RootElement.TryGetProperty("displayName",out var display))name=display.GetString();}}Entry entry=new(name??Path.GetFileName(folder),folder,DateTimeOffset.UtcNow);string temp=entryPath+".tmp";File.WriteAllText(temp,JsonSerializer.Serialize(entry));File.Move(temp,entryPath,true);}
 /// <summary>
 /// Subdirectories without library-entry.json are skipped and entries whose folder has since
 /// vanished are dropped, but a malformed entry, or one whose folder lies outside its save
 /// directory, throws instead.
 /// </summary>
 public static IReadOnlyList<Entry> List(bool validated){string area=Area(validated);NoLinks(area);if(!Directory.Exists(area))return Array.Empty<Entry>();List<Entry> entries=[];foreach(string sub in Directory.EnumerateDirectories(area)){NoLinks(sub);string meta=Path.Combine(sub,"library-entry.json");if(!File.Exists(meta))continue;NoLinks(meta);Entry entry=JsonSerializer.Deserialize<Entry>(File.ReadAllText(meta))??throw new InvalidDataException("Invalid building library entry: "+meta);if(!string.Equals(Path.GetDirectoryName(Path.GetFullPath(entry.Folder)),sub,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Building library entry points outside its save folder: "+meta);NoLinks(entry.Folder);if(Directory.Exists(entry.Folder))entries.Add(entry);}return entries.OrderByDescending(entry=>entry.SavedUtc).ToArray();}
 /// <summary>
 /// Walks from the full path up to the drive root; components that do not exist yet are skipped, so
 /// it can guard a path before Directory.CreateDirectory makes it.
 /// </summary>
 private static void NoLinks(string path){for(string? current=Path.GetFullPath(path);current!=null;current=Path.GetDirectoryName(current))if((Directory.Exists(current)||File.Exists(current))&&(File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Linked paths cannot be used for the Studio building library.");}
 /// <summary>
 /// Label shows the name and the save time converted to local time in the short general date
 /// pattern.
 /// </summary>
 public sealed record Entry(string Name,string Folder,DateTimeOffset SavedUtc){public string Label=>$"{Name} — {SavedUtc.ToLocalTime():g}";}
}
