// Stand-in for the WAMP router the services connect to: one realm, WAMP-CRA against the id and
// secret it is started with, publish/subscribe over WebSocket (wamp.2.json) on 127.0.0.1.
//
//   dotnet run --project stubs/WampRouter -- --realm REALM --authid ID --secret SECRET [--salt SALT] [--port PORT]
//
// Prints "listening http://127.0.0.1:PORT" as its first line (port 0, the default, picks a free one),
// then one JSON line per routed publication: {"topic":..,"args":[..],"kwargs":{..}}.
// Clients connect to ws://127.0.0.1:PORT/ (any path). POST /publish {"topic":..,"args":[..],"kwargs":{..}}
// publishes as an outside client would, to every subscriber of the topic.
// With --salt the challenge carries salt, iterations 1000 and keylen 32, and the signature is checked
// against the PBKDF2-HMAC-SHA256 key derived from the secret (base64 text used as the HMAC key).
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

var options = new Dictionary<string, string>();
for (int i = 0; i + 1 < args.Length; i += 2)
{
    options[args[i]] = args[i + 1];
}

if (args.Length % 2 != 0 || !options.ContainsKey("--realm") || !options.ContainsKey("--authid") || !options.ContainsKey("--secret"))
{
    Console.Error.WriteLine("usage: WampRouter --realm REALM --authid ID --secret SECRET [--salt SALT] [--port PORT]");
    return 2;
}

var router = new Router(options["--realm"], options["--authid"], options["--secret"], options.GetValueOrDefault("--salt"));

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls($"http://127.0.0.1:{options.GetValueOrDefault("--port", "0")}");
var app = builder.Build();
app.UseWebSockets();

app.MapPost("/publish", async (HttpRequest request) =>
{
    var body = (await JsonNode.ParseAsync(request.Body))!.AsObject();
    long publicationId = await router.Publish(body["topic"]!.GetValue<string>(), body["args"] as JsonArray, body["kwargs"] as JsonObject, null);
    return Results.Ok(new { publicationId });
});

app.Map("/{**path}", async (HttpContext context) =>
{
    if (!context.WebSockets.IsWebSocketRequest || !context.WebSockets.WebSocketRequestedProtocols.Contains(Router.SubProtocol))
    {
        context.Response.StatusCode = StatusCodes.Status400BadRequest;
        return;
    }

    using WebSocket socket = await context.WebSockets.AcceptWebSocketAsync(Router.SubProtocol);
    await router.Serve(socket);
});

await app.StartAsync();
Console.WriteLine($"listening {app.Urls.First()}");
Console.Out.Flush();
await app.WaitForShutdownAsync();
return 0;

sealed class Router(string realm, string authId, string secret, string? salt)
{
    public const string SubProtocol = "wamp.2.json";
    const int Iterations = 1000, KeyLength = 32;

    readonly object gate = new();
    // topic -> subscribing session -> that session's subscription id
    readonly Dictionary<string, Dictionary<Session, long>> topics = new();
    /// <summary>
    /// Session, subscription and publication ids all come from this one counter, counting up from
    /// 1, whereas the WAMP spec draws session and publication ids at random from 1 to 2^53.
    /// </summary>
    long lastId;

    public async Task Serve(WebSocket socket)
    {
        var session = new Session(socket, Interlocked.Increment(ref lastId));
        string? challenge = null;
        bool welcomed = false;
        try
        {
            string? text;
            while ((text = await session.Receive()) != null)
            {
                JsonArray message = JsonNode.Parse(text)!.AsArray();
                int code = message[0]!.GetValue<int>();
                if (!welcomed)
                {
                    if (code == Code.Hello)
                    {
                        var details = message[2] as JsonObject;
                        var methods = details?["authmethods"] as JsonArray;
                        if (message[1]?.GetValue<string>() != realm)
                        {
                            await session.Send(new JsonArray(Code.Abort, new JsonObject { ["message"] = "no such realm" }, "wamp.error.no_such_realm"));
                            return;
                        }

                        if (details?["authid"]?.GetValue<string>() != authId || methods == null || !methods.Any(method => method?.GetValue<string>() == "wampcra"))
                        {
                            await session.Send(new JsonArray(Code.Abort, new JsonObject { ["message"] = "unknown authid or no wampcra" }, "wamp.error.not_authorized"));
                            return;
                        }

                        challenge = new JsonObject
                        {
                            ["authid"] = authId,
                            ["authrole"] = "user",
                            ["authmethod"] = "wampcra",
                            ["authprovider"] = "static",
                            ["nonce"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)),
                            ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                            ["session"] = session.Id
                        }.ToJsonString();
                        var extra = new JsonObject { ["challenge"] = challenge };
                        if (!string.IsNullOrEmpty(salt))
                        {
                            extra["salt"] = salt;
                            extra["iterations"] = Iterations;
                            extra["keylen"] = KeyLength;
                        }

                        await session.Send(new JsonArray(Code.Challenge, "wampcra", extra));
                    }
                    else if (code == Code.Authenticate && challenge != null && message[1]?.GetValue<string>() == Sign(challenge))
                    {
                        welcomed = true;
                        await session.Send(new JsonArray(Code.Welcome, session.Id, new JsonObject
                        {
                            ["authid"] = authId,
                            ["authrole"] = "user",
                            ["authmethod"] = "wampcra",
                            ["roles"] = new JsonObject { ["broker"] = new JsonObject() }
                        }));
                    }
                    else
                    {
                        await session.Send(new JsonArray(Code.Abort, new JsonObject { ["message"] = "authentication failed" }, "wamp.error.not_authorized"));
                        return;
                    }

                    continue;
                }

                switch (code)
                {
                    case Code.Subscribe:
                        await session.Send(new JsonArray(Code.Subscribed, message[1]!.DeepClone(), AddSubscription(session, message[3]!.GetValue<string>())));
                        break;
                    case Code.Unsubscribe:
                        await session.Send(RemoveSubscription(session, message[2]!.GetValue<long>())
                            ? new JsonArray(Code.Unsubscribed, message[1]!.DeepClone())
                            : new JsonArray(Code.Error, Code.Unsubscribe, message[1]!.DeepClone(), new JsonObject(), "wamp.error.no_such_subscription"));
                        break;
                    case Code.Publish:
                        var publishOptions = message[2] as JsonObject;
                        // By default the publisher does not get its own event (exclude_me).
                        bool excludeMe = publishOptions?["exclude_me"]?.GetValue<bool>() ?? true;
                        long publicationId = await Publish(message[3]!.GetValue<string>(), message.Count > 4 ? message[4] as JsonArray : null,
                            message.Count > 5 ? message[5] as JsonObject : null, excludeMe ? session : null);
                        if (publishOptions?["acknowledge"]?.GetValue<bool>() == true)
                        {
                            await session.Send(new JsonArray(Code.Published, message[1]!.DeepClone(), publicationId));
                        }

                        break;
                    case Code.Goodbye:
                        await session.Send(new JsonArray(Code.Goodbye, new JsonObject(), "wamp.close.goodbye_and_out"));
                        return;
                }
            }
        }
        catch (Exception ex) when (ex is WebSocketException or System.Text.Json.JsonException or InvalidOperationException)
        {
            // A broken connection or a malformed message ends the session.
        }
        finally
        {
            lock (gate)
            {
                foreach (var subscribers in topics.Values)
                {
                    subscribers.Remove(session);
                }
            }

            await session.Close();
        }
    }

    public async Task<long> Publish(string topic, JsonArray? arguments, JsonObject? keywords, Session? excluded)
    {
        long publicationId = Interlocked.Increment(ref lastId);
        KeyValuePair<Session, long>[] targets;
        lock (gate)
        {
            targets = topics.TryGetValue(topic, out var subscribers) ? subscribers.Where(pair => pair.Key != excluded).ToArray() : [];
            Console.WriteLine(new JsonObject
            {
                ["topic"] = topic,
                ["args"] = arguments?.DeepClone() ?? new JsonArray(),
                ["kwargs"] = keywords?.DeepClone() ?? new JsonObject()
            }.ToJsonString());
            Console.Out.Flush();
        }

        foreach (var (subscriber, subscriptionId) in targets)
        {
            var message = new JsonArray(Code.Event, subscriptionId, publicationId, new JsonObject());
            if (arguments != null || keywords != null)
            {
                message.Add(arguments?.DeepClone() ?? new JsonArray());
            }

            if (keywords != null)
            {
                message.Add(keywords.DeepClone());
            }

            try
            {
                await subscriber.Send(message);
            }
            catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or InvalidOperationException)
            {
                // That subscriber's connection is gone; its own loop cleans up.
            }
        }

        return publicationId;
    }

    long AddSubscription(Session session, string topic)
    {
        lock (gate)
        {
            if (!topics.TryGetValue(topic, out var subscribers))
            {
                topics[topic] = subscribers = new Dictionary<Session, long>();
            }

            if (!subscribers.TryGetValue(session, out long subscriptionId))
            {
                subscribers[session] = subscriptionId = Interlocked.Increment(ref lastId);
            }

            return subscriptionId;
        }
    }

    bool RemoveSubscription(Session session, long subscriptionId)
    {
        lock (gate)
        {
            foreach (var subscribers in topics.Values)
            {
                if (subscribers.TryGetValue(session, out long id) && id == subscriptionId)
                {
                    return subscribers.Remove(session);
                }
            }

            return false;
        }
    }

    string Sign(string challenge)
    {
        string key = string.IsNullOrEmpty(salt)
            ? secret
            : Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(salt), Iterations, HashAlgorithmName.SHA256, KeyLength));
        return Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(challenge)));
    }
}

static class Code
{
    public const int Hello = 1, Welcome = 2, Abort = 3, Challenge = 4, Authenticate = 5, Goodbye = 6, Error = 8,
        Publish = 16, Published = 17, Subscribe = 32, Subscribed = 33, Unsubscribe = 34, Unsubscribed = 35, Event = 36;
}

sealed class Session(WebSocket socket, long id)
{
    readonly SemaphoreSlim sendLock = new(1, 1);

    public long Id { get; } = id;

    public async Task Send(JsonArray message)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(message.ToJsonString());
        await sendLock.WaitAsync();
        try
        {
            await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
        }
        finally
        {
            sendLock.Release();
        }
    }

    public async Task<string?> Receive()
    {
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        while (true)
        {
            WebSocketReceiveResult result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return null;
            }

            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage)
            {
                return Encoding.UTF8.GetString(message.ToArray());
            }
        }
    }

    public async Task Close()
    {
        await sendLock.WaitAsync();
        try
        {
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            }
        }
        catch (WebSocketException)
        {
            // Already broken.
        }
        finally
        {
            sendLock.Release();
        }
    }
}
