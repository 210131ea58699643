using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace prinerix.ChestCategories;

/// <summary>
/// Packs the categories file into one string that can be stored as a world key:
/// a version, the revision and the gzipped text in hex, separated by dots.
/// </summary>
internal static class SharedCodec
{
    internal const string KeyName = "prinerix_chestcategories";
    /// <summary>
    /// This is the longest value allowed to be stored as the world key.
    /// </summary>
    internal const int MaxValueLength = 60000;
    private const string Version = "v1";
    private const string EmptyMarker = "00";
    /// <summary>
    /// This caps the decompressed size, so a small key cannot expand into unbounded memory.
    /// </summary>
    private const int MaxTextBytes = 1024 * 1024;

    /// <summary>
    /// How long a locally modified list counts as fresh when deciding what to do
    /// with the world's list.
    /// </summary>
    internal const double PendingSeconds = 10.0;

    internal static string Encode(int revision, string text)
    {
        byte[] raw = Encoding.UTF8.GetBytes(text ?? string.Empty);
        byte[] zipped;
        using (MemoryStream output = new MemoryStream())
        {
            // leaveOpen is true so output can still be read after gzip is disposed, and disposing
            // gzip flushes the final block.
            using (GZipStream gzip = new GZipStream(output, CompressionMode.Compress, true))
            {
                gzip.Write(raw, 0, raw.Length);
            }

            zipped = output.ToArray();
        }

        StringBuilder value = new StringBuilder(Version.Length + 12 + zipped.Length * 2);
        // Example layout: "v1.7.1f8b...", meaning version, revision 7, then two lowercase hex
        // digits per gzip byte.
        value.Append(Version).Append('.').Append(revision.ToString(CultureInfo.InvariantCulture)).Append('.');
        if (zipped.Length == 0)
        {
            // "00" stands in for empty gzip output, so the third part is never empty, which
            // TrySplit would reject.
            value.Append(EmptyMarker);
        }

        foreach (byte b in zipped)
        {
            value.Append(b.ToString("x2", CultureInfo.InvariantCulture));
        }

        return value.ToString();
    }

    internal static bool TryDecode(string value, out int revision, out string text)
    {
        revision = -1;
        text = null;
        // Odd-length hex cannot form whole bytes.
        if (!TrySplit(value, out int parsed, out string hex) || hex.Length % 2 != 0)
        {
            return false;
        }

        if (hex == EmptyMarker)
        {
            revision = parsed;
            text = string.Empty;
            return true;
        }

        try
        {
            byte[] zipped = new byte[hex.Length / 2];
            for (int i = 0; i < zipped.Length; i++)
            {
                zipped[i] = byte.Parse(hex.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
            }

            using (MemoryStream input = new MemoryStream(zipped))
            using (GZipStream gzip = new GZipStream(input, CompressionMode.Decompress))
            using (MemoryStream output = new MemoryStream())
            {
                byte[] chunk = new byte[4096];
                int read;
                while ((read = gzip.Read(chunk, 0, chunk.Length)) > 0)
                {
                    output.Write(chunk, 0, read);
                    if (output.Length > MaxTextBytes)
                    {
                        return false;
                    }
                }

                text = Encoding.UTF8.GetString(output.ToArray());
            }

            revision = parsed;
            return true;
        }
        catch (Exception)
        {
            text = null;
            return false;
        }
    }

    internal static int RevisionOf(string value)
    {
        // Only the header is checked here; the hex part is not decoded, so a corrupt body still
        // yields its revision.
        return TrySplit(value, out int revision, out string _) ? revision : -1;
    }

    private static bool TrySplit(string value, out int revision, out string hex)
    {
        revision = -1;
        hex = null;
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        string[] parts = value.Split('.');
        if (parts.Length != 3 || parts[0] != Version || parts[2].Length == 0
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out revision))
        {
            revision = -1;
            return false;
        }

        hex = parts[2];
        return true;
    }

    /// <summary>
    /// Decides what to do with the key found in the world. A missing key is seeded
    /// unless the local list is freshly modified; an undecodable key, one equal to
    /// the local list, or an older one while the local list is fresh changes
    /// nothing; any other key is adopted.
    /// </summary>
    internal static SyncAction Decide(string store, string mine, bool pending, double pendingAge)
    {
        bool localFresh = pending && pendingAge < PendingSeconds;

        if (store == null)
        {
            return localFresh ? SyncAction.None : SyncAction.Seed;
        }

        int theirs = RevisionOf(store);
        // A malformed key is left alone rather than overwritten.
        if (theirs < 0)
        {
            return SyncAction.None;
        }

        if (store == mine)
        {
            return SyncAction.None;
        }

        // A fresh local edit only wins over an older world revision. An equal or newer world
        // revision is still adopted.
        if (localFresh && mine != null && theirs < RevisionOf(mine))
        {
            return SyncAction.None;
        }

        return SyncAction.Adopt;
    }
}
