/*
 * Integration tests that run the REST commands and websocket handlers against a stub server. Each
 * test goes through a Stub instance that exposes the API, logs in, and drives server-side changes
 * with plain HTTP requests on /stub paths. Handlers are connected and subscribed through Connect
 * or Join. Their pushes are collected in Received buffers and taken in arrival order with Next,
 * either the next one or the next one matching a condition. All timestamps are built from _NOW.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using Time.NETConnector.Api.Exceptions;
using Time.NETConnector.Api.Rest.RestCommands;
using Time.NETConnector.Api.Rest.RestCommands.Deployment;
using Time.NETConnector.Api.WS;
using Time.NETConnector.Api.WS.Args;
using Time.NETConnector.Dto;
using Xunit;

namespace Time.NETConnector.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, so these tests never run in
    /// parallel with each other.
    /// </summary>
    [Collection("stub server")]
    public class ServerTests
    {
        /// <summary>
        /// Ticks of 100 ns since the Unix epoch, taken once when the class loads. In this unit
        /// 10000000 is one second and 600000000 one minute.
        /// </summary>
        private static readonly long _NOW = DateTime.UtcNow.Ticks - new DateTime(1970, 1, 1).Ticks;

        [Fact]
        public void LogInAnswersTheUser()
        {
            using (Stub stub = new Stub())
            {
                // A successful login returns the user, and the session it opens lets
                // GetCurrentUserCommand answer with the same id.
                UserDto user = new LoginCommand("anna@example.com", "start123").Execute(stub.Api);
                Assert.Equal("u1", user.Id);
                Assert.Equal("u1", new GetCurrentUserCommand().Execute(stub.Api).Id);
            }
        }

        [Fact]
        public void BadCredentialsAndAnExpiredSessionRaiseTheirExceptions()
        {
            using (Stub stub = new Stub())
            {
                // A wrong password and a call without any login fail with different exceptions.
                Assert.Throws<BadCredentialsException>(() => new LoginCommand("anna@example.com", "wrong").Execute(stub.Api));
                Assert.Throws<SessionExpiredException>(() => new GetCurrentUserCommand().Execute(stub.Api));

                // Clearing the sessions on the stub after a login makes the next authenticated
                // command meet an expired session.
                stub.LogIn();
                stub.Send(HttpMethod.Post, "/stub/sessions/clear");
                Assert.Throws<SessionExpiredException>(() => new GetNationsCommand().Execute(stub.Api));
            }
        }

        [Fact]
        public void EventsOfAnOwnerArePagedAndTheDetailHoldsSetupHeatsAndCompetitors()
        {
            using (Stub stub = new Stub().LogIn())
            {
                // The pages show the two numbers acting as size and offset: size 2 from offset 0
                // gives two events, and offset 2 gives the remaining one.
                IList<SportEventDto> firstPage = new GetEventsByOwnerCommand("u1", 2, 0).Execute(stub.Api);
                IList<SportEventDto> secondPage = new GetEventsByOwnerCommand("u1", 2, 2).Execute(stub.Api);
                Assert.Equal(new[] { "e2", "e1" }, firstPage.Select(e => e.Id));
                Assert.Equal(new[] { "e3" }, secondPage.Select(e => e.Id));

                // The task's Result is used here. The detail bundles the setup with its sections
                // and devices, the heats, the competitors and the competitor data fields with
                // their view and validation.
                SportEventDetailDto detail = new GetEventDetailCommand("e1").ExecuteAsync(stub.Api).Result;
                Assert.Equal("LIVE", detail.State);
                Assert.Equal(Rounding.ROUND, detail.Setup.Rounding);
                Assert.Equal("FINISH", detail.Setup.Sections[2].Type);
                Assert.Equal("1002", detail.Setup.Sections[2].Devices[0].DeviceId);
                Assert.Equal(2, detail.Heats.Count);
                Assert.Equal(3, detail.Competitors.Count);
                Assert.Equal("Start Number", detail.CompetitorData.Data[0].View["label"]);
                Assert.True(detail.CompetitorData.Data[0].Validation.Required);
                // An unknown event id comes back as RestApiException.
                Assert.Throws<RestApiException>(() => new GetEventDetailCommand("none").Execute(stub.Api));
            }
        }

        [Fact]
        public void CompetitorChangesAreSavedAndPushedSingleAndBulk()
        {
            using (Stub stub = new Stub().LogIn())
            {
                Received<EntityReceivedArgs<CompetitorDto>> received = new Received<EntityReceivedArgs<CompetitorDto>>();
                GeneralHandler<CompetitorDto> handler = new GeneralHandler<CompetitorDto>("/topic/sportevents/{0}/update",
                    new Regex(@"^/topic/sportevents/[0-9A-Za-z-]*/update$"), false);
                Connect(handler, () => handler.SubscribeById("e1"));
                // Attaching the listener after Connect is enough here, because every push this
                // test waits for follows a command sent later.
                handler.EntityReceived += received.Add;

                // The update returns the saved competitor and also pushes a single ENTITY_UPDATE
                // carrying the new user data.
                CompetitorDto updated = new UpdateCompetitorCommand("e1", "c1", 11, new Dictionary<string, string> { { "firstName", "Anne" } }).Execute(stub.Api);
                Assert.Equal(11, updated.StartNumber);
                EntityReceivedArgs<CompetitorDto> update = received.Next();
                Assert.Equal(NotificationType.ENTITY_UPDATE, update.NotificationType);
                Assert.Equal("Anne", update.Entity.UserData["firstName"]);

                // Adding two competitors pushes one BULK_ADD holding both, equal by value to the
                // returned list.
                List<CompetitorDto> created = new AddCompetitorsCommand("e1", new List<CompetitorCreateDto>
                {
                    new CompetitorCreateDto { StartNumber = 20, UserData = new Dictionary<string, string> { { "firstName", "Eva" } } },
                    new CompetitorCreateDto { StartNumber = 21, UserData = new Dictionary<string, string> { { "firstName", "Finn" } } }
                }).Execute(stub.Api);
                Assert.Equal(new int?[] { 20, 21 }, created.Select(c => c.StartNumber));
                EntityReceivedArgs<CompetitorDto> added = received.Next();
                Assert.True(added.IsBulk);
                Assert.Equal(NotificationType.BULK_ADD, added.NotificationType);
                Assert.Equal(created, added.Entities);

                // Item1 reports that the removal succeeded. The push is a BULK_DELETE, and the
                // event is back to its three competitors.
                Tuple<bool, List<string>> removed = new RemoveCompetitorsCommand("e1", created.Select(c => c.Id).ToList()).Execute(stub.Api);
                Assert.True(removed.Item1);
                Assert.Equal(NotificationType.BULK_DELETE, received.Next().NotificationType);
                Assert.Equal(3, new GetEventDetailCommand("e1").Execute(stub.Api).Competitors.Count);

                // Giving c2 a start number that is already taken is rejected, with the server's
                // message passed through as the exception message.
                RestApiException duplicate = Assert.Throws<RestApiException>(() => new UpdateCompetitorCommand("e1", "c2", 3, null).Execute(stub.Api));
                Assert.Equal("Startnumber is already in use", duplicate.Message);
                handler.Close();
            }
        }

        [Fact]
        public void DevicesOfAUserAndTheComponentsOfTheirSystemState()
        {
            using (Stub stub = new Stub().LogIn())
            {
                IList<DeviceDto> devices = new GetDevicesOwnedByCommand("u1").Execute(stub.Api);
                // The devices of u1 come back in the stub's order and are compared by IdName.
                Assert.Equal(new[] { "Start gate", "Finish cell" }, devices.Select(d => d.IdName));

                DeviceDetailDto state = new GetDeviceSystemStateCommand("1001").Execute(stub.Api);
                // The system state components are keyed by name and arrive as their specific DTO
                // types, so each cast has to match its key.
                Assert.Equal(6, state.DeviceComponents.Count);
                Assert.Equal(87, ((BatteryInfoDto)state.DeviceComponents["BatteryInfo"]).BatteryPercentage);
                Assert.Equal("A1", ((MobileInfoDto)state.DeviceComponents["MobileInfo"]).OperatorName);
                Assert.Equal("2.4.1", ((DeviceInfoDto)state.DeviceComponents["DeviceInfo"]).FirmwareVersion);
                Assert.Equal("GPS", ((TimingInfoDto)state.DeviceComponents["TimingInfo"]).SyncState);
                Assert.True(state.DeviceComponents["AppSettings"].LastUpdated > 0);
            }
        }

        [Fact]
        public void ATriggerOfADeviceReachesTheDeviceAndTheUserTopic()
        {
            using (Stub stub = new Stub().LogIn())
            {
                Received<TriggerDto> device = new Received<TriggerDto>();
                Received<TriggerDto> user = new Received<TriggerDto>();
                TriggerHandler triggerHandler = new TriggerHandler(false);
                // One trigger posted for device 1001 reaches both the device's own topic and the
                // user's devices topic.
                Connect(triggerHandler, () => triggerHandler.SubscribeTopic("/topic/device/1001/trigger"));
                triggerHandler.EntityReceived += a => device.Add(a.Entity);
                DevicesTriggerHandler devicesHandler = new DevicesTriggerHandler(false, "u1");
                Connect(devicesHandler, () => devicesHandler.SubscribeTopic());
                devicesHandler.EntityReceived += a => user.Add(a.Entity);

                stub.Send(HttpMethod.Post, "/stub/devices/1001/trigger", "{\"timestamp\":" + _NOW + ",\"timingChannel\":\"C0\",\"valid\":true,\"startnumber\":{\"startNumber\":5}}");
                Assert.Equal(5, device.Next().Startnumber.StartNumber);
                // On the user topic, the trigger carries the id of the device it came from.
                Assert.Equal("1001", user.Next().DeviceId);
                triggerHandler.Close();
                devicesHandler.Close();
            }
        }

        [Fact]
        public void BalanceServerTimeAndTheEventReplyArePushed()
        {
            using (Stub stub = new Stub().LogIn())
            {
                Received<int> balance = new Received<int>();
                TimingPointBalanceHandler balanceHandler = new TimingPointBalanceHandler(false);
                Connect(balanceHandler, () => balanceHandler.SubscribeById("u1"));
                balanceHandler.EntityReceived += a => balance.Add(a.Entity.Balance);
                Received<ServerTimeDto> time = new Received<ServerTimeDto>();
                ServerTimerHandler timeHandler = new ServerTimerHandler(false);
                Connect(timeHandler, () => timeHandler.SubscribeTopic());
                timeHandler.EntityReceived += a => time.Add(a.Entity);
                Received<SportEventDetailDto> reply = new Received<SportEventDetailDto>();
                SportEventHandler eventHandler = new SportEventHandler(false);
                // This listener is attached before Connect because the reply can arrive as soon as
                // SubscribeById runs inside the connection callback.
                eventHandler.IndividualEntityReceived += a => reply.Add(a.Entity);
                // SubscribeForIndividualReplies runs first, so the reply to SubscribeById has a
                // subscription to arrive on.
                Connect(eventHandler, () => { eventHandler.SubscribeForIndividualReplies(); eventHandler.SubscribeById("e1"); });

                Assert.Equal("Club Slalom", reply.Next().Name);
                // The pushed server time must fall within one minute after _NOW.
                Assert.InRange(time.Next().Timestamp, _NOW, _NOW + 600000000L);
                // Starting a run for c1 spends one timing point. The new balance, 49, is both
                // pushed and returned by GetTimingPointsCommand.
                new ManualTriggerCompetitorUpdateCommand("u1", "e1", "e1-h1", "c1", false, new List<ManualTriggerDto> { Section("START", _NOW) }).Execute(stub.Api);
                Assert.Equal(49, balance.Next());
                Assert.Equal(49, new GetTimingPointsCommand("u1").Execute(stub.Api));
                balanceHandler.Close();
                timeHandler.Close();
                eventHandler.Close();
            }
        }

        [Fact]
        public void AfterTheSocketEndsTheHandlerReconnectsAndSubscribesAgain()
        {
            using (Stub stub = new Stub().LogIn())
            {
                Received<bool> reconnected = new Received<bool>();
                Received<TriggerDto> received = new Received<TriggerDto>();
                TriggerHandler handler = new TriggerHandler(false);
                Connect(handler, () => handler.SubscribeTopic("/topic/device/1001/trigger"));
                handler.ConnectionReconnected += () => reconnected.Add(true);
                handler.EntityReceived += a => received.Add(a.Entity);

                // Closing all websockets on the stub forces the handler to reconnect, and the test
                // waits up to 15 s for that.
                stub.Send(HttpMethod.Post, "/stub/websockets/close");
                reconnected.Next(null, 15000);
                // The 1001 topic is not subscribed again after the reconnect. Its push below shows
                // the handler renews its earlier subscriptions itself, while 1002 is added on the
                // new connection.
                handler.SubscribeTopic("/topic/device/1002/trigger");
                TakeSubscriptions();
                stub.Send(HttpMethod.Post, "/stub/devices/1001/trigger", "{\"timestamp\":" + _NOW + ",\"timingChannel\":\"C0\"}");
                stub.Send(HttpMethod.Post, "/stub/devices/1002/trigger", "{\"timestamp\":" + _NOW + ",\"timingChannel\":\"C0\"}");
                Assert.Equal("1001", received.Next().DeviceId);
                Assert.Equal("1002", received.Next().DeviceId);
                handler.Close();
            }
        }

        [Fact]
        public void HandlersConnectingAtOnceEachGetTheirNextPushOnceAlsoAfterReconnectingTogether()
        {
            using (Stub stub = new Stub().LogIn())
            {
                // Each of the five rounds uses fresh handlers and two steps, so steps run 0 to 9.
                // Start numbers, balance and trigger timestamps therefore differ at every step.
                for (int round = 0; round < 5; round++)
                {
                    ConcurrentDictionary<string, int> pushes = new ConcurrentDictionary<string, int>();
                    // Counts the pushes for each key, so a count of 2 means a duplicate delivery.
                    Action<string> push = key => pushes.AddOrUpdate(key, 1, (k, n) => n + 1);
                    Received<long> times = new Received<long>();
                    Received<bool> established = new Received<bool>();
                    Received<bool> reconnected = new Received<bool>();

                    SportEventHandler eventHandler = new SportEventHandler(false);
                    // The keys carry c1's start number, so the subscription reply and the event
                    // updates of different steps do not collide.
                    eventHandler.IndividualEntityReceived += a => push("reply " + a.Entity.Competitors.Single(c => c.Id == "c1").StartNumber);
                    eventHandler.EntityReceived += a => push("event " + a.Entity.Competitors.Single(c => c.Id == "c1").StartNumber);
                    TimingPointBalanceHandler balanceHandler = new TimingPointBalanceHandler(false);
                    balanceHandler.EntityReceived += a => push("balance " + a.Entity.Balance);
                    ServerTimerHandler timeHandler = new ServerTimerHandler(false);
                    // Server time pushes are keyed by their own timestamp and also fed to times,
                    // which each step waits on.
                    timeHandler.EntityReceived += a => { push("time " + a.Entity.Timestamp); times.Add(a.Entity.Timestamp); };
                    GeneralHandler<CompetitorDto> competitorHandler = new GeneralHandler<CompetitorDto>("/topic/sportevents/{0}/update",
                        new Regex(@"^/topic/sportevents/[0-9A-Za-z-]*/update$"), false);
                    competitorHandler.EntityReceived += a => push("competitor " + a.Entity.StartNumber);
                    DevicesTriggerHandler devicesHandler = new DevicesTriggerHandler(false, "u1");
                    devicesHandler.EntityReceived += a => push("user " + a.Entity.Timestamp);
                    TriggerHandler triggerHandler = new TriggerHandler(false);
                    triggerHandler.EntityReceived += a => push("device " + a.Entity.Timestamp);

                    // The six handlers connect at once without waiting for one another, and all
                    // six establishments are awaited only afterwards.
                    Join(eventHandler, () => { eventHandler.SubscribeForIndividualReplies(); eventHandler.SubscribeById("e1"); }, established, reconnected);
                    Join(balanceHandler, () => balanceHandler.SubscribeById("u1"), established, reconnected);
                    Join(timeHandler, () => timeHandler.SubscribeTopic(), established, reconnected);
                    Join(competitorHandler, () => competitorHandler.SubscribeById("e1"), established, reconnected);
                    Join(devicesHandler, () => devicesHandler.SubscribeTopic(), established, reconnected);
                    Join(triggerHandler, () => triggerHandler.SubscribeTopic("/topic/device/1001/trigger"), established, reconnected);
                    for (int i = 0; i < 6; i++)
                    {
                        established.Next(null, 10000);
                    }
                    // Even steps run on the first connections, odd steps after the shared
                    // reconnection.
                    PushAndAssertEachOnce(stub, pushes, times, 2 * round);

                    // Dropping every socket makes all six handlers reconnect together, and Join's
                    // callbacks subscribe each of them again.
                    stub.Send(HttpMethod.Post, "/stub/websockets/close");
                    for (int i = 0; i < 6; i++)
                    {
                        reconnected.Next(null, 15000);
                    }
                    PushAndAssertEachOnce(stub, pushes, times, 2 * round + 1);

                    // Closing every handler lets the next round start from new connections.
                    eventHandler.Close();
                    balanceHandler.Close();
                    timeHandler.Close();
                    competitorHandler.Close();
                    devicesHandler.Close();
                    triggerHandler.Close();
                }
            }
        }

        [Fact]
        public void Mt1TriggerHandlerTurnsHeatRunChangesIntoTriggers()
        {
            using (Stub stub = new Stub().LogIn())
            {
                Received<TriggerDto> triggers = new Received<TriggerDto>();
                Received<Dto.Ranking.HeatRankingDto> rankings = new Received<Dto.Ranking.HeatRankingDto>();
                Logic.Mt1TriggerHandler handler = StartTriggerHandler(stub);
                handler.TriggerReceived += (s, t) => triggers.Add(t);
                handler.HeatRankingReceived += (s, r) => rankings.Add(r);

                HeatRunDto run = RunTimes(stub, Section("START", _NOW));
                // A first START time gives a REGULAR trigger on C0, the channel of START.
                AssertTrigger(triggers.Next(), "C0", TriggerType.REGULAR, _NOW);

                // Moving the start one second later clears the trigger at its old time before
                // sending the new one.
                RunTimes(stub, Section("START", _NOW + 10000000));
                AssertTrigger(triggers.Next(), "C0", TriggerType.CLEAR, _NOW);
                AssertTrigger(triggers.Next(), "C0", TriggerType.REGULAR, _NOW + 10000000);

                RunTimes(stub, Section("FINISH", _NOW + 650056789));
                AssertTrigger(triggers.Next(), "C1", TriggerType.REGULAR, _NOW + 650056789);
                // The run time 650056789 - 10000000 = 640056789 ticks is reported as 640100000,
                // which is what ROUND at precision 2 gives in LogicTests. The condition skips
                // rankings without an entry.
                Dto.Ranking.HeatRankingDto ranking = rankings.Next(r => r.Entries.Count == 1);
                Assert.Equal(640100000, ranking.Entries[0].RunTime);

                // Cancelling with DSQ clears the START and FINISH triggers, then sends both again
                // as DSQ.
                stub.Send(HttpMethod.Post, "/stub/events/e1/heats/e1-h1/runs/" + run.RunId + "/cancellation?reason=DSQ");
                Assert.Equal(new[] { TriggerType.CLEAR, TriggerType.CLEAR, TriggerType.DSQ, TriggerType.DSQ },
                    new[] { triggers.Next(), triggers.Next(), triggers.Next(), triggers.Next() }.Select(t => TriggerDto.mapTypeString(t.Type)));

                // lifting the cancellation triggers the run again, once: a later update without cancellation changes nothing
                stub.Send(HttpMethod.Post, "/stub/events/e1/heats/e1-h1/runs/" + run.RunId + "/cancellation?reason=UNDEFINED");
                Assert.Equal(new[] { TriggerType.REGULAR, TriggerType.REGULAR }, new[] { triggers.Next(), triggers.Next() }.Select(t => TriggerDto.mapTypeString(t.Type)));
                // The second lift sends nothing; the next two triggers taken below are already the
                // deletion's clears.
                stub.Send(HttpMethod.Post, "/stub/events/e1/heats/e1-h1/runs/" + run.RunId + "/cancellation?reason=UNDEFINED");

                stub.Send(HttpMethod.Delete, "/stub/events/e1/heats/e1-h1/runs/" + run.RunId);
                // The two clears arrive in no fixed order, hence the sort. Where drops any other
                // trigger, so a REGULAR from the repeated lift would make the comparison fail.
                Assert.Equal(new[] { "C0", "C1" }, new[] { triggers.Next(), triggers.Next() }
                    .Where(t => TriggerDto.mapTypeString(t.Type) == TriggerType.CLEAR).Select(t => t.TimingChannel).OrderBy(c => c));
                handler.Close();
            }
        }

        [Fact]
        public void Mt1TriggerHandlerClearsRemovedSectionsAndResetHeatsAndPassesOnEventRankingAndLog()
        {
            using (Stub stub = new Stub().LogIn())
            {
                Received<TriggerDto> clears = new Received<TriggerDto>();
                Received<Dto.Ranking.EventRankingDto> rankings = new Received<Dto.Ranking.EventRankingDto>();
                Received<EventLogMessageDto> log = new Received<EventLogMessageDto>();
                Logic.Mt1TriggerHandler handler = StartTriggerHandler(stub);
                handler.TriggerReceived += (s, t) => { if (TriggerDto.mapTypeString(t.Type) == TriggerType.CLEAR) clears.Add(t); };
                handler.EventRankingReceived += (s, r) => rankings.Add(r);
                handler.EventLogMessageReceived += (s, m) => log.Add(m);

                // A C1 trigger of device 1001 that the handler does not turn into a section comes
                // back as an UNHANDLED_TRIGGER log message with the trigger's own timestamp.
                stub.Send(HttpMethod.Post, "/stub/devices/1001/trigger", "{\"timestamp\":" + _NOW + ",\"timingChannel\":\"C1\"}");
                EventLogMessageDto message = log.Next();
                Assert.Equal(EventLogType.UNHANDLED_TRIGGER, message.Type);
                Assert.Equal(_NOW, message.Timestamp);

                HeatRunDto run = new ManualTriggerCompetitorUpdateCommand("u1", "e1", "e1-h1", "c1", false, new List<ManualTriggerDto>
                    { Section("START", _NOW), Section("INTERMEDIATE1", _NOW + 300000000), Section("FINISH", _NOW + 640000000) }).Execute(stub.Api);
                new ManualTriggerCompetitorUpdateCommand("u1", "e1", "e1-h2", "c1", false, new List<ManualTriggerDto>
                    { Section("START", _NOW), Section("FINISH", _NOW + 500000000) }).Execute(stub.Api);
                // The event ranking sums the heat times, 640000000 + 500000000 = 1140000000. The
                // condition passes over the ranking that holds only the first heat.
                Assert.Equal(1140000000, rankings.Next(r => r.Entries.Count == 1 && r.Entries[0].RunTime > 640000000).Entries[0].RunTime);

                // Deleting one section clears only its trigger: for INTERMEDIATE1 that is C2, at
                // that section's own time.
                stub.Send(HttpMethod.Delete, "/stub/events/e1/heats/e1-h1/runs/" + run.RunId + "/sections/INTERMEDIATE1");
                AssertTrigger(clears.Next(), "C2", TriggerType.CLEAR, _NOW + 300000000);

                // Resetting the heat clears the remaining START and FINISH triggers, in either
                // order.
                stub.Send(HttpMethod.Post, "/stub/events/e1/heats/e1-h1/reset");
                Assert.Equal(new[] { "C0", "C1" }, new[] { clears.Next(), clears.Next() }.Select(t => t.TimingChannel).OrderBy(c => c));
                handler.Close();
            }
        }

        [Fact]
        public void ReadCommandsAnswerFromTheServerState()
        {
            using (Stub stub = new Stub().LogIn())
            {
                // With the search text "cup", only e2 and e3 come back; they are sorted because
                // the order is not asserted.
                Assert.Equal(new[] { "e2", "e3" }, new GetEventsCommand(10, 0, 0, "cup").Execute(stub.Api).Select(e => e.Id).OrderBy(i => i));
                Assert.Equal(2, new GetEventsCommand(2).Execute(stub.Api).Count);
                Assert.Equal(new[] { "Run 1", "Run 2" }, new GetHeatsCommand("e1").Execute(stub.Api).Select(h => h.Name));
                Assert.Equal("1002", new GetDeviceDetailCommand("1002").Execute(stub.Api).Id);
                Assert.Equal(new[] { "1001", "1002" }, new GetDeviceIdsOfEventCommand("e1").Execute(stub.Api).OrderBy(i => i));
                Assert.Contains("AUT", new GetNationsCommand().Execute(stub.Api).Select(n => n.Ioc3));

                // The two bounds select a window holding exactly one trigger, and the next window
                // of the same width holds none.
                IList<TriggerDto> triggers = new GetDeviceTriggerCommand("1001", 0, 1767261600000L, 1767261601000L).Execute(stub.Api);
                Assert.Equal("C0", Assert.Single(triggers).TimingChannel);
                Assert.Empty(new GetDeviceTriggerCommand("1001", 0, 1767261601000L, 1767261602000L).Execute(stub.Api));

                Assert.InRange(new GetServerTimeCommand().Execute(stub.Api).Timestamp, _NOW, _NOW + 600000000L);
            }
        }

        [Fact]
        public void RunAndCompetitorCommandsChangeTheServerState()
        {
            using (Stub stub = new Stub().LogIn())
            {
                // One call sets the triggers of several competitors in heat e1-h2 and returns a
                // run for each.
                List<HeatRunDto> runs = new ManualTriggerUpdateCommand("u1", "e1", "e1-h2", new List<ManualTriggerCompetitorDto>
                {
                    new ManualTriggerCompetitorDto { CompetitorId = "c1", Triggers = new List<ManualTriggerDto> { Section("START", _NOW), Section("FINISH", _NOW + 1) } },
                    new ManualTriggerCompetitorDto { CompetitorId = "c2", Triggers = new List<ManualTriggerDto> { Section("START", _NOW) } }
                }).Execute(stub.Api);
                // Only the run with a FINISH section counts as finished.
                Assert.Equal(new[] { true, false }, runs.Select(r => r.IsFinished()));
                Assert.All(runs, r => Assert.Equal("e1-h2", r.HeatId));

                // With the flag true, the run keeps its id, but its sections are replaced by the
                // given ones, here just START.
                HeatRunDto reset = new ManualTriggerCompetitorUpdateCommand("u1", "e1", "e1-h2", "c1", true, new List<ManualTriggerDto> { Section("START", _NOW + 5) })
                    .ExecuteAsync(stub.Api).Result;
                Assert.Equal(runs[0].RunId, reset.RunId);
                Assert.Equal(new[] { "START" }, reset.Data.Sections.Keys);

                // c3 can be removed, while c1 is refused with the server's message, so the detail
                // then lists two competitors.
                Assert.True(new RemoveCompetitorCommand("e1", "c3").Execute(stub.Api));
                Assert.Equal("Competitor deletion failed.", Assert.Throws<RestApiException>(() => new RemoveCompetitorCommand("e1", "c1").Execute(stub.Api)).Message);
                Assert.Equal(2, new GetEventDetailCommand("e1").Execute(stub.Api).Competitors.Count);
            }
        }

        [Fact]
        public void DeploymentCouplesADeviceToTheDigitalTwinOfItsSim()
        {
            using (Stub stub = new Stub().LogIn())
            {
                const string iccid = "8943000000000000001";
                // The id is given with surrounding spaces and still finds device 1001, whose
                // digital twin id is empty before deployment.
                Assert.Equal("", new GetDeviceCommand(" 1001 ").Execute(stub.Api).DigitalTwinId);
                // An ICCID the stub does not know makes DeployCommand return false instead of
                // throwing.
                Assert.False(new DeployCommand("1001", "0000", "MT1", 5).Execute(stub.Api));
                Assert.True(new DeployCommand("1001", iccid, "MT1", 5).Execute(stub.Api));

                Dto.Deployment.DigitalTwinDto twin = new GetDigitalTwinCommandByIccid(iccid).Execute(stub.Api);
                // Deploying couples the twin found by ICCID, and that twin can also be fetched by
                // its id.
                Assert.Equal(Dto.Deployment.DigitalTwinDto.STATE_COUPLED, twin.State);
                Assert.Equal(iccid, new GetDigitalTwinCommandById(twin.Id).Execute(stub.Api).ICCID);
                Dto.Deployment.DeviceDto device = new GetDeviceCommand("1001").Execute(stub.Api);
                Assert.Equal(twin.Id, device.DigitalTwinId);
                // The device now points to the twin and holds the timing points passed to
                // DeployCommand.
                Assert.Equal(5, device.TimingPoints);
            }
        }

        // subscribes as the program does on the first connection and again on a reconnection, and connects
        private static void Join<T>(WebsocketHandler<T> handler, Action subscribe, Received<bool> established, Received<bool> reconnected)
        {
            // Both callbacks run the same subscriptions. Because PushAndAssertEachOnce counts
            // exactly one delivery per key, a topic subscribed again after reconnecting must still
            // deliver each push once.
            handler.ConnectionEstablished += () => { subscribe(); established.Add(true); };
            handler.ConnectionReconnected += () => { subscribe(); reconnected.Add(true); };
            // Connect is called last, so neither event can fire before its callback is attached.
            handler.Connect();
        }

        // step n sets start number 100 + n for c1, starts a new run (one timing point, removed after) and posts a trigger of 1001;
        // every push, these and the server time, must arrive exactly once
        private static void PushAndAssertEachOnce(Stub stub, ConcurrentDictionary<string, int> pushes, Received<long> times, int step)
        {
            // Marks the start of the step in the same ticks as _NOW. A server time push newer than
            // this shows the time topic works on the current connection.
            long since = DateTime.UtcNow.Ticks - new DateTime(1970, 1, 1).Ticks;
            TakeSubscriptions();
            // Setting c1's start number to 100 + step causes the event and competitor pushes.
            new UpdateCompetitorCommand("e1", "c1", 100 + step, null).Execute(stub.Api);
            // This run also drives the balance push, which counts down as 49 - step; step 3, for
            // example, expects balance 46.
            HeatRunDto run = RunTimes(stub, Section("START", _NOW));
            // Adding step to the timestamp makes the device and user keys unique for each step.
            stub.Send(HttpMethod.Post, "/stub/devices/1001/trigger", "{\"timestamp\":" + (_NOW + step) + ",\"timingChannel\":\"C0\"}");
            times.Next(t => t > since);

            // the reply on subscribing holds c1's start number of the step before
            string[] keys = { "reply " + (step == 0 ? 1 : 99 + step), "event " + (100 + step), "competitor " + (100 + step),
                "balance " + (49 - step), "device " + (_NOW + step), "user " + (_NOW + step) };
            // Polls every 50 ms for up to 5 s until every key has arrived.
            DateTime deadline = DateTime.UtcNow.AddSeconds(5);
            while (!keys.All(pushes.ContainsKey) && DateTime.UtcNow < deadline)
            {
                System.Threading.Thread.Sleep(50);
            }
            // A further 300 ms lets any duplicate arrive before the counts are checked.
            System.Threading.Thread.Sleep(300);
            // Comparing "key: count" strings makes a failure show which pushes were missed or
            // doubled, such as "balance 47: 0" at step 2.
            Assert.Equal(keys.Select(k => k + ": 1"), keys.Select(k => k + ": " + pushes.GetValueOrDefault(k)));
            // This also catches duplicates under keys outside the list, such as server time
            // pushes.
            Assert.DoesNotContain(pushes, p => p.Value > 1);
            stub.Send(HttpMethod.Delete, "/stub/events/e1/heats/e1-h1/runs/" + run.RunId);
        }

        // e1's trigger flow, once it has its first event update and the server has taken its subscriptions
        private static Logic.Mt1TriggerHandler StartTriggerHandler(Stub stub)
        {
            Received<SportEventDetailDto> updates = new Received<SportEventDetailDto>();
            // The handler starts from the event detail fetched over REST.
            Logic.Mt1TriggerHandler handler = new Logic.Mt1TriggerHandler(new GetEventDetailCommand("e1").Execute(stub.Api), false);
            handler.EventUpdateReceived += (s, e) => updates.Add(e);
            // Waits up to 10 s for that first update, then lets the server take the remaining
            // subscriptions.
            updates.Next(null, 10000);
            TakeSubscriptions();
            return handler;
        }

        private static HeatRunDto RunTimes(Stub stub, ManualTriggerDto section)
        {
            // With the flag false, the run keeps its earlier sections. With true they are
            // replaced, as RunAndCompetitorCommandsChangeTheServerState shows.
            return new ManualTriggerCompetitorUpdateCommand("u1", "e1", "e1-h1", "c1", false, new List<ManualTriggerDto> { section }).Execute(stub.Api);
        }

        private static ManualTriggerDto Section(string section, long timestamp)
        {
            // Every manual section is sent with a 60-minute offset.
            return new ManualTriggerDto { Section = section, Timestamp_100ns = timestamp, TimeOffset_m = 60 };
        }

        private static void AssertTrigger(TriggerDto trigger, string channel, TriggerType type, long timestamp)
        {
            // Every checked trigger belongs to c1, whose start number is 1 in these tests.
            Assert.Equal(1, trigger.Startnumber.StartNumber);
            Assert.Equal(channel, trigger.TimingChannel);
            Assert.Equal(type, TriggerDto.mapTypeString(trigger.Type));
            Assert.Equal(timestamp, trigger.Timestamp);
        }

        // STOMP sends no answer to a SUBSCRIBE: give the server the time to take it before anything is pushed
        private static void TakeSubscriptions()
        {
            System.Threading.Thread.Sleep(300);
        }

        // connects the handler and subscribes as the program does once the connection is established
        private static void Connect<T>(WebsocketHandler<T> handler, Action subscribe)
        {
            Received<bool> established = new Received<bool>();
            // The callback is attached before handler.Connect, so the establishment cannot be
            // missed.
            handler.ConnectionEstablished += () =>
            {
                subscribe();
                established.Add(true);
            };
            handler.Connect();
            // Waits up to 10 s for the connection before letting the server take the
            // subscriptions.
            established.Next(null, 10000);
            TakeSubscriptions();
        }
    }
}
