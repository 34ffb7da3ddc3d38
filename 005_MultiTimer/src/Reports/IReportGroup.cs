namespace MultiTimer.Reports
{
    /// <summary>
    /// A titled group of report rows; templates read its members by name.
    /// </summary>
    public interface IReportGroup
    {
        string Name { get; }
    }
}
