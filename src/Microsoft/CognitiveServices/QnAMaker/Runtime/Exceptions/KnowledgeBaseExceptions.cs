/*
 * Gives each knowledge base and search failure its own exception type, so a catch can tell them
 * apart by type alone. None of the types adds members beyond its constructor. Every type except
 * the quota one takes an optional inner exception and passes it on to the base class.
 */
using System;

namespace Microsoft.CognitiveServices.QnAMaker.Runtime.Exceptions
{
    // The failures of the knowledge base and search steps, each mapped to its status by the
    // exception middleware.

    /// <summary>
    /// The search service holds its largest number of indexes.
    /// </summary>
    public class IndexQuotaExceededException : Exception
    {
        /// <summary>
        /// AzureSearchIndexer.CreateIndex throws this with only the quota exception's message, so
        /// the original exception is not kept as the inner one.
        /// </summary>
        public IndexQuotaExceededException(string message) : base(message)
        {
        }
    }

    public class CreateKBException : Exception
    {
        /// <summary>
        /// Because inner defaults to null, a caller can throw with a message alone; passing the
        /// caught exception keeps it in InnerException.
        /// </summary>
        public CreateKBException(string message, Exception inner = null) : base(message, inner)
        {
        }
    }

    public class UpdateKBException : Exception
    {
        /// <summary>
        /// QnAMakerService.UpdateKb throws this before deleting or writing anything when an updated
        /// QnA id is not in the test index.
        /// </summary>
        public UpdateKBException(string message, Exception inner = null) : base(message, inner)
        {
        }
    }

    public class DeleteKBException : Exception
    {
        public DeleteKBException(string message, Exception inner = null) : base(message, inner)
        {
        }
    }

    public class DownloadKBException : Exception
    {
        public DownloadKBException(string message, Exception inner = null) : base(message, inner)
        {
        }
    }

    public class PublishKBException : Exception
    {
        /// <summary>
        /// QnAMakerService.PublishKb throws this when the test index is missing or holds no QnA of
        /// the knowledge base.
        /// </summary>
        public PublishKBException(string message, Exception inner = null) : base(message, inner)
        {
        }
    }

    public class DownloadSynonymMapException : Exception
    {
        public DownloadSynonymMapException(string message, Exception inner = null) : base(message, inner)
        {
        }
    }

    public class ReplaceSynonymMapException : Exception
    {
        public ReplaceSynonymMapException(string message, Exception inner = null) : base(message, inner)
        {
        }
    }

    public class AzureSearchThrottlingException : Exception
    {
        public AzureSearchThrottlingException(string message, Exception inner = null) : base(message, inner)
        {
        }
    }

    public class AzureSearchForbiddenException : Exception
    {
        public AzureSearchForbiddenException(string message, Exception inner = null) : base(message, inner)
        {
        }
    }

    public class AzureSearchBadStateException : Exception
    {
        public AzureSearchBadStateException(string message, Exception inner = null) : base(message, inner)
        {
        }
    }

    public class AzureSearchConflictException : Exception
    {
        public AzureSearchConflictException(string message, Exception inner = null) : base(message, inner)
        {
        }
    }
}
