namespace SeldaRia.App.Drive;

/// <summary>
/// Compares file names in natural (human) order: "ep2" sorts before "ep10", and
/// letter case is ignored, so a folder of episodes reads the way its author intended.
/// </summary>
public sealed class NaturalComparer : IComparer<string?>
{
    public static readonly NaturalComparer Instance = new();

    public int Compare(string? a, string? b)
    {
        if (ReferenceEquals(a, b)) return 0;
        // A null name sorts before any non-null name, and two nulls compare equal.
        if (a is null) return -1;
        if (b is null) return 1;

        var i = 0;
        var j = 0;
        while (i < a.Length && j < b.Length)
        {
            var aDigit = char.IsAsciiDigit(a[i]);
            var bDigit = char.IsAsciiDigit(b[j]);

            // When both names are in a digit run, compare those runs numerically —
            // "10" sorts after "09"; leading zeros are ignored, so "009" and "9" tie
            // here and the final ordinal comparison settles them.
            if (aDigit && bDigit)
            {
                var ai = i;
                var bi = j;
                while (i < a.Length && char.IsAsciiDigit(a[i])) i++;
                while (j < b.Length && char.IsAsciiDigit(b[j])) j++;
                var aSpan = a.AsSpan(ai, i - ai).TrimStart('0');
                var bSpan = b.AsSpan(bi, j - bi).TrimStart('0');
                // With leading zeros trimmed, the longer digit run is the larger number, so "10"
                // beats "9" (2 digits against 1). The runs are never parsed, so very long runs
                // cannot overflow.
                if (aSpan.Length != bSpan.Length) return aSpan.Length.CompareTo(bSpan.Length);
                var byNumber = aSpan.SequenceCompareTo(bSpan);
                if (byNumber != 0) return byNumber;
                continue;
            }

            // Otherwise compare the whole non-digit run case-insensitively, stopping
            // at the next digit run so the numeric rule above applies there.
            var texti = i;
            var textj = j;
            while (i < a.Length && char.IsAsciiDigit(a[i]) == aDigit) i++;
            while (j < b.Length && char.IsAsciiDigit(b[j]) == bDigit) j++;
            var byText = string.Compare(a[texti..i], b[textj..j], StringComparison.CurrentCultureIgnoreCase);
            if (byText != 0) return byText;
        }

        // If every run matched and one name still has characters left, the longer name sorts
        // after, so "ep1" comes before "ep1a".
        if (i < a.Length) return 1;
        if (j < b.Length) return -1;
        // The ordinal tie-break separates names that differ only in case or leading zeros, such as
        // "File" and "file" or "009" and "9". Only identical strings return 0.
        return string.CompareOrdinal(a, b);
    }
}
