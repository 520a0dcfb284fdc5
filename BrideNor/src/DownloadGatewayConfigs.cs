/*
 * Fetches settings JSON from up to three URLs at once (the MDM external and internal settings URLs
 * and an invocation URL) and reports the outcome through the DownloadComplete event.
 * DownloadFromMDMAndInvocationUrl resets the per-session state under SyncRoot, increments
 * SessionID and starts Download on the thread pool. Download starts one
 * GetSettingsFromSHAREUrlAsJSON task per usable URL and waits up to 20 seconds, with early-exit
 * rules. It then copies whatever finished, and FireCompletion clears the state and raises the
 * event. The class also acts as the IDownloadPermissionsUI for the DownloadJSON objects it
 * creates: its AskForPermission drops prompts from an older session and asks the real UI at most
 * once per session. Only one download runs at a time.
 */
using BrideNor.Host;
using BrideNor.Interfaces;
using Proxy.Mono.Utility.PrxLog;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Text;


namespace BrideNor
{
   /// <summary>
   /// Outcome of one URL. Results built in this file set either JSON (success) or Error (failure),
   /// with the other null.
   /// </summary>
   public class ConfigDownloadResult
   {
      public ConfigDownloadResult(string json, Exception error) 
      {
         this.JSON = json;
         this.Error = error;
      }

      public string JSON { get; private set; }
      public Exception Error { get; private set; }
   }

   public class ConfigDownloadCompleteEventArgs : EventArgs
   {
      /// <summary>
      /// Snapshot handed to DownloadComplete. A null result means that URL was not tried, or its
      /// task had not finished when the wait ended.
      /// </summary>
      public ConfigDownloadCompleteEventArgs(MDMConfiguration mdmConfiguration, ConfigDownloadResult externalResult, ConfigDownloadResult internalResult, string invocationUrl, ConfigDownloadResult invocationUrlResult)
      {
          this.MDMConfiguration = mdmConfiguration;
          this.ExternalResult = externalResult;
          this.InternalResult = internalResult;
          this.InvocationUrl = invocationUrl;
          this.InvocationUrlResult = invocationUrlResult;
      }

      public MDMConfiguration MDMConfiguration { get; private set; }
      public ConfigDownloadResult ExternalResult { get; private set; }
      public ConfigDownloadResult InternalResult { get; private set; }
      public string InvocationUrl { get; private set; }
      public ConfigDownloadResult InvocationUrlResult { get; private set; }
   }

   public class DownloadGatewayConfigs : IDownloadPermissionsUI
   {
      /// <summary>
      /// Per-request HttpClient timeout passed to each DownloadJSON. It is separate from the
      /// 20-second overall wait in Download.
      /// </summary>
      const int TimeToWaitForSettingsDownloadSec = 15;
      private const ulong DBG_ID = 2097152;
      private InstanceLogger instanceLogger;

      public event EventHandler<ConfigDownloadCompleteEventArgs> DownloadComplete;

      /// <summary>
      /// Returns true only when a download was started; the JSON arrives later through
      /// DownloadComplete. Returns false when there is nothing to fetch or a download is already
      /// running.
      /// </summary>
      public bool DownloadFromMDMAndInvocationUrl(MDMConfiguration mdmConfiguration, string invocationUrl, IDownloadPermissionsUI permissionsUI)
      {
         // A null mdmConfiguration counts as two empty MDM URLs through the null-conditional
         // operator, so only the invocation URL can then make the call go ahead.
         if (string.IsNullOrEmpty(mdmConfiguration?.ExternalSettingsUrl) && string.IsNullOrEmpty(mdmConfiguration?.InternalSettingsUrl) && string.IsNullOrEmpty(invocationUrl))
         {
            return false;
         }

         Log.WriteInfo(DBG_ID, $"DownloadFromMDMAndInvocationUrl External: {mdmConfiguration?.ExternalSettingsUrl}, Internal: {mdmConfiguration?.InternalSettingsUrl}, Invocation: {invocationUrl}.");

         // The check and the set of Downloading happen under one lock, so two callers racing here
         // cannot both start a download.
         lock (SyncRoot)
         {
            if (Downloading)
            {
               return false;
            }

            Downloading = true;

            // DownloadJSON objects made for this run carry this id back into AskForPermission. For
            // example, a prompt from session 3 that arrives after session 4 has started gets false
            // without being shown.
            SessionID++;
            UserPermissionWasGrantedInThisSession = false;
            UserWasAskedPermissionInThisSession = false;
            // Each session gets its own semaphore, so prompts still queued on an older session's
            // semaphore do not block the new session.
            PermissionSemaphore = new SemaphoreSlim(1, 1);

            this.MDMConfiguration = mdmConfiguration;
            this.InvocationUrl = invocationUrl;
            PermissionsUI = permissionsUI;
            this.ExternalResult = null;
            this.InternalResult = null;
            this.InvocationUrlResult = null;
         }

         // The download is not awaited. The caller gets true at once and learns the result only
         // from the event.
         DownloadTask = Task.Run(async () => await Download());
         return true;
      }

      /// <summary>
      /// Serialises certificate prompts. The first caller in a session asks the real UI, and later
      /// callers, such as the external and internal downloads both hitting the same certificate
      /// error, get the cached answer. Without a UI, or for a stale session id, it returns false
      /// without asking.
      /// </summary>
      public async Task<bool> AskForPermission(int permissionId, string title, string message, string accept, string cancel)
      {
         // The semaphore reference is taken before waiting, so the same instance is released even
         // if a new session replaces PermissionSemaphore meanwhile.
         SemaphoreSlim semaphore = PermissionSemaphore;
         await semaphore.WaitAsync();
         try
         {
            if (PermissionsUI == null || permissionId != SessionID)
            {
               return false;
            }

            if (UserWasAskedPermissionInThisSession)
            {
               return UserPermissionWasGrantedInThisSession;
            }

            UserWasAskedPermissionInThisSession = true;
            UserPermissionWasGrantedInThisSession = await PermissionsUI.AskForPermission(permissionId, title, message, accept, cancel);
            return UserPermissionWasGrantedInThisSession;
         }
         finally
         {
            semaphore.Release();
         }
      }

      /// <summary>
      /// Runs once per session on the thread pool. Every path ends in FireCompletion, so the
      /// Downloading flag is always cleared.
      /// </summary>
      private async Task Download()
      {
         List<Task<ConfigDownloadResult>> tasks = new List<Task<ConfigDownloadResult>>();

         Task<ConfigDownloadResult> externalURLTask = null;
         Task<ConfigDownloadResult> internalURLTask = null;
         if (this.MDMConfiguration != null)
         {
             // A failure while starting a download is recorded as a FailedLoadSettingsException
             // result, so the event still reports that URL.
             try
             {
                 if (!String.IsNullOrEmpty(this.MDMConfiguration.ExternalSettingsUrl))
                 {
                     externalURLTask = this.GetSettingsFromSHAREUrlAsJSON(this.MDMConfiguration.ExternalSettingsUrl);
                     tasks.Add(externalURLTask);
                 }
             }
             catch (Exception error)
             {
                 Log.WriteError(DBG_ID, "Download() Caught exception starting download from External URL: {0}", error);
                 externalURLTask = null;
                 this.ExternalResult = new ConfigDownloadResult(null, new FailedLoadSettingsException($"Caught exception starting download from External URL: {error}."));
             }
             try
             {
                 // The internal URL is skipped when it matches the external one, so the same
                 // address is not fetched twice. InternalResult then stays null.
                 if (!String.IsNullOrEmpty(this.MDMConfiguration.InternalSettingsUrl) && !this.MDMConfiguration.ExternalAndInternalUrlsAreTheSame())
                 {
                     internalURLTask = this.GetSettingsFromSHAREUrlAsJSON(this.MDMConfiguration.InternalSettingsUrl);
                     tasks.Add(internalURLTask);
                 }
             }
             catch (Exception error)
             {
                 Log.WriteError(DBG_ID, "Download() Caught exception starting download from Internal URL: {0}", error);
                 internalURLTask = null;
                 this.InternalResult = new ConfigDownloadResult(null, new FailedLoadSettingsException($"Caught exception starting download from Internal URL: {error}."));
             }
         }

         Task<ConfigDownloadResult> invocationURLTask = null;
         try
         {
             if (!string.IsNullOrEmpty(InvocationUrl))
             {
                 invocationURLTask = GetSettingsFromSHAREUrlAsJSON(InvocationUrl);
                 tasks.Add(invocationURLTask);
             }
         }
         catch (Exception error)
         {
             Log.WriteError(DBG_ID, "Download() Caught exception starting download from Invocation URL: {0}", error);
             invocationURLTask = null;
             InvocationUrlResult = new ConfigDownloadResult(null, new FailedLoadSettingsException($"Caught exception starting download from Invocation URL: {error}."));
         }

         // Nothing was started, so completion fires at once, carrying only the start-failure
         // results recorded above.
         if (externalURLTask == null && internalURLTask == null && invocationURLTask == null)
         {

             FireCompletion();
             return;

         }

         DateTime currentTime = DateTime.Now;
         DateTime startTime = currentTime;
         // Overall deadline for all downloads together, counted from this point.
         DateTime waitingShouldFinish = startTime + TimeSpan.FromSeconds(20);

         while (currentTime < waitingShouldFinish)
         {
             TimeSpan timeToWait = waitingShouldFinish - currentTime;
             // The timer yields default(null) so it fits the list's element type. Each pass adds a
             // fresh timer for the remaining time, and earlier timers stay in the list.
             Task<ConfigDownloadResult> timerTask = Delay<ConfigDownloadResult>(timeToWait);
             tasks.Add(timerTask);
             Task<ConfigDownloadResult> finishedTask = await Task.WhenAny(tasks.ToArray()); 

             // Early exits are considered only once the invocation download is done or was never
             // started. Then the loop stops if both MDM downloads are done or absent, or as soon
             // as the external download has succeeded; in that case a still-running internal
             // result is not copied.
             if (DownloadTaskIsCompletedOrDoesntExists(invocationURLTask))
             {
                 if ((DownloadTaskIsCompletedOrDoesntExists(externalURLTask) && DownloadTaskIsCompletedOrDoesntExists(internalURLTask)) || DownloadTaskIsCompletedWithoutAnError(externalURLTask))
                 {
                     break;
                 }

                 // The internal download succeeded while the external one is still running, so the
                 // external one gets at most two more seconds. For example, internal succeeds at 3
                 // s and the loop ends by about 5 s either way.
                 if (DownloadTaskIsCompletedWithoutAnError(internalURLTask) && !DownloadTaskIsCompletedOrDoesntExists(externalURLTask))
                 {
                     timerTask = Delay<ConfigDownloadResult>(TimeSpan.FromSeconds(2));
                     await Task.WhenAny(externalURLTask, timerTask);
                     break;
                 }
             }

             // The current timer won, meaning the deadline passed. Unfinished downloads are
             // abandoned.
             if (finishedTask == timerTask)
             {
                 break;
             }

             currentTime = DateTime.Now;
         }

         // Only completed tasks are copied. Unfinished tasks are not cancelled here, and their
         // results are never read.
         if (externalURLTask != null && externalURLTask.IsCompleted)
         {
            ExternalResult = externalURLTask.Result;
         }

         if (internalURLTask != null && internalURLTask.IsCompleted)
         {
            InternalResult = internalURLTask.Result;
         }

         if (invocationURLTask != null && invocationURLTask.IsCompleted)
         {
            InvocationUrlResult = invocationURLTask.Result;
         }

         FireCompletion(); 
      }

      private bool DownloadTaskIsCompletedOrDoesntExists(Task<ConfigDownloadResult> task)
      {
         return task == null || task.IsCompleted;
      }
      
      private bool DownloadTaskIsCompletedWithoutAnError(Task<ConfigDownloadResult> task)
      {
         // Result is read only after IsCompleted, thanks to short-circuit evaluation. Success
         // needs both non-null JSON and no Error.
         return task != null && task.IsCompleted && task.Result.JSON != null && task.Result.Error == null;
      }

      /// <summary>
      /// The args are built before the reset so handlers see this run's values. SessionID and
      /// PermissionSemaphore are not reset here, so stale prompts stay tied to the old id.
      /// </summary>
      private void FireCompletion()
      {
         var args = new ConfigDownloadCompleteEventArgs(MDMConfiguration, ExternalResult, InternalResult, InvocationUrl, InvocationUrlResult);

         lock (SyncRoot)
         {
            Downloading = false;
            UserPermissionWasGrantedInThisSession = false;
            UserWasAskedPermissionInThisSession = false;
            MDMConfiguration = null;
            InvocationUrl = null;
            ExternalResult = null;
            InternalResult = null;
            InvocationUrlResult = null;
            
         }

         // Raised outside the lock on Download's thread-pool thread. Downloading is already false,
         // so a handler may start the next download.
         DownloadComplete?.Invoke(this, args);
      }
      /// <summary>
      /// Reads the settings source from the URL's query. 'hodsettings' holds Base64 JSON that is
      /// used directly, and 'hod' holds a URL to download through DownloadJSON. When both are
      /// present, 'hodsettings' wins. Every error is returned as a result with Error set rather
      /// than thrown.
      /// </summary>
      private async Task<ConfigDownloadResult> GetSettingsFromSHAREUrlAsJSON(string url)
      {
         Log.WriteInfo(DBG_ID, "GetSettingsFromSHAREUrlAsJSON Url: {0}.", url);

         try
         {
            // A relative or malformed string makes the Uri constructor throw, and the outer catch
            // turns that into a failed result.
            Uri urlAddress = new Uri(url);
            if (urlAddress.Query == null)
            {
               Log.WriteError(DBG_ID, "GetSettingsFromSHAREUrlAsJSON Error: Query part of Url is empty. Url: {0}", url);
               throw new FailedLoadSettingsException($"Error: URL has no Query part.");
            }

            var qscoll = System.Web.HttpUtility.ParseQueryString(urlAddress.Query);
            var hod = qscoll.Get("hod");
            var set = qscoll.Get("hodsettings");
            // Both fields missing or empty is a failure. One non-empty field is enough to
            // continue.
            if ((string.IsNullOrEmpty(hod)) && (string.IsNullOrEmpty(set)))
            {
               Log.WriteError(DBG_ID, "GetSettingsFromSHAREUrlAsJSON Error: There is no 'hod' or 'hodsettings' field in Url's Query. Url: {0}", url);
               throw new FailedLoadSettingsException($"Error: URL has no 'hod' or 'hodsettings' field in it.");
            }

            string json = null;
            if(!string.IsNullOrEmpty(set))
            {
               Log.WriteDebug(DBG_ID, "GetSettingsFromSHAREUrlAsJSON Loading from blob: {0}", set);

               try
               {
                  // If the blob exists, use it and don't do the slow download
                  byte[] data = Convert.FromBase64String(set);
                  // The decoded bytes become text through Encoding.Default, which is UTF-8 on
                  // modern .NET.
                  json = System.Text.Encoding.Default.GetString(data);
               }
               catch (Exception error)
               {
                   Log.WriteError(DBG_ID, "GetSettingsFromSHAREUrlAsJSON Failed to load settings from the binary blob. Error: {0}", error.Message);

                   throw new FailedLoadSettingsException($"Decoding Settings Blob failed with an error: {error.Message}");
               }
            }
            else
            {            
               Log.WriteDebug(DBG_ID, "GetSettingsFromSHAREUrlAsJSON Loading from URL: {0}", hod);

               try
               {
                  // The downloader gets this session's id and this object as its permission UI.
                  // Its certificate prompts therefore go through AskForPermission above and are
                  // asked once per session.
                  DownloadJSON downloader = new DownloadJSON(SessionID, this, TimeToWaitForSettingsDownloadSec);
                  json = await downloader.Download(hod);
               }
               catch (Exception error)
               {
                   Log.WriteError(DBG_ID, "GetSettingsFromSHAREUrlAsJSON Failed to load settings from from URL: {0}, Error: {1}", url, error.Message);

                   throw new FailedLoadSettingsException($"Download failed with an error: {error.Message}");
               }
            }

            Log.WriteDebug(DBG_ID, "GetSettingsFromSHAREUrlAsJSON json: {0}", json);

            return new ConfigDownloadResult(json, null);
         }
         catch (Exception ex)
         {
            // Catches the FailedLoadSettingsExceptions thrown above as well as anything else. The
            // task therefore completes normally, and Download can read its Result.
            Log.WriteError(DBG_ID, "GetSettingsFromSHAREUrlAsJSON caught exception converting from json {0}", ex);
            return new ConfigDownloadResult(null, ex);
         }
      }

      /// <summary>
      /// A typed delay lets a timer join Task.WhenAny alongside the ConfigDownloadResult tasks.
      /// </summary>
      private async Task<TResult> Delay<TResult>(TimeSpan timeout)
      {
         await Task.Delay(timeout);
         return default(TResult);
      }

      /// <summary>
      /// Created on first use, wrapping the shared DebugLogger.Log with this instance.
      /// </summary>
      private InstanceLogger Log
      {
         get
         {
            if (instanceLogger == null)
            {
               instanceLogger = new InstanceLogger(DebugLogger.Log, this);
            }
            return instanceLogger;
         }
      }

      public MDMConfiguration MDMConfiguration { get; private set; }
      public ConfigDownloadResult ExternalResult { get; private set; }
      public ConfigDownloadResult InternalResult { get; private set; }
      public string InvocationUrl { get; private set; }
      public ConfigDownloadResult InvocationUrlResult { get; private set; }
      /// <summary>
      /// Set and cleared only under SyncRoot, in DownloadFromMDMAndInvocationUrl and
      /// FireCompletion.
      /// </summary>
      private bool Downloading { get; set; }
      private Task DownloadTask { get; set; }
      private int SessionID { get; set; }
      private IDownloadPermissionsUI PermissionsUI { get; set; }
      /// <summary>
      /// Cached answer for the session; it is meaningful only while
      /// UserWasAskedPermissionInThisSession is true.
      /// </summary>
      private bool UserPermissionWasGrantedInThisSession { get; set; }
      private bool UserWasAskedPermissionInThisSession { get; set; }
      private SemaphoreSlim PermissionSemaphore { get; set; }

      private object SyncRoot = new object();
   }
}
