/*
 * Holds a fixed, code-defined catalog of material palettes, external geometry source kits and
 * genres, with lookups and a self-check over them. Palettes and source kits are built once by
 * static initializers, partly through two private factories that stamp shared fields onto each
 * entry. Callers fetch a Ready palette by genre and palette id, or list the source kits for a
 * genre, with case-insensitive matching. Validate walks the whole catalog and returns readable
 * issue strings instead of throwing, so a test or tool can assert that the list is empty. The
 * class exposes no setters or methods that change the catalog.
 */
using Genesis.BuildingContracts;

namespace Genesis.AssetAuthoring.Core;

/// <summary>
/// Owns external material-source identity, genre assignment and ready palette
/// metadata for AssetKit. Source kits and palettes are additive.
/// </summary>
public static class GenesisMaterialCatalog
{
    /// <summary>
    /// Source-root id stamped onto every kit by the SourceKit factory; Validate compares each kit's
    /// root id to this value ordinally, so the match is case-sensitive.
    /// </summary>
    public const string KenneySourceRootId = "kenney-3d-assets";
    /// <summary>
    /// Default location of the source root, relative to some base directory. Validate runs it
    /// through ValidatePortableDirectoryPath, so it must keep forward slashes, no drive colon and
    /// no "." or ".." segments.
    /// </summary>
    public const string KenneyDefaultRelativeSourcePath = "LocalAssets/kenney-3d-assets";

    /// <summary>
    /// Static initializers run in textual order, so this field must stay above Palettes. If it were
    /// moved below, the palettes that reference it would capture null. The first five palettes
    /// share this one list, and CityFlatPalette copies it into a new array before appending its
    /// extra kit.
    /// </summary>
    private static readonly IReadOnlyList<AssetKitId> CurrentGeometrySources =
        [SourceKitIds.RetroUrbanKit, SourceKitIds.BuildingKit];

    /// <summary>Reviewed, approved and material-mapped house palettes. Keep
    /// <see cref="MaterialCatalogReadiness.SourceOnly"/> palettes out of this catalog.</summary>
    public static IReadOnlyList<MaterialPaletteCatalogEntry> Palettes { get; } =
    [
        new MaterialPaletteCatalogEntry
        {
            // Each entry here must be Ready. It must also have a case-insensitively unique Id and
            // MaterialStyleId, known genres, and non-blank Wall, Trim and Foundation slots, or
            // Validate reports it. Slots left unset, such as Roof on this entry, are allowed; only
            // those three are required.
            Id = PaletteIds.ApprovedDefault,
            DisplayName = "Approved default",
            Description = "The current neutral baseline palette.",
            GenreIds = ["modern"],
            MaterialStyleId = "residential-flat-color-approved",
            Materials = new MaterialSlotSet
            {
                Wall = "materials/interactive-house-01-facade.vmat",
                Trim = "materials/interactive-house-01-trim.vmat",
                Foundation = "materials/interactive-house-01-foundation.vmat"
            },
            GeometrySourceKitIds = CurrentGeometrySources,
            Origin = MaterialCatalogOrigin.ProjectAuthored,
            License = "Project-authored",
            Readiness = MaterialCatalogReadiness.Ready,
            ProvenanceNote = "Approved flat-color baseline; Kenney geometry inputs are CC0."
        },
        new MaterialPaletteCatalogEntry
        {
            Id = PaletteIds.WarmBeigeStucco,
            DisplayName = "Warm beige stucco",
            Description = "Warm light walls with restrained trim.",
            GenreIds = ["modern"],
            MaterialStyleId = "residential-style-02-warm",
            Materials = new MaterialSlotSet
            {
                Wall = "materials/residential-style-02-warm-wall.vmat",
                Roof = "materials/residential-style-02-warm-roof.vmat",
                Trim = "materials/residential-style-02-warm-trim.vmat",
                Foundation = "materials/residential-style-02-warm-foundation.vmat"
            },
            GeometrySourceKitIds = CurrentGeometrySources,
            Origin = MaterialCatalogOrigin.ProjectAuthored,
            License = "Project-authored",
            Readiness = MaterialCatalogReadiness.Ready,
            ProvenanceNote = "Project-authored residential texture family; Kenney geometry inputs are CC0."
        },
        new MaterialPaletteCatalogEntry
        {
            Id = PaletteIds.CoolUrbanGray,
            DisplayName = "Cool urban gray",
            Description = "A combined cool-gray palette for modern and larger urban buildings.",
            GenreIds = ["modern"],
            MaterialStyleId = "urban-gray-06",
            Materials = new MaterialSlotSet
            {
                Wall = "materials/residential-style-06-urban-gray-wall.vmat",
                Roof = "materials/residential-style-06-urban-gray-roof.vmat",
                Trim = "materials/residential-style-06-urban-gray-trim.vmat",
                Foundation = "materials/residential-style-06-urban-gray-foundation.vmat",
                WindowModule = "materials/residential-style-06-urban-gray-wall.vmat",
                EntranceSurround = "materials/residential-style-06-urban-gray-trim.vmat",
                DoorLeaf = "materials/residential-style-06-urban-gray-door.vmat",
                RoofEdge = "materials/residential-style-06-urban-gray-trim.vmat"
            },
            GeometrySourceKitIds = CurrentGeometrySources,
            Origin = MaterialCatalogOrigin.ProjectAuthored,
            License = "Project-authored",
            Readiness = MaterialCatalogReadiness.Ready,
            ProvenanceNote = "Project-authored flat-color urban family; Kenney geometry inputs are CC0."
        },
        new MaterialPaletteCatalogEntry
        {
            Id = PaletteIds.DarkContemporary,
            DisplayName = "Dark contemporary",
            Description = "Dark exterior surfaces with lighter trim.",
            GenreIds = ["modern"],
            MaterialStyleId = "residential-style-04-dark",
            Materials = new MaterialSlotSet
            {
                Wall = "materials/residential-style-04-dark-wall.vmat",
                Roof = "materials/residential-style-04-dark-roof.vmat",
                Trim = "materials/residential-style-04-dark-trim.vmat",
                Foundation = "materials/residential-style-04-dark-foundation.vmat"
            },
            GeometrySourceKitIds = CurrentGeometrySources,
            Origin = MaterialCatalogOrigin.ProjectAuthored,
            License = "Project-authored",
            Readiness = MaterialCatalogReadiness.Ready,
            ProvenanceNote = "Project-authored contemporary texture family; Kenney geometry inputs are CC0."
        },
        new MaterialPaletteCatalogEntry
        {
            Id = PaletteIds.MediterraneanCream,
            DisplayName = "Mediterranean cream",
            Description = "Cream walls with warm roof and trim colors.",
            GenreIds = ["modern"],
            MaterialStyleId = "residential-style-05-mediterranean",
            Materials = new MaterialSlotSet
            {
                Wall = "materials/residential-style-05-mediterranean-wall.vmat",
                Roof = "materials/residential-style-05-mediterranean-roof.vmat",
                Trim = "materials/residential-style-05-mediterranean-trim.vmat",
                Foundation = "materials/residential-style-05-mediterranean-foundation.vmat",
                WindowModule = "materials/residential-style-05-mediterranean-wall.vmat",
                Glass = "materials/residential-style-05-mediterranean-glass.vmat",
                EntranceSurround = "materials/residential-style-05-mediterranean-trim.vmat",
                DoorLeaf = "materials/residential-style-05-mediterranean-door.vmat",
                RoofEdge = "materials/residential-style-05-mediterranean-roof.vmat"
            },
            GeometrySourceKitIds = CurrentGeometrySources,
            Origin = MaterialCatalogOrigin.ProjectAuthored,
            License = "Project-authored",
            Readiness = MaterialCatalogReadiness.Ready,
            ProvenanceNote = "Project-authored Mediterranean texture family; Kenney geometry inputs are CC0."
        },
        CityFlatPalette(
            PaletteIds.CityFlatOchre,
            "Genesis City flat - Ochre",
            "Muted warm ochre walls with cream trim and a dark brown roof.",
            "genesis-city-flat-ochre",
            "materials/genesis-city-flat-ochre-wall.vmat"),
        CityFlatPalette(
            PaletteIds.CityFlatSage,
            "Genesis City flat - Sage",
            "Muted sage walls with cream trim and a dark brown roof.",
            "genesis-city-flat-sage",
            "materials/genesis-city-flat-sage-wall.vmat"),
        CityFlatPalette(
            PaletteIds.CityFlatOlive,
            "Genesis City flat - Olive",
            "Muted olive walls with cream trim and a dark brown roof.",
            "genesis-city-flat-olive",
            "materials/genesis-city-flat-olive-wall.vmat"),
        CityFlatPalette(
            PaletteIds.CityFlatDustyBlue,
            "Genesis City flat - Dusty blue",
            "Muted dusty-blue walls with cream trim and a dark brown roof.",
            "genesis-city-flat-dusty-blue",
            "materials/genesis-city-flat-dusty-blue-wall.vmat"),
        CityFlatPalette(
            PaletteIds.CityFlatCream,
            "Genesis City flat - Cream",
            "Muted warm-cream walls with pale trim and a dark brown roof.",
            "genesis-city-flat-cream",
            "materials/genesis-city-flat-cream-wall.vmat")
    ];

    /// <summary>Clean Kenney source kits selected from local CC0 evidence. They
    /// are candidates only and remain SourceOnly until import/validation.</summary>
    public static IReadOnlyList<MaterialSourceKitCatalogEntry> SourceKits { get; } =
    [
        SourceKit(
            SourceKitIds.BuildingKit,
            "Building Kit",
            "Building Kit",
            ["modern"],
            ["house", "shop", "apartment", "office", "school", "church"],
            [
                "Models/FBX format/wall.fbx",
                "Models/FBX format/wall-window-square.fbx",
                "Models/FBX format/wall-doorway-square.fbx",
                "Models/FBX format/roof-flat-square.fbx",
                "Models/FBX format/stairs-closed.fbx"
            ],
            ["Models/Textures/variation-a.png"]),
        SourceKit(
            SourceKitIds.ModularBuildings,
            "Modular Buildings",
            "Modular Buildings",
            ["modern"],
            ["house", "shop", "warehouse", "apartment", "office", "school", "church"],
            [
                "Models/FBX format/building-block.fbx",
                "Models/FBX format/building-window.fbx",
                "Models/FBX format/building-door.fbx",
                "Models/FBX format/roof-gable.fbx",
                "Models/FBX format/roof-flat-center.fbx"
            ],
            ["Models/Textures/variation-a.png", "Models/Textures/variation-b.png"]),
        SourceKit(
            SourceKitIds.RetroUrbanKit,
            "Retro Urban Kit",
            "Retro Urban Kit",
            ["modern"],
            ["house", "shop", "apartment", "office", "school"],
            [
                "Models/FBX format/wall-a.fbx",
                "Models/FBX format/wall-a-window.fbx",
                "Models/FBX format/wall-a-door.fbx",
                "Models/FBX format/wall-a-roof.fbx",
                "Models/FBX format/wall-a-roof-slant.fbx"
            ],
            [
                "Models/FBX format/Textures/wall.png",
                "Models/FBX format/Textures/windows.png",
                "Models/FBX format/Textures/doors.png",
                "Models/FBX format/Textures/roof.png",
                "Models/FBX format/Textures/concrete.png"
            ]),
        SourceKit(
            SourceKitIds.FactoryKit,
            "Factory Kit",
            "Factory Kit",
            ["modern"],
            ["warehouse"],
            [
                "Models/FBX format/structure-wall.fbx",
                "Models/FBX format/structure-window.fbx",
                "Models/FBX format/structure-window-wide.fbx",
                "Models/FBX format/structure-doorway.fbx",
                "Models/FBX format/structure-doorway-wide.fbx",
                "Models/FBX format/door.fbx",
                "Models/FBX format/door-wide-closed.fbx",
                "Models/FBX format/floor.fbx",
                "Models/FBX format/catwalk-stairs.fbx"
            ],
            ["Models/Textures/variation-a.png"]),
        SourceKit(
            SourceKitIds.CastleKit,
            "Castle Kit",
            "Castle Kit",
            ["medieval-fantasy"],
            ["house", "church"],
            [
                "Models/FBX format/wall.fbx",
                "Models/FBX format/wall-doorway.fbx",
                "Models/FBX format/stairs-stone.fbx",
                "Models/FBX format/tower-square-roof.fbx"
            ],
            ["Models/Textures/variation-a.png", "Models/Textures/variation-b.png"]),
        SourceKit(
            SourceKitIds.FantasyTownKit,
            "Fantasy Town Kit",
            "Fantasy Town Kit",
            ["medieval-fantasy"],
            ["house", "shop", "church"],
            [
                "Models/FBX format/wall.fbx",
                "Models/FBX format/wall-window-glass.fbx",
                "Models/FBX format/wall-doorway-square.fbx",
                "Models/FBX format/roof-gable.fbx",
                "Models/FBX format/stairs-wood.fbx"
            ],
            ["Models/Textures/variation-a.png"]),
        SourceKit(
            SourceKitIds.RetroFantasyKit,
            "Retro Fantasy Kit",
            "Retro Fantasy Kit",
            ["medieval-fantasy"],
            ["house", "shop", "church"],
            [
                "Models/FBX format/wall.fbx",
                "Models/FBX format/wall-window.fbx",
                "Models/FBX format/wall-door.fbx",
                "Models/FBX format/roof.fbx",
                "Models/FBX format/stairs-wood.fbx"
            ],
            [
                "Models/FBX format/Textures/planks.png",
                "Models/FBX format/Textures/roof.png"
            ]),
        SourceKit(
            SourceKitIds.ModularSpaceKit,
            "Modular Space Kit",
            "Modular Space Kit",
            ["sci-fi"],
            ["house", "shop", "warehouse", "apartment", "office", "school", "church"],
            [
                "Models/FBX format/template-wall.fbx",
                "Models/FBX format/template-floor.fbx",
                "Models/FBX format/template-wall-stairs.fbx",
                "Models/FBX format/gate-door-window.fbx"
            ],
            ["Models/Textures/variation-a.png", "Models/Textures/variation-b.png"]),
        SourceKit(
            SourceKitIds.SpaceKit,
            "Space Kit",
            "Space Kit",
            ["sci-fi"],
            ["warehouse", "office"],
            [
                "Models/FBX format/corridor_wall.fbx",
                "Models/FBX format/corridor_window.fbx",
                "Models/FBX format/corridor_roof.fbx",
                "Models/FBX format/stairs.fbx"
            ],
            []),
        SourceKit(
            SourceKitIds.SpaceStationKit,
            "Space Station Kit",
            "Space Station Kit",
            ["sci-fi"],
            ["house", "shop", "warehouse", "apartment", "office", "school"],
            [
                "Models/FBX format/wall.fbx",
                "Models/FBX format/wall-window.fbx",
                "Models/FBX format/wall-door.fbx",
                "Models/FBX format/floor.fbx",
                "Models/FBX format/stairs-ramp.fbx"
            ],
            ["Models/Textures/variation-a.png"])
    ];

    /// <summary>
    /// Genre ids used by palettes and source kits. Validate treats Entries as the only source of
    /// known genres.
    /// </summary>
    public static class Genres
    {
        /// <summary>
        /// These constants hold the same strings the catalog entries spell out as literals.
        /// Renaming one side without the other makes Validate report an unknown genre.
        /// </summary>
        public const string Modern = "modern";
        public const string MedievalFantasy = "medieval-fantasy";
        public const string SciFi = "sci-fi";

        /// <summary>
        /// Each entry is built positionally as id, display name and description; Validate requires
        /// all three to be non-blank and the ids to be unique.
        /// </summary>
        public static readonly IReadOnlyList<GenreCatalogEntry> Entries =
        [
            new("modern", "Modern", "Clean forms and contemporary built-in materials."),
            new("medieval-fantasy", "Medieval/Fantasy", "Kenney Fantasy Town timber framing, steep roofs and stylized traditional forms."),
            new("sci-fi", "Sci-Fi", "Simple futuristic styling using the same dependable structure.")
        ];

        /// <summary>
        /// Derived from Entries, so it must be declared after Entries within this nested class or
        /// it would see null during initialization. The order follows Entries: modern,
        /// medieval-fantasy, sci-fi.
        /// </summary>
        public static readonly IReadOnlyList<string> All =
            Entries.Select(entry => entry.Id).ToArray();
    }

    /// <summary>
    /// Identifiers for every source kit in SourceKits. Palettes name geometry kits through these,
    /// and Validate checks each palette's kit id against the ids present in SourceKits.
    /// </summary>
    public static class SourceKitIds
    {
        public static readonly AssetKitId BuildingKit = new("kenney_building-kit");
        public static readonly AssetKitId ModularBuildings = new("kenney_modular-buildings");
        public static readonly AssetKitId RetroUrbanKit = new("kenney_retro-urban-kit");
        public static readonly AssetKitId FactoryKit = new("kenney_factory-kit");
        public static readonly AssetKitId CastleKit = new("kenney_castle-kit");
        public static readonly AssetKitId FantasyTownKit = new("kenney_fantasy-town-kit");
        public static readonly AssetKitId RetroFantasyKit = new("kenney_retro-fantasy-kit");
        public static readonly AssetKitId ModularSpaceKit = new("kenney_modular-space-kit");
        public static readonly AssetKitId SpaceKit = new("kenney_space-kit");
        public static readonly AssetKitId SpaceStationKit = new("kenney_space-station-kit");
    }

    /// <summary>
    /// Building-type strings used in each source kit's BuildingTypeIds. Validate checks only that a
    /// kit's list is non-empty, not that its values match these constants.
    /// </summary>
    public static class BuildingTypes
    {
        public const string House = "house";
        public const string Shop = "shop";
        public const string Warehouse = "warehouse";
        public const string Apartment = "apartment";
        public const string Office = "office";
        public const string School = "school";
        public const string Church = "church";
    }

    /// <summary>
    /// Palette ids used both as catalog keys and as lookup keys. FindReadyPalette matches them
    /// case-insensitively, so two ids that differ only in case would count as the same palette.
    /// </summary>
    public static class PaletteIds
    {
        public const string ApprovedDefault = "approved-default";
        public const string WarmBeigeStucco = "warm-beige-stucco";
        public const string CoolUrbanGray = "cool-urban-gray";
        public const string DarkContemporary = "dark-contemporary";
        public const string MediterraneanCream = "mediterranean-cream";
        public const string CityFlatOchre = "city-flat-ochre";
        public const string CityFlatSage = "city-flat-sage";
        public const string CityFlatOlive = "city-flat-olive";
        public const string CityFlatDustyBlue = "city-flat-dusty-blue";
        public const string CityFlatCream = "city-flat-cream";
    }

    /// <summary>
    /// Returns the single Ready palette whose Id matches paletteId and whose GenreIds include
    /// genreId, comparing both case-insensitively, or null when none match. For example, ("Modern",
    /// "CITY-FLAT-SAGE") finds the sage city palette, but ("medieval-fantasy", "approved-default")
    /// returns null because that palette lists only modern.
    /// </summary>
    public static MaterialPaletteCatalogEntry? FindReadyPalette(string genreId, string paletteId)
    {
        // Null throws ArgumentNullException, and empty or whitespace-only text throws
        // ArgumentException, before the catalog is searched.
        ArgumentException.ThrowIfNullOrWhiteSpace(genreId);
        ArgumentException.ThrowIfNullOrWhiteSpace(paletteId);
        // SingleOrDefault throws InvalidOperationException if more than one entry matches. Keeping
        // palette ids unique, which Validate checks case-insensitively, is what keeps this lookup
        // from throwing.
        return Palettes.SingleOrDefault(entry =>
            entry.Readiness == MaterialCatalogReadiness.Ready
            && entry.Id.Equals(paletteId, StringComparison.OrdinalIgnoreCase)
            && entry.GenreIds.Contains(genreId, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Same lookup as FindReadyPalette, but a miss becomes an InvalidOperationException naming both
    /// ids. Argument errors still surface as the ArgumentExceptions thrown inside FindReadyPalette.
    /// </summary>
    public static MaterialPaletteCatalogEntry GetReadyPalette(string genreId, string paletteId) =>
        FindReadyPalette(genreId, paletteId)
            ?? throw new InvalidOperationException($"No ready material palette '{paletteId}' is registered for genre '{genreId}'.");

    /// <summary>
    /// Filters source kits by case-insensitive genre membership and copies the result into a new
    /// array, in declaration order. For example, "sci-fi" yields the modular space, space and space
    /// station kits, and an unknown genre yields an empty array.
    /// </summary>
    public static IReadOnlyList<MaterialSourceKitCatalogEntry> GetSourceKitsForGenre(string genreId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(genreId);
        return SourceKits
            .Where(entry => entry.GenreIds.Contains(genreId, StringComparer.OrdinalIgnoreCase))
            .ToArray();
    }

    /// <summary>
    /// Collects every catalog rule violation as a message and never throws for bad data, so one
    /// call reports all problems at once. Checks run in a fixed order: root path, duplicates,
    /// genres, palettes, source kits, then genre coverage. Because of that order, the messages in
    /// the returned list appear in the same order.
    /// </summary>
    public static IReadOnlyList<string> Validate()
    {
        var issues = new List<string>();
        // Case-insensitive set of known genre ids, used by both the palette and the source-kit
        // genre checks below.
        var knownGenres = new HashSet<string>(Genres.All, StringComparer.OrdinalIgnoreCase);
        ValidatePortableDirectoryPath(KenneyDefaultRelativeSourcePath, "default Kenney source-root", issues);
        // Duplicates are checked before the per-entry checks. A blank id therefore shows up both
        // as a duplicate, if repeated, and as an empty value.
        AddDuplicateIssues(Palettes.Select(entry => entry.Id), "palette", issues);
        // Material style ids must be unique across all palettes, even though several palettes
        // share individual material paths such as the city roof and trim.
        AddDuplicateIssues(Palettes.Select(entry => entry.MaterialStyleId), "material style", issues);
        // Kit ids are compared through their Value strings here. The unknown-kit check further
        // down uses == on AssetKitId instead.
        AddDuplicateIssues(SourceKits.Select(entry => entry.Id.Value), "source kit", issues);
        AddDuplicateIssues(Genres.Entries.Select(entry => entry.Id), "genre", issues);
        foreach (var genre in Genres.Entries)
        {
            RequireValue(genre.Id, "genre id", issues);
            RequireValue(genre.DisplayName, $"genre '{genre.Id}' display name", issues);
            RequireValue(genre.Description, $"genre '{genre.Id}' description", issues);
        }

        foreach (var palette in Palettes)
        {
            RequireValue(palette.Id, "palette id", issues);
            RequireValue(palette.DisplayName, $"palette '{palette.Id}' display name", issues);
            RequireValue(palette.Description, $"palette '{palette.Id}' description", issues);
            RequireValue(palette.MaterialStyleId, $"palette '{palette.Id}' material style id", issues);
            RequireValue(palette.License, $"palette '{palette.Id}' license", issues);
            RequireValue(palette.ProvenanceNote, $"palette '{palette.Id}' provenance", issues);
            // Palettes is meant to hold only finished palettes, so any readiness other than Ready
            // is an error here rather than a filter.
            if (palette.Readiness != MaterialCatalogReadiness.Ready)
            {
                issues.Add($"palette '{palette.Id}' must be Ready");
            }
            // An empty genre list and a genre missing from Genres.Entries produce the same single
            // message, so the message does not say which case applied.
            if (palette.GenreIds.Count == 0 || palette.GenreIds.Any(genre => !knownGenres.Contains(genre)))
                issues.Add($"palette '{palette.Id}' has no genres or contains an unknown genre");
            // These three slots are the only mandatory ones. Roof, Glass, door and edge slots may
            // be blank, as in the approved default palette, which sets only these three.
            if (string.IsNullOrWhiteSpace(palette.Materials.Wall)
                || string.IsNullOrWhiteSpace(palette.Materials.Trim)
                || string.IsNullOrWhiteSpace(palette.Materials.Foundation))
            {
                issues.Add($"palette '{palette.Id}' is missing a required wall, trim, or foundation slot");
            }
            // Each material path that NonEmptyPaths yields must be a portable relative path ending
            // in .vmat.
            foreach (var materialPath in palette.Materials.NonEmptyPaths())
            {
                ValidatePortablePath(materialPath, ".vmat", $"palette '{palette.Id}' material", issues);
            }
            // Every geometry kit a palette names must exist in SourceKits, whatever its readiness.
            // Palettes can therefore reference kits that are still SourceOnly.
            foreach (var sourceKitId in palette.GeometrySourceKitIds)
            {
                if (!SourceKits.Any(entry => entry.Id == sourceKitId))
                {
                    issues.Add($"palette '{palette.Id}' names unknown geometry source kit '{sourceKitId}'");
                }
            }
        }

        foreach (var sourceKit in SourceKits)
        {
            RequireValue(sourceKit.Id.Value, "source kit id", issues);
            RequireValue(sourceKit.SourceRootId, $"source kit '{sourceKit.Id}' source-root id", issues);
            RequireValue(sourceKit.FolderName, $"source kit '{sourceKit.Id}' folder name", issues);
            RequireValue(sourceKit.DisplayName, $"source kit '{sourceKit.Id}' display name", issues);
            RequireValue(sourceKit.License, $"source kit '{sourceKit.Id}' license", issues);
            RequireValue(sourceKit.ReadinessNote, $"source kit '{sourceKit.Id}' readiness note", issues);
            // The SourceKit factory always sets IsReadOnly to true and Readiness to SourceOnly.
            // These two checks catch entries built some other way.
            if (!sourceKit.IsReadOnly)
            {
                issues.Add($"source kit '{sourceKit.Id}' must remain read-only");
            }
            if (sourceKit.Readiness != MaterialCatalogReadiness.SourceOnly)
            {
                issues.Add($"source kit '{sourceKit.Id}' must remain SourceOnly until imported and validated");
            }
            // Ordinal comparison, so a root id that differs from KenneySourceRootId only in case
            // is still reported as unknown.
            if (!sourceKit.SourceRootId.Equals(KenneySourceRootId, StringComparison.Ordinal))
            {
                issues.Add($"source kit '{sourceKit.Id}' uses unknown source-root id '{sourceKit.SourceRootId}'");
            }
            // The folder name must be a single path segment. Spaces are accepted, as in "Building
            // Kit", but any slash, backslash or rooted form is rejected.
            if (Path.IsPathRooted(sourceKit.FolderName) || sourceKit.FolderName.Contains('/') || sourceKit.FolderName.Contains('\\'))
            {
                issues.Add($"source kit '{sourceKit.Id}' folder name must be one portable root-relative segment");
            }
            if (sourceKit.GenreIds.Count == 0 || sourceKit.GenreIds.Any(genre => !knownGenres.Contains(genre)))
                issues.Add($"source kit '{sourceKit.Id}' has no genres or contains an unknown genre");
            // Only emptiness is checked for building types; their values are not compared against
            // BuildingTypes.
            if (sourceKit.BuildingTypeIds.Count == 0) issues.Add($"source kit '{sourceKit.Id}' has no candidate building types");
            if (sourceKit.CandidateModulePaths.Count == 0) issues.Add($"source kit '{sourceKit.Id}' has no candidate modules");
            // Every module path must pass as a portable relative path ending in .fbx. The FBX
            // folder names contain spaces, and spaces are allowed here.
            foreach (var modulePath in sourceKit.CandidateModulePaths)
            {
                ValidatePortablePath(modulePath, ".fbx", $"source kit '{sourceKit.Id}' module", issues);
            }
            // An empty texture list is valid, as with the space kit, because this loop simply runs
            // zero times. Each listed texture must be a portable .png path.
            foreach (var texturePath in sourceKit.CandidateTexturePaths)
            {
                ValidatePortablePath(texturePath, ".png", $"source kit '{sourceKit.Id}' texture", issues);
            }
        }

        // Every known genre needs at least one source kit. Removing the last kit of a genre adds
        // an issue here even if palettes still cover that genre.
        foreach (var genre in Genres.All)
        {
            if (!SourceKits.Any(entry => entry.GenreIds.Contains(genre, StringComparer.OrdinalIgnoreCase)))
                issues.Add($"genre '{genre}' has no source-kit candidate");
        }

        // An empty list means the catalog passed every check.
        return issues;
    }

    /// <summary>
    /// Builds a source-kit entry with a fixed root id, license text, read-only flag, SourceOnly
    /// readiness and readiness note. Only the identity, genre, building-type and candidate path
    /// lists vary between calls. Every call in this class passes the same text as both folder name
    /// and display name.
    /// </summary>
    private static MaterialSourceKitCatalogEntry SourceKit(
        AssetKitId id,
        string folderName,
        string displayName,
        IReadOnlyList<string> genreIds,
        IReadOnlyList<string> buildingTypeIds,
        IReadOnlyList<string> candidateModulePaths,
        IReadOnlyList<string> candidateTexturePaths) => new()
    {
        Id = id,
        SourceRootId = KenneySourceRootId,
        FolderName = folderName,
        DisplayName = displayName,
        GenreIds = genreIds,
        BuildingTypeIds = buildingTypeIds,
        License = "CC0 1.0 Universal",
        IsReadOnly = true,
        CandidateModulePaths = candidateModulePaths,
        CandidateTexturePaths = candidateTexturePaths,
        Readiness = MaterialCatalogReadiness.SourceOnly,
        ReadinessNote = "Raw source candidate; import, UV/material mapping, ModelDoc compilation, and visual validation are still required."
    };

    /// <summary>
    /// Builds one of the five city-flat palettes, which differ only in id, display name,
    /// description, style id and wall material. They are the only palettes listing
    /// medieval-fantasy, so they are the only hits for that genre in FindReadyPalette.
    /// </summary>
    private static MaterialPaletteCatalogEntry CityFlatPalette(
        string id,
        string displayName,
        string description,
        string materialStyleId,
        string wallMaterialPath) => new()
    {
        Id = id,
        DisplayName = displayName,
        Description = description,
        GenreIds = ["modern", "medieval-fantasy"],
        MaterialStyleId = materialStyleId,
        Materials = new MaterialSlotSet
        {
            Wall = wallMaterialPath,
            Roof = "materials/genesis-city-flat-roof.vmat",
            Trim = "materials/genesis-city-flat-trim.vmat",
            Foundation = "materials/genesis-city-flat-foundation.vmat",
            WindowModule = wallMaterialPath,
            Glass = "materials/building-kit-window-glass.vmat",
            EntranceSurround = "materials/genesis-city-flat-trim.vmat",
            DoorLeaf = "materials/genesis-city-flat-door.vmat",
            RoofEdge = "materials/genesis-city-flat-roof.vmat"
        },
        GeometrySourceKitIds = [.. CurrentGeometrySources, SourceKitIds.FantasyTownKit],
        Origin = MaterialCatalogOrigin.ProjectAuthored,
        License = "Project-authored",
        Readiness = MaterialCatalogReadiness.Ready,
        ProvenanceNote = "Project-authored flat-color Genesis city family; Kenney geometry inputs are CC0."
    };

    /// <summary>
    /// Adds one message per value that appears more than once, ignoring case. For example, values
    /// "a", "A" and "b" produce a single "duplicate palette id 'a'". The first spelling seen
    /// becomes the group key, and three copies still give one message.
    /// </summary>
    private static void AddDuplicateIssues(
        IEnumerable<string> values,
        string label,
        List<string> issues)
    {
        // Grouping keeps first-appearance order, so duplicate messages follow the order in which
        // the values were declared.
        foreach (var duplicate in values
            .GroupBy(value => value, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key))
        {
            issues.Add($"duplicate {label} id '{duplicate}'");
        }
    }

    /// <summary>
    /// Treats null, empty and whitespace-only strings alike, adding one "is empty" message that
    /// uses the caller's label.
    /// </summary>
    private static void RequireValue(string value, string label, List<string> issues)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            issues.Add($"{label} is empty");
        }
    }

    /// <summary>
    /// Applies two independent checks, portability and extension, so one bad path can add two
    /// messages. For example, an empty path fails the blank test, and its empty extension also
    /// fails against ".vmat".
    /// </summary>
    private static void ValidatePortablePath(
        string path,
        string extension,
        string label,
        List<string> issues)
    {
        // Splitting happens before the blank test so that "." and ".." segments can be checked;
        // empty segments from doubled slashes are dropped and not reported.
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Rejects rooted paths, backslashes, any colon (which also catches drive letters such as
        // C:/x.png), and "." or ".." segments. For example, "materials/../x.vmat" fails on the
        // ".." segment.
        if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path) || path.Contains('\\')
            || path.Contains(':') || segments.Any(segment => segment is "." or ".."))
        {
            issues.Add($"{label} path '{path}' is not portable and root-relative");
        }
        // Path.GetExtension returns only the last extension with its dot, compared
        // case-insensitively, so "a.FBX" passes for ".fbx" but "a.fbx.bak" does not.
        if (!Path.GetExtension(path).Equals(extension, StringComparison.OrdinalIgnoreCase))
        {
            issues.Add($"{label} path '{path}' must end in '{extension}'");
        }
    }

    /// <summary>
    /// Same portability rules as ValidatePortablePath without the extension check, for directory
    /// paths such as the default source root.
    /// </summary>
    private static void ValidatePortableDirectoryPath(
        string path,
        string label,
        List<string> issues)
    {
        // Empty segments are dropped, so a trailing slash on the directory path passes; only "."
        // and ".." segments are reported.
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path) || path.Contains('\\')
            || path.Contains(':') || segments.Any(segment => segment is "." or ".."))
        {
            issues.Add($"{label} path '{path}' is not portable and root-relative");
        }
    }
}
