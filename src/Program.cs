/*
 * Runs a single-instance local HTTP helper that lets web pages on listed origins read a Belgian
 * eID card. A named mutex stops a second copy from starting. Custom middleware answers CORS
 * preflights itself, and the "local" CORS policy handles the other requests. Each GET on /read-eid
 * calls the registered IBeIdReader.
 */
using TorbeLio.EidHelper.Services;

internal class Program
{
    private static void Main(string[] args)
    {
        // Because of the "Local\" prefix, the mutex is per session, so each logged-on user can run
        // one copy.
        using var mutex = new Mutex(true, @"Local\TorbeLio.EidHelper", out var createdNew);
        if (!createdNew)
        {
            return;
        }

        var builder = WebApplication.CreateBuilder(args);
        // A missing AllowedOrigins section gives an empty list, so the policy admits no
        // cross-origin caller.
        var allowedOrigins = builder.Configuration.GetSection("AllowedOrigins").Get<string[]>() ?? [];

        builder.Services.AddCors(options =>
        {
            options.AddPolicy("local", policy =>
            {
                policy
                    .AllowAnyHeader()
                    .AllowAnyMethod()
                    .WithOrigins(allowedOrigins);
            });
        });

        builder.Services.AddSingleton<IBeIdReader, BeIdToolkitReader>();

        var app = builder.Build();

        app.Use(async (context, next) =>
        {
            // Added to every response so that browsers let public pages reach this loopback
            // address under private-network access checks.
            context.Response.Headers["Access-Control-Allow-Private-Network"] = "true";

            // Preflights end here with 204 and never reach UseCors, because this middleware is
            // registered first.
            if (HttpMethods.IsOptions(context.Request.Method))
            {
                // Echoes the request origin only when it is in AllowedOrigins, and sends "*" when
                // no Origin header was sent.
                context.Response.Headers["Access-Control-Allow-Origin"] = context.Request.Headers.Origin.Count > 0
                    ? allowedOrigins.Where(origin => origin == context.Request.Headers.Origin).ToArray()
                    : "*";
                context.Response.Headers["Access-Control-Allow-Methods"] = "GET, OPTIONS";
                context.Response.Headers["Access-Control-Allow-Headers"] = context.Request.Headers.AccessControlRequestHeaders.Count > 0
                    ? context.Request.Headers.AccessControlRequestHeaders.ToString()
                    : "*";
                context.Response.StatusCode = StatusCodes.Status204NoContent;
                return;
            }

            await next();
        });

        app.UseCors("local");

        app.MapGet("/", () => Results.Ok(new
        {
            service = "TorbeLio Belgian eID Helper",
            status = "running"
        }));

        app.MapGet("/health", () => Results.Ok(new
        {
            ok = true,
            timestamp = DateTimeOffset.UtcNow
        }));

        app.MapGet("/read-eid", async (IBeIdReader reader) =>
        {
            try
            {
                var result = await reader.ReadAsync();

                // A null result becomes 400; any thrown exception becomes 500 with the exception
                // message as detail.
                if (result is null)
                {
                    return Results.BadRequest(new { error = "No card data was returned." });
                }

                return Results.Ok(result);
            }
            catch (Exception ex)
            {
                return Results.Problem(
                    title: "Failed to read Belgian eID",
                    detail: ex.Message,
                    statusCode: StatusCodes.Status500InternalServerError
                );
            }
        });

        // Binds to loopback only, on fixed port 8765.
        app.Run("http://127.0.0.1:8765");
    }
}
