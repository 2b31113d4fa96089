/*
 * Locates and maintains the XML file that holds the endpoint keys for single-tenant runtimes, and
 * supplies keys, installed version and language to callers. The constructor picks the file path by
 * order of preference and writes a default file from settings when none exists. In multi-tenant
 * mode it picks no path, and keys come straight from settings instead. Reads and writes of the
 * file share one static lock. Each GetEndpointKeys call rereads the file, so keys set through
 * SetEndpointKeys take effect on the next read.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using System.Collections.Generic;
using Microsoft.QnAMaker.Common.Interfaces;
using Microsoft.QnAMaker.Common.Models.DTOs;
using Microsoft.QnAMaker.Common.Services;
using Microsoft.QnAMaker.Common.Utilities;
using Microsoft.QnAMaker.Common.Constants;
using Microsoft.QnAMaker.Common.Constants.Enums;
using Microsoft.QnaMaker.Common.Runtime;
using Microsoft.QnAMakerRuntimeWebApi;
using Microsoft.CognitiveServices.QnAMaker.Runtime;
using Microsoft.QnAMakerRuntimeWebApi.Services;

namespace QnAMakerRuntimeWebApiCore
{
    public class EpKeysManager
    {
        private const string EpDirName = "EndpointKeys";
        private const string EpFileName = "EndpointKeys.xml";
        /// <summary>
        /// Delay before the one-time copy queued by QueueMoveTask runs: 3,600,000 ms is one hour.
        /// </summary>
        private const int EpKeyMoveDelayMs = 3600000; // 1 hour
        private static readonly object Locker = new object();
        /// <summary>
        /// 0 until one instance in the process claims the copy task through
        /// Interlocked.CompareExchange, then 1, so the copy is queued at most once per process.
        /// </summary>
        private static int runOnce = 0;

        private RuntimeSettings runtimeSettings;
        private Dictionary<string, string> settings;
        private IConfiguration configuration;
        private ITelemetryClient telemetryClient;

        public EpKeysManager(IConfiguration configuration, ITelemetryClient telemetryClient)
        {
            this.configuration = configuration;
            this.telemetryClient = telemetryClient;
            this.settings = new QnAMakerRuntimeWebApi.SettingsManager().GetSettings(configuration);
            this.runtimeSettings = new RuntimeSettings(this.settings);

            if (!this.runtimeSettings.IsMultiTenant)
            {
                // Container dir from runtime 3.0.
                var containerDir = $"{this.runtimeSettings.ConfigFilesPathOld}{Path.DirectorySeparatorChar}{EpDirName}";
                var containerPath = $"{containerDir}{Path.DirectorySeparatorChar}{EpFileName}";

                // Endpoint Keys XML file path in each specific instance's private path (to be supported and used in runtime 4.0 onwards).
                var newEpKeysDir = Path.Combine(this.runtimeSettings.ConfigFilesPath, EpDirName);
                var newEpKeysPath = Path.Combine(newEpKeysDir, EpFileName);

                var sharedEpKeysDir = Path.Combine(this.runtimeSettings.PrivateConfigFilesPath, EpDirName);
                var sharedEpKeysPath = Path.Combine(sharedEpKeysDir, EpFileName);

                // Serve based on highest preference order : case 1 (_privateData/EndpointKeys/EndpointKeys.xml) > case 2 (_configFiles/EndpointKeys/EndpointKeys.xml) > case 3 (_configFiles/EndpointKeys.xml) > default

                // 1) Check _privateData/EndpointKeys/EndpointKeys.xml.
                if (File.Exists(sharedEpKeysPath))
                {
                    // Case 1 wins and returns without queuing any copy.
                    this.EndpointKeysXmlPath = sharedEpKeysPath;
                    return;
                }

                // 2) Check _configFiles/EndpointKeys/EndpointKeys.xml.
                if (File.Exists(newEpKeysPath))
                {
                    this.EndpointKeysXmlPath = newEpKeysPath;

                    // The arguments arrive in QueueMoveTask as destination folder, destination
                    // file and source file, so the _configFiles file is copied into _privateData
                    // later.
                    if (Interlocked.CompareExchange(ref EpKeysManager.runOnce, 1, 0) == 0)
                    {
                        this.QueueMoveTask(sharedEpKeysDir, sharedEpKeysPath, newEpKeysPath);
                    }
                }
                else
                {
                    // 3) Check _configFiles/EndpointKeys.xml.
                    if (File.Exists(containerPath))
                    {
                        this.EndpointKeysXmlPath = containerPath;
                        return;
                    }

                    // 4) Create default file.
                    Directory.CreateDirectory(sharedEpKeysDir);
                    this.EndpointKeysXmlPath = sharedEpKeysPath;

                    var endpointKeys = new EndpointKeysDTO
                    {
                        PrimaryEndpointKey = this.settings["PrimaryEndpointKey"],
                        SecondaryEndpointKey = this.settings["SecondaryEndpointKey"],
                        InstalledVersion = null,
                        LastStableVersion = null,
                    };
                    WriteEndpointKeysXml(endpointKeys);
                }
            }
        }

        public string EndpointKeysXmlPath { get; }

        /// <summary>
        /// Multi-tenant runtimes ignore the call. Otherwise a null DTO or an empty key is rejected
        /// before the file is touched, and the whole file is then rewritten. Returns true whenever
        /// no exception occurs.
        /// </summary>
        public bool SetEndpointKeys(EndpointKeysDTO endpointKeys)
        {
            if (!this.runtimeSettings.IsMultiTenant)
            {
                endpointKeys.ThrowIfNull(nameof(endpointKeys));
                endpointKeys.PrimaryEndpointKey.ThrowIfNullOrEmpty(nameof(endpointKeys.PrimaryEndpointKey));
                endpointKeys.SecondaryEndpointKey.ThrowIfNullOrEmpty(nameof(endpointKeys.SecondaryEndpointKey));

                WriteEndpointKeysXml(endpointKeys);
            }

            return true;
        }

        /// <summary>
        /// In multi-tenant mode the keys come from settings with the default language. For
        /// SimilarAlterationsOff or SimilarKbLanguages, the language instead comes from the test
        /// index of the test KB namespace. A null context leaves the state null, so the default
        /// language stays.
        /// </summary>
        public EndpointKeysDTO GetEndpointKeys(QnaRequestContext contextInfo)
        {
            EndpointKeysDTO endpointKeys = null;
            if (this.runtimeSettings.IsMultiTenant)
            {
                var multipleLanguagesState = contextInfo?.MultipleLanguagesState;
                endpointKeys = new EndpointKeysDTO
                {
                    PrimaryEndpointKey = this.settings["PrimaryEndpointKey"],
                    SecondaryEndpointKey = this.settings["SecondaryEndpointKey"],
                    InstalledVersion = "5.53.0",
                    Language = LanguageConstants.DefaultLanguage,
                };

                if(multipleLanguagesState == MultipleLanguagesState.SimilarAlterationsOff ||
                    multipleLanguagesState == MultipleLanguagesState.SimilarKbLanguages)
                {
                     endpointKeys.Language = contextInfo.IndexHelper.GetTestIndexLanguage(contextInfo.TestKbNamespace, string.Empty, contextInfo.MultipleLanguagesState);
                }
            }
            else
            {
                // In single-tenant mode the file is read on every call, and InstalledVersion is
                // overwritten with the running version. With multiple test indexes enabled the
                // language stays the default. Otherwise it comes from the test KB's index, or from
                // RuntimeServices.Language when no test namespace is given.
                endpointKeys = this.ReadEndpointKeysXml();
                endpointKeys.InstalledVersion = "5.53.0";
                var language = LanguageConstants.DefaultLanguage;
                if (!RuntimeConfig.EnableMultipleTestIndex)
                {
                    if (!string.IsNullOrEmpty(contextInfo?.TestKbNamespace))
                    {
                        language = contextInfo.IndexHelper.GetTestIndexLanguage(contextInfo.TestKbNamespace, string.Empty, contextInfo.MultipleLanguagesState);
                    }
                    else
                    {
                        language = RuntimeServices.Language;
                    }
                }

                endpointKeys.Language = language;
            }

            return endpointKeys;
        }

        private EndpointKeysDTO ReadEndpointKeysXml()
        {
            EndpointKeysDTO endpointKeys;
            // The serializer is built outside the lock; only the file access takes turns with
            // writers.
            var serializer = new XmlSerializer(typeof(EndpointKeysDTO));

            lock (Locker)
            {
                using (var reader = new StreamReader(this.EndpointKeysXmlPath))
                {
                    endpointKeys = (EndpointKeysDTO)serializer.Deserialize(reader);
                }
            }

            return endpointKeys;
        }

        private void WriteEndpointKeysXml(EndpointKeysDTO endpointKeys)
        {
            // The static lock makes writers and readers in this process take turns, so no reader
            // sees the file half-written.
            lock (Locker)
            {
                var serializer = new XmlSerializer(typeof(EndpointKeysDTO));
                // A StreamWriter opened on a path overwrites the whole file.
                using (var writer = new StreamWriter(this.EndpointKeysXmlPath))
                {
                    serializer.Serialize(writer, endpointKeys);
                    return;
                }
            }
        }

        /// <summary>
        /// Waits one hour off the calling thread, then creates the destination folder and copies
        /// the source file into it. Copy is called without overwrite, so it throws if the
        /// destination file exists. The constructor's chosen path stays on the source file.
        /// </summary>
        private void QueueMoveTask(string newEpKeysDir, string newEpKeysPath, string oldEpKeysPath)
        {
            _ = Task.Run(async () =>
            {
                await Task.Delay(EpKeyMoveDelayMs);
                Directory.CreateDirectory(newEpKeysDir);
                File.Copy(oldEpKeysPath, newEpKeysPath);
            });
        }
    }
}
