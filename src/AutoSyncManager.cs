/*
 * Keeps this device's lists, filters, history and datasource settings in step with other devices
 * by pushing locally queued sync actions to a remote service and pulling and applying actions from
 * it. Local changes are saved as actions through the Record methods and SaveAction, and
 * PollChanges later pushes and pulls them. In each poll round, PushChangesUp first folds single
 * mark-listened and remove-from-list actions into multi-track actions and then sends the oldest
 * batch. PullChangesDown then fetches remote actions, applies each through ProcessPulledAction and
 * reports the applied IDs back as consumed. All state is static and shared by every caller, and
 * Initialise must run before any other member is used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APICommon.Common;
using APICommon;
using log4net;
using System.Reflection;
using Core.ActionTracking;
using APICommon.ActionTracking;
using APICommon.AutoSync;
using System.Net;
using Action = APICommon.ActionTracking.Action;

namespace Core.AutoSync
{
    public static class AutoSyncManager
    {
        #region Requiring event reporting
        #region Delegate declarations
        /// <summary>
        /// Handlers for these events are called directly on the thread that raises them, so a slow
        /// handler holds up the poll or recording call that raised it.
        /// </summary>
        public delegate void AutoSyncPollStartedEventHandler();
        public delegate void AutoSyncPollFinishedEventHandler();
        /// <summary>
        /// Receives a severity and a message written for the user; HandleSyncException sends
        /// Information for network errors and Error for everything else.
        /// </summary>
        public delegate void AutoSyncPollErrorEventHandler(MessageType type, string message);
        public delegate void AutoSyncLocalQueueChangedEventHandler(int count);
        public delegate void AutoSyncFullResyncStartedEventHandler();
        #endregion

        #region Events
        /// <summary>
        /// Each event is checked for null before it is raised, so with no subscribers it is simply
        /// skipped.
        /// </summary>
        public static event AutoSyncPollStartedEventHandler AutoSyncPollStarted;
        public static event AutoSyncPollFinishedEventHandler AutoSyncPollFinished;
        public static event AutoSyncPollErrorEventHandler AutoSyncPollError;
        public static event AutoSyncLocalQueueChangedEventHandler LocalQueueChanged;
        public static event AutoSyncFullResyncStartedEventHandler FullResyncStarted;
        #endregion
        #endregion

        #region Statics
        /// <summary>
        /// These four references are null until Initialise runs; AutoSyncActive, LocalQueueCount
        /// and every Record method dereference them.
        /// </summary>
        private static ApplicationLogic _appLogic;
        private static APICommon.Common.DLL_Settings _appSettings;
        private static IEnvironmentSettings _envSettings;
        /// <summary>
        /// True only while PollChanges is inside its push/pull loop; the finally block in
        /// PollChanges resets it.
        /// </summary>
        private static bool _pollInProgress;
        /// <summary>
        /// Catch-up mode makes PollChanges repeat push/pull rounds until a round moves nothing;
        /// PollChanges switches it on at the start of every poll and off at the end.
        /// </summary>
        private static bool _doCatchUp;
        /// <summary>
        /// Set by ProcessCustomEvent after this device has answered a GetDataFromOtherDevices
        /// request; PollChanges clears it and runs one more round, so the data just queued gets
        /// pushed in the same poll.
        /// </summary>
        private static bool _justProcessedSendAllDataRequest;
        /// <summary>
        /// Passed to the service on every pull while set; DoFullSyncWithMasterLists sets it, and
        /// PullChangesDown clears it only after at least one pulled action has been applied.
        /// </summary>
        private static bool _doFullSyncOnNextPull = false;

        // Log4Net object
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // List of Action Codes Manager will recognise as being AutoSync related, i.e.:
        // - Can determine whether Action Code is about a Playlist or Shortlist
        // - Can skim off Actions specific to Consumer Type
        // - Will notify appropriately for client rendering automatically
        private static readonly List<ActionCode> AutoSyncActionsList = new List<ActionCode> {
            ActionCode.SyncAddHistory,
            ActionCode.SyncUpdateFilters,
            ActionCode.SyncAddMultipleToPlaylist,
            ActionCode.SyncUpdateMultipleToShortlist,
            ActionCode.SyncChangeSources,
            ActionCode.SyncAddToShortlist,
            ActionCode.SyncCustomEvent,
            ActionCode.SyncMarkListened,
            ActionCode.SyncMultiMarkListened,
            ActionCode.SyncMarkNotListened,
            ActionCode.SyncRemoveFromPlaylist,
            ActionCode.SyncRemoveMultipleFromPlaylist,
            ActionCode.SyncRemoveFromShortlist,
            ActionCode.SyncRemoveMultipleFromShortlist,
            ActionCode.SyncLastFetchTimesChanged
        };
        #endregion

        #region Initialisation
        /// <summary>
        /// Must be called before any other member, because almost every other member reads these
        /// fields. It also sets the service address on the communication manager, which is shared
        /// by all its callers.
        /// </summary>
        public static void Initialise(ApplicationLogic appLogic, APICommon.Common.DLL_Settings appSettings, IEnvironmentSettings envSettings)
        {
            _appLogic = appLogic;
            _appSettings = appSettings;
            _envSettings = envSettings;
            AutoSyncCommunicationManager.ServiceAddress = envSettings.AutoSyncServiceAddress;
        }
        #endregion

        #region Queue methods
        /// <summary>
        /// Runs the same query PushChangesUp uses, with the per-batch maximum as its limit
        /// argument, and returns the size of the list it gets back.
        /// </summary>
        public static int LocalQueueCount
        {
            get
            {
                return ActionManager.GetOldestActionsToConsumeRemotely(AutoSyncActionsList, _envSettings.AutoSyncPollMaxActionsPerBatch).Count;
            }
        }
        #endregion

        #region Check current polling status methods
        /// <summary>
        /// Reads the application settings on every access, so turning AutoSync off takes effect on
        /// the next Record call or poll without any restart.
        /// </summary>
        public static bool AutoSyncActive { get { return _appLogic.GetApplicationSettings().AutoSyncActive; } }
        public static bool PollInProgress()
        {
            return _pollInProgress;
        }
        public static bool CatchupIsOn()
        {
            return _doCatchUp;
        }
        #endregion

        #region Used to manipulate if catching up is switched on
        /// <summary>
        /// Lets outside code switch catch-up mode on or off; PollChanges overrides this by setting
        /// it on at start and off when it finishes.
        /// </summary>
        public static void Catchup(bool onOrOff)
        {
            _doCatchUp = onOrOff;
        }
        #endregion

        #region Poll Methods
        /// <summary>
        /// Does nothing when AutoSync is inactive or a poll is already running. The list-space
        /// counts go to the service with each pull, and listsAreDisplayingView becomes
        /// PullChangesDown's warnIfChangesFound flag. AutoSyncPollFinished is raised after the
        /// finally block, so it is skipped if anything in the loop throws.
        /// </summary>
        public static void PollChanges(int playlistTracksFree, int shortlistTracksFree, bool listsAreDisplayingView)
        {
            if (AutoSyncActive)
            {
                // Poll if not already polling in current thread
                if(!_pollInProgress)
                {
                    LogWriter.Debug("Polling for changes");
                    
                    // Always catch up
                    Catchup(true);

                    // The flag is a plain static bool with no lock, so it only stops a re-entrant
                    // poll; it is reset in the finally block, so a poll that throws from an event
                    // handler does not block later polls.
                    _pollInProgress = true;
                    // Each pass of the loop pushes and then pulls. When a send-all-data request
                    // has just been handled, the flag is cleared and the loop runs again no matter
                    // what the counts were. Otherwise, in catch-up mode, it stops only after a
                    // round in which nothing moved either way.
                    try
                    {
                        // Raise event
                        if (AutoSyncPollStarted != null) { AutoSyncPollStarted(); }

                        // Push and then pull, while catching up we're making sure there are no new changes (other profiles/devices may already have been working)
                        while (true)
                        {
                            // Push Changes
                            int pushTotal = PushChangesUp();

                            // Pull Changes
                            int pullTotal = 0;
                            // When the push returns -1 (the remote queue was full or an exception
                            // was handled), the pull is skipped and pullTotal stays 0. So a failed
                            // push with nothing pulled ends the catch-up loop instead of retrying
                            // straight away.
                            if (pushTotal > -1) { pullTotal = PullChangesDown(playlistTracksFree, shortlistTracksFree, listsAreDisplayingView); }

                            // Send all data to another device request has been processed
                            if(_justProcessedSendAllDataRequest) {  _justProcessedSendAllDataRequest = false; }
                            else
                            {
                                // Catching up?
                                if (_doCatchUp)
                                {
                                    // Worked example: round one pushes 5 and pulls 3, so the loop
                                    // goes again. Round two pushes 0 and pulls 0, so it breaks.
                                    // Both totals count items that were actually pushed or
                                    // applied, not items attempted.
                                    LogWriter.Debug("Catchup mode [" + _doCatchUp.ToString() + "]");
                                    // Some changes made, go again
                                    if (pushTotal > 0 || pullTotal > 0)
                                    {
                                        LogWriter.Debug("Changes were pushed or pulled down so looking for more to catch up");
                                    }
                                    // No changes made, stop
                                    else
                                    {
                                        LogWriter.Debug("NO changes were processed so not looking for more and switching off catchup mode");
                                        // Leaving the loop here, or in the non-catch-up branch, is
                                        // the only normal way out; _doCatchUp is cleared after the
                                        // loop.
                                        break;
                                    }
                                }
                                // NOT Catching up, stop
                                else { break; }
                            }
                        }

                        // Done catching up
                        _doCatchUp = false;
                    }
                    finally { _pollInProgress = false; }

                    // Raise event
                    if (AutoSyncPollFinished != null) { AutoSyncPollFinished(); }
                }
                else
                {
                    // A poll that overlaps a running one is dropped, not queued; the caller learns
                    // nothing except through this debug log.
                    LogWriter.Debug("Poll already in progress, not running another this time");
                }
            }
        }

        /// <summary>
        /// Counts the queue again with the same limited query as LocalQueueCount, and queries only
        /// when someone has subscribed.
        /// </summary>
        private static void RaiseLocalQueueChangedEvent()
        {
            // Raise event
            if (LocalQueueChanged != null) 
            { 
                LocalQueueChanged(ActionManager.GetOldestActionsToConsumeRemotely(AutoSyncActionsList, _envSettings.AutoSyncPollMaxActionsPerBatch).Count); 
            }
        }

        /// <summary>
        /// Raised by ProcessEmptyPlaylist before the playlist is cleared, so subscribers hear about
        /// it before the list changes.
        /// </summary>
        private static void RaiseFullResyncStartedEvent()
        {
            if (FullResyncStarted != null)
            {
                FullResyncStarted();
            }
        }

        /// <summary>
        /// Returns -1 on failure (remote queue full, or any exception passed to
        /// HandleSyncException), 0 when nothing was waiting, and otherwise the number of actions
        /// the service confirmed. The two Batch calls run first so that their new multi-track
        /// actions are in the queue before the main fetch.
        /// </summary>
        private static int PushChangesUp()
        {
            LogWriter.Debug("Pushing changes up");
            // Stays -1 unless a path below sets it, which is how PollChanges knows to skip the
            // pull.
            int pushCount = -1;
            try
            {
                // Push Actions Up for other listeners
                // First batch up mark listened actions
                BatchMarkListenedActions();

                // Next batch up remove from list actions
                BatchRemoveFromListActions();

                // Pulled newest Actions of supported types
                List<Action> actions = ActionManager.GetOldestActionsToConsumeRemotely(AutoSyncActionsList, _envSettings.AutoSyncPollMaxActionsPerBatch);
                // This fetch uses the full AutoSync code list. It can include the multi-track
                // actions just queued by the batching steps and any single actions left beyond
                // their batch limit.
                LogWriter.Debug("Got [" + actions.Count + "] actions to push");
                if (actions.Count > 0)
                {
                    LogWriter.Debug("Pushing actions..");

                    // Remove non essential data from actions
                    foreach (Action action in actions)
                    {
                        // Changes the action objects in place before they are sent, so the local
                        // copies lose the same data.
                        ApiUtils.StripUnnecessaryDataFromTrackObjectInAction(action);
                    }

                    // Call service
                    AutoSyncPushResponse response = AutoSyncCommunicationManager.PushActions(_appSettings.ApplicationInstanceId, _appSettings.ProfileId, actions);
                    
                    // Do any local logic here..
                    if (response.ResultCode.Equals(AutoSyncPushResultCode.QueueFull))
                    {
                        // Nothing is marked consumed on this path, so the same batch is offered
                        // again on the next poll.
                        LogWriter.Warn("Remote AutoSync queue full");
                        // Raise event
                        RaisePollError(MessageType.Error, "There are too many items waiting to be sent to your other devices, either sync your other devices or remove them from your account.");
                        // Returns -1 so that PollChanges skips the pull this round.
                        return pushCount;
                    }

                    // Successful response from service, update local storage
                    LogWriter.Debug("Pushed [" + response.PushedActionIds.Count + "] actions successfully");
                    // Only the IDs the service returned are marked consumed; any action it did not
                    // confirm stays queued for the next push.
                    ActionManager.MarkActionsConsumed(response.PushedActionIds);
                    pushCount = response.PushedActionIds.Count;

                    // Raise event
                    RaiseLocalQueueChangedEvent();
                }
                else { pushCount = 0; }
            }
            catch (Exception e)
            {
                // After handling, control falls through to return pushCount, which is still -1
                // unless the exception came after it was set.
                HandleSyncException(e, "Push Changes");
            }
            return pushCount;
        }

        /// <summary>
        /// Folds up to one batch of single mark-listened actions into a single MultiMarkListened
        /// action dated at the latest of their times. Unlike BatchRemoveFromListActions it does not
        /// loop: with a limit of 50 and 120 queued, one call folds 50 and the rest stay queued as
        /// single actions.
        /// </summary>
        private static void BatchMarkListenedActions()
        {
            List<Action> markListenedActions = ActionManager.GetOldestActionsToConsumeRemotely(
                new List<ActionCode> { ActionCode.SyncMarkListened }, 
                _envSettings.AutoSyncPollMaxActionsPerBatch
            );

            List<DLL_Track> markedListenedTracks = new List<DLL_Track>();
            // MinValue is the starting point for the running maximum; for action dates 10:00,
            // 10:05 and 10:02 it ends at 10:05.
            DateTime latestActionTime = DateTime.MinValue;
            foreach(Action action in markListenedActions) 
            {
                // In theory this should have been filtered out above but lets just be safe..
                if(action.Code.Equals(ActionCode.SyncMarkListened))
                {
                    // Assumes that a SyncMarkListened action's Data holds a DLL_Track; anything
                    // else throws, and PushChangesUp's handler catches it.
                    markedListenedTracks.Add((DLL_Track)action.Data);

                    // Keep track of latest date, we may need this for multiMarkListen action
                    if(action.Date > latestActionTime)
                    {
                        latestActionTime = action.Date;
                    }
                }
            }

            // The new multi action is recorded before the source actions are consumed; every
            // fetched action is marked consumed, including any skipped by the code check.
            if (markedListenedTracks.Count > 0)
            {
                // Send the Actions as a multi-action service call
                RecordMultiTrackMarkedListened(latestActionTime, markedListenedTracks);

                // We've sent them all, mark them consumed
                ActionManager.MarkActionsConsumed(markListenedActions);
            }
        }

        /// <summary>
        /// Handles playlist and then shortlist. For each, it keeps fetching one batch of single
        /// remove actions, records them as one multi-remove action and consumes them, until a fetch
        /// comes back empty. With a limit of 50 and 120 queued removals, that gives batches of 50,
        /// 50 and 20. Exceptions propagate to PushChangesUp's handler and leave the unconsumed
        /// removals queued.
        /// </summary>
        private static void BatchRemoveFromListActions()
        {
            // Next batch up remove from playlist actions
            List<TrackListType> listTypes = new List<TrackListType>();
            listTypes.Add(TrackListType.Playlist);
            listTypes.Add(TrackListType.Shortlist);

            // Loop through each list type
            foreach (TrackListType listType in listTypes)
            {
                // Get associated Action Code for List Type
                ActionCode actionType;
                // Maps the list type to its single-remove code; any list type other than Playlist
                // gets the shortlist code, and only the two types added above are ever looped
                // over.
                if (listType.Equals(TrackListType.Playlist))
                {
                    actionType = ActionCode.SyncRemoveFromPlaylist;
                }
                else
                {
                    actionType = ActionCode.SyncRemoveFromShortlist;
                }

                // Get all the remove actions for this type (within sensible bounds)
                List<Action> removeFromListActions = GetSingleRemoveFromListActions(actionType);

                // While we have more actions to process, keep producing batches & processing till we've processed them all
                // If we fail to fully process any action (due to service or connection error), then the method exits
                // Remaining remove actions will get picked up next step/sync when/if network connectivity is restored
                while (removeFromListActions.Count > 0)
                {
                    // The track list and the latest date are rebuilt for every batch, so each
                    // multi-remove action covers only its own chunk.
                    List<DLL_Track> removedTracks = new List<DLL_Track>();
                    DateTime latestActionTime = DateTime.MinValue;
                    foreach (Action action in removeFromListActions)
                    {
                        // In theory this should have been filtered out above but lets just be safe..
                        if (action.Code.Equals(actionType))
                        {
                            removedTracks.Add((DLL_Track)action.Data);

                            if (action.Date > latestActionTime)
                            {
                                latestActionTime = action.Date;
                            }
                        }
                    }

                    // Consuming the batch only after it has been recorded means the next fetch
                    // returns the following oldest chunk rather than the same one.
                    if (removedTracks.Count > 0)
                    {
                        // Send the Actions as a multi-action service call
                        RecordMultiTrackRemovedFromList(removedTracks, listType);

                        // We've sent them all, mark them consumed
                        ActionManager.MarkActionsConsumed(removeFromListActions);

                    }
                    // Get next chunk of actions
                    removeFromListActions = GetSingleRemoveFromListActions(actionType);
                }
            }
        }

        /// <summary>
        /// Fetches the oldest pending actions of one code, using the same per-batch maximum as the
        /// other push queries.
        /// </summary>
        private static List<Action> GetSingleRemoveFromListActions(ActionCode actionCode)
        {
            return ActionManager.GetOldestActionsToConsumeRemotely(
                new List<ActionCode> { actionCode },
                _envSettings.AutoSyncPollMaxActionsPerBatch
            );
        }
        #endregion

        #region Manual AutoSync Request Methods
        // Works like standard pulldown, but doesn't remove any actions remotely
        // Plus requires that we pulldown latest data - not existing polled updates from other devices
        public static bool DoFullSyncWithMasterLists(DatasourceManager datasourceManager, TrackListManager playlistManager, TrackListManager shortlistManager)
        {
            // Unlike a normal poll, this queues a full copy of local state and marks the next pull
            // as a full sync; the actual push and pull happen on the following PollChanges.
            LogWriter.Debug("DoFullSyncWithMasterLists() ");

            // Queues actions only; nothing is sent to the service until the next poll pushes them.
            SendEverythingUp(datasourceManager, playlistManager, shortlistManager);

            // Stays set until a pull applies at least one action, so several polls may ask the
            // service for a full sync.
            _doFullSyncOnNextPull = true;

            LogWriter.Debug("Finished DoFullSyncWithMasterLists()");
            return true;
        }

        /// <summary>
        /// Returns false if the request throws, after HandleSyncException has reported it through
        /// AutoSyncPollError; it returns true as soon as the call completes.
        /// </summary>
        public static bool SendGetDataFromAnotherDeviceRequest()
        {
            LogWriter.Debug("Sending request to get data from another device");

            // Send Actions up
            try
            {
                // Only sends the request; the other devices' data arrives later through ordinary
                // pulls.
                AutoSyncCommunicationManager.SendGetDataFromOtherDevicesRequest(_appSettings.ApplicationInstanceId, _appSettings.ProfileId);
            }
            catch (Exception e)
            {
                HandleSyncException(e, "GetDataFromAnotherDevice");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Called when answering another device's GetDataFromOtherDevices request; it queues local
        /// state, and the next push round sends it.
        /// </summary>
        public static void CollectDataToSendToOtherDevices(DatasourceManager datasourceManager, TrackListManager playlistManager, TrackListManager shortlistManager)
        {
            LogWriter.Debug("Collecting data to send to other devices");

            // Send Everything up 
            // Were in catchup mode which will have already collected all actions from polling, 
            // but there's a possibility of custom event filtering out actions we want to send here
            // Therefore lets go manual to be safe - this is also the mechanism used by a full sync request
            SendEverythingUp(datasourceManager, playlistManager, shortlistManager);
            
            // At this point the data is only in the local queue; PollChanges pushes it in the
            // extra round that _justProcessedSendAllDataRequest triggers when the request came in
            // through ProcessCustomEvent.
            LogWriter.Debug("Finished collecting data to send to other devices");
        }

        /// <summary>
        /// Queues, in order, datasource settings, unlistened playlist tracks, every shortlist track
        /// and all filters. Each Record method checks AutoSyncActive, so nothing is queued while
        /// AutoSync is off.
        /// </summary>
        private static void SendEverythingUp(DatasourceManager datasourceManager, TrackListManager playlistManager, TrackListManager shortlistManager)
        {
            // First datasource user settings
            LogWriter.Debug("Collecting DatasourceUserSettings");
            // Saved as one ChangeSources action holding the whole settings object.
            RecordDatasourceUserSettingsChanged(datasourceManager.GetDatasourceUserSettings());

            // Next all playlist tracks
            List<DLL_Track> playlistTracks = playlistManager.GetUnlistenedTracks();
            LogWriter.Debug("Collecting Playlist tracks [" + playlistTracks.Count + "]");
            // Only unlistened tracks are sent, split by RecordTracksAddedToList into
            // AddMultipleToPlaylist actions of at most the configured batch size.
            RecordTracksAddedToList(playlistTracks, TrackListType.Playlist);

            // Next all shortlist tracks
            List<DLL_Track> shortlistTracks = shortlistManager.GetTrackList();
            LogWriter.Debug("Collecting Shortlist tracks [" + shortlistTracks.Count + "]");
            // Shortlist tracks are queued one action per track, because RecordTracksAddedToList
            // throws for the shortlist.
            foreach (DLL_Track track in shortlistTracks)
            {
                RecordTrackAddedToList(track, TrackListType.Shortlist);
            }

            // Next all filters
            RecordUpdateFilters(_appLogic.GetFilters(), SyncUpdateFilterActionType.Add);
        }

        /// <summary>
        /// Sorts failures into network problems, reported to the user as Information, and
        /// everything else, reported as Error with full exception details logged. In both cases the
        /// user message goes out through AutoSyncPollError before the log entry is written.
        /// </summary>
        private static void HandleSyncException(Exception exception, string operationName)
        {
            // Is it a WebException?
            // Treat all Web Exceptions as informational - will raise an issue with data access next time we refresh
            // Trackhunter is NOT an offline application, any communication issues are unable to be resolved locally
            if (exception is WebException webException)
            {
                // Raise event
                RaisePollError(MessageType.Information, "Error when trying sync.\n\nPlease check your network connection.");

                // Timeouts and DNS or connection failures are logged as warnings only; other web
                // exception statuses fall through to the error log with the full details.
                if (webException.Status == WebExceptionStatus.Timeout)
                {
                    LogWriter.Warn(String.Format("AutoSync {0} timed out", operationName));
                }
                else if (webException.Status == WebExceptionStatus.NameResolutionFailure)
                {
                    LogWriter.Warn(String.Format("AutoSync {0} name resolution failure", operationName));
                }
                else if (webException.Status == WebExceptionStatus.ConnectFailure)
                {
                    LogWriter.Warn(String.Format("AutoSync {0} connect failure", operationName));
                }
                else if (webException.Status == WebExceptionStatus.ConnectionClosed)
                {
                    LogWriter.Warn(String.Format("AutoSync {0} connect failure", operationName));
                }
                // Uncovered web exception
                else
                {
                    // Web exceptions with a status not listed above still get the Information user
                    // message; only the log level differs.
                    LogWriter.Error("AutoSync Exception: " + APICommon.ErrorHandling.ExtractExceptionInfo(exception));
                }
            }
            // Treat as uncontrolled exception
            else
            {
                // Raise event
                RaisePollError(MessageType.Error, "There was a problem with AutoSync.\n\nIf this problem persists please generate a report in the help menu and send it to support.");
                // Exceptions that are not web exceptions get the Error message, which points the
                // user to generating a report.
                LogWriter.Error("AutoSync Exception: " + APICommon.ErrorHandling.ExtractExceptionInfo(exception));
            }
        }

        /// <summary>
        /// Runs the subscribers synchronously and does nothing when none are attached.
        /// </summary>
        private static void RaisePollError(MessageType type, string message)
        {
            if (AutoSyncPollError != null)
            {
                // Call delegate methods using current thread
                AutoSyncPollError(type, message);
            }
        }

        #endregion

        #region Pull Methods
        /// <summary>
        /// Returns the number of pulled actions applied, or 0 when a background job is running,
        /// when the warn check stops processing, or when an exception is handled. Failed actions
        /// are not reported as consumed, so the service offers them again on a later pull.
        /// </summary>
        private static int PullChangesDown(int playlistTracksFree, int shortlistTracksFree, bool warnIfChangesFound)
        {
            // Skips the pull while a background job is processing, so pulled changes are not
            // applied during such a job.
            if (!BackgroundJobManager.IsProcessing(false))
            {
                LogWriter.Debug("Pulling changes down");

                try
                {
                    // Pull Actions Down
                    List<Action> pulledActions = AutoSyncCommunicationManager.PullActions(_appSettings.ApplicationInstanceId, _appSettings.ProfileId, playlistTracksFree, shortlistTracksFree, _doFullSyncOnNextPull);
                    // The pull passes the free space in both lists and the full-sync flag, so the
                    // service can size and shape what it returns.
                    LogWriter.Debug("Pulled [" + pulledActions.Count + "] actions to process");

                    // WarnIfChangesFound was set because this is a manual request which won't run (when we're displaying likes, playlist is empty)
                    if (pulledActions.Count > 0 && warnIfChangesFound)
                    {
                        // Raise event
                        RaisePollError(MessageType.Error, "AutoSync is trying to pull updates down and not all tracks are being shown on the lists. Please switch to showing all types so AutoSync can process the updates safely.");
                        // Nothing is applied or consumed on this path and LastAutoSync is not
                        // updated, so the same actions come back on the next pull.
                        return 0;
                    }

                    // Process them
                    List<long> processedActionIds = ProcessPulledActions(pulledActions);
                    // Applied and failed actions can be mixed; for example, 10 pulled with 8
                    // applied sends only those 8 IDs back below.
                    LogWriter.Debug("Processed [" + processedActionIds.Count + "] of [" + pulledActions.Count + "] pulled actions successfully");

                    // Tell service the processed ones can be consumed
                    if (processedActionIds.Count > 0)
                    {
                        // Cleared before the consume call, so a full-sync request ends once
                        // anything has been applied, even if the consume call then fails.
                        _doFullSyncOnNextPull = false;

                        // A false result is only logged; the applied actions stay on the service
                        // and will be pulled and applied again.
                        if (!AutoSyncCommunicationManager.MarkActionsConsumed(_appSettings.ApplicationInstanceId, _appSettings.ProfileId, processedActionIds))
                        {
                            LogWriter.Error("Failed marking AutoSync Actions as consumed, we're going to get these messages again");
                        }
                    }

                    // Update last sync time
                    _appLogic.GetApplicationSettings().LastAutoSync = DateTime.Now;
                    // The sync time is saved whenever the pull completes normally, even if nothing
                    // was pulled.
                    _appLogic.SaveApplicationSettings();

                    // This count becomes pullTotal in PollChanges and decides whether catch-up
                    // goes round again.
                    return processedActionIds.Count;
                }
                catch (Exception e)
                {
                    HandleSyncException(e, "Pull Changes");
                }
            }
            else { LogWriter.Debug("Background job already running so not pulling changes down"); }
            // Reached when the pull was skipped or an exception was handled.
            return 0;
        }

        /// <summary>
        /// Applies actions in the order the service returned them and collects the IDs of those
        /// that report success; a failure is logged and the loop carries on.
        /// </summary>
        private static List<long> ProcessPulledActions(List<Action> actions)
        {
            // Process the Actions
            List<long> processedActionIds = new List<long>();
            for (int x = 0; x < actions.Count; x++)
            {
                LogWriter.Debug("Processing Action[" + (x + 1) + "] of [" + actions.Count + "] [" + actions[x].Code + "]");
                // A handler exception is not caught here; it goes up to PullChangesDown's catch,
                // and no IDs from this pull are marked consumed.
                if (ProcessPulledAction(actions[x]))
                {
                    processedActionIds.Add(actions[x].ID);
                }
                else
                {
                    LogWriter.Error("Failed processing Action[" + actions[x].Code + "]");
                }
            }

            return processedActionIds;
        }

        /// <summary>
        /// Each case casts to the action subclass for its code, so an action whose runtime type
        /// does not match throws InvalidCastException.
        /// </summary>
        private static bool ProcessPulledAction(Action action)
        {
            // What type is it?
            switch (action.Code)
            {
                case ActionCode.SyncAddHistory:
                    return ProcessAddHistory((ActionSyncAddHistory)action);
                    
                case ActionCode.SyncUpdateFilters:
                    return ProcessUpdateFilters((ActionSyncUpdateFilters)action);
                    
                case ActionCode.SyncAddMultipleToPlaylist:
                    return ProcessAddMultipleToPlaylist((ActionSyncAddMultipleToPlaylist)action);

                case ActionCode.SyncUpdateMultipleToShortlist:
                    // Only the shortlist variant exists for multi-track updates, so the list type
                    // is fixed here.
                    return ProcessMultiTracksUpdatedInList((ActionSyncUpdateMultipleToShortlist)action, TrackListType.Shortlist); 

                case ActionCode.SyncChangeSources:
                    return ProcessChangeSources((ActionSyncChangeSources)action);
                
                case ActionCode.SyncAddToShortlist:
                    return ProcessAddToShortlist((ActionSyncAddToShortlist)action);
                
                case ActionCode.SyncCustomEvent:
                    return ProcessCustomEvent((ActionSyncCustomEvent)action);

                case ActionCode.SyncMarkListened:
                    return ProcessMarkListened((ActionSyncMarkListened)action);

                case ActionCode.SyncMultiMarkListened:
                    return ProcessMultiMarkListened((ActionSyncMultiMarkListened)action);
                    
                case ActionCode.SyncMarkNotListened:
                    return ProcessMarkNotListened((ActionSyncMarkNotListened)action);

                case ActionCode.SyncRemoveFromPlaylist:
                    return ProcessRemoveFromPlaylist((ActionSyncRemoveFromPlaylist)action);
                    
                case ActionCode.SyncRemoveMultipleFromPlaylist:
                    return ProcessRemoveMultipleFromPlaylist((ActionSyncRemoveMultipleFromPlaylist)action);
                    
                case ActionCode.SyncRemoveFromShortlist:
                    return ProcessRemoveFromShortlist((ActionSyncRemoveFromShortlist)action);

                case ActionCode.SyncRemoveMultipleFromShortlist:
                    return ProcessRemoveMultipleFromShortlist((ActionSyncRemoveMultipleFromShortlist)action);
                
                case ActionCode.SyncLastFetchTimesChanged:
                    return ProcessLastFetchTimesChanged((ActionSyncLastFetchTimesChanged)action);
            }
            // An action code with no case here counts as failed, so it stays unconsumed on the
            // service.
            return false;
        }

        // Methods used for processing custom events (sort of a pseudo action)
        private static bool ProcessEmptyPlaylist()
        {
            // Used for the EmptyPlaylist custom event.
            LogWriter.Debug("Emptying playlist");
            // The full-resync event is raised before the playlist is cleared, so subscribers hear
            // about it first.
            RaiseFullResyncStartedEvent();
            return _appLogic.ClearPlaylist(false, false);
        }

        private static bool ProcessEmptyShortlist()
        {
            // The result of ClearShortlist becomes the action's success flag.
            LogWriter.Debug("Emptying shortlist");
            return _appLogic.ClearShortlist(false);
        }

        private static bool ProcessEmptyFilters()
        {
            LogWriter.Debug("Emptying filters");
            // Counts as success whatever RemoveAllFilters did, since it returns nothing.
            _appLogic.RemoveAllFilters(false);
            return true;
        }


        /// <summary>
        /// Data must be a List of TrackHistoryItem; every item is passed to the data access manager
        /// in one call, and the method reports success once that call returns.
        /// </summary>
        private static bool ProcessAddHistory(ActionSyncAddHistory action)
        {
            List<TrackHistoryItem> trackHistoryItems = (List<TrackHistoryItem>)action.Data;

            LogWriter.Debug("Adding [" + trackHistoryItems.Count + "] tracks to history");

            _appLogic.GetDataAccessManager().AddHistoryItemsToHistory(trackHistoryItems);
            return true;
        }

        /// <summary>
        /// Applies the filter changes in the order received and saves them once at the end. For
        /// example, a Clear followed by two Adds leaves exactly those two filters. A change type
        /// not listed in the switch is skipped without error.
        /// </summary>
        private static bool ProcessUpdateFilters(ActionSyncUpdateFilters action)
        {
            List<SyncUpdateFiltersAction> actions = (List<SyncUpdateFiltersAction>)action.Data;

            LogWriter.Debug("Updating [" + actions.Count + "] filter actions");

            foreach (SyncUpdateFiltersAction a in actions)
            {
                DLL_Filter filter = a.Filter;
                switch (a.UpdateFilterAction)
                {
                    case SyncUpdateFilterActionType.Add:
                        _appLogic.GetFilterManager().AddFilter(filter, false);
                        LogWriter.Debug("Added filter Key[" + filter.Key + "] Value[" + filter.Value + "] Type[" + filter.Type + "]");
                        break;
                    // Clear ignores the filter that came with its entry and removes all filters.
                    case SyncUpdateFilterActionType.Clear:
                        _appLogic.GetFilterManager().RemoveFilters(false);
                        LogWriter.Debug("Cleared filters");
                        break;
                    case SyncUpdateFilterActionType.Remove:
                        _appLogic.GetFilterManager().RemoveFilter(filter.Key, filter.Value, filter.Type, false);
                        LogWriter.Debug("Removed filter Key[" + filter.Key + "] Value[" + filter.Value + "] Type[" + filter.Type + "]");
                        break;
                    case SyncUpdateFilterActionType.Update:
                        _appLogic.GetFilterManager().UpdateFilter(filter.Key, filter.Value, filter.Type, filter.Inclusive, false);
                        LogWriter.Debug("Updated filter Key[" + filter.Key + "] Value[" + filter.Value + "] Type[" + filter.Type + "]");
                        break;
                }
            }
            // Saved once after all entries rather than after each, so an exception partway through
            // means nothing is persisted here.
            _appLogic.GetFilterManager().Persist();
            return true;
        }

        /// <summary>
        /// Changes each track in place and returns the same list, so callers can wrap the cast
        /// directly.
        /// </summary>
        private static List<DLL_Track> RemovePreloadsFromAutoSyncTracks(List<DLL_Track> tracks)
        {
            foreach (DLL_Track track in tracks)
            {
                RemovePreloadFromAutoSyncTrack(track);
            }
            return tracks;
        }

        private static DLL_Track RemovePreloadFromAutoSyncTrack(DLL_Track track)
        {
            // Sometimes sets of numbers can be very long which could cause some issues with AS API
            //  but actually there's not much point in including these in stuff that gets tossed up to the service anyway.
            track.PreloadedPreviewURL = String.Empty;
            // The same object is returned, so the caller's reference and the action's data both
            // see the emptied URL.
            return track;
        }

        /// <summary>
        /// The result of AddOrUpdateTracksToPlaylist is passed straight on as the argument of the
        /// added-to-playlist event.
        /// </summary>
        private static bool ProcessAddMultipleToPlaylist(ActionSyncAddMultipleToPlaylist action)
        {
            List<DLL_Track> localTracks = RemovePreloadsFromAutoSyncTracks((List<DLL_Track>)action.Data);

            LogWriter.Debug("Adding [" + localTracks.Count + "] tracks to playlist");

            // Reports success whatever was added or updated, so the action is always consumed once
            // this call returns.
            _appLogic.RaiseTracksAddedToPlaylistEvent(_appLogic.AddOrUpdateTracksToPlaylist(localTracks, false));
            return true;
        }

        /// <summary>
        /// Replaces the datasource user settings wholesale with the received object and then saves
        /// them.
        /// </summary>
        private static bool ProcessChangeSources(ActionSyncChangeSources action)
        {
            DatasourceUserSettings localSettings = (DatasourceUserSettings)action.Data;

            LogWriter.Debug("Adding changed datasource settings");
            // Set first and persisted second; Persist saves whatever SetDatasourceUserSettings
            // stored.
            _appLogic.GetDatasourceManager().SetDatasourceUserSettings(localSettings);
            _appLogic.GetDatasourceManager().Persist();
            return true;
        }

        /// <summary>
        /// The received track has its preload URL emptied and is then liked through the same path
        /// used for playlist tracks.
        /// </summary>
        private static bool ProcessAddToShortlist(ActionSyncAddToShortlist action)
        {
            DLL_Track localTrack = RemovePreloadFromAutoSyncTrack((DLL_Track)action.Data);

            LogWriter.Debug("Adding track to shortlist");
            _appLogic.LikePlaylistTrack(localTrack, false);
            return true;
        }

        /// <summary>
        /// Custom events are plain strings compared by exact, case-sensitive match; an unknown name
        /// is logged and fails.
        /// </summary>
        private static bool ProcessCustomEvent(ActionSyncCustomEvent action)
        {
            string customEvent = (string)action.Data;

            // Each case returns from the method or breaks, so reaching the final return means the
            // GetDataFromOtherDevices handling failed.
            switch (customEvent)
            {
                case "MarkAllListened":
                    LogWriter.Debug("Mark all playlist tracks listened");
                    return _appLogic.MarkAllPlaylistListened(false);

                case "GetDataFromOtherDevices":
                    LogWriter.Debug("Processing GetDataFromOtherDevices action");

                    // When sending all data succeeds, the flag makes PollChanges run one more
                    // round, so the queued data goes out in the same poll.
                    if (_appLogic.SendAllAutoSyncDataToOtherDevices())
                    {
                        _justProcessedSendAllDataRequest = true;
                        return true;
                    }
                    // On failure the request reports false, so the service keeps it and it is
                    // pulled again later.
                    break;

                case "EmptyPlaylist":
                    return ProcessEmptyPlaylist();

                case "EmptyShortlist":
                    return ProcessEmptyShortlist();

                case "EmptyFilters":
                    return ProcessEmptyFilters();
                                
                // Unknown events return false and stay on the service.
                default:
                    LogWriter.Error("Unrecognised CustomEvent[" + customEvent + "]");
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Looks up the matching local playlist track and marks it listened. A missing track still
        /// counts as success, so the action is consumed instead of being pulled forever.
        /// </summary>
        private static bool ProcessMarkListened(ActionSyncMarkListened action)
        {
            DLL_Track localTrack = (DLL_Track)action.Data;

            DLL_Track track = _appLogic.GetPlaylistManager().GetTrackListItemThatMatches(localTrack);

            LogWriter.Debug("Marking track as listened");
            // The match comes from the playlist manager, so any changes are made on the local
            // instance, not on the received copy.
            if (track != null)
            {
                _appLogic.MarkPlaylistTrackAsListened(track, false);
                _appLogic.GetPlaylistManager().AddTrackToRedrawBuffer(track);
                _appLogic.RaiseUpdatePlaylistUIEvent();
            }
            else { LogWriter.Debug("No local track to mark, it's probably already been removed"); }
            // Returns true on both branches.
            return true;
        }

        /// <summary>
        /// Like ProcessMarkListened, but it marks every matched track first and raises the playlist
        /// UI update once at the end instead of once per track.
        /// </summary>
        private static bool ProcessMultiMarkListened(ActionSyncMultiMarkListened action)
        {
            List<DLL_Track> localTracks = (List<DLL_Track>)action.Data;

            foreach (DLL_Track localTrack in localTracks)
            {
                DLL_Track track = _appLogic.GetPlaylistManager().GetTrackListItemThatMatches(localTrack);

                LogWriter.Debug("Marking track as listened");
                if (track != null)
                {
                    _appLogic.MarkPlaylistTrackAsListened(track, false);
                    _appLogic.GetPlaylistManager().AddTrackToRedrawBuffer(track);
                }
                else { LogWriter.Debug("No local track to mark, it's probably already been removed"); }
            }
            // Raised even when no track matched.
            _appLogic.RaiseUpdatePlaylistUIEvent();
            return true;
        }

        /// <summary>
        /// Overwrites matching shortlist tracks with the received data, saves each one and queues
        /// it for redraw; tracks with no local match are skipped. Any list type other than
        /// Shortlist throws before any track is touched.
        /// </summary>
        private static bool ProcessMultiTracksUpdatedInList(Action action, TrackListType listType)
        {
            List<DLL_Track> localTracks = RemovePreloadsFromAutoSyncTracks((List<DLL_Track>)action.Data);

            TrackListManager listManager;
            // The manager is chosen here, but the data access update below always names the
            // shortlist.
            if (listType == TrackListType.Shortlist)
            {
                listManager = _appLogic.GetShortlistManager();
            }
            else { throw new NotImplementedException(); }

            foreach (DLL_Track localTrack in localTracks)
            {
                DLL_Track track = listManager.GetTrackListItemThatMatches(localTrack);

                LogWriter.Debug("Updating track");

                // If its found then update it
                if (track != null)
                {
                    // The local object is overwritten in place before being saved, so the list in
                    // memory and the stored copy match.
                    track.OverwriteData(localTrack);
                    _appLogic.GetDataAccessManager().UpdateTrackInList(track, TrackListType.Shortlist, "AutoSync");
                    listManager.AddTrackToRedrawBuffer(track);
                }
                // If its missing then ignore
                else { LogWriter.Debug("No local track to update, it's probably already been removed"); }
            }

            // Picks which UI refresh to raise after all tracks have been handled.
            switch (listType)
            {
                case TrackListType.Playlist:
                    _appLogic.RaiseUpdatePlaylistUIEvent();
                    break;
                case TrackListType.Shortlist:
                    _appLogic.RaiseUpdateShortlistUIEvent();
                    break;
                default:
                    throw new NotImplementedException();
            }
            return true;
        }

        /// <summary>
        /// Mirrors ProcessMarkListened: a missing track is logged and still reported as success.
        /// </summary>
        private static bool ProcessMarkNotListened(ActionSyncMarkNotListened action)
        {
            DLL_Track localTrack = (DLL_Track)action.Data;

            DLL_Track track = _appLogic.GetPlaylistManager().GetTrackListItemThatMatches(localTrack);

            LogWriter.Debug("Marking track as not listened");
            if (track != null)
            {
                _appLogic.MarkPlaylistTrackAsNotListened(track, false);
                _appLogic.GetPlaylistManager().AddTrackToRedrawBuffer(track);
                _appLogic.RaiseUpdatePlaylistUIEvent();
            }
            else { LogWriter.Debug("No local track to mark, it's probably already been removed"); }
            return true;
        }

        /// <summary>
        /// Removal is handed to application logic, and the method returns true whether or not the
        /// track was present.
        /// </summary>
        private static bool ProcessRemoveFromPlaylist(ActionSyncRemoveFromPlaylist action)
        {
            DLL_Track localTrack = (DLL_Track)action.Data;
            LogWriter.Debug("Removing track from playlist");
            _appLogic.RemoveTrackFromPlaylist(localTrack, false, false);
            return true;
        }

        /// <summary>
        /// All tracks go in one call, and success does not depend on how many were actually
        /// removed.
        /// </summary>
        private static bool ProcessRemoveMultipleFromPlaylist(ActionSyncRemoveMultipleFromPlaylist action)
        {
            List<DLL_Track> localTracks = (List<DLL_Track>)action.Data;
            LogWriter.Debug(String.Format("Removing [{0}] tracks from playlist", localTracks.Count));
            _appLogic.RemoveTracksFromPlaylist(localTracks, false, false, false, false);
            return true;
        }

        /// <summary>
        /// Like ProcessRemoveFromPlaylist, this reports success whether or not the track was on the
        /// shortlist.
        /// </summary>
        private static bool ProcessRemoveFromShortlist(ActionSyncRemoveFromShortlist action)
        {
            DLL_Track localTrack = (DLL_Track)action.Data;
            LogWriter.Debug("Removing track from shortlist");
            _appLogic.RemoveTrackFromShortlist(localTrack, true, false);
            return true;
        }

        /// <summary>
        /// One call removes the whole list from the shortlist.
        /// </summary>
        private static bool ProcessRemoveMultipleFromShortlist(ActionSyncRemoveMultipleFromShortlist action)
        {
            List<DLL_Track> localTracks = (List<DLL_Track>)action.Data;
            LogWriter.Debug(String.Format("Removing [{0}] tracks from shortlist", localTracks.Count));
            _appLogic.RemoveTracksFromShortlist(localTracks, false, false);
            return true;
        }

        /// <summary>
        /// Applies and saves received last-fetch times. Null data or a null dictionary is skipped,
        /// yet still reported as success, so such an action is consumed without changing anything.
        /// </summary>
        private static bool ProcessLastFetchTimesChanged(ActionSyncLastFetchTimesChanged action)
        {
            DatasourceFetchData fetchData = (DatasourceFetchData)action.Data;
            // The cast itself succeeds on null, so a null payload reaches this check rather than
            // throwing.
            if(fetchData != null)
            {
                var newLastFetchTimes = fetchData.LastFetchData;
                if(newLastFetchTimes != null)
                {
                    LogWriter.Debug("Updating last fetch times");
                    _appLogic.GetDatasourceManager().SetLastFetchTimes(newLastFetchTimes);
                    _appLogic.GetDatasourceManager().Persist();
                }
            }

            return true;
        }
        #endregion

        #region Cleanup Methods
        /// <summary>
        /// Expires queued sync actions older than AutoSyncActionExpiryDays days before now; for
        /// example, a setting of 7 cuts off at now minus 7 days. The multi-remove, multi-mark and
        /// update-shortlist codes are not in this list, so they are never expired here.
        /// </summary>
        public static void Cleanup()
        {
            // The cutoff is computed once from the current local time; a setting of 0 puts it at
            // the current time.
            ActionManager.ExpireActions(
                new List<ActionCode> {
                    ActionCode.SyncAddHistory, ActionCode.SyncUpdateFilters, ActionCode.SyncAddMultipleToPlaylist, ActionCode.SyncChangeSources, ActionCode.SyncAddToShortlist,
                    ActionCode.SyncCustomEvent, ActionCode.SyncMarkListened, ActionCode.SyncMarkNotListened, ActionCode.SyncRemoveFromPlaylist, ActionCode.SyncRemoveFromShortlist,
                    ActionCode.SyncLastFetchTimesChanged
                }, DateTime.Now.AddDays(-_envSettings.AutoSyncActionExpiryDays));

            // Raise event
            RaiseLocalQueueChangedEvent();
        }
        #endregion

        #region Recording Actions Methods
        /// <summary>
        /// Only the shortlist is supported; while AutoSync is active, any other list type throws
        /// NotImplementedException.
        /// </summary>
        public static void RecordTrackAddedToList(DLL_Track track, TrackListType listType)
        {
            // The track's artist and title are logged before the AutoSyncActive check, so the
            // track must not be null even when AutoSync is off.
            LogWriter.Debug("Request to record TrackAddedToList action AutoSyncActive[" + AutoSyncActive.ToString() + "] List[" + listType + "] Artist[" + track.Artist + "] Title[" + track.Title + "]");

            // Are we supposed to be doing anything at all?
            if (AutoSyncActive)
            {
                if (listType == TrackListType.Shortlist)
                {
                    SaveAction(DateTime.Now, AutoSyncAction.AddToShortlist, track);
                }
                else { throw new NotImplementedException(); }

                // Raise event
                RaiseLocalQueueChangedEvent();

            }
        }

        /// <summary>
        /// Wraps every filter in one entry carrying the same change type, and saves them all as a
        /// single UpdateFilters action. An empty list still saves an action when AutoSync is
        /// active.
        /// </summary>
        public static void RecordUpdateFilters(List<DLL_Filter> filters, SyncUpdateFilterActionType updateType)
        {
            LogWriter.Debug("Request to record UpdateFilters action AutoSyncActive[" + AutoSyncActive.ToString() + "] UpdateType[" + updateType + "] FilterCount[" + filters.Count + "]");

            // Are we supposed to be doing anything at all?
            if (AutoSyncActive)
            {
                // Each entry pairs the shared updateType with one filter, and the receiver applies
                // them in this order.
                List<SyncUpdateFiltersAction> syncFilters = new List<SyncUpdateFiltersAction>();
                foreach (DLL_Filter filter in filters)
                {
                    syncFilters.Add(new SyncUpdateFiltersAction(updateType, filter));
                }
                SaveAction(DateTime.Now, AutoSyncAction.UpdateFilters, syncFilters);

                // Raise event
                RaiseLocalQueueChangedEvent();
            }
        }

        /// <summary>
        /// Saves all the tracks as one UpdateMultipleToShortlist action; only the shortlist is
        /// supported, and any other list type throws while AutoSync is active.
        /// </summary>
        public static void RecordTracksUpdatedInList(List<DLL_Track> tracks, TrackListType listType)
        {
            LogWriter.Debug("Request to record TrackUpdatedInList action AutoSyncActive[" + AutoSyncActive.ToString() + "] List[" + listType + "] NoOfTracks[" + tracks.Count + "]");

            // Are we supposed to be doing anything at all?
            if (AutoSyncActive)
            {
                if (listType == TrackListType.Shortlist)
                {
                    SaveAction(DateTime.Now, AutoSyncAction.UpdateMultipleToShortlist, tracks);
                }
                else { throw new NotImplementedException(); }

                // Raise event
                RaiseLocalQueueChangedEvent();

            }
        }

        /// <summary>
        /// For the playlist, the tracks are split into AddMultipleToPlaylist actions of at most
        /// AutoSyncMaxTracksInBatchAmount each; with a limit of 100, 250 tracks become 100, 100 and
        /// 50. The shortlist throws, and any other list type saves nothing but still raises the
        /// queue event.
        /// </summary>
        public static void RecordTracksAddedToList(List<DLL_Track> tracks, TrackListType listType)
        {
            // Are we supposed to be doing anything at all?
            if (AutoSyncActive)
            {
                switch (listType)
                {
                    case TrackListType.Playlist:
                        // Batch up tracks to be sent in non-overwhelming pieces
                        List<DLL_Track> currentBatch = new List<DLL_Track>();
                        foreach (DLL_Track track in tracks)
                        {
                            currentBatch.Add(track);
                            // A batch is saved once it reaches the limit; the same list object is
                            // then cleared and filled again for the next batch.
                            if (currentBatch.Count >= _envSettings.AutoSyncMaxTracksInBatchAmount)
                            {
                                SaveAction(DateTime.Now, AutoSyncAction.AddMultipleToPlaylist, currentBatch);
                                currentBatch.Clear();
                            }
                        }
                        // Saves the final partial batch; when the count divides evenly, this list
                        // is already empty and nothing more is saved.
                        if (currentBatch.Count > 0)
                        {
                            SaveAction(DateTime.Now, AutoSyncAction.AddMultipleToPlaylist, currentBatch);
                            currentBatch.Clear();
                        }
                        break;
                    case TrackListType.Shortlist:
                        // Thrown only while AutoSync is active, because the check above skips the
                        // whole switch otherwise.
                        throw new NotImplementedException();
                }

                // Raise event
                RaiseLocalQueueChangedEvent();
            }
        }

        /// <summary>
        /// Saves one single-track remove action, which the next push may fold into a multi-remove
        /// action. The optional raiseEvent lets a caller removing many tracks skip the queue-count
        /// query after each one.
        /// </summary>
        public static void RecordTrackRemovedFromList(DLL_Track track, TrackListType listType, bool raiseEvent = true)
        {
            // Are we supposed to be doing anything at all?
            if (AutoSyncActive)
            {
                switch (listType)
                {
                    case TrackListType.Playlist:
                        SaveAction(DateTime.Now, AutoSyncAction.RemoveFromPlaylist, track);
                        break;
                    case TrackListType.Shortlist:
                        SaveAction(DateTime.Now, AutoSyncAction.RemoveFromShortlist, track);
                        break;
                }

                // Raise event
                if (raiseEvent)
                {
                    // Skipping the event leaves subscribers with an old count until some later
                    // call raises it.
                    RaiseLocalQueueChangedEvent();
                }
            }
        }

        /// <summary>
        /// Saves one multi-remove action for the whole list. BatchRemoveFromListActions calls this
        /// during a push, and any list type other than playlist or shortlist saves nothing.
        /// </summary>
        public static void RecordMultiTrackRemovedFromList(List<DLL_Track> tracks, TrackListType listType)
        {
            // Are we supposed to be doing anything at all?
            if (AutoSyncActive)
            {
                switch (listType)
                {
                    case TrackListType.Playlist:
                        SaveAction(DateTime.Now, AutoSyncAction.RemoveMultipleFromPlaylist, tracks);
                        break;
                    case TrackListType.Shortlist:
                        SaveAction(DateTime.Now, AutoSyncAction.RemoveMultipleFromShortlist, tracks);
                        break;
                }

                // Raise event
                RaiseLocalQueueChangedEvent();
            }
        }

        /// <summary>
        /// Logs the track's artist and title before the AutoSyncActive check, so the track must not
        /// be null.
        /// </summary>
        public static void RecordTrackMarkedListened(DLL_Track track)
        {
            LogWriter.Debug("Request to record TrackMarkListened action AutoSyncActive[" + AutoSyncActive.ToString() + "] Artist[" + track.Artist + "] Title[" + track.Title + "]");

            // Are we supposed to be doing anything at all?
            if (AutoSyncActive)
            {
                SaveAction(DateTime.Now, AutoSyncAction.MarkListened, track);

                // Raise event
                RaiseLocalQueueChangedEvent();
            }
        }

        /// <summary>
        /// Unlike the other Record methods, the caller supplies the date. BatchMarkListenedActions
        /// passes the latest date of the single actions it folded, so the combined action keeps
        /// their time rather than the time of the push.
        /// </summary>
        public static void RecordMultiTrackMarkedListened(DateTime dateTime, List<DLL_Track> tracks)
        {
            LogWriter.Debug("Request to record MultiTrackMarkListened action AutoSyncActive[" + AutoSyncActive.ToString() + "] TrackCount[" + tracks.Count + "]");

            // Are we supposed to be doing anything at all?
            if (AutoSyncActive)
            {
                // This is the only SaveAction call whose date argument is actually stored.
                SaveAction(dateTime, AutoSyncAction.MultiMarkListened, tracks);

                // Raise event
                RaiseLocalQueueChangedEvent();
            }
        }


        /// <summary>
        /// Saves one MarkNotListened action; these are never folded into a batch before pushing.
        /// </summary>
        public static void RecordTrackMarkedNotListened(DLL_Track track)
        {
            // Are we supposed to be doing anything at all?
            if (AutoSyncActive)
            {
                SaveAction(DateTime.Now, AutoSyncAction.MarkNotListened, track);

                // Raise event
                RaiseLocalQueueChangedEvent();

            }
        }

        /// <summary>
        /// The whole settings object is saved as one action, and the receiving device replaces its
        /// own settings with it.
        /// </summary>
        public static void RecordDatasourceUserSettingsChanged(DatasourceUserSettings datasourceSettings)
        {
            // Are we supposed to be doing anything at all?
            if (AutoSyncActive)
            {
                SaveAction(DateTime.Now, AutoSyncAction.ChangeSources, datasourceSettings);

                // Raise event
                RaiseLocalQueueChangedEvent();

            }
        }

        /// <summary>
        /// The whole dictionary is saved. The receiving side reads it from a DatasourceFetchData
        /// payload, so any conversion between the two types happens outside this file.
        /// </summary>
        public static void RecordLastFetchTimesChanged(SerializableDictionary<string, DateTime> lastFetchTimes)
        {
            if(AutoSyncActive)
            {
                SaveAction(DateTime.Now, AutoSyncAction.LastFetchTimesChanged, lastFetchTimes);

                // Raise event
                RaiseLocalQueueChangedEvent();
            }
        }

        /// <summary>
        /// The name must match one of the strings ProcessCustomEvent handles on the receiving
        /// device, or that device logs it and reports failure.
        /// </summary>
        public static void RecordCustomEvent(string name)
        {
            // Are we supposed to be doing anything at all?
            if (AutoSyncActive)
            {
                SaveAction(DateTime.Now, AutoSyncAction.CustomEvent, name);

                // Raise event
                RaiseLocalQueueChangedEvent();
            }
        }

        /// <summary>
        /// Splits history into AddHistory actions of at most AutoSyncSendHistoryBatchAmount items;
        /// with a limit of 200, 450 items become 200, 200 and 50. Unlike the Record methods, it
        /// does not raise LocalQueueChanged.
        /// </summary>
        public static void SendHistory(List<TrackHistoryItem> history)
        {
            if (AutoSyncActive)
            {
                // Batch up tracks to be sent in non-overwhelming pieces
                List<TrackHistoryItem> currentBatch = new List<TrackHistoryItem>();
                foreach (TrackHistoryItem track in history)
                {
                    currentBatch.Add(track);
                    // Same reuse-then-clear batching as RecordTracksAddedToList; a remainder is
                    // saved after the loop.
                    if (currentBatch.Count >= _envSettings.AutoSyncSendHistoryBatchAmount)
                    {
                        SaveAction(DateTime.Now, AutoSyncAction.AddHistory, currentBatch);
                        currentBatch.Clear();
                    }
                }

                if (currentBatch.Count > 0)
                {
                    SaveAction(DateTime.Now, AutoSyncAction.AddHistory, currentBatch);
                    currentBatch.Clear();
                }
            }
        }
        #endregion

        #region Utility Methods
        /// <summary>
        /// Drops the local queue by marking every pending sync action consumed rather than pushing
        /// it, then reports the new count.
        /// </summary>
        public static void ClearLocalQueue()
        {
            // Mark as consumed all sync actions
            ActionManager.MarkSyncActionsConsumed();

            // Raise event
            RaiseLocalQueueChangedEvent();
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Sends each AutoSync action kind to its ActionManager save method, casting data to the
        /// type that kind expects. A wrong data type throws InvalidCastException, and an unlisted
        /// kind throws the exception at the end. The date is used only for MultiMarkListened; every
        /// other kind ignores it.
        /// </summary>
        private static void SaveAction(DateTime date, AutoSyncAction syncAction, object data)
        {
            LogWriter.Debug("Request to save action Action[" + syncAction + "]");
            switch (syncAction)
            {
                case AutoSyncAction.AddMultipleToPlaylist:
                    ActionManager.SaveSyncAddMultipleToPlaylistAction((List<DLL_Track>)data);
                    break;
                case AutoSyncAction.UpdateFilters:
                    ActionManager.SaveSyncUpdateFiltersAction((List<SyncUpdateFiltersAction>)data);
                    break;
                case AutoSyncAction.UpdateMultipleToShortlist:
                    ActionManager.SaveSyncUpdateMultipleToShortlistAction((List<DLL_Track>)data);
                    break;
                case AutoSyncAction.AddToShortlist:
                    ActionManager.SaveSyncAddToShortlistAction((DLL_Track)data);
                    break;
                case AutoSyncAction.RemoveFromPlaylist:
                    ActionManager.SaveSyncRemoveFromPlaylistAction((DLL_Track)data);
                    break;
                case AutoSyncAction.RemoveMultipleFromPlaylist:
                    ActionManager.SaveSyncRemoveMultipleFromPlaylistAction((List<DLL_Track>)data);
                    break;
                case AutoSyncAction.MarkListened:
                    ActionManager.SaveSyncMarkListenedAction((DLL_Track)data);
                    break;
                case AutoSyncAction.MarkNotListened:
                    ActionManager.SaveSyncMarkNotListenedAction((DLL_Track)data);
                    break;
                case AutoSyncAction.RemoveFromShortlist:
                    ActionManager.SaveSyncRemoveFromShortlistAction((DLL_Track)data);
                    break;
                case AutoSyncAction.RemoveMultipleFromShortlist:
                    ActionManager.SaveSyncRemoveMultipleFromShortlistAction((List<DLL_Track>)data);
                    break;
                case AutoSyncAction.AddHistory:
                    ActionManager.SaveSyncAddHistoryAction((List<TrackHistoryItem>)data);
                    break;
                case AutoSyncAction.ChangeSources:
                    ActionManager.SaveSyncChangeDatasourcesAction((DatasourceUserSettings)data);
                    break;
                case AutoSyncAction.CustomEvent:
                    ActionManager.SaveSyncCustomEventAction((string)data);
                    break;
                 case AutoSyncAction.LastFetchTimesChanged:
                    ActionManager.SaveSyncLastFetchTimesChangedAction((SerializableDictionary<string, DateTime>)data);
                    break;
                 case AutoSyncAction.MultiMarkListened:
                    // Keeps the caller's date so that a folded mark-listened batch carries its
                    // latest original time.
                    ActionManager.SaveSyncMultiMarkListenedAction(date, (List<DLL_Track>)data);
                    break;
                default:
                    // Every AutoSync action kind that this file records has a case above, so this
                    // is reached only for a kind that no Record method uses.
                    throw new Exception("Unrecognised AutoSyncAction[" + syncAction + "] attempted to be saved");
            }
        }
        #endregion
    }
}
