namespace Velrania.Gallery
{
    /// <summary>
    /// The values DeltaDataItem.GetStatus gives: better than the comparison, on par, or worse.
    /// </summary>
    public static class DeltaGaugeStatus
    {
        public const int AheadOfTarget = 1;
        public const int OnTarget = 0;
        public const int BehindTarget = -1;
    }
}
