/*
 * Derives a snapshot identity by SHA-256 hashing the raw bytes and hex-encoding the digest.
 */
using System;
using System.Security.Cryptography;

namespace Genesis.BuildingContracts;

public static class BuildingCatalogSnapshotIdentity
{
    public static string ComputeSha256(ReadOnlySpan<byte> originalSnapshotBytes)
    {
        var hash = SHA256.HashData(originalSnapshotBytes);
        // Convert.ToHexString emits uppercase, so the 32 digest bytes become 64 characters.
        return Convert.ToHexString(hash);
    }
}
