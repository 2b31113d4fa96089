// Stand-in for the central config service: a separate small program that answers the runtime's
// config POST with the contents of the JSON file it is given (--RuntimeConfigFile), read anew on
// each call. It records nothing.
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

var app = WebApplication.Create(args);
var runtimeConfigFile = app.Configuration["RuntimeConfigFile"];

app.MapPost("/runtimeconfig", () => Results.Content(File.ReadAllText(runtimeConfigFile), "application/json"));

app.Run();
