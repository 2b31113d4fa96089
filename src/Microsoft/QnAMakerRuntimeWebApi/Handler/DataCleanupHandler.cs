/*
 * Keeps a heartbeat file in this instance's data folder and, on a schedule, deletes other data
 * folders under the shared base folder whose heartbeat has gone stale. The constructor writes the
 * first heartbeat and hands CleanupStaleData to a SchedulerService together with the 5-minute and
 * 1-minute periods. Each run rewrites this instance's heartbeat before scanning, so the instance's
 * own folder reads as fresh. A folder is considered only if it holds a rankerdata or bin
 * subfolder, and IsStaleDirectory judges it from the bin folder's creation time and the heartbeat
 * timestamp. Scanning only happens once RuntimeConfig has been loaded and its CleanupStaleData
 * flag is on.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Extensions.Configuration;
using Microsoft.QnAMaker.Common;
using Microsoft.QnAMaker.Common.Interfaces;
using Microsoft.QnAMaker.Common.Models;
using Microsoft.QnAMaker.Common.Services;
using Microsoft.QnAMaker.Common.Utilities;
using Microsoft.QnaMaker.Common.Runtime;
using Microsoft.QnAMakerRuntimeWebApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.QnAMakerRuntimeWebApi.Handler
{
    /// <summary>
    /// Handler for cleanup of stale data / orphaned folders from instance's data folder
    /// </summary>
    public class DataCleanupHandler
    {
        /// <summary>
        /// Regular period handed to SchedulerService; each run of CleanupStaleData also rewrites
        /// this instance's heartbeat.
        /// </summary>
        private const int HeartBeatTimerPeriodInMinutes = 5;
        private const int FailureTimerPeriodInMinutes = 1;
        /// <summary>
        /// A heartbeat younger than one day keeps its folder: a timestamp of 10:00 protects the
        /// folder until 10:00 the next day.
        /// </summary>
        private const int CleanupPeriodInMinutes = 1440; // 24 * 60 minutes
        /// <summary>
        /// A bin folder created less than 20 minutes ago marks its folder as fresh even when there
        /// is no recent heartbeat.
        /// </summary>
        private const int FreshBinDirIntervalInMinutes = 20;
        private const string HeartBeatFileName = "heartbeat.txt";
        private const string RankerDataDirectoryName = "rankerdata";
        private const string BinDataDirectoryName = "bin";
        private readonly ITelemetryClient telemetryClient;
        private int runtimePort;
        private string instanceId;
        private string baseFolder;
        private string instanceDataFolder;
        private SchedulerService.BoolAction handler;
        private SchedulerService schedulerService;
        private CognitiveServices.QnAMaker.Runtime.RuntimeSettings runtimeSettings;

        public DataCleanupHandler(IConfiguration configuration, ITelemetryClient telemetryClient)
        {
            var settings = new global::QnAMakerRuntimeWebApi.SettingsManager().GetSettings(configuration);
            this.runtimeSettings = new CognitiveServices.QnAMaker.Runtime.RuntimeSettings(settings);
            this.instanceId = this.runtimeSettings?.ComputerName;
            this.baseFolder = this.runtimeSettings?.ConfigFilesPath;
            this.runtimePort = (int)this.runtimeSettings?.RuntimePort;
            // The instance folder name is the computer name with the runtime version string
            // appended, so each instance and version writes its heartbeat to its own folder under
            // the base folder.
            this.instanceDataFolder = Path.Combine(this.baseFolder, this.instanceId + "5.53.0");
            this.telemetryClient = telemetryClient;

            // Writes a heartbeat right away, so the instance folder exists and looks fresh before
            // the first scheduled scan.
            this.WriteHeartbeat(DateTime.UtcNow.ToString());

            this.handler = () =>
            {
                return this.CleanupStaleData();
            };
            // The handler always reports success, because CleanupStaleData has no other return
            // value.
            this.schedulerService = new SchedulerService(this.handler, telemetryClient, HeartBeatTimerPeriodInMinutes, FailureTimerPeriodInMinutes);
        }

        /// <summary>
        /// Scans each subfolder of the base folder and deletes the stale ones recursively. Returns
        /// true whenever it finishes, including when nothing ran because config is not loaded or
        /// cleanup is off, and when some deletions failed.
        /// </summary>
        public bool CleanupStaleData()
        {
            if (RuntimeConfig.Loaded && RuntimeConfig.CleanupStaleData)
            {
                // Refresh this instance's own heartbeat first, so its folder reads as fresh in the
                // scan below.
                this.WriteHeartbeat(DateTime.UtcNow.ToString());

                var directoryCollection = Directory.GetDirectories(this.baseFolder);
                foreach (var directory in directoryCollection)
                {
                    // Folders with neither rankerdata nor bin are left alone whatever their
                    // heartbeat says, including a folder that holds only a heartbeat file.
                    if (!Directory.Exists(Path.Combine(directory, RankerDataDirectoryName)) && !Directory.Exists(Path.Combine(directory, BinDataDirectoryName))) continue;

                    try
                    {
                        if (this.IsStaleDirectory(directory))
                        {
                            Directory.Delete(directory, true);
                            this.telemetryClient.TrackInfo("CLEANUP successfully deleted : " + directory, null);
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure on one folder is logged, and the loop moves on to the next
                        // folder.
                        this.LogException(e, "CLEANUP failed to delete: " + directory);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Creates a folder with a new GUID name and a rankerdata subfolder, so the cleanup scan
        /// will consider it. It then writes a heartbeat there with the caller's timestamp; an old
        /// timestamp makes that folder stale on the next scan. Returns the heartbeat file path.
        /// </summary>
        public string WriteFakeHeartbeat(string timeStamp)
        {
            var fakeDir = Guid.NewGuid().ToString(); // use GUID based path, to make sure no collision with actual KB GUIDs.

            Directory.CreateDirectory(Path.Combine(this.baseFolder, fakeDir, RankerDataDirectoryName));

            return this.WriteHeartbeat(timeStamp, Path.Combine(this.baseFolder, fakeDir));
        }

        private string WriteHeartbeat(string timeStamp, string path = null)
        {
            // A null path means this instance's own data folder.
            var dirPath = path != null ? path : this.instanceDataFolder;
            Directory.CreateDirectory(dirPath);
            string filepath = Path.Combine(dirPath, HeartBeatFileName);

            // The file holds JSON with the timestamp, port, process id and runtime version;
            // WriteAllText replaces any earlier heartbeat.
            var heartbeat = new RuntimeHeartBeat()
            {
                TimeStamp = timeStamp,
                Port = this.runtimePort,
                ProcessId = Process.GetCurrentProcess().Id,
                RuntimeVersion = "5.53.0"
            };

            File.WriteAllText(filepath, JsonConvert.SerializeObject(heartbeat));

            return filepath;
        }

        /// <summary>
        /// Check if given directory is stale directory or not
        /// </summary>
        /// <param name="directoryPath">directory path</param>
        /// <returns>returns true if it is stale directory, false if it is not</returns>
        private bool IsStaleDirectory(string directoryPath)
        {
            string binPath = Path.Combine(directoryPath, BinDataDirectoryName);

            if (Directory.Exists(binPath))
            {
                // Creation time is converted to UTC before comparing: a bin folder created at
                // 12:00 UTC stays fresh until 12:20 UTC.
                var dirInfo = Directory.GetCreationTime(binPath);
                dirInfo = dirInfo.ToUniversalTime();
                if (dirInfo.AddMinutes(FreshBinDirIntervalInMinutes) > DateTime.UtcNow)
                {
                    // Directory bin exists and it got created recently, lets not assume the KB as stale.
                    return false;
                }
            }

            string heartbeatPath = Path.Combine(directoryPath, HeartBeatFileName);
            if (File.Exists(heartbeatPath))
            {
                string fileText = File.ReadAllText(heartbeatPath);
                // handling old style heartbeat file.
                if (DateTime.TryParse(fileText, out var fileData))
                {
                    // Parsed timestamps carry no time zone and are compared directly with UtcNow,
                    // which matches heartbeats written from DateTime.UtcNow.ToString().
                    if (fileData.AddMinutes(CleanupPeriodInMinutes) > DateTime.UtcNow)
                    {
                        return false;
                    }
                }
                else
                {
                    // Text that is neither a date nor valid JSON makes DeserializeObject throw,
                    // which the caller catches and logs, so that folder is kept. A null result or
                    // an unparsable TimeStamp falls through to stale.
                    var heartbeat = JsonConvert.DeserializeObject<RuntimeHeartBeat>(fileText);
                    if (heartbeat != null && DateTime.TryParse(heartbeat.TimeStamp, out var heartbeatData))
                    {
                        if (heartbeatData.AddMinutes(CleanupPeriodInMinutes) > DateTime.UtcNow)
                        {
                            return false;
                        }
                    }
                }
            }

            // Reached when there is no recent bin folder and no recent heartbeat, including when
            // the heartbeat file is missing.
            return true;
        }

        private void LogException(Exception exception, string errorMessage)
        {
            // Failures are sent as info events, with the message and exception text in the
            // property dictionary.
            this.telemetryClient.TrackInfo("CLEANUP Exception", this.GetErrorDic(exception, errorMessage));
        }

        private System.Collections.Generic.IDictionary<string, string> GetErrorDic(Exception exception, string errorMessage)
        {
            // Ex is null when no exception object is given.
            return new System.Collections.Generic.Dictionary<string, string>
            {
                { "Msg", errorMessage },
                { "Ex", exception?.ToString() }
            };
        }
    }
}
