// Stand-in for the cloud timing service that TimeNetConnector talks to: the REST API under /melrilor/api
// (with the deployment paths /deploy, /digitaltwin/..., /devices/{id}) and STOMP over a websocket at
// /devices/websocket. It is not the real service. It keeps its state in memory, loaded at start from
// data.json (or the file given with --data), answers in the library's envelope {"status": ..., "data": [...]}
// and pushes every change on the topics the library's handlers subscribe. Paths under /stub/ stand in for a
// timing device and the race office: post a device trigger, cancel or remove a run, remove a section time,
// reset a heat, end every websocket, drop every session.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace TimingServer
{
    public class Program
    {
        public static void Main(string[] args)
        {
            StubServer.Create(args).Run();
        }
    }

    public static class StubServer
    {
        private const string _SESSION_COOKIE = "SESSION";
        private const int _OK = 0;
        private const int _ERROR = -1;
        private const int _INVALID_CREDENTIALS = -1000;
        private const int _NOT_LOGGED_IN = -1007;
        private const int _DEVICE_NOT_FOUND = -2000;
        private const int _EVENT_NOT_FOUND = -3000;
        private const int _DUPLICATED_START_NUMBER = -3010;
        private const int _HEAT_DOES_NOT_EXIST = -3011;
        private const int _INSUFFICIENT_TIMING_POINTS = -3020;
        private const int _COMPETITOR_UPDATE_FAILED = -6000;
        private const int _COMPETITOR_DELETION_FAILED = -6001;
        private const string _NOT_CANCELLED = "UNDEFINED";

        public static WebApplication Create(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            WebApplication app = builder.Build();
            string dataFile = builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data.json");
            new Service(JsonNode.Parse(File.ReadAllText(dataFile)).AsObject(), app).Map();
            return app;
        }

        // the address the server listens on, once started (for --urls http://127.0.0.1:0)
        public static string Address(WebApplication app)
        {
            return app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
        }

        private class Service
        {
            private readonly JsonObject _data;
            private readonly WebApplication _app;
            private readonly object _lock = new object();
            private readonly StompBroker _broker = new StompBroker();
            // session token -> user id
            private readonly ConcurrentDictionary<string, string> _sessions = new ConcurrentDictionary<string, string>();

            public Service(JsonObject data, WebApplication app)
            {
                _data = data;
                _app = app;
            }

            public void Map()
            {
                _broker.RepliesOnSubscribe = RepliesOnSubscribe;
                Timer serverTime = new Timer(_ => _broker.Publish("/topic/servertime", Envelope("ServerTimeDto", "ENTITY_UPDATE", ServerTime())), null, 1000, 1000);
                _app.Lifetime.ApplicationStopping.Register(() => serverTime.Dispose());

                _app.UseWebSockets();
                _app.Use(async (context, next) =>
                {
                    string path = context.Request.Path.Value ?? "";
                    bool open = path == "/melrilor/api/user/login" || path.StartsWith("/stub/") || path == "/devices/websocket";
                    if (!open && !_sessions.ContainsKey(context.Request.Cookies[_SESSION_COOKIE] ?? ""))
                    {
                        await Answer(_NOT_LOGGED_IN).ExecuteAsync(context);
                        return;
                    }
                    await next();
                });
                _app.Map("/devices/websocket", async context =>
                {
                    if (!context.WebSockets.IsWebSocketRequest)
                    {
                        context.Response.StatusCode = 400;
                        return;
                    }
                    await _broker.Run(await context.WebSockets.AcceptWebSocketAsync());
                });

                MapUsers();
                MapEvents();
                MapCompetitors();
                MapRuns();
                MapDevices();
                MapDeployment();
                MapStubPaths();
            }

            private void MapUsers()
            {
                _app.MapPost("/melrilor/api/user/login", async (HttpContext context) =>
                {
                    JsonNode login = await JsonNode.ParseAsync(context.Request.Body);
                    lock (_lock)
                    {
                        JsonNode user = Array("users").FirstOrDefault(u => Text(u, "email") == Text(login, "username") && Text(u, "password") == Text(login, "password"));
                        if (user == null)
                        {
                            return Answer(_INVALID_CREDENTIALS);
                        }
                        string token = Guid.NewGuid().ToString("N");
                        _sessions[token] = Text(user, "id");
                        context.Response.Cookies.Append(_SESSION_COOKIE, token);
                        return Answer(_OK, PublicUser(user));
                    }
                });
                _app.MapGet("/melrilor/api/user/current", (HttpContext context) =>
                {
                    lock (_lock)
                    {
                        return Answer(_OK, PublicUser(Find("users", _sessions[context.Request.Cookies[_SESSION_COOKIE]])));
                    }
                });
                _app.MapGet("/melrilor/api/users/{id}/timingpoints", (string id) =>
                {
                    lock (_lock)
                    {
                        JsonNode user = Find("users", id);
                        return user == null ? Answer(_ERROR) : Answer(_OK, user["timingPoints"].GetValue<int>());
                    }
                });
                _app.MapGet("/melrilor/api/nations/all", () =>
                {
                    lock (_lock)
                    {
                        return Answer(_OK, Array("nations").ToArray());
                    }
                });
                _app.MapGet("/melrilor/api/time/now", () => Answer(_OK, ServerTime()));
            }

            private void MapEvents()
            {
                _app.MapGet("/melrilor/api/user/{id}/events", (string id, int? limit, int? offset, long? maxEnd, string search) =>
                    EventPage(e => Text(e, "ownerId") == id, limit, offset, maxEnd, search));
                _app.MapGet("/melrilor/api/events", (int? limit, int? offset, long? maxEnd, string search) =>
                    EventPage(e => true, limit, offset, maxEnd, search));
                _app.MapGet("/melrilor/api/events/{id}/detail", (string id) =>
                {
                    lock (_lock)
                    {
                        JsonNode sportEvent = Find("events", id);
                        return sportEvent == null ? Answer(_EVENT_NOT_FOUND) : Answer(_OK, sportEvent);
                    }
                });
            }

            private IResult EventPage(Func<JsonNode, bool> filter, int? limit, int? offset, long? maxEnd, string search)
            {
                lock (_lock)
                {
                    IEnumerable<JsonNode> events = Array("events").Where(filter)
                        .Where(e => maxEnd.GetValueOrDefault() <= 0 || e["end"].GetValue<long>() <= maxEnd)
                        .Where(e => string.IsNullOrEmpty(search) || Text(e, "name").Contains(search, StringComparison.OrdinalIgnoreCase))
                        .OrderByDescending(e => e["start"].GetValue<long>())
                        .Skip(offset.GetValueOrDefault())
                        .Take(limit.GetValueOrDefault(int.MaxValue))
                        .Select(e => (JsonNode)new JsonObject
                        {
                            ["id"] = Text(e, "id"),
                            ["name"] = Text(e, "name"),
                            ["state"] = Text(e, "state"),
                            ["ownerId"] = Text(e, "ownerId"),
                            ["start"] = e["start"].GetValue<long>(),
                            ["end"] = e["end"].GetValue<long>()
                        });
                    return Answer(_OK, events.ToArray());
                }
            }

            private void MapCompetitors()
            {
                _app.MapPost("/melrilor/api/events/{eventId}/competitors/{competitorId}", async (HttpContext context, string eventId, string competitorId) =>
                {
                    JsonNode update = await JsonNode.ParseAsync(context.Request.Body);
                    lock (_lock)
                    {
                        JsonNode sportEvent = Find("events", eventId);
                        JsonNode competitor = sportEvent == null ? null : Find(sportEvent["competitors"].AsArray(), competitorId);
                        if (competitor == null)
                        {
                            return Answer(sportEvent == null ? _EVENT_NOT_FOUND : _COMPETITOR_UPDATE_FAILED);
                        }
                        int? startNumber = update["startNumber"]?.GetValue<int>();
                        if (StartNumberInUse(sportEvent, startNumber, competitorId))
                        {
                            return Answer(_DUPLICATED_START_NUMBER);
                        }
                        if (startNumber != null)
                        {
                            competitor["startNumber"] = startNumber;
                        }
                        if (update["userData"] != null)
                        {
                            competitor["userData"] = update["userData"].DeepClone();
                        }
                        PublishCompetitors(sportEvent, "ENTITY_UPDATE", competitor);
                        return Answer(_OK, competitor);
                    }
                });
                _app.MapPost("/melrilor/api/events/{eventId}/competitors", async (HttpContext context, string eventId) =>
                {
                    JsonArray creations = (await JsonNode.ParseAsync(context.Request.Body)).AsArray();
                    lock (_lock)
                    {
                        JsonNode sportEvent = Find("events", eventId);
                        if (sportEvent == null)
                        {
                            return Answer(_EVENT_NOT_FOUND);
                        }
                        List<int?> startNumbers = creations.Select(c => c["startNumber"]?.GetValue<int>()).Where(n => n.GetValueOrDefault() != 0).ToList();
                        if (startNumbers.Distinct().Count() != startNumbers.Count || startNumbers.Any(n => StartNumberInUse(sportEvent, n, null)))
                        {
                            return Answer(_DUPLICATED_START_NUMBER);
                        }
                        JsonNode[] created = creations.Select(c => (JsonNode)new JsonObject
                        {
                            ["id"] = Guid.NewGuid().ToString(),
                            ["startNumber"] = c["startNumber"]?.GetValue<int>(),
                            ["userData"] = c["userData"]?.DeepClone() ?? new JsonObject()
                        }).ToArray();
                        foreach (JsonNode competitor in created)
                        {
                            sportEvent["competitors"].AsArray().Add(competitor);
                        }
                        PublishCompetitors(sportEvent, "BULK_ADD", created);
                        return Answer(_OK, created);
                    }
                });
                _app.MapDelete("/melrilor/api/events/{eventId}/competitors/{competitorId}", (string eventId, string competitorId) =>
                    RemoveCompetitors(eventId, new List<string> { competitorId }, "ENTITY_DELETE"));
                _app.MapDelete("/melrilor/api/events/{eventId}/competitors", async (HttpContext context, string eventId) =>
                {
                    JsonArray ids = (await JsonNode.ParseAsync(context.Request.Body)).AsArray();
                    return RemoveCompetitors(eventId, ids.Select(i => i.GetValue<string>()).ToList(), "BULK_DELETE");
                });
            }

            private bool StartNumberInUse(JsonNode sportEvent, int? startNumber, string exceptId)
            {
                return startNumber.GetValueOrDefault() != 0 && sportEvent["competitors"].AsArray()
                    .Any(c => Text(c, "id") != exceptId && c["startNumber"]?.GetValue<int>() == startNumber);
            }

            private IResult RemoveCompetitors(string eventId, List<string> ids, string notificationType)
            {
                lock (_lock)
                {
                    JsonNode sportEvent = Find("events", eventId);
                    if (sportEvent == null)
                    {
                        return Answer(_EVENT_NOT_FOUND);
                    }
                    JsonArray competitors = sportEvent["competitors"].AsArray();
                    List<JsonNode> removed = competitors.Where(c => ids.Contains(Text(c, "id"))).ToList();
                    bool started = sportEvent["heats"].AsArray().Any(h => Entries(h).Any(r => ids.Contains(Text(r, "competitorId"))));
                    if (started || removed.Count == 0)
                    {
                        return Answer(_COMPETITOR_DELETION_FAILED);
                    }
                    foreach (JsonNode competitor in removed)
                    {
                        competitors.Remove(competitor);
                    }
                    PublishCompetitors(sportEvent, notificationType, removed.ToArray());
                    return Answer(_OK, removed.Select(c => (JsonNode)Text(c, "id")).ToArray());
                }
            }

            private void PublishCompetitors(JsonNode sportEvent, string notificationType, params JsonNode[] competitors)
            {
                string topic = EventTopic(Text(sportEvent, "id"));
                _broker.Publish(topic, Envelope("CompetitorDto", notificationType, competitors));
                _broker.Publish(topic, Envelope("SportEventDetailDto", "ENTITY_UPDATE", sportEvent));
            }

            private void MapRuns()
            {
                _app.MapPost("/melrilor/api/user/{userId}/events/{eventId}/heat/{heatId}/runtimes", async (HttpContext context, string eventId, string heatId) =>
                {
                    JsonArray runtimes = (await JsonNode.ParseAsync(context.Request.Body)).AsArray();
                    lock (_lock)
                    {
                        List<JsonNode> runs = new List<JsonNode>();
                        foreach (JsonNode competitorRuntimes in runtimes)
                        {
                            int status = SetRuntimes(eventId, heatId, Text(competitorRuntimes, "competitorId"), false, competitorRuntimes["triggers"].AsArray(), out JsonNode run);
                            if (status != _OK)
                            {
                                return Answer(status);
                            }
                            runs.Add(run);
                        }
                        return Answer(_OK, new JsonArray(runs.Select(r => r.DeepClone()).ToArray()));
                    }
                });
                _app.MapPost("/melrilor/api/user/{userId}/events/{eventId}/heat/{heatId}/competitor/{competitorId}/runtimes",
                    async (HttpContext context, string eventId, string heatId, string competitorId, bool? resetRunStatus) =>
                {
                    JsonArray triggers = (await JsonNode.ParseAsync(context.Request.Body)).AsArray();
                    lock (_lock)
                    {
                        int status = SetRuntimes(eventId, heatId, competitorId, resetRunStatus.GetValueOrDefault(), triggers, out JsonNode run);
                        return status == _OK ? Answer(_OK, run) : Answer(status);
                    }
                });
            }

            // adds or changes the run of a competitor in a heat; a new run uses one timing point of the event's owner
            private int SetRuntimes(string eventId, string heatId, string competitorId, bool reset, JsonArray triggers, out JsonNode run)
            {
                run = null;
                JsonNode sportEvent = Find("events", eventId);
                JsonNode heat = sportEvent == null ? null : Find(sportEvent["heats"].AsArray(), heatId);
                if (heat == null)
                {
                    return sportEvent == null ? _EVENT_NOT_FOUND : _HEAT_DOES_NOT_EXIST;
                }
                if (Find(sportEvent["competitors"].AsArray(), competitorId) == null)
                {
                    return _COMPETITOR_UPDATE_FAILED;
                }
                run = Entries(heat).FirstOrDefault(r => Text(r, "competitorId") == competitorId);
                bool added = run == null;
                if (added)
                {
                    JsonNode owner = Find("users", Text(sportEvent, "ownerId"));
                    int balance = owner["timingPoints"].GetValue<int>();
                    if (balance <= 0)
                    {
                        return _INSUFFICIENT_TIMING_POINTS;
                    }
                    owner["timingPoints"] = balance - 1;
                    _broker.Publish("/topic/user/" + Text(owner, "id") + "/timingpoints/balance",
                        Envelope("TimingPointBalanceDto", "ENTITY_UPDATE", new JsonObject { ["userId"] = Text(owner, "id"), ["balance"] = balance - 1 }));
                    run = new JsonObject
                    {
                        ["runId"] = Guid.NewGuid().ToString(),
                        ["competitorId"] = competitorId,
                        ["data"] = new JsonObject { ["cancellation"] = _NOT_CANCELLED, ["sections"] = new JsonObject() }
                    };
                    heat["heatCycle"]["entries"].AsArray().Add(run);
                }
                if (reset)
                {
                    run["data"] = new JsonObject { ["cancellation"] = _NOT_CANCELLED, ["sections"] = new JsonObject() };
                }
                JsonObject sections = run["data"]["sections"].AsObject();
                foreach (JsonNode trigger in triggers)
                {
                    sections[Text(trigger, "section")] = new JsonObject
                    {
                        ["timestamp_100ns"] = trigger["timestamp_100ns"].GetValue<long>(),
                        ["timeOffset_m"] = trigger["timeOffset_m"].GetValue<int>()
                    };
                }
                run["state"] = sections.ContainsKey("FINISH") ? "FINISHED" : "RUNNING";
                run = PublishRun(sportEvent, heat, run, added ? "ENTITY_ADD" : "ENTITY_UPDATE");
                return _OK;
            }

            // pushes the heat run, the heat's ranking recomputed from its finished, not cancelled runs and the event's ranking
            private JsonNode PublishRun(JsonNode sportEvent, JsonNode heat, JsonNode run, string notificationType)
            {
                JsonNode heatRun = run.DeepClone();
                heatRun["heatId"] = Text(heat, "id");
                int rank = 0;
                JsonArray entries = new JsonArray(FinishedRuns(heat)
                    .Select(r => new { Run = r, RunTime = RunTime(sportEvent, r) })
                    .OrderBy(r => r.RunTime)
                    .Select(r => (JsonNode)new JsonObject
                    {
                        ["competitorId"] = Text(r.Run, "competitorId"),
                        ["rank"] = ++rank,
                        ["runTime"] = r.RunTime,
                        ["state"] = Text(r.Run, "state")
                    }).ToArray());
                heat["ranking"] = new JsonObject { ["entries"] = entries };

                string topic = EventTopic(Text(sportEvent, "id"));
                _broker.Publish(topic, Envelope("HeatRunDto", notificationType, heatRun));
                _broker.Publish(topic, Envelope("HeatRankingDto", "ENTITY_UPDATE", new JsonObject { ["heatId"] = Text(heat, "id"), ["entries"] = entries.DeepClone() }));
                _broker.Publish(topic, Envelope("EventRankingDto", "ENTITY_UPDATE", EventRanking(sportEvent)));
                return heatRun;
            }

            // each competitor's total run time over the event's heats, ranked ascending
            private static JsonNode EventRanking(JsonNode sportEvent)
            {
                int rank = 0;
                sportEvent["overallRanking"] = new JsonObject
                {
                    ["eventId"] = Text(sportEvent, "id"),
                    ["entries"] = new JsonArray(sportEvent["heats"].AsArray()
                        .SelectMany(FinishedRuns)
                        .GroupBy(r => Text(r, "competitorId"))
                        .Select(g => new { CompetitorId = g.Key, RunTime = g.Sum(r => RunTime(sportEvent, r)) })
                        .OrderBy(c => c.RunTime)
                        .Select(c => (JsonNode)new JsonObject
                        {
                            ["competitorId"] = c.CompetitorId,
                            ["rank"] = ++rank,
                            ["runTime"] = c.RunTime,
                            ["state"] = "FINISHED"
                        }).ToArray())
                };
                return sportEvent["overallRanking"];
            }

            private static IEnumerable<JsonNode> FinishedRuns(JsonNode heat)
            {
                return Entries(heat).Where(r => r["data"]["sections"]["START"] != null && r["data"]["sections"]["FINISH"] != null
                    && Text(r["data"], "cancellation") == _NOT_CANCELLED);
            }

            // a finished run's time from START to FINISH in 100 ns, processed by the event's precision (decimal places) and rounding
            private static long RunTime(JsonNode sportEvent, JsonNode run)
            {
                JsonNode sections = run["data"]["sections"];
                long runTime = sections["FINISH"]["timestamp_100ns"].GetValue<long>() - sections["START"]["timestamp_100ns"].GetValue<long>();
                long factor = (long)Math.Pow(10, 7 - sportEvent["setup"]["precision"].GetValue<int>());
                switch (Text(sportEvent["setup"], "rounding"))
                {
                    case "ROUND":
                        runTime += factor / 2;
                        break;
                    case "ROUND_UP":
                        runTime += factor - 1;
                        break;
                }
                return runTime - runTime % factor;
            }

            private void MapDevices()
            {
                _app.MapGet("/melrilor/api/user/{id}/devices", (string id) =>
                {
                    lock (_lock)
                    {
                        return Answer(_OK, Array("devices").Where(d => Text(d, "ownerId") == id)
                            .Select(d => (JsonNode)new JsonObject { ["id"] = Text(d, "id"), ["idName"] = Text(d, "idName") }).ToArray());
                    }
                });
                _app.MapGet("/melrilor/api/devices/{id}/detail", (string id) => DeviceDetail(id, false));
                _app.MapPost("/melrilor/api/devices/{id}/systemstatus/fetch", (string id) => DeviceDetail(id, true));
                _app.MapGet("/melrilor/api/devices/{id}/channel/{channelId}/trigger", (string id, int channelId, int? limit, int? offset, long? timestampFrom_ms, long? timestampTo_ms) =>
                {
                    lock (_lock)
                    {
                        return Answer(_OK, Array("triggers")
                            .Where(t => Text(t, "deviceId") == id && Text(t, "timingChannel") == "C" + channelId)
                            .Where(t => t["timestamp"].GetValue<long>() / 10000 >= timestampFrom_ms.GetValueOrDefault(long.MinValue))
                            .Where(t => t["timestamp"].GetValue<long>() / 10000 <= timestampTo_ms.GetValueOrDefault(long.MaxValue))
                            .OrderBy(t => t["timestamp"].GetValue<long>())
                            .Skip(offset.GetValueOrDefault())
                            .Take(limit.GetValueOrDefault(int.MaxValue))
                            .ToArray());
                    }
                });
            }

            // a fetch stamps every component of the system state with the time it was read
            private IResult DeviceDetail(string id, bool fetch)
            {
                lock (_lock)
                {
                    JsonNode device = Find("devices", id);
                    if (device == null)
                    {
                        return Answer(_DEVICE_NOT_FOUND);
                    }
                    if (fetch)
                    {
                        foreach (KeyValuePair<string, JsonNode> component in device["deviceComponents"].AsObject())
                        {
                            component.Value["lastUpdated"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        }
                    }
                    return Answer(_OK, new JsonObject { ["id"] = id, ["deviceComponents"] = device["deviceComponents"].DeepClone() });
                }
            }

            private void MapDeployment()
            {
                // deploying a device couples it to the digital twin of its SIM card
                _app.MapPut("/deploy", async (HttpContext context) =>
                {
                    JsonNode deployment = await JsonNode.ParseAsync(context.Request.Body);
                    lock (_lock)
                    {
                        JsonNode twin = Array("digitalTwins").FirstOrDefault(t => Iccid(t) == Text(deployment, "iccid"));
                        if (twin == null)
                        {
                            return Answer(_ERROR);
                        }
                        JsonNode device = Find("deployments", Text(deployment, "id"));
                        if (device == null)
                        {
                            device = new JsonObject { ["id"] = Text(deployment, "id") };
                            _data["deployments"].AsArray().Add(device);
                        }
                        device["digitalTwinId"] = Text(twin, "id");
                        device["type"] = Text(deployment, "type");
                        device["timingPoints"] = deployment["timingPoints"].GetValue<int>();
                        twin["state"] = "COUPLED";
                        twin["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                        return Answer(_OK);
                    }
                });
                _app.MapGet("/digitaltwin/assembly/umts/{iccid}", (string iccid) =>
                {
                    lock (_lock)
                    {
                        return Answer(_OK, Array("digitalTwins").Where(t => Iccid(t) == iccid).ToArray());
                    }
                });
                _app.MapGet("/digitaltwin/{id}", (string id) =>
                {
                    lock (_lock)
                    {
                        JsonNode twin = Find("digitalTwins", id);
                        return twin == null ? Answer(_ERROR) : Answer(_OK, twin);
                    }
                });
                _app.MapGet("/devices/{id}", (string id) =>
                {
                    lock (_lock)
                    {
                        JsonNode device = Find("deployments", id);
                        return device == null ? Answer(_DEVICE_NOT_FOUND) : Answer(_OK, device);
                    }
                });
            }

            private static string Iccid(JsonNode twin)
            {
                return twin["assembly"].AsArray()
                    .Where(a => Text(a, "type") == "UMTS" && Text(a, "state") == "ACTIVE")
                    .Select(a => Text(a["configuration"], "iccid")).FirstOrDefault();
            }

            private void MapStubPaths()
            {
                // a timing device sends a trigger: stored for the device-trigger command and pushed to the device's and its owner's topics
                _app.MapPost("/stub/devices/{id}/trigger", async (HttpContext context, string id) =>
                {
                    JsonNode trigger = await JsonNode.ParseAsync(context.Request.Body);
                    lock (_lock)
                    {
                        JsonNode device = Find("devices", id);
                        if (device == null)
                        {
                            return Answer(_DEVICE_NOT_FOUND);
                        }
                        trigger["deviceId"] = id;
                        _data["triggers"].AsArray().Add(trigger.DeepClone());
                        string body = Envelope("TriggerDto", "ENTITY_ADD", trigger);
                        _broker.Publish("/topic/device/" + id + "/trigger", body);
                        _broker.Publish("/topic/user/" + Text(device, "ownerId") + "/devices/trigger", body);
                        // the stub assigns no trigger to a run: a running event that times with this channel is told so
                        string channel = Text(trigger, "timingChannel");
                        foreach (JsonNode sportEvent in Array("events").Where(e => Text(e, "state") == "LIVE" || Text(e, "state") == "ACTIVE")
                            .Where(e => e["setup"]["sections"].AsArray().Any(t => t["devices"].AsArray().Any(d => Text(d, "deviceId") == id && Text(d, "channel") == channel))))
                        {
                            _broker.Publish(EventTopic(Text(sportEvent, "id")), Envelope("EventLogMessageDto", "ENTITY_ADD", new JsonObject
                            {
                                ["type"] = "UNHANDLED_TRIGGER",
                                ["message"] = "Trigger of device " + id + " on channel " + channel + " is not assigned to a run",
                                ["timestamp"] = trigger["timestamp"]?.GetValue<long>()
                            }));
                        }
                        return Answer(_OK, trigger);
                    }
                });
                // the race office cancels a run (DSQ, DNF, DNS) or removes it
                _app.MapPost("/stub/events/{eventId}/heats/{heatId}/runs/{runId}/cancellation", (string eventId, string heatId, string runId, string reason) =>
                    ChangeRun(eventId, heatId, runId, (heat, run) =>
                    {
                        run["data"]["cancellation"] = reason;
                        return "ENTITY_UPDATE";
                    }));
                _app.MapDelete("/stub/events/{eventId}/heats/{heatId}/runs/{runId}", (string eventId, string heatId, string runId) =>
                    ChangeRun(eventId, heatId, runId, (heat, run) =>
                    {
                        heat["heatCycle"]["entries"].AsArray().Remove(run);
                        return "ENTITY_DELETE";
                    }));
                // the race office removes a section time of a run
                _app.MapDelete("/stub/events/{eventId}/heats/{heatId}/runs/{runId}/sections/{section}", (string eventId, string heatId, string runId, string section) =>
                    ChangeRun(eventId, heatId, runId, (heat, run) =>
                    {
                        JsonObject sections = run["data"]["sections"].AsObject();
                        sections.Remove(section);
                        run["state"] = sections.ContainsKey("FINISH") ? "FINISHED" : "RUNNING";
                        _broker.Publish(EventTopic(eventId), Envelope("RunDto", "ENTITY_UPDATE", new JsonObject
                        {
                            ["id"] = runId,
                            ["competitor"] = Find(Find("events", eventId)["competitors"].AsArray(), Text(run, "competitorId")).DeepClone(),
                            ["sections"] = sections.DeepClone()
                        }));
                        return "ENTITY_UPDATE";
                    }));
                // the race office resets a heat: every run of it goes
                _app.MapPost("/stub/events/{eventId}/heats/{heatId}/reset", (string eventId, string heatId) =>
                {
                    lock (_lock)
                    {
                        JsonNode sportEvent = Find("events", eventId);
                        JsonNode heat = sportEvent == null ? null : Find(sportEvent["heats"].AsArray(), heatId);
                        if (heat == null)
                        {
                            return Answer(_HEAT_DOES_NOT_EXIST);
                        }
                        heat["heatCycle"]["entries"].AsArray().Clear();
                        heat["ranking"] = new JsonObject { ["entries"] = new JsonArray() };
                        _broker.Publish(EventTopic(eventId), Envelope("HeatDto", "ENTITY_UPDATE", heat));
                        return Answer(_OK, heat);
                    }
                });
                _app.MapPost("/stub/websockets/close", () =>
                {
                    _broker.CloseAll();
                    return Answer(_OK);
                });
                _app.MapPost("/stub/sessions/clear", () =>
                {
                    _sessions.Clear();
                    return Answer(_OK);
                });
            }

            private IResult ChangeRun(string eventId, string heatId, string runId, Func<JsonNode, JsonNode, string> change)
            {
                lock (_lock)
                {
                    JsonNode sportEvent = Find("events", eventId);
                    JsonNode heat = sportEvent == null ? null : Find(sportEvent["heats"].AsArray(), heatId);
                    JsonNode run = heat == null ? null : Entries(heat).FirstOrDefault(r => Text(r, "runId") == runId);
                    if (run == null)
                    {
                        return Answer(_HEAT_DOES_NOT_EXIST);
                    }
                    return Answer(_OK, PublishRun(sportEvent, heat, run, change(heat, run)));
                }
            }

            private IEnumerable<string> RepliesOnSubscribe(string destination)
            {
                lock (_lock)
                {
                    JsonNode sportEvent = Array("events").FirstOrDefault(e => EventTopic(Text(e, "id")) == destination);
                    return sportEvent == null ? new string[0] : new[] { Envelope("SportEventDetailDto", "ENTITY_UPDATE", sportEvent) };
                }
            }

            private static string EventTopic(string eventId)
            {
                return "/topic/sportevents/" + eventId + "/update";
            }

            private static JsonNode ServerTime()
            {
                return new JsonObject
                {
                    ["timestamp"] = DateTime.UtcNow.Ticks - DateTime.UnixEpoch.Ticks,
                    ["timeOffset"] = (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).TotalMinutes
                };
            }

            private static JsonObject PublicUser(JsonNode user)
            {
                JsonObject copy = user.DeepClone().AsObject();
                copy.Remove("password");
                copy.Remove("timingPoints");
                return copy;
            }

            private static IEnumerable<JsonNode> Entries(JsonNode heat)
            {
                return heat["heatCycle"]["entries"].AsArray();
            }

            private JsonArray Array(string name)
            {
                return _data[name].AsArray();
            }

            private JsonNode Find(string name, string id)
            {
                return Find(Array(name), id);
            }

            private static JsonNode Find(JsonArray items, string id)
            {
                return items.FirstOrDefault(i => Text(i, "id") == id);
            }

            private static string Text(JsonNode node, string name)
            {
                return node?[name]?.GetValue<string>();
            }

            // the envelope of a pushed entity: one entity, or the entities of a bulk notification type
            private static string Envelope(string entityType, string notificationType, params JsonNode[] entities)
            {
                JsonObject envelope = new JsonObject { ["entityType"] = entityType, ["notificationType"] = notificationType };
                if (notificationType.StartsWith("BULK_"))
                {
                    envelope["entities"] = new JsonArray(entities.Select(e => e.DeepClone()).ToArray());
                }
                else
                {
                    envelope["entity"] = entities[0].DeepClone();
                }
                return envelope.ToJsonString();
            }

            private static IResult Answer(int status, params JsonNode[] data)
            {
                JsonObject response = new JsonObject
                {
                    ["status"] = status,
                    ["data"] = new JsonArray(data.Select(d => d?.DeepClone()).ToArray())
                };
                return Results.Text(response.ToJsonString(), "application/json");
            }
        }
    }
}
