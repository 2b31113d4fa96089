/*
 * Checks two rules of the runtime: the order in which EpKeysManager picks endpoint keys from the
 * folders and settings, and how ExceptionMiddleware turns a thrown exception into a status code
 * and a JSON error body. The key test changes files on disk between reads, so its steps must run
 * in the order written. The exception tests share the Invoke helper. Invoke runs the middleware
 * over a request whose next step throws the given exception, then reads back the status and the
 * parsed body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Microsoft.AspNetCore.Http;
using Microsoft.CognitiveServices.QnAMaker.Runtime.Exceptions;
using Microsoft.Extensions.Configuration;
using Microsoft.QnAMaker.Common.Exceptions;
using Microsoft.QnAMaker.Common.Models.DTOs;
using Microsoft.QnAMakerRuntimeWebApiCore.Middleware;
using Newtonsoft.Json.Linq;
using QnAMakerRuntimeWebApiCore;
using Xunit;

namespace QnAMakerRuntime.Tests
{
    /// <summary>
    /// The rules the endpoint jobs rest on: which key file is served, and how exceptions map to
    /// error responses.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void KeyFilesAreServedInPreferenceOrder()
        {
            // The folders sit under the shared temporary folder, in their own subfolder, so
            // deleting them at the end leaves the runtime's folders alone.
            var root = Path.Combine(RuntimeFactory.DataPath, "keyorder");
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["ConfigFilesPath"] = Path.Combine(root, "config"),
                ["ConfigFilesPathOld"] = Path.Combine(root, "old"),
                ["PrivateConfigFilesPath"] = Path.Combine(root, "private"),
                ["PrimaryEndpointKey"] = "from-settings",
                ["SecondaryEndpointKey"] = "from-settings-2",
            }).Build();
            // A new manager is built for every read, so each assertion sees the files as they are
            // at that moment.
            string Primary() => new EpKeysManager(configuration, null).GetEndpointKeys(null).PrimaryEndpointKey;

            // Files are added from lowest preference to highest, so each new file must win over
            // the ones already there: private, then config, then old, then the settings.
            WriteKeys(Path.Combine(root, "old", "EndpointKeys", "EndpointKeys.xml"), "old");
            Assert.Equal("old", Primary());

            WriteKeys(Path.Combine(root, "config", "EndpointKeys", "EndpointKeys.xml"), "config");
            Assert.Equal("config", Primary());

            WriteKeys(Path.Combine(root, "private", "EndpointKeys", "EndpointKeys.xml"), "private");
            Assert.Equal("private", Primary());

            // With no key files left, the primary key must come from the PrimaryEndpointKey
            // setting.
            Directory.Delete(root, true);
            Assert.Equal("from-settings", Primary());
            // The test expects the manager to write the settings keys back into the private folder
            // when it finds no file.
            Assert.True(File.Exists(Path.Combine(root, "private", "EndpointKeys", "EndpointKeys.xml")));
        }

        /// <summary>
        /// The cases include ArgumentNullException sharing BadArgument with BadArgumentException,
        /// throttling giving 400 rather than 429, and TimeoutException, which the test expects to
        /// fall to 500 ServiceError.
        /// </summary>
        [Theory]
        [InlineData(typeof(BadArgumentException), 400, "BadArgument")]
        [InlineData(typeof(ArgumentNullException), 400, "BadArgument")]
        [InlineData(typeof(CreateKBException), 500, "CreateKBFailed")]
        [InlineData(typeof(DownloadSynonymMapException), 500, "DownloadSynonymKBFailed")]
        [InlineData(typeof(AzureSearchThrottlingException), 400, "AzureSearchThrottled")]
        [InlineData(typeof(AzureSearchForbiddenException), 403, "AzureSearchForbidden")]
        [InlineData(typeof(AzureSearchBadStateException), 400, "BadIndexStateForUpdate")]
        [InlineData(typeof(AzureSearchConflictException), 409, "AzureSearchConflict")]
        [InlineData(typeof(TimeoutException), 500, "ServiceError")]
        public async Task ExceptionsMapToTheirStatus(Type exceptionType, int status, string code)
        {
            // Takes the first public constructor whose first parameter is a string. The message
            // goes there, and any further arguments are left null.
            var constructor = exceptionType.GetConstructors().First(c => c.GetParameters().Length > 0 && c.GetParameters()[0].ParameterType == typeof(string));
            var arguments = new object[constructor.GetParameters().Length];
            arguments[0] = "boom";
            var exception = (Exception)constructor.Invoke(arguments);

            var (actualStatus, body) = await Invoke(exception, "/knowledgebases/kb1");

            Assert.Equal(status, actualStatus);
            Assert.Equal(code, (string)body["error"]["code"]);
        }

        [Fact]
        public async Task ControllerCreationFailureIsUnwrappedAndAnswerErrorsHaveNoDetails()
        {
            // The message matches the controller-creation failure text, so the test expects the
            // middleware to report the inner BadArgumentException as a 400 with its message.
            var wrapped = new InvalidOperationException(
                "An error occurred when trying to create a controller of type 'QnAMakerRuntimeController'. Make sure that the controller has a parameterless public constructor.",
                new BadArgumentException("bad input"));

            var (status, body) = await Invoke(wrapped, "/knowledgebases/kb1/generateAnswer");

            Assert.Equal(400, status);
            Assert.Equal("bad input", (string)body["error"]["message"]);
            // On the generateAnswer route the error body is expected to carry no innerError.
            Assert.Null(body["error"]["innerError"]);

            (_, body) = await Invoke(new CreateKBException("outer", new IOException("disk")), "/knowledgebases/kb1/create");
            // On the create route the inner exception's message is expected under innerError.
            Assert.Equal("disk", (string)body["error"]["innerError"]["message"]);
        }

        private static void WriteKeys(string path, string primary)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var writer = new StreamWriter(path);
            // Both keys get the same value; only the primary is asserted.
            new XmlSerializer(typeof(EndpointKeysDTO)).Serialize(writer, new EndpointKeysDTO { PrimaryEndpointKey = primary, SecondaryEndpointKey = primary });
        }

        private static async Task<(int, JObject)> Invoke(Exception exception, string path)
        {
            // The program's start sets the JSON settings that the middleware writes with.
            _ = RuntimeFactory.Instance.Server;
            // The next delegate throws at once, so the response holds only what the middleware
            // writes for the exception.
            var middleware = new ExceptionMiddleware(context => throw exception, new RecordingTelemetryClient());
            var context = new DefaultHttpContext();
            context.Request.Path = path;
            // A MemoryStream replaces the default response body so that the written JSON can be
            // read back.
            context.Response.Body = new MemoryStream();

            await middleware.InvokeAsync(context);

            // Writing leaves the stream at its end, so it is rewound before reading.
            context.Response.Body.Position = 0;
            return (context.Response.StatusCode, JObject.Parse(await new StreamReader(context.Response.Body).ReadToEndAsync()));
        }
    }
}
