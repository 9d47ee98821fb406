// Stands in for the Connect service, which can't be had here. It keeps everything in memory,
// answers the routes that the library calls, limits the calls with a fixed window and prints one
// line per request with what it changed.
// Settings, as --Name=value: Limit (calls per window), Window, TransferPreferredUpdateInterval and
// TransferStaleTimeout (all three in seconds).
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ConnectService
{
    public record ClientIn(string? Name, string? AppName, string? Platform, Guid? Uuid, string? ProductKey);
    public record ClientUpdateIn(string? Name, bool Enabled);
    public record TransferIn(Guid? Uuid, string? Description, string? State);
    public record GroupIn(List<TransferIn>? Transfers);
    public record UpdateIn(int SequenceIndex, string? State, long UploadSize);
    public record SubscribeIn(string? Pincode);
    public record Update(int SequenceIndex, string? State, long UploadSize, DateTime Received);

    public class Client
    {
        public string Id = Guid.NewGuid().ToString("N");
        public ClientIn Created = null!;
        public string? Name, UserAgent, DemoMode;
        public bool Enabled = true;
        public List<string> Pincodes = new List<string>(), Subscribers = new List<string>();
        public Dictionary<Guid, List<Update>> Transfers = new Dictionary<Guid, List<Update>>();
    }

    /// <summary>
    /// All that the service holds. Handlers change it under its lock; readers take the lock too.
    /// </summary>
    public class Store
    {
        public Dictionary<string, Client> Clients = new Dictionary<string, Client>();
        public DateTime WindowStart;
        public int Calls;
    }

    public static class Program
    {
        public static void Main(string[] args) => Build(args).Run();

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            var store = new Store();
            builder.Services.AddSingleton(store);
            var app = builder.Build();
            int limit = app.Configuration.GetValue("Limit", 120), window = app.Configuration.GetValue("Window", 60);
            int interval = app.Configuration.GetValue("TransferPreferredUpdateInterval", 1);
            int stale = app.Configuration.GetValue("TransferStaleTimeout", 30);

            app.Use(async (context, next) =>
            {
                bool over;
                lock (store)
                {
                    var now = DateTime.UtcNow;
                    if ((now - store.WindowStart).TotalSeconds >= window)
                    {
                        store.WindowStart = now;
                        store.Calls = 0;
                    }
                    over = ++store.Calls > limit;
                    context.Response.Headers["X-RateLimit-Remaining"] = Math.Max(0, limit - store.Calls).ToString();
                    context.Response.Headers["X-RateLimit-Reset"] = Math.Ceiling(window - (now - store.WindowStart).TotalSeconds).ToString();
                }
                if (over)
                {
                    Console.WriteLine($"{context.Request.Method} {context.Request.Path}: over the rate limit");
                    context.Response.StatusCode = StatusCodes.Status429TooManyRequests;
                    return;
                }
                await next();
            });

            IResult WithClient(string id, Func<Client, IResult> change)
            {
                lock (store)
                {
                    if (store.Clients.TryGetValue(id, out var client))
                    {
                        return change(client);
                    }
                    Console.WriteLine($"unknown client {id}");
                    return Results.NotFound();
                }
            }

            app.MapPost("/clients", (ClientIn body, HttpRequest request) =>
            {
                if (string.IsNullOrEmpty(body.Name) || string.IsNullOrEmpty(body.AppName) || (body.Uuid ?? Guid.Empty) == Guid.Empty)
                {
                    Console.WriteLine($"client refused: {body}");
                    return Results.BadRequest("a client needs a name, an app name and a uuid");
                }
                var client = new Client { Created = body, Name = body.Name, UserAgent = request.Headers.UserAgent, DemoMode = request.Headers["X-Demo-Mode"] };
                lock (store)
                {
                    store.Clients[client.Id] = client;
                }
                Console.WriteLine($"client {client.Id} created: {body}, user agent {client.UserAgent}, demo mode {client.DemoMode}");
                return Results.Ok(new { client.Id, TransferPreferredUpdateInterval = interval, TransferStaleTimeout = stale });
            });
            app.MapPut("/clients/{id}", (string id, ClientUpdateIn body) => WithClient(id, client =>
            {
                client.Name = body.Name;
                client.Enabled = body.Enabled;
                Console.WriteLine($"client {id} renamed to {body.Name}, enabled {body.Enabled}");
                return Results.Ok();
            }));
            app.MapDelete("/clients/{id}", (string id) => WithClient(id, client =>
            {
                store.Clients.Remove(id);
                Console.WriteLine($"client {id} deleted");
                return Results.Ok();
            }));
            app.MapPost("/clients/{id}/pincodes", (string id) => WithClient(id, client =>
            {
                var code = Random.Shared.Next(1000000).ToString("D6");
                client.Pincodes.Add(code);
                Console.WriteLine($"client {id}: pincode {code} issued");
                return Results.Ok(new { Code = code });
            }));
            app.MapDelete("/clients/{id}/pincodes", (string id) => WithClient(id, client =>
            {
                Console.WriteLine($"client {id}: pincodes {string.Join(", ", client.Pincodes)} deleted");
                client.Pincodes.Clear();
                return Results.Ok();
            }));
            app.MapDelete("/clients/{id}/subscribers", (string id) => WithClient(id, client =>
            {
                Console.WriteLine($"client {id}: {client.Subscribers.Count} subscribers revoked");
                client.Subscribers.Clear();
                return Results.Ok();
            }));
            app.MapPost("/clients/{id}/transfergroups", (string id, GroupIn body) => WithClient(id, client =>
            {
                if (body.Transfers == null || body.Transfers.Count == 0 || body.Transfers.Any(t => t.Uuid == null || string.IsNullOrEmpty(t.Description)))
                {
                    Console.WriteLine($"client {id}: transfer group refused");
                    return Results.BadRequest("a group needs transfers, each with a uuid and a description");
                }
                foreach (var transfer in body.Transfers)
                {
                    client.Transfers[transfer.Uuid!.Value] = new List<Update>();
                }
                Console.WriteLine($"client {id}: transfer group created: {string.Join(", ", body.Transfers.Select(t => $"{t.Uuid} {t.Description} {t.State}"))}");
                return Results.Ok();
            }));
            app.MapPut("/clients/{id}/transfers/{uuid}", (string id, Guid uuid, UpdateIn body) => WithClient(id, client =>
            {
                if (!client.Transfers.TryGetValue(uuid, out var updates))
                {
                    Console.WriteLine($"client {id}: update of unknown transfer {uuid}");
                    return Results.NotFound();
                }
                updates.Add(new Update(body.SequenceIndex, body.State, body.UploadSize, DateTime.UtcNow));
                Console.WriteLine($"client {id}: transfer {uuid} update {body.SequenceIndex}: {body.State}, {body.UploadSize} bytes");
                return Results.Ok();
            }));
            app.MapDelete("/clients/{id}/transfers", (string id) => WithClient(id, client =>
            {
                Console.WriteLine($"client {id}: {client.Transfers.Count} transfers deleted");
                client.Transfers.Clear();
                return Results.Ok();
            }));
            // The subscriber's side: a pincode makes its issuer gain a subscriber.
            app.MapPost("/subscribers", (SubscribeIn body) =>
            {
                lock (store)
                {
                    var client = store.Clients.Values.FirstOrDefault(c => body.Pincode != null && c.Pincodes.Contains(body.Pincode));
                    if (client == null)
                    {
                        Console.WriteLine($"unknown pincode {body.Pincode}");
                        return Results.NotFound();
                    }
                    client.Subscribers.Add(Guid.NewGuid().ToString("N"));
                    Console.WriteLine($"client {client.Id}: subscriber added with pincode {body.Pincode}");
                    return Results.Ok();
                }
            });
            return app;
        }
    }
}
