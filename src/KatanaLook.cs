namespace Iaido_Katana
{
    /// <summary>
    /// The look numbers the effects take: IaiStance.LookIndex gives 0 steel, 1 flametal and
    /// 2 thunderblood, and the wakizashi's cuts pass 3, its frost.
    /// </summary>
    internal static class KatanaLook
    {
        internal const int Steel = 0;
        internal const int Flametal = 1;
        internal const int Thunderblood = 2;
        internal const int Frost = 3;
    }
}
