namespace GallaTor.Monitoring {
    /// <summary>
    /// Called as a long operation advances, with the share done so far in percent.
    /// </summary>
    public delegate void TickProgress(int iPercent);
}
