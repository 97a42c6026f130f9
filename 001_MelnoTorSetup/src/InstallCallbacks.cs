namespace MelnoTor.Setup
{
    /// <summary>
    /// Install reports 0.01 when it starts and 1.0 when it is done.
    /// </summary>
    internal delegate void ProgressReport(double fraction, string text);   // fraction 0..1, text for the page
    internal delegate bool CancelCheck();
}
