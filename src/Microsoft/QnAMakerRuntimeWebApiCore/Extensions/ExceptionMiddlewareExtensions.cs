/*
 * Adds an extension method that registers ExceptionMiddleware in the application pipeline at the
 * point where it is called.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.QnAMakerRuntimeWebApiCore.Middleware;

namespace Microsoft.QnAMakerRuntimeWebApiCore.Extensions
{
    public static class ExceptionMiddlewareExtensions
    {
        public static void ConfigureCustomExceptionMiddleware(this IApplicationBuilder app)
        {
            app.UseMiddleware<ExceptionMiddleware>();
        }
    }
}
