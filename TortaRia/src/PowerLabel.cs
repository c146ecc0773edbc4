/// <summary>Hvordan batteri, strøm og lader vises.</summary>
public static class PowerLabel
{
    /// <summary>
    /// Flag byte 255 skips both bit tests; e.g. flags 0x08, percent 57 gives "57 % · lader".
    /// </summary>
    public static string Format(byte ac, byte flags, byte percent)
    {
        if (flags != 255 && (flags & 0x80) != 0) return "Strømtilkoblet";
        // Any percent above 100 shows the unknown-battery text instead of a number.
        string p = percent <= 100 ? $"{percent} %" : "Batteri ukjent";

        if (flags == 255 || (flags & 0x08) == 0) return ac == 1 ? $"{p} · strøm" : p;
        return $"{p} · lader";
    }
}
