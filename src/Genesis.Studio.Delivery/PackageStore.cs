/*
 * Manages packages under a root folder. Each package has a folder under "packages" holding its
 * files and manifest, and a JSON registration under "registrations" named by its id. Install reads
 * and checks the ZIP's manifest, then takes an exclusive "setup.lock" file. It extracts and
 * verifies every entry into a staging folder, carries over non-inventory or edited files from the
 * old install, then swaps folders and writes the registration. Remove takes the same lock, moves
 * the folder into "recovery" and deletes the registration. Discover rebuilds the package list from
 * registrations, turning a broken one into an entry with an error message instead of failing.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
namespace Genesis.Studio.Delivery;

public sealed class PackageStore
{
    public string Root { get; }
    /// <summary>
    /// The root is made absolute once, so every path built from it stays fixed even if the current
    /// directory changes.
    /// </summary>
    public PackageStore(string? root = null) { Root=Path.GetFullPath(root ?? PackageContract.Root); PackageContract.NoLinks(Root); }
    /// <summary>
    /// Both path helpers pass the id through ValidateId before it becomes part of a path.
    /// </summary>
    string Registry=>Path.Combine(Root,"registrations"); string Registration(string id){PackageContract.ValidateId(id);return Path.Combine(Registry,id+".json");} string DirectoryFor(string id){PackageContract.ValidateId(id);return Path.Combine(Root,"packages",id);}
    /// <summary>
    /// Each lookup runs a full Discover, so every registration and package file is checked again on
    /// every call.
    /// </summary>
    public InstalledPackage? Find(string id)=>Discover().SingleOrDefault(p=>p.Manifest.Id==id);
    public IReadOnlyList<InstalledPackage> Discover()
    {
        // A missing registry folder means nothing is installed.
        PackageContract.NoLinks(Registry); if(!Directory.Exists(Registry))return[];
        var results=new List<InstalledPackage>();
        // Sorting the file names keeps the returned list in a stable order.
        foreach(var file in Directory.EnumerateFiles(Registry,"*.json").Order()){
            var id=Path.GetFileNameWithoutExtension(file);PackageManifest? manifest=null;
            // Listed exception types become an entry carrying the message. A manifest whose Id
            // differs from its file name is dropped for a placeholder named by the file, so the
            // broken registration can still be listed and removed.
            try{
                // For example, "tool.json" holding Id "other" is rejected.
                manifest=PackageContract.Read(file); if(manifest.Id!=id)throw new InvalidDataException("Registration identifier does not match its filename.");
                var dir=DirectoryFor(id);var canonical=PackageContract.Read(Path.Combine(dir,PackageContract.ManifestName));
                // Both manifests are serialized with default options and compared as text, so any
                // differing field marks the package invalid.
                if(JsonSerializer.Serialize(canonical)!=JsonSerializer.Serialize(manifest))throw new InvalidDataException("Registration and installed inventory disagree.");
                var entry=PackageContract.Resolve(dir,manifest.EntryPoint); PackageContract.NoLinks(entry); if(!File.Exists(entry))throw new FileNotFoundException("Launch target is missing. Reinstall this package.");
                // Every inventory file, like the entry point, must exist inside the package
                // folder.
                foreach(var inventoryFile in manifest.Files){var path=PackageContract.Resolve(dir,inventoryFile.Path);PackageContract.NoLinks(path);if(!File.Exists(path))throw new FileNotFoundException($"Package file is missing: {inventoryFile.Path}. Reinstall this package.");}
                results.Add(new InstalledPackage(manifest,dir));
            }catch(Exception e) when(e is InvalidDataException or IOException or UnauthorizedAccessException or JsonException or ArgumentException or NullReferenceException){if(manifest?.Id!=id)manifest=null;results.Add(new InstalledPackage(manifest??new(PackageContract.Api,id,id,"Invalid package registration","0.0.0","sbox",PackageContract.Api,"invalid.exe","desktop",[]),Path.Combine(Root,"packages",id),e.Message));}
        }
        return results;
    }
    public static PackageManifest Inspect(string archive)
    {
        using var zip=ZipFile.OpenRead(archive);var manifestEntries=zip.Entries.Where(e=>e.FullName==PackageContract.ManifestName).ToArray();
        // Exactly one entry must carry the manifest name, and its uncompressed size may be at most
        // 32 MiB.
        if(manifestEntries.Length!=1||manifestEntries[0].Length>32L*1024*1024)throw new InvalidDataException("Package must contain one bounded manifest.");
        using var stream=manifestEntries[0].Open(); var manifest=JsonSerializer.Deserialize<PackageManifest>(stream,PackageContract.Json)??throw new InvalidDataException("Empty manifest."); PackageContract.Validate(manifest);return manifest;
    }
    public InstalledPackage Install(string archive)
    {
        var manifest=Inspect(archive);
        // This first Studio check runs before the lock to fail early. It is repeated after the
        // lock because another setup may have removed Studio meanwhile.
        if(manifest.Id!=PackageContract.StudioId){var studio=Find(PackageContract.StudioId);if(studio==null||studio.Error!=null)throw new InvalidOperationException("Install Genesis Studio for s&box first, then retry this tool package. No tool files were installed.");}
        // FileShare.None makes a concurrent Install or Remove fail to open the lock file until
        // this stream is disposed when the method returns.
        PackageContract.NoLinks(Root);Directory.CreateDirectory(Root);using var setupLock=new FileStream(Path.Combine(Root,"setup.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        if(manifest.Id!=PackageContract.StudioId){var studio=Find(PackageContract.StudioId);if(studio==null||studio.Error!=null)throw new InvalidOperationException("Studio is no longer installed. Install Studio first.");}
        // Running copies are checked before any file under the root is touched.
        var final=DirectoryFor(manifest.Id);PackageContract.NoLinks(final); var existing=Find(manifest.Id);if(existing!=null)EnsureClosed(existing);
        if(existing!=null&&existing.Error!=null)throw new IOException("Recover the invalid registration before updating: "+existing.Error);
        // Versions compare numerically, so 1.10.0 installed blocks 1.2.0, while the same version
        // can be reinstalled.
        if(existing!=null&&Version.Parse(existing.Manifest.Version)>Version.Parse(manifest.Version))throw new InvalidOperationException("Downgrades are not supported. The installed version was kept.");
        if(Directory.Exists(final)&&existing==null)throw new IOException("Unregistered package folder exists. It was not overwritten.");
        // A fresh GUID keeps concurrent or leftover staging folders apart.
        var staging=Path.Combine(Root,"staging",Guid.NewGuid().ToString("N"));Directory.CreateDirectory(staging);
        // A failed install deletes its staging folder, so no partial files are left under the root.
        try{
        using(var zip=ZipFile.OpenRead(archive)){
            // ToDictionary throws if two inventory paths differ only by case.
            var inventory=manifest.Files.ToDictionary(f=>f.Path,StringComparer.OrdinalIgnoreCase);var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach(var entry in zip.Entries){
                // Names are compared case-insensitively, so "A.txt" and "a.txt" count as
                // duplicates.
                if(!seen.Add(entry.FullName))throw new InvalidDataException("Duplicate ZIP entry.");if(entry.FullName==PackageContract.ManifestName)continue;
                var destination=PackageContract.Resolve(staging,entry.FullName);
                // The high 16 bits of ExternalAttributes hold a Unix mode, and file-type bits
                // 0xA000 mark a symbolic link.
                if(!inventory.TryGetValue(entry.FullName,out var expected)||entry.Length!=expected.Bytes||(((entry.ExternalAttributes>>16)&0xF000)==0xA000))throw new InvalidDataException("Unexpected or linked ZIP entry: "+entry.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // Bytes are counted while copying, so an entry that expands past its declared size
                // is stopped early, and a short one is rejected. CreateNew fails rather than
                // overwrite an existing file.
                using(var inStream=entry.Open())using(var outStream=new FileStream(destination,FileMode.CreateNew)){var buffer=new byte[81920];long total=0;for(int n;(n=inStream.Read(buffer))!=0;){total+=n;if(total>expected.Bytes)throw new InvalidDataException("Expanded file exceeds inventory size.");outStream.Write(buffer,0,n);}if(total!=expected.Bytes)throw new InvalidDataException("Truncated package file.");}
                if(!PackageContract.Hash(destination).Equals(expected.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Checksum mismatch: "+entry.FullName);
            }
            // Every inventory path must have appeared in the archive.
            if(inventory.Keys.Any(k=>!seen.Contains(k)))throw new InvalidDataException("Package is incomplete.");
        }
        // Old files matching the old inventory hash are left behind. Others are user-added or
        // edited: they are copied into staging unless the new package ships different content at
        // that path, which aborts.
        if(existing!=null)
        {
            var oldInventory=existing.Manifest.Files.ToDictionary(f=>f.Path,StringComparer.OrdinalIgnoreCase);
            foreach(var oldFile in EnumerateSafeFiles(final))
            {
                var relative=Path.GetRelativePath(final,oldFile).Replace('\\','/');
                if(relative==PackageContract.ManifestName)continue;
                if(oldInventory.TryGetValue(relative,out var original)&&PackageContract.Hash(oldFile).Equals(original.Sha256,StringComparison.OrdinalIgnoreCase))continue;
                var replacement=PackageContract.Resolve(staging,relative);
                if(File.Exists(replacement)&&PackageContract.Hash(replacement)!=PackageContract.Hash(oldFile))throw new IOException("Update would overwrite modified content: "+relative+". Your installed tool was kept. Back up and resolve this file before retrying.");
                Directory.CreateDirectory(Path.GetDirectoryName(replacement)!);if(!File.Exists(replacement))File.Copy(oldFile,replacement);
            }
        }
        // The manifest is written with the same options as the registration, so Discover's
        // comparison of the two succeeds.
        File.WriteAllText(Path.Combine(staging,PackageContract.ManifestName),JsonSerializer.Serialize(manifest,PackageContract.Json));
        Directory.CreateDirectory(Path.GetDirectoryName(final)!);Directory.CreateDirectory(Registry);
        var recovery=Path.Combine(Root,"recovery",manifest.Id+"-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(Path.GetDirectoryName(recovery)!);
        bool movedOld=false,movedNew=false;
        try
        {
            // On success the previous folder stays in recovery.
            if(Directory.Exists(final)){Directory.Move(final,recovery);movedOld=true;}
            // If a step fails, the completed moves are undone in reverse order, and the outer
            // handler then deletes staging.
            Directory.Move(staging,final);movedNew=true;AtomicWrite(Registration(manifest.Id),JsonSerializer.Serialize(manifest,PackageContract.Json));
        }catch{if(movedNew)Directory.Move(final,staging);if(movedOld)Directory.Move(recovery,final);throw;}
        }catch{if(Directory.Exists(staging))Directory.Delete(staging,true);throw;}
        return new(manifest,final);
    }
    public string Remove(string id)
    {
        PackageContract.ValidateId(id);PackageContract.NoLinks(Root);using var setupLock=new FileStream(Path.Combine(Root,"setup.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        // Any other registration, including an invalid one, blocks removing Studio.
        if(id==PackageContract.StudioId&&Discover().Any(p=>p.Manifest.Id!=id))throw new InvalidOperationException("Remove installed tools before removing Studio.");
        var package=Find(id)??throw new InvalidOperationException("This package is not installed."); EnsureClosed(package);
        var recovery=Path.Combine(Root,"recovery",id+"-removed-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(Path.GetDirectoryName(recovery)!);
        PackageContract.NoLinks(package.Directory);
        bool moved=false;
        // If deleting the registration fails, the folder is moved back. The recovery path is
        // returned even when no folder existed.
        try{if(Directory.Exists(package.Directory)){Directory.Move(package.Directory,recovery);moved=true;}File.Delete(Registration(id));}
        catch{if(moved)Directory.Move(recovery,package.Directory);throw;}
        return recovery;
    }
    static void EnsureClosed(InstalledPackage package)
    {
        // Process checks run only on Windows. Elsewhere nothing blocks an update or removal.
        if(!OperatingSystem.IsWindows())return;
        // Processes are matched by entry-point file name, but only those whose main module lies
        // inside the package folder block.
        foreach(var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(package.Manifest.EntryPoint)))using(process)
        {
            // Being unable to read a process's module path is treated as in use.
            try{var path=process.MainModule?.FileName;if(path!=null&&path.StartsWith(package.Directory+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException($"Close {package.Manifest.Name} before updating or removing it. For Studio updates, run Setup from the downloaded package.");}
            catch(Win32Exception){throw new InvalidOperationException("Cannot verify whether the tool is in use. Close its running processes and retry Setup.");}
        }
        // For any package other than Studio, a running process named "sbox-dev" or "sbox" blocks
        // the operation.
        if(package.Manifest.Id!=PackageContract.StudioId)foreach(var name in new[]{"sbox-dev","sbox"})foreach(var process in Process.GetProcessesByName(name))using(process)throw new InvalidOperationException("Close s&box before updating or removing tools so their editor files and customer data cannot change during installation.");
    }
    /// <summary>
    /// Entries are checked and yielded lazily, and each subfolder is checked before it is entered.
    /// </summary>
    public static IEnumerable<string> EnumerateSafeFiles(string directory)
    {
        PackageContract.NoLinks(directory);
        foreach(var entry in Directory.EnumerateFileSystemEntries(directory))
        {
            PackageContract.NoLinks(entry);
            if(Directory.Exists(entry))foreach(var nested in EnumerateSafeFiles(entry))yield return nested;
            else yield return entry;
        }
    }
    /// <summary>
    /// The text goes to a uniquely named temporary file beside the target and is then moved over
    /// it, replacing any existing registration.
    /// </summary>
    static void AtomicWrite(string path,string text){PackageContract.NoLinks(path);var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";File.WriteAllText(temp,text);File.Move(temp,path,true);}
}
