/*
 * Wraps the rest of the ASP.NET Core pipeline so that an exception thrown downstream becomes a
 * JSON error response instead of propagating. HandleExceptionAsync starts from a 500 ServiceError
 * default, maps known exception types to a status code and RuntimeErrorCode, logs the exception
 * through the telemetry client, then clears and rewrites the response. GetErrorResponse shapes the
 * body and adds inner-exception details except on generateAnswer paths.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.QnAMaker.Common.Constants.Enums;
using Microsoft.QnAMaker.Common.Exceptions;
using Microsoft.QnAMaker.Common.Interfaces;
using Microsoft.QnAMaker.Common.Models.Error;
using Microsoft.QnAMaker.Common.Telemetry;
using Microsoft.QnAMaker.Common.Utilities;
using Microsoft.CognitiveServices.QnAMaker.Runtime.Exceptions;
using Newtonsoft.Json;

namespace Microsoft.QnAMakerRuntimeWebApiCore.Middleware
{
    public class ExceptionMiddleware
    {
        private readonly RequestDelegate next;
        private ITelemetryClient telemetryClient;

        /// <summary>
        /// UseMiddleware builds one instance for the application, so this client is shared by all
        /// requests; a null client is replaced with an AppInsightsTelemetryClient.
        /// </summary>
        public ExceptionMiddleware(RequestDelegate next, ITelemetryClient telemetryClient)
        {
            this.telemetryClient = telemetryClient;
            this.next = next;
            if (this.telemetryClient == null)
            {
                this.telemetryClient = new AppInsightsTelemetryClient();
            }
        }

        public async Task InvokeAsync(HttpContext httpContext)
        {
            try
            {
                // Only exceptions thrown by components after this one in the pipeline are caught
                // here.
                await this.next(httpContext);
            }
            catch (Exception exception)
            {
                await this.HandleExceptionAsync(httpContext, exception);
            }
        }

        private Task HandleExceptionAsync(HttpContext context, Exception exception)
        {
            context.ThrowIfNull(nameof(context));

            // Default for any exception type not matched below: 500 with ServiceError and a
            // generic retry message, with the original exception kept as its inner exception.
            HttpStatusCode statusCode = HttpStatusCode.InternalServerError;
            RuntimeErrorResponse runtimeErrorResponse = this.GetErrorResponse(context,
                RuntimeErrorCode.ServiceError,
                    new InvalidOperationException("Something happened. Please retry after some time.", exception));

            // The message must match this text exactly. When it does, the inner exception is the
            // one that is classified and logged, while the default response built above still
            // wraps the outer exception.
            if (exception is InvalidOperationException && exception.Message.Contains("An error occurred when trying to create a controller of type 'QnAMakerRuntimeController'. Make sure that the controller has a parameterless public constructor."))
            {
                // MiddleWares Exceptions would be unhandled when this happens
                exception = exception.InnerException;
            }

            // The first match wins. ArgumentNullException derives from ArgumentException, so it is
            // tested before it; both map to 400 BadArgument, so the order between them does not
            // change the result.
            if (exception is BadArgumentException)
            {
                statusCode = HttpStatusCode.BadRequest;
                runtimeErrorResponse = this.GetErrorResponse(context, RuntimeErrorCode.BadArgument, exception);
            }
            else if (exception is ArgumentNullException)
            {
                statusCode = HttpStatusCode.BadRequest;
                runtimeErrorResponse = this.GetErrorResponse(context, RuntimeErrorCode.BadArgument, exception);
            }
            else if (exception is ArgumentException)
            {
                statusCode = HttpStatusCode.BadRequest;
                runtimeErrorResponse = this.GetErrorResponse(context, RuntimeErrorCode.BadArgument, exception);
            }
            else if (exception is CreateKBException)
            {
                statusCode = HttpStatusCode.InternalServerError;
                runtimeErrorResponse = this.GetErrorResponse(context, RuntimeErrorCode.CreateKBFailed, exception);
            }
            else if (exception is UpdateKBException)
            {
                statusCode = HttpStatusCode.InternalServerError;
                runtimeErrorResponse = this.GetErrorResponse(context, RuntimeErrorCode.UpdateKBFailed, exception);
            }
            else if (exception is DeleteKBException)
            {
                statusCode = HttpStatusCode.InternalServerError;
                runtimeErrorResponse = this.GetErrorResponse(context, RuntimeErrorCode.DeleteKBFailed, exception);
            }
            else if (exception is DownloadKBException)
            {
                statusCode = HttpStatusCode.InternalServerError;
                runtimeErrorResponse = this.GetErrorResponse(context, RuntimeErrorCode.DownloadKBFailed, exception);
            }
            else if (exception is PublishKBException)
            {
                statusCode = HttpStatusCode.InternalServerError;
                runtimeErrorResponse = this.GetErrorResponse(context, RuntimeErrorCode.PublishKBFailed, exception);
            }
            else if (exception is DownloadSynonymMapException)
            {
                statusCode = HttpStatusCode.InternalServerError;
                runtimeErrorResponse = this.GetErrorResponse(context, RuntimeErrorCode.DownloadSynonymKBFailed, exception);
            }
            else if (exception is ReplaceSynonymMapException)
            {
                statusCode = HttpStatusCode.InternalServerError;
                runtimeErrorResponse = this.GetErrorResponse(context, RuntimeErrorCode.ReplaceSynonymKBFailed, exception);
            }
            else if (exception is AzureSearchThrottlingException)
            {
                // Search throttling is reported as 400 with the AzureSearchThrottled code.
                statusCode = HttpStatusCode.BadRequest;
                runtimeErrorResponse = this.GetErrorResponse(context, RuntimeErrorCode.AzureSearchThrottled, exception);
            }
            else if (exception is AzureSearchForbiddenException)
            {
                statusCode = HttpStatusCode.Forbidden;
                runtimeErrorResponse = this.GetErrorResponse(context, RuntimeErrorCode.AzureSearchForbidden, exception);
            }
            else if (exception is AzureSearchBadStateException)
            {
                statusCode = HttpStatusCode.BadRequest;
                runtimeErrorResponse = this.GetErrorResponse(context, RuntimeErrorCode.BadIndexStateForUpdate, exception);
            }
            else if (exception is AzureSearchConflictException)
            {
                statusCode = HttpStatusCode.Conflict;
                runtimeErrorResponse = this.GetErrorResponse(context, RuntimeErrorCode.AzureSearchConflict, exception);
            }

            // Every handled exception is logged, including those mapped to 4xx, and after any
            // unwrapping above.
            this.telemetryClient.TrackException(exception);

            // clear the context response if already set by routing or model binding errors, to use it to send Error response
            context.Response.Clear();
            // Clear also resets status and headers, so these values must be set after it.
            context.Response.StatusCode = (int)statusCode;
            context.Response.ContentType = "application/json";

            // InvokeAsync awaits this task, so the body is fully written before the middleware
            // returns.
            return context.Response.WriteAsync(JsonConvert.SerializeObject(runtimeErrorResponse));
        }

        /// <summary>
        /// On a path containing generateAnswer (case-sensitive), the body carries only the code and
        /// message. Other paths add an inner error built from the inner exception when there is
        /// one, or from the exception itself otherwise, so those responses always include exception
        /// details.
        /// </summary>
        private RuntimeErrorResponse GetErrorResponse(HttpContext context, RuntimeErrorCode errorCode, Exception exception)
        {
            string errorMessage = exception.Message;

            if (context.Request.Path.Value.Contains("generateAnswer"))
            {
                return new RuntimeErrorResponse(errorCode, errorMessage);
            }

            // First try to get the inner exception message else assign this exception
            string innerErrorMessage = exception.InnerException == null ? errorMessage : exception.InnerException.Message;
            Exception innerException = exception.InnerException ?? exception;

            var inner = new InnerErrorModelWithExceptionDetails(innerErrorMessage, innerException);

            return new RuntimeErrorResponse(errorCode, errorMessage, inner);
        }
    }
}
