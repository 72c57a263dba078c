namespace XenoBreach;

/// <summary>Running totals for the session: dollars stolen and cameras breached.</summary>
internal static class Stats
{
    public static int Stolen, Cams;

    public static void Stole(int dollars) => Stolen += dollars;
    public static void Cam() => Cams++;
}
