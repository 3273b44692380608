using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace Lornevex.Server.WebServer;

/// <summary>
/// Serves the REST API on 127.0.0.1: <c>POST /api/v1/{method}/{key}</c> goes to the
/// <see cref="IRESTMethodPOST"/> whose class name is the method.
/// </summary>
internal static class HttpServer
{
    public static WebApplication Create(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        // The REST methods read the request body synchronously.
        builder.WebHost.ConfigureKestrel(options => options.AllowSynchronousIO = true);
        var app = builder.Build();

        var methods = typeof(HttpServer).Assembly.GetTypes()
            .Where(t => t is { IsClass: true, IsAbstract: false } && typeof(IRESTMethodPOST).IsAssignableFrom(t))
            .ToDictionary(t => t.Name, t => (IRESTMethodPOST)Activator.CreateInstance(t)!, StringComparer.OrdinalIgnoreCase);

        app.MapPost("/api/v1/{method}/{key}", (HttpContext context, string method, string key) =>
        {
            if (!methods.TryGetValue(method, out var handler))
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }
            handler.POST(key, new RequestInfo(context));
        });
        return app;
    }
}

/// <summary>
/// A REST method that answers POST requests.
/// </summary>
public interface IRESTMethodPOST
{
    void POST(string key, RequestInfo info);
}

/// <summary>
/// The request that a REST method answers, and its response.
/// </summary>
public class RequestInfo(HttpContext context)
{
    public HttpRequest Request => context.Request;
    public HttpResponse Response => context.Response;

    /// <summary>
    /// Answers 200 with a JSON status of OK.
    /// </summary>
    public void OutputOK()
    {
        Response.StatusCode = StatusCodes.Status200OK;
        Response.ContentType = "application/json";
        Response.WriteAsync("{\"Status\":\"OK\"}").GetAwaiter().GetResult();
    }
}
