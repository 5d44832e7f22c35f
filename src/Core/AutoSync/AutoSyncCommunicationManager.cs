using System;
using System.Collections.Generic;
using System.Net;
using APICommon.AutoSync;
using Action = APICommon.ActionTracking.Action;

namespace Core.AutoSync
{
    /// <summary>
    /// Talks to the AutoSync web service: each call posts an XML body to ServiceAddress + the
    /// operation, naming the instance and profile in the query, and reads back an XML answer. A
    /// failed call throws System.Net.WebException.
    /// </summary>
    public static class AutoSyncCommunicationManager
    {
        /// <summary>
        /// The service's base address, handed on from IEnvironmentSettings by AutoSyncManager.Initialise.
        /// </summary>
        public static string ServiceAddress { get; set; }

        public static AutoSyncPushResponse PushActions(string instanceId, string profileId, List<Action> actions)
        {
            return Call<AutoSyncPushResponse>("push", instanceId, profileId, "", XmlStore.ToBytes(actions));
        }

        public static List<Action> PullActions(string instanceId, string profileId, int playlistTracksFree, int shortlistTracksFree, bool fullSync)
        {
            string query = "&playlistTracksFree=" + playlistTracksFree + "&shortlistTracksFree=" + shortlistTracksFree + "&fullSync=" + fullSync;
            return Call<List<Action>>("pull", instanceId, profileId, query, new byte[0]);
        }

        public static bool MarkActionsConsumed(string instanceId, string profileId, List<long> ids)
        {
            return Call<bool>("consume", instanceId, profileId, "", XmlStore.ToBytes(ids));
        }

        public static void SendGetDataFromOtherDevicesRequest(string instanceId, string profileId)
        {
            Call<bool>("getdata", instanceId, profileId, "", new byte[0]);
        }

        private static TResponse Call<TResponse>(string operation, string instanceId, string profileId, string query, byte[] body)
        {
            string address = ServiceAddress.TrimEnd('/') + "/" + operation
                + "?instanceId=" + Uri.EscapeDataString(instanceId) + "&profileId=" + Uri.EscapeDataString(profileId) + query;
#pragma warning disable SYSLIB0014 // WebClient throws the WebException that AutoSyncManager handles
            using (WebClient client = new WebClient())
#pragma warning restore SYSLIB0014
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/xml";
                return XmlStore.FromBytes<TResponse>(client.UploadData(address, body));
            }
        }
    }
}
