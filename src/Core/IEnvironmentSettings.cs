namespace Core
{
    /// <summary>
    /// The settings of the environment the app runs in; the library's caller hands in its own.
    /// </summary>
    public interface IEnvironmentSettings
    {
        int AutoSyncPollMaxActionsPerBatch { get; }
        int AutoSyncMaxTracksInBatchAmount { get; }
        int AutoSyncSendHistoryBatchAmount { get; }
        int AutoSyncActionExpiryDays { get; }

        /// <summary>
        /// The base address of the AutoSync web service, such as http://host:port/.
        /// </summary>
        string AutoSyncServiceAddress { get; }
    }
}
