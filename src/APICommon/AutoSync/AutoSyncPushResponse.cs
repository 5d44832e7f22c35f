using System.Collections.Generic;

namespace APICommon.AutoSync
{
    public enum AutoSyncPushResultCode { Success, QueueFull }

    /// <summary>
    /// The service's answer to a push: the pusher's own IDs of the actions it accepted.
    /// </summary>
    public class AutoSyncPushResponse
    {
        public AutoSyncPushResultCode ResultCode { get; set; }
        public List<long> PushedActionIds { get; set; } = new List<long>();
    }
}
