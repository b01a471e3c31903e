/*
 * Turns the one generated building root in a saved s&box scene into a standalone package folder.
 * It clones that root and normalizes it into a prefab, gathers every local asset file it
 * references along with their nested references, maps each one to a lowercase path under a
 * genre/project namespace, and rewrites the references to those paths. All output goes into a
 * hidden temporary sibling folder, where it is hashed, described by a manifest and checked by the
 * payload validator before being moved to its final name. Any failure deletes the temporary
 * folder. The mappedPaths dictionary is built once from the closure and shared by both rewriting
 * steps, so rewriting has to wait until collisions have been ruled out.
 */
using Genesis.BuildingContracts;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
namespace Genesis.AssetAuthoring.Core;

/// <summary>Exports one saved s&amp;box generated draft into a hash-verified, portable Version 1 package candidate.</summary>
public static partial class BuildingPackageExporter
{
    /// <summary>
    /// Compared ordinally against the Name of top-level scene GameObjects only, and exactly one of
    /// them must match.
    /// </summary>
    public const string GeneratedRootName = "Genesis Asset Studio Draft (Generated)";
    /// <summary>
    /// Files with these extensions are read as UTF-8, scanned for nested references and rewritten;
    /// every other resource is copied byte for byte.
    /// </summary>
    private static readonly HashSet<string> TextResourceExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".vmdl", ".vmat", ".prefab"
    };
    /// <summary>
    /// A component of this type is kept but retyped to the validator's interactive door type.
    /// </summary>
    private const string PrivateDoorType = "GenesisAssetStudio.InteractiveDoor";
    /// <summary>
    /// Components of this type are removed from the prefab entirely.
    /// </summary>
    private const string PreviewOnlyPointLightType = "Sandbox.PointLight";
    /// <summary>
    /// The BoxCollider on the object with this name supplies the package's width and depth.
    /// </summary>
    private const string GroundFloorSlabCollisionName = "Ground Floor Slab Collision";
    private const string BoxColliderType = "Sandbox.BoxCollider";
    private const string ProductName = "Genesis Asset Generator";
    private const string ProductVersion = "1.0.0";
    /// <summary>
    /// Validates the request, derives the package name, clones and prepares the prefab, resolves
    /// and maps dependencies, then writes, hashes and validates everything in a temporary folder
    /// before the final move.
    /// </summary>
    public static BuildingPackageExportResult Export(BuildingPackageExportRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Draft);
        // The pattern also rejects default or out-of-range enum values, so the caller has to
        // choose a mode.
        if (request.AccessMode is not (BuildingPackageAccessMode.Enterable or BuildingPackageAccessMode.NonEnterable))
            throw new ArgumentOutOfRangeException(nameof(request.AccessMode), request.AccessMode,
                "AccessMode must explicitly be Enterable or NonEnterable.");
        var assetsRoot = Path.GetFullPath(request.SourceAssetsRoot);
        var scene = Path.GetFullPath(request.SavedScenePath);
        var parent = Path.GetFullPath(request.OutputParentDirectory);
        if (!Directory.Exists(assetsRoot))
            throw new DirectoryNotFoundException($"The s&box Assets folder was not found: '{assetsRoot}'.");
        if (!File.Exists(scene))
            throw new FileNotFoundException("The saved s&box scene was not found.", scene);
        // A zero offset is required, so a timestamp for the same instant expressed in another time
        // zone is still rejected.
        if (request.CreatedAtUtc == default || request.CreatedAtUtc.Offset != TimeSpan.Zero)
            throw new ArgumentException("CreatedAtUtc must be a non-default UTC timestamp.", nameof(request));

        // Slug throws when nothing usable remains; for example GenreId "modern" and project "My
        // Shop!" give the name "modern.my-shop".
        var projectSlug = Slug(request.Draft.ProjectName);
        var genreSlug = Slug(request.Draft.GenreId);
        var name = genreSlug + "." + projectSlug;
        var destination = Path.Combine(parent, name);
        // Checked before anything is written, so an existing folder or file is never touched.
        if (Directory.Exists(destination) || File.Exists(destination))
            throw new IOException($"The candidate package already exists: '{destination}'. Choose another project name or remove it explicitly.");

        // The scene itself is never modified. We parse the user's just-saved scene and create a new package.
        var sceneRoot = JsonNode.Parse(File.ReadAllText(scene, Encoding.UTF8)) as JsonObject
            ?? throw new InvalidDataException("The saved s&box scene is not a JSON object.");
        // Only direct entries of the scene's GameObjects array are searched; a matching name
        // nested under another object is not found.
        var generatedRoots = (sceneRoot["GameObjects"] as JsonArray
            ?? throw new InvalidDataException("The saved s&box scene has no GameObjects array."))
            .OfType<JsonObject>()
            .Where(item => string.Equals(item["Name"]?.GetValue<string>(), GeneratedRootName, StringComparison.Ordinal))
            .ToArray();
        if (generatedRoots.Length != 1)
            throw new InvalidDataException(generatedRoots.Length == 0
                ? $"The saved scene does not contain '{GeneratedRootName}'. Create the s&box build, save the scene, and try again."
                : $"The saved scene contains {generatedRoots.Length} generated draft roots; exactly one is required.");
        // The prepare and rewrite steps change this tree in place; the parsed scene is only read
        // and never written back.
        var prefabRoot = (generatedRoots[0].DeepClone() as JsonObject)
            ?? throw new InvalidDataException("The generated building root could not be cloned.");
        PreparePrefabRoot(prefabRoot, request.Draft.ProjectName);

        // An ordinal SortedSet keeps the order of discovery and of the resulting output
        // deterministic.
        var initial = new SortedSet<string>(StringComparer.Ordinal);
        // initial holds only the prefab's direct references, and later becomes the prefab's
        // dependency list.
        CollectLocalReferences(prefabRoot, assetsRoot, initial);
        // The closure maps every reachable local file to its own sorted direct references.
        var closure = ResolveClosure(assetsRoot, initial);
        // At least one model and one material must be reachable somewhere in the closure, not
        // necessarily referenced directly.
        if (!closure.Keys.Any(path => Path.GetExtension(path).Equals(".vmdl", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("The generated building does not reference a local .vmdl model.");
        if (!closure.Keys.Any(path => Path.GetExtension(path).Equals(".vmat", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("The generated building does not reference a local .vmat material.");
        var namespaceRoot = BuildingPackageValidator.ControlledResourceRoot + genreSlug + "/" + projectSlug;
        // Each segment is slugged; for example "Models/Wall A.vmdl" maps to namespaceRoot +
        // "/models/wall-a.vmdl".
        var mappedPaths = closure.Keys.ToDictionary(path => path, path => namespaceRoot + "/" + PortableRelativePath(path), StringComparer.Ordinal);
        var prefabPath = namespaceRoot + "/building.prefab";
        // Slugging can merge distinct names, for example "Wall A.vmat" and "wall-a.vmat", and a
        // source "building.prefab" at the assets root maps onto the generated prefab. A collision
        // would let one file overwrite another, so the export stops instead.
        if (mappedPaths.Values.Append(prefabPath).Distinct(StringComparer.Ordinal).Count() != mappedPaths.Count + 1)
            throw new InvalidDataException("Two source resources collapse to the same portable lowercase path.");
        // Every string that resolves locally was collected from this same tree, so each
        // mappedPaths lookup inside finds an entry.
        RewriteJsonReferences(prefabRoot, assetsRoot, mappedPaths);

        var provenancePath = namespaceRoot + "/metadata/provenance.json";
        // The temporary folder sits in the same parent with a dot prefix and a GUID, so the final
        // Directory.Move is a rename inside one folder.
        var temporary = Path.Combine(parent, $".{name}.export-{Guid.NewGuid():N}");
        Directory.CreateDirectory(parent);
        Directory.CreateDirectory(temporary);
        try
        {
            // The prepared root is wrapped under "RootObject" and written indented with a trailing
            // newline.
            WriteText(temporary, prefabPath, new JsonObject { ["RootObject"] = prefabRoot }
                .ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n");
            // Ordinal ordering keeps write order reproducible between runs.
            foreach (var source in closure.Keys.OrderBy(path => path, StringComparer.Ordinal))
            {
                var destinationPath = mappedPaths[source];
                // Closure keys use forward slashes and are relative to the assets root, so they
                // are converted back to platform separators here.
                var sourcePath = Path.Combine(assetsRoot, source.Replace('/', Path.DirectorySeparatorChar));
                if (TextResourceExtensions.Contains(Path.GetExtension(source)))
                {
                    var text = File.ReadAllText(sourcePath, Encoding.UTF8);
                    WriteText(temporary, destinationPath, RewriteTextReferences(text, assetsRoot, mappedPaths));
                }
                else
                {
                    var physical = PhysicalPath(temporary, destinationPath);
                    Directory.CreateDirectory(Path.GetDirectoryName(physical)!);
                    // overwrite is false, so a destination that already exists raises an exception
                    // instead of being replaced.
                    File.Copy(sourcePath, physical, overwrite: false);
                }
            }
            // The full draft is serialized into the provenance file next to the fixed creator and
            // kit labels.
            var provenance = new JsonObject
            {
                ["creator"] = ProductName,
                ["source"] = "Generated from a user-approved Genesis Asset Generator draft and saved s&box scene.",
                ["sourceKits"] = new JsonArray("Kenney assets (CC0)", "Genesis generated geometry"),
                ["draft"] = JsonSerializer.SerializeToNode(request.Draft)
            };
            WriteText(temporary, provenancePath, provenance.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n");

            // The prefab's dependencies are its direct references only, mapped and sorted; nested
            // references belong to the resource that contains them.
            var dependencies = initial.Select(path => mappedPaths[path]).OrderBy(path => path, StringComparer.Ordinal).ToArray();
            var resources = new List<(string Path, BuildingPackageResourceKind Kind, IReadOnlyList<string> Dependencies)>
            {
                (prefabPath, BuildingPackageResourceKind.Prefab, dependencies),
                (provenancePath, BuildingPackageResourceKind.Metadata, Array.Empty<string>())
            };
            // Each closure entry becomes one resource whose dependencies are its own mapped nested
            // references; KindFor throws for any extension it does not list.
            resources.AddRange(closure.OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair =>
                (mappedPaths[pair.Key], KindFor(pair.Key), (IReadOnlyList<string>)pair.Value.Select(path => mappedPaths[path]).OrderBy(path => path, StringComparer.Ordinal).ToArray())));
            // Resource reads back the bytes just written, so hashes and sizes describe the package
            // contents rather than the sources.
            var packageResources = resources.OrderBy(item => item.Path, StringComparer.Ordinal)
                .Select(item => Resource(temporary, item.Path, item.Kind, item.Dependencies)).ToArray();
            // renderers counts every object anywhere in the prefab tree whose __type is
            // ModelRenderer.
            var measured = Dimensions(prefabRoot, request.Draft); var renderers = CountComponents(prefabRoot, "Sandbox.ModelRenderer");
            // Floored at 1, so a package with no listed material resource still reports one
            // material.
            var materialCount = Math.Max(1, packageResources.Count(resource => resource.Kind == BuildingPackageResourceKind.Material));

            // Geometry figures are estimates scaled from the renderer count, floored at 1; for
            // example 3 renderers give 300 and 600. The entry point sits at the middle of the
            // negative-Y face, so a depth of 800 gives (0, -400, 10).
            var package = new BuildingPackage(
                BuildingPackageValidator.SupportedSchemaVersion,
                BuildingPackageValidator.SupportedPackageKind,
                name,
                request.Draft.ProjectName.Trim(),
                ProductVersion,
                request.CreatedAtUtc,
                new BuildingPackageProducer(ProductName, ProductVersion),
                genreSlug,
                CompatibleProfiles(request.Draft),
                new BuildingPackageProvenance(ProductName, "Generated building candidate exported for independent validation.", null, "CC0-1.0", true, provenancePath),
                new BuildingPackageLifecycle(BuildingPackageLifecycleState.Draft, null),
                new BuildingPackageMeasurements(
                    "GenesisUnit", measured.WidthX, measured.DepthY, measured.HeightZ, 0d, new BuildingPackagePoint(0d, -measured.DepthY / 2d, 10d),
                    BuildingFacingDirection.NegativeY, "Generator recipe dimensions; Validator must remeasure the saved engine geometry."),
                new BuildingPackageGeometry(Math.Max(1L, renderers * 100L), Math.Max(1L, renderers * 200L), materialCount),
                new BuildingPackageFeatures(request.AccessMode, request.AccessMode == BuildingPackageAccessMode.Enterable, request.Draft.Storeys),
                prefabPath,
                packageResources);
            var manifestJson = BuildingPackageJson.Serialize(package);
            // The manifest is written last and left out of the payload entries that the validator
            // hashes.
            File.WriteAllText(Path.Combine(temporary, BuildingPackageJson.ManifestFileName), manifestJson, new UTF8Encoding(false));
            // Runs before the move, so a package that fails its own contract never appears under
            // its final name.
            ValidateWrittenPackage(temporary, package);
            // Directory.Move throws if the destination has appeared since the earlier check, and
            // the catch below then removes the temporary folder.
            Directory.Move(temporary, destination);
            return new BuildingPackageExportResult(destination, name, prefabPath, packageResources.Length);
        }
        catch
        {
            // Cleanup happens before the rethrow, and the original exception is kept.
            if (Directory.Exists(temporary)) Directory.Delete(temporary, recursive: true);
            throw;
        }
    }

    // Reference-kit prefab serialization is not itself a self-contained distribution format.
    // Dependencies travel as neighboring files, so references remain explicit and hash-verified.
    private static void PreparePrefabRoot(JsonObject root, string displayName)
    {
        // Recursively walks this object and its Children, pruning, retyping or rejecting
        // components by __type.
        static void Visit(JsonObject gameObject)
        {
            if (gameObject["Components"] is JsonArray components)
            {
                // The loop runs backwards so RemoveAt does not shift the next unvisited component
                // into an index already passed.
                for (var index = components.Count - 1; index >= 0; index--)
                {
                    // Entries that are not objects, and components with no __type, are left in
                    // place.
                    if (components[index] is not JsonObject component) continue;
                    var type = component["__type"]?.GetValue<string>();
                    if (string.Equals(type, PreviewOnlyPointLightType, StringComparison.Ordinal))
                        components.RemoveAt(index);
                    else if (string.Equals(type, PrivateDoorType, StringComparison.Ordinal))
                        component["__type"] = TrustedBuildingPrefabValidator.InteractiveDoorComponentType;
                    else if (type is not null && !TrustedBuildingPrefabValidator.AllowedComponentTypes.Contains(type, StringComparer.Ordinal))
                        throw new InvalidDataException($"Generated component '{type}' is not allowed in a Version 1 package.");
                }
            }
            if (gameObject["Children"] is JsonArray children)
                foreach (var child in children.OfType<JsonObject>()) Visit(child);
        }
        // Resetting the transform puts the prefab at the origin, wherever the draft was placed in
        // the scene.
        root["Name"] = displayName.Trim();
        root["Position"] = "0,0,0";
        root["Rotation"] = "0,0,0,1";
        root["Scale"] = "1,1,1";
        root["NetworkMode"] = TrustedBuildingPrefabValidator.NetworkObjectMode;
        // Visit runs after the header fields are set and throws on the first component type
        // outside the allowed list.
        Visit(root);
    }

    /// <summary>
    /// Breadth-first walk over files; each file is visited once, which also stops reference cycles.
    /// </summary>
    private static Dictionary<string, IReadOnlyList<string>> ResolveClosure(string assetsRoot, IEnumerable<string> initialReferences)
    {
        var closure = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        var queue = new Queue<string>(initialReferences.OrderBy(path => path, StringComparer.Ordinal));
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            // A path can be queued more than once before it is processed, so repeats are skipped
            // here.
            if (closure.ContainsKey(current)) continue;
            var source = Path.Combine(assetsRoot, current.Replace('/', Path.DirectorySeparatorChar));
            // Any reachable file that is missing stops the export.
            if (!File.Exists(source)) throw new FileNotFoundException($"A generated building dependency is missing: '{current}'.", source);
            var nested = new SortedSet<string>(StringComparer.Ordinal);
            if (TextResourceExtensions.Contains(Path.GetExtension(current)))
            {
                var text = File.ReadAllText(source, Encoding.UTF8);
                // Matches that do not resolve to an existing file under the assets root are
                // dropped silently.
                foreach (Match match in AssetReferencePattern().Matches(text))
                    if (TryResolveLocalReference(assetsRoot, match.Value, out var relative)) nested.Add(relative);
            }
            closure.Add(current, nested.ToArray());
            foreach (var child in nested.Where(path => !closure.ContainsKey(path))) queue.Enqueue(child);
        }
        return closure;
    }

    /// <summary>
    /// Adds every string value in the tree, at any depth, that resolves to an existing local file.
    /// </summary>
    private static void CollectLocalReferences(JsonNode? node, string assetsRoot, ISet<string> references)
    {
        switch (node)
        {
            case JsonObject objectValue:
                // A non-empty Model value other than the built-in dev box that does not resolve
                // locally stops the export, because its file has not been saved under Assets.
                if (objectValue["Model"] is JsonValue model && model.TryGetValue<string>(out var modelPath) &&
                    !string.IsNullOrWhiteSpace(modelPath) && modelPath != "models/dev/box.vmdl" &&
                    !TryResolveLocalReference(assetsRoot, modelPath, out _))
                    throw new InvalidDataException($"The building references an unsaved model '{modelPath}'. Run Validate Build again in the updated Asset Generator, approve it, then Save to a new folder.");
                foreach (var child in objectValue.Select(pair => pair.Value).Where(value => value is not null)) CollectLocalReferences(child, assetsRoot, references);
                break;
            case JsonArray array:
                foreach (var child in array.Where(value => value is not null)) CollectLocalReferences(child, assetsRoot, references);
                break;
            case JsonValue value:
                if (value.TryGetValue<string>(out var text) && TryResolveLocalReference(assetsRoot, text, out var relative)) references.Add(relative);
                break;
        }
    }

    /// <summary>
    /// Replaces each locally resolving string value in place with its runtime path and recurses
    /// into everything else.
    /// </summary>
    private static void RewriteJsonReferences(JsonNode? node, string assetsRoot, IReadOnlyDictionary<string, string> mappedPaths)
    {
        switch (node)
        {
            case JsonObject objectValue:
                // Keys are copied first because assigning to objectValue while enumerating it
                // would invalidate the enumeration.
                foreach (var key in objectValue.Select(pair => pair.Key).ToArray())
                {
                    if (objectValue[key] is JsonValue value && value.TryGetValue<string>(out var text) &&
                        TryResolveLocalReference(assetsRoot, text, out var relative))
                        objectValue[key] = RuntimePath(mappedPaths[relative]);
                    else if (objectValue[key] is not null) RewriteJsonReferences(objectValue[key], assetsRoot, mappedPaths);
                }
                break;
            case JsonArray array:
                // The index loop allows elements to be replaced in place.
                for (var index = 0; index < array.Count; index++)
                {
                    if (array[index] is JsonValue value && value.TryGetValue<string>(out var text) &&
                        TryResolveLocalReference(assetsRoot, text, out var relative))
                        array[index] = RuntimePath(mappedPaths[relative]);
                    else if (array[index] is not null) RewriteJsonReferences(array[index], assetsRoot, mappedPaths);
                }
                break;
        }
    }

    /// <summary>
    /// ResolveClosure scanned this same text with the same pattern, so every match that resolves
    /// here already has a mapped path.
    /// </summary>
    private static string RewriteTextReferences(string text, string assetsRoot, IReadOnlyDictionary<string, string> mappedPaths)
        => AssetReferencePattern().Replace(text, match =>
            TryResolveLocalReference(assetsRoot, match.Value, out var relative) ? RuntimePath(mappedPaths[relative]) : match.Value);

    /// <summary>
    /// Normalizes backslashes, leading slashes and an optional "Assets/" prefix; for example
    /// "\Assets\Models\wall.vmdl" becomes "Models/wall.vmdl".
    /// </summary>
    private static bool TryResolveLocalReference(string assetsRoot, string candidate, out string relative)
    {
        relative = string.Empty;
        if (string.IsNullOrWhiteSpace(candidate)) return false;
        var normalized = candidate.Replace('\\', '/').TrimStart('/');
        if (normalized.StartsWith("Assets/", StringComparison.OrdinalIgnoreCase)) normalized = normalized["Assets/".Length..];
        // Empty, "." and ".." segments are rejected outright, before any path is combined.
        if (normalized.Split('/').Any(segment => segment is "" or "." or "..")) return false;
        // IsMatch only requires the pattern somewhere in the string, so the existence check below
        // decides the result.
        if (!AssetReferencePattern().IsMatch(normalized)) return false;
        var absolute = Path.GetFullPath(Path.Combine(assetsRoot, normalized.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator keeps a sibling folder such as "Assets2" from passing the prefix
        // test.
        var prefix = assetsRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!absolute.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || !File.Exists(absolute)) return false;
        relative = Path.GetRelativePath(assetsRoot, absolute).Replace('\\', '/');
        return true;
    }

    /// <summary>
    /// Hashes the written file with SHA-256 as uppercase hex and records its byte length.
    /// </summary>
    private static BuildingPackageResource Resource(string packageRoot, string path, BuildingPackageResourceKind kind, IReadOnlyList<string> dependencies)
    {
        var bytes = File.ReadAllBytes(PhysicalPath(packageRoot, path));
        return new BuildingPackageResource(path, kind, Convert.ToHexString(SHA256.HashData(bytes)), bytes.Length, dependencies);
    }

    private static void ValidateWrittenPackage(string packageRoot, BuildingPackage package)
    {
        // Files named like the manifest are excluded at any depth, and only .prefab entries carry
        // their decoded text.
        var entries = Directory.EnumerateFiles(packageRoot, "*", SearchOption.AllDirectories)
            .Where(path => !string.Equals(Path.GetFileName(path), BuildingPackageJson.ManifestFileName, StringComparison.Ordinal))
            .Select(path =>
            {
                var bytes = File.ReadAllBytes(path);
                return new BuildingPackagePayloadEntry(Path.GetRelativePath(packageRoot, path).Replace('\\', '/'), Convert.ToHexString(SHA256.HashData(bytes)), bytes.Length,
                    Path.GetExtension(path).Equals(".prefab", StringComparison.OrdinalIgnoreCase) ? Encoding.UTF8.GetString(bytes) : null);
            })
            .OrderBy(entry => entry.Path, StringComparer.Ordinal).ToArray();
        var result = BuildingPackagePayloadValidator.Validate(package, entries);
        // All issues are joined into one message so a single failure reports every problem.
        if (!result.IsValid) throw new InvalidDataException("Exported package failed its own contract validation: " +
            string.Join(" | ", result.Issues.Select(issue => issue.Code + ": " + issue.Message)));
    }

    /// <summary>
    /// .fbx counts as a model but is not a text resource, so it is copied unchanged.
    /// </summary>
    private static BuildingPackageResourceKind KindFor(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".prefab" => BuildingPackageResourceKind.Prefab,
        ".vmdl" or ".fbx" => BuildingPackageResourceKind.Model,
        ".vmat" => BuildingPackageResourceKind.Material,
        ".png" or ".jpg" or ".jpeg" or ".tga" or ".vtex" => BuildingPackageResourceKind.Texture,
        _ => throw new InvalidDataException($"Unsupported generated asset extension '{Path.GetExtension(path)}'.")
    };

    /// <summary>
    /// Matches the raw GenreId exactly and case-sensitively, not its slug; a House in the modern
    /// genre also gets the residential profile.
    /// </summary>
    private static IReadOnlyList<string> CompatibleProfiles(BuildingPackageExportDraft draft) => draft.GenreId switch
    {
        "medieval-fantasy" => new[] { "medieval_fantasy_v1" },
        "modern" => draft.BuildingType == "House" ? new[] { "modern_downtown_v1", "modern_residential_v1" } : new[] { "modern_downtown_v1" },
        _ => throw new InvalidDataException($"Genre '{draft.GenreId}' has no Version 1 Framework profile mapping.")
    };

    /// <summary>
    /// Height is storeys × 200 plus a roof allowance; for example a modern two-storey Gable
    /// building gives 400 + 220 = 620, and a Warehouse always counts as 2 storeys.
    /// </summary>
    private static (double WidthX, double DepthY, double HeightZ) Dimensions(JsonObject root, BuildingPackageExportDraft draft)
    {
        var footprint = GroundFloorCollisionFootprint(root);
        var storeys = draft.BuildingType == "Warehouse" ? 2 : draft.Storeys;
        var roof = draft.GenreId == "medieval-fantasy" ? 280d : draft.Roof switch { "Gable" => 220d, "Hip" => 180d, _ => 20d };
        return (footprint.WidthX, footprint.DepthY, storeys * 200d + roof);
    }

    private static (double WidthX, double DepthY) GroundFloorCollisionFootprint(JsonObject root)
    {
        // SingleOrDefault throws if more than one object has this name.
        var slab = FindGameObjects(root, GroundFloorSlabCollisionName).SingleOrDefault()
            ?? throw new InvalidDataException($"The generated building has no '{GroundFloorSlabCollisionName}' object to measure.");
        var boxCollider = slab["Components"] is JsonArray components
            ? components.OfType<JsonObject>().SingleOrDefault(component => string.Equals(
                component["__type"]?.GetValue<string>(), BoxColliderType, StringComparison.Ordinal))
            : null;
        if (boxCollider is null)
            throw new InvalidDataException($"'{GroundFloorSlabCollisionName}' has no {BoxColliderType} measurement component.");
        // Scale is an "x,y,z" string; only x and y are used, but all three parts must be present.
        var scale = boxCollider["Scale"]?.GetValue<string>()?.Split(',');
        if (scale is null)
            throw new InvalidDataException($"'{GroundFloorSlabCollisionName}' has no collider scale measurement.");
        if (scale.Length != 3 || !double.TryParse(scale[0], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var widthX)
            || !double.TryParse(scale[1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var depthY)
            || !double.IsFinite(widthX) || widthX <= 0d || !double.IsFinite(depthY) || depthY <= 0d)
            throw new InvalidDataException($"'{GroundFloorSlabCollisionName}' has an invalid collider scale measurement.");
        return (widthX, depthY);
    }

    /// <summary>
    /// Depth-first, pre-order search that yields every object in the subtree whose name matches
    /// exactly.
    /// </summary>
    private static IEnumerable<JsonObject> FindGameObjects(JsonObject gameObject, string name)
    {
        if (string.Equals(gameObject["Name"]?.GetValue<string>(), name, StringComparison.Ordinal))
            yield return gameObject;
        if (gameObject["Children"] is not JsonArray children)
            yield break;
        foreach (var child in children.OfType<JsonObject>())
            foreach (var match in FindGameObjects(child, name))
                yield return match;
    }

    /// <summary>
    /// Counts matching __type values on any object at any depth, not only on entries inside
    /// Components arrays.
    /// </summary>
    private static int CountComponents(JsonNode? node, string componentType) => node switch
    {
        JsonObject objectValue => (objectValue["__type"]?.GetValue<string>() == componentType ? 1 : 0)
            + objectValue.Select(pair => pair.Value).Where(value => value is not null).Sum(value => CountComponents(value, componentType)),
        JsonArray array => array.Where(value => value is not null).Sum(value => CountComponents(value, componentType)),
        _ => 0
    };

    /// <summary>
    /// Lowercases, collapses each run of disallowed characters into one hyphen, trims hyphens, and
    /// cuts to 60 characters without leaving a trailing hyphen.
    /// </summary>
    private static string Slug(string value)
    {
        var result = SlugInvalidPattern().Replace(value.Trim().ToLowerInvariant(), "-").Trim('-');
        if (string.IsNullOrWhiteSpace(result)) throw new InvalidDataException("Project name must contain a letter or number.");
        return result.Length <= 60 ? result : result[..60].TrimEnd('-');
    }

    /// <summary>
    /// Slugs each segment separately, so folder structure is kept while dots and underscores
    /// survive.
    /// </summary>
    private static string PortableRelativePath(string path)
        => string.Join('/', path.Replace('\\', '/').Split('/')
            .Select(segment => SlugInvalidPattern().Replace(segment.ToLowerInvariant(), "-").Trim('-')));

    /// <summary>
    /// Drops the first seven characters, the length of "Assets/", from a manifest path.
    /// </summary>
    private static string RuntimePath(string manifestPath) => manifestPath["Assets/".Length..];
    private static string PhysicalPath(string root, string manifestPath) => Path.Combine(root, manifestPath.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// Creates parent folders as needed and writes UTF-8 without a byte order mark.
    /// </summary>
    private static void WriteText(string root, string manifestPath, string text)
    {
        var path = PhysicalPath(root, manifestPath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text, new UTF8Encoding(false));
    }

    /// <summary>
    /// Matches runs of letters, digits, "_", ".", "/" and "-" that end in a known extension; in
    /// text resources a path containing a space is only matched from after the space.
    /// </summary>
    [GeneratedRegex(@"[A-Za-z0-9_./-]+\.(?:prefab|vmdl|fbx|vmat|png|jpg|jpeg|tga|vtex)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex AssetReferencePattern();

    /// <summary>
    /// Applied after lowercasing, so anything outside lowercase letters, digits, ".", "_" and "-"
    /// gets replaced.
    /// </summary>
    [GeneratedRegex(@"[^a-z0-9._-]+", RegexOptions.CultureInvariant)]
    private static partial Regex SlugInvalidPattern();
}
