/*
 * Posts a runtime-configuration request as JSON to a given endpoint and returns the deserialized
 * response, or null when the status is not a success. Each instance creates one HttpClient with a
 * 5 second timeout and reuses it for every call. A successful call that returns an empty body is
 * reported through the injected telemetry client.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.QnAMaker.Common.Interfaces;
using Microsoft.QnAMaker.Common.Models.DTOs;
using Newtonsoft.Json;
using System.Net;

namespace Microsoft.QnAMakerRuntimeWebApi.Helper
{
    public class QnAMakerServiceClient
    {
        /// <summary>
        /// Applied to the HttpClient in the constructor. A request that runs past 5000 ms makes
        /// HttpClient throw rather than return a response.
        /// </summary>
        private const int TimeoutInMs = 5000;

        private HttpClient client;
        private ITelemetryClient telemetryClient;

        public QnAMakerServiceClient(ITelemetryClient telemetryClient)
        {
            this.client = new HttpClient();
            this.client.Timeout = TimeSpan.FromMilliseconds(TimeoutInMs);
            this.telemetryClient = telemetryClient;
        }
        public async Task<RuntimeConfigResponseDTO> GetRuntimeConfigAsync(
            string endpointUri,
            RuntimeConfigRequestDTO runtimeConfigRequestDTO,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            RuntimeConfigResponseDTO runtimeConfigResponseDTO = null;

            var json = JsonConvert.SerializeObject(runtimeConfigRequestDTO);
            HttpContent data = new StringContent(json, Encoding.UTF8, "application/json");

            // For localhost endpoints, a process-wide certificate callback is installed. It
            // accepts a certificate with no policy errors, or any certificate when the sender is
            // an HttpWebRequest whose URI is loopback. The setting is static on
            // ServicePointManager, so it stays in place after this call. A null endpointUri skips
            // this step through the null-conditional and the false fallback.
            if (endpointUri?.Contains("localhost") ?? false)
            {
                ServicePointManager.ServerCertificateValidationCallback =
        (sender, cert, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None
            || (sender is HttpWebRequest request && request.RequestUri != null && request.RequestUri.IsLoopback);
            }

            var httpResponse = await this.client.PostAsync(endpointUri, data);

            // A non-success status leaves the result null, and no telemetry is sent for it.
            if (httpResponse != null && httpResponse.IsSuccessStatusCode)
            {
                string jsonResponse = await httpResponse.Content.ReadAsStringAsync();

                if (string.IsNullOrEmpty(jsonResponse))
                {
                    // The empty body is reported with the URL and status code, and execution still
                    // continues to deserialization.
                    this.telemetryClient.TrackError("Service call failed with empty response", ExtractErrorDetailsFromResponse(endpointUri, httpResponse));
                }

                runtimeConfigResponseDTO = JsonConvert.DeserializeObject<RuntimeConfigResponseDTO>(jsonResponse);
            }

            return runtimeConfigResponseDTO;
        }

        /// <summary>
        /// Returns an empty dictionary for a null response. Otherwise it returns BaseUrl (an empty
        /// string when null), Status Code as the enum name such as OK or NotFound, and Content.
        /// </summary>
        private Dictionary<string, string> ExtractErrorDetailsFromResponse(string baseUrl, HttpResponseMessage response)
        {
            Dictionary<string, string> properties = new Dictionary<string, string>();
            
            if(response == null)
            {
                return properties;
            }

            properties.Add("BaseUrl", baseUrl??string.Empty);
            properties.Add("Status Code", response.StatusCode.ToString());
            properties.Add("Content", response.Content.ToString()??string.Empty);
            
            return properties;
        }
    }
}
