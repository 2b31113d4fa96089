// Stand-in for the central config service, the sign-in service and Azure Resource Manager: a
// separate small program. It answers the runtime's config POST with the contents of the JSON file
// it is given (--RuntimeConfigFile), read anew on each call; issues bearer tokens to a
// client-credentials sign-in whose secret is its --ClientSecret; and, for a caller with such a
// token, answers ".../listAdminKeys" of a resource id with the key that its settings hold under
// AdminKeys:<resource name>.
using System;
using System.Collections.Concurrent;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

var app = WebApplication.Create(args);
var runtimeConfigFile = app.Configuration["RuntimeConfigFile"];
var tokens = new ConcurrentDictionary<string, string>();

app.MapPost("/runtimeconfig", () => Results.Content(File.ReadAllText(runtimeConfigFile), "application/json"));

app.MapPost("/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (form["grant_type"] != "client_credentials" || string.IsNullOrEmpty(app.Configuration["ClientSecret"]) || form["client_secret"] != app.Configuration["ClientSecret"])
    {
        return Results.Unauthorized();
    }

    var token = Guid.NewGuid().ToString("N");
    tokens[token] = form["resource"];
    return Results.Json(new { access_token = token, token_type = "Bearer", resource = form["resource"].ToString() });
});

app.MapPost("/{**resourceId}", (string resourceId, HttpRequest request) =>
{
    var authorization = request.Headers.Authorization.ToString();
    if (!authorization.StartsWith("Bearer ") || !tokens.ContainsKey(authorization.Substring(7)))
    {
        return Results.Unauthorized();
    }

    var segments = resourceId.TrimEnd('/').Split('/');
    var key = segments.Length > 1 && segments[^1] == "listAdminKeys" ? app.Configuration[$"AdminKeys:{segments[^2]}"] : null;
    return key == null ? Results.NotFound() : Results.Json(new { primaryKey = key });
});

app.Run();
