using System.Collections.Generic;

namespace Microsoft.QnAMaker.Common.Models.Request
{
    /// <summary>
    /// Caller details of one request, taken from its headers; the arguments that no caller fills
    /// are not kept.
    /// </summary>
    public class ContextInfo
    {
        public ContextInfo(
            string subscriptionId,
            string userId,
            string qnaTestHookHeader,
            string azureResourceId,
            string apimProductId,
            string correlationId,
            string action,
            string experiment,
            string userIdCharged,
            string kbId,
            IDictionary<string, string> endpointParams,
            string userAgentHeader)
        {
            this.SubscriptionId = subscriptionId;
            this.AzureResourceId = azureResourceId;
            this.UserAgentHeader = userAgentHeader;
        }

        /// <summary>
        /// The Apim-Subscription-Id header.
        /// </summary>
        public string SubscriptionId { get; }

        public string AzureResourceId { get; }

        public string UserAgentHeader { get; }
    }
}
