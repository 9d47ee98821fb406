namespace FenleNex.Win.SharedDependencies.Connect
{
    /// <summary>
    /// Disconnected comes first: it is the initial value, so the first change to Connected raises
    /// the event.
    /// </summary>
    public enum ConnectionStatus
    {
        Disconnected,
        Connected,
        Error
    }
}
