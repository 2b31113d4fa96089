/*
 * Starts the web host with the default host builder and the Startup class. Kestrel is set to allow
 * synchronous I/O on request and response streams, which it otherwise rejects.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.QnAMakerRuntimeWebApi;

namespace QnAMakerRuntimeWebApiCore
{
    public class Program
    {
        public static void Main(string[] args)
        {
            CreateHostBuilder(args).Build().Run();
        }

        private static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
            .ConfigureWebHostDefaults(webBuilder =>
            {
                webBuilder.UseStartup<Startup>().ConfigureKestrel((o) => {
                    o.AllowSynchronousIO = true;
                });
            });
    }
}
