// Stand-in for the AutoSync web service: it keeps every profile's devices, queues and record of
// pushed actions in memory and answers the calls of Core.AutoSync.AutoSyncCommunicationManager.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using APICommon.ActionTracking;
using APICommon.AutoSync;
using APICommon.Common;
using Core;
using Action = APICommon.ActionTracking.Action;

namespace AutoSyncService
{
    public class AutoSyncServer
    {
        public const int DefaultMaxQueue = 100000;

        private class Profile
        {
            public readonly Dictionary<string, List<Action>> Queues = new Dictionary<string, List<Action>>();
            public readonly List<Action> Record = new List<Action>();
        }

        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, Profile> _profiles = new Dictionary<string, Profile>();
        private readonly int _maxQueue;
        private long _lastActionId;

        public AutoSyncServer(int port, int maxQueue)
        {
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _maxQueue = maxQueue;
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                Handle(context);
            }
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                string instanceId = context.Request.QueryString["instanceId"];
                Profile profile = GetProfile(context.Request.QueryString["profileId"], instanceId);
                MemoryStream body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);

                byte[] answer;
                switch (context.Request.Url.AbsolutePath)
                {
                    case "/push":
                        answer = XmlStore.ToBytes(Push(profile, instanceId, XmlStore.FromBytes<List<Action>>(body.ToArray())));
                        break;
                    case "/pull":
                        answer = XmlStore.ToBytes(Pull(profile, instanceId, int.Parse(context.Request.QueryString["playlistTracksFree"]),
                            int.Parse(context.Request.QueryString["shortlistTracksFree"]), bool.Parse(context.Request.QueryString["fullSync"])));
                        break;
                    case "/consume":
                        List<long> ids = XmlStore.FromBytes<List<long>>(body.ToArray());
                        profile.Queues[instanceId].RemoveAll(a => ids.Contains(a.ID));
                        answer = XmlStore.ToBytes(true);
                        break;
                    case "/getdata":
                        foreach (List<Action> queue in OtherQueues(profile, instanceId))
                        {
                            queue.Add(new ActionSyncCustomEvent { ID = ++_lastActionId, Code = ActionCode.SyncCustomEvent, Date = DateTime.Now, Data = "GetDataFromOtherDevices" });
                        }
                        answer = XmlStore.ToBytes(true);
                        break;
                    default:
                        context.Response.StatusCode = 404;
                        return;
                }
                context.Response.ContentType = "application/xml";
                context.Response.OutputStream.Write(answer, 0, answer.Length);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                context.Response.StatusCode = 500;
            }
            finally
            {
                context.Response.Close();
            }
        }

        /// <summary>
        /// The profile, knowing the device from now on.
        /// </summary>
        private Profile GetProfile(string profileId, string instanceId)
        {
            if (!_profiles.ContainsKey(profileId)) { _profiles[profileId] = new Profile(); }
            Profile profile = _profiles[profileId];
            if (!profile.Queues.ContainsKey(instanceId)) { profile.Queues[instanceId] = new List<Action>(); }
            return profile;
        }

        private static List<List<Action>> OtherQueues(Profile profile, string instanceId)
        {
            return profile.Queues.Where(q => q.Key != instanceId).Select(q => q.Value).ToList();
        }

        /// <summary>
        /// Gives each action an ID of the service's own and stores it for every other device and in
        /// the profile's record, unless a queue would go past its limit.
        /// </summary>
        private AutoSyncPushResponse Push(Profile profile, string instanceId, List<Action> actions)
        {
            List<List<Action>> otherQueues = OtherQueues(profile, instanceId);
            if (otherQueues.Any(q => q.Count + actions.Count > _maxQueue))
            {
                return new AutoSyncPushResponse { ResultCode = AutoSyncPushResultCode.QueueFull };
            }

            AutoSyncPushResponse response = new AutoSyncPushResponse { ResultCode = AutoSyncPushResultCode.Success };
            foreach (Action action in actions)
            {
                response.PushedActionIds.Add(action.ID);
                action.ID = ++_lastActionId;
                profile.Record.Add(action);
                otherQueues.ForEach(q => q.Add(action));
            }
            return response;
        }

        /// <summary>
        /// The device's queue, oldest first, up to the first add whose tracks no longer fit the free
        /// counts; with fullSync, the profile's whole record.
        /// </summary>
        private static List<Action> Pull(Profile profile, string instanceId, int playlistTracksFree, int shortlistTracksFree, bool fullSync)
        {
            if (fullSync) { return profile.Record; }

            List<Action> pulled = new List<Action>();
            foreach (Action action in profile.Queues[instanceId])
            {
                if (action.Code == ActionCode.SyncAddMultipleToPlaylist) { playlistTracksFree -= ((List<DLL_Track>)action.Data).Count; }
                if (action.Code == ActionCode.SyncAddToShortlist) { shortlistTracksFree--; }
                if (playlistTracksFree < 0 || shortlistTracksFree < 0) { break; }
                pulled.Add(action);
            }
            return pulled;
        }
    }
}
