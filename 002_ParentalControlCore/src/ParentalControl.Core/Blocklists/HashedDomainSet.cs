using System.Buffers.Binary;
using System.Text;
using ParentalControl.Core.Filtering;

namespace ParentalControl.Core.Blocklists;

/// <summary>
/// Ensemble compact de domaines gardés sous forme d'empreintes 64 bits triées : des millions de sites
/// tiennent en mémoire et se cherchent par dichotomie. L'empreinte (FNV-1a) ne dépend pas du processus,
/// ce qui permet de relire les fichiers écrits par une version précédente.
/// </summary>
public sealed class HashedDomainSet
{
    private const uint Magic = 0x44485043; // "CPHD"
    private const int Version = 1;

    private readonly ulong[] _hashes;

    private HashedDomainSet(ulong[] sortedHashes) => _hashes = sortedHashes;

    public int Count => _hashes.Length;

    /// <summary>Vrai si l'une des empreintes (voir <see cref="SuffixHashes"/>) est dans l'ensemble.</summary>
    public bool MatchesAny(IEnumerable<ulong> hashes) => hashes.Any(h => Array.BinarySearch(_hashes, h) >= 0);

    /// <summary>Empreintes d'un nom normalisé et de chacun de ses parents (a.b.c → a.b.c, b.c, c).</summary>
    public static ulong[] SuffixHashes(string normalizedName) =>
        DomainName.SelfAndParents(normalizedName).Select(Hash).ToArray();

    public void WriteTo(Stream stream)
    {
        var buffer = new byte[16];
        BinaryPrimitives.WriteUInt32LittleEndian(buffer, Magic);
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(4), Version);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(8), _hashes.Length);
        stream.Write(buffer);
        foreach (var hash in _hashes)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(buffer, hash);
            stream.Write(buffer, 0, 8);
        }
    }

    /// <summary>Relit un fichier écrit par <see cref="WriteTo"/>.</summary>
    /// <exception cref="InvalidDataException">Fichier mal formé ou plus grand que <paramref name="maxCount"/>.</exception>
    public static HashedDomainSet ReadFrom(Stream stream, int maxCount)
    {
        var buffer = new byte[16];
        try
        {
            stream.ReadExactly(buffer);
            if (BinaryPrimitives.ReadUInt32LittleEndian(buffer) != Magic
                || BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(4)) != Version)
            {
                throw new InvalidDataException("Format de liste inconnu.");
            }
            var count = BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(8));
            if (count < 0 || count > maxCount)
            {
                throw new InvalidDataException($"Nombre de sites hors limite : {count}.");
            }
            var hashes = new ulong[count];
            for (var i = 0; i < hashes.Length; i++)
            {
                stream.ReadExactly(buffer, 0, 8);
                hashes[i] = BinaryPrimitives.ReadUInt64LittleEndian(buffer);
                if (i > 0 && hashes[i] <= hashes[i - 1])
                {
                    throw new InvalidDataException("Liste non triée.");
                }
            }
            return new HashedDomainSet(hashes);
        }
        catch (EndOfStreamException ex)
        {
            throw new InvalidDataException("Liste tronquée.", ex);
        }
    }

    private static ulong Hash(string domain)
    {
        var hash = 14695981039346656037UL;
        foreach (var b in Encoding.UTF8.GetBytes(domain))
        {
            hash = (hash ^ b) * 1099511628211UL;
        }
        return hash;
    }

    /// <summary>Accumule les domaines (déjà normalisés) d'une liste.</summary>
    public sealed class Builder
    {
        private readonly HashSet<ulong> _hashes = [];

        /// <summary>Nombre de domaines distincts ajoutés.</summary>
        public int Added => _hashes.Count;

        public void Add(string normalizedDomain) => _hashes.Add(Hash(normalizedDomain));

        public HashedDomainSet Build()
        {
            var sorted = _hashes.ToArray();
            Array.Sort(sorted);
            return new HashedDomainSet(sorted);
        }
    }
}
