/*
 * Drives the library end to end for one device from the command line. Main sets up console
 * logging, opens the data folder, sets AutoSyncActive and saves it, then hands AutoSyncManager the
 * instance and profile IDs and the service address, so args[0] to args[3] are required. Any
 * further arguments become playlist tracks recorded for sync; then one poll runs and both lists
 * are printed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APICommon.Common;
using Core;
using Core.AutoSync;
using log4net.Config;

namespace Example
{
    /// <summary>
    /// Plays the library's caller for one device:
    /// dotnet run --project example -- &lt;service address&gt; &lt;data folder&gt; &lt;instance id&gt; &lt;profile id&gt; ["Artist - Title" ...]
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Supplies fixed limits of 100 and 7; the address is set by Main from args[0].
        /// </summary>
        private class EnvironmentSettings : IEnvironmentSettings
        {
            public int AutoSyncPollMaxActionsPerBatch { get { return 100; } }
            public int AutoSyncMaxTracksInBatchAmount { get { return 100; } }
            public int AutoSyncSendHistoryBatchAmount { get { return 100; } }
            public int AutoSyncActionExpiryDays { get { return 7; } }
            public string AutoSyncServiceAddress { get; set; }
        }

        public static void Main(string[] args)
        {
            BasicConfigurator.Configure();

            ApplicationLogic appLogic = new ApplicationLogic(args[1]);
            appLogic.GetApplicationSettings().AutoSyncActive = true;
            appLogic.SaveApplicationSettings();

            AutoSyncManager.Initialise(appLogic,
                new DLL_Settings { ApplicationInstanceId = args[2], ProfileId = args[3] },
                new EnvironmentSettings { AutoSyncServiceAddress = args[0] });
            AutoSyncManager.AutoSyncPollError += (type, message) => Console.WriteLine("AutoSync " + type + ": " + message);

            // Each argument splits at its first " - " only: "A - B - C" gives Artist "A" and Title
            // "B - C", and an argument with no separator gives Title "".
            List<DLL_Track> tracks = args.Skip(4).Select(a => a.Split(new[] { " - " }, 2, StringSplitOptions.None))
                .Select(p => new DLL_Track { Artist = p[0], Title = p.Length > 1 ? p[1] : "" }).ToList();
            appLogic.AddOrUpdateTracksToPlaylist(tracks, true);

            AutoSyncManager.PollChanges(1000, 1000, false);

            Console.WriteLine("Playlist:");
            appLogic.GetPlaylistManager().GetTrackList().ForEach(t => Console.WriteLine("  " + t.Artist + " - " + t.Title + (t.Listened ? " (listened)" : "")));
            Console.WriteLine("Shortlist:");
            appLogic.GetShortlistManager().GetTrackList().ForEach(t => Console.WriteLine("  " + t.Artist + " - " + t.Title));
        }
    }
}
