/*
 * Keeps a local copy of one sport event in step with pushes from a websocket channel, and turns
 * each change in a run's section times into TriggerDto events for listeners. The constructor
 * creates a SportEventHandler and connects. Once the connection is established, message handlers
 * are attached and the event is subscribed by id; reconnects subscribe again. MessageReceived
 * reads the entity type from each STOMP body and routes it to a handler per type. The heat, run
 * and heat-run handlers compare incoming sections with the stored run entry, fire CLEAR, REGULAR
 * or DSQ triggers for the differences, and write the new data back into _event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Daldemex.TimingUC.Utils;
using Time.NETConnector.Dto;
using Time.NETConnector.Api.WS;
using Time.NETConnector.Api.Stomp;
using Time.NETConnector.Api.Args;
using Time.NETConnector.Api.WS.Args;
using Time.NETConnector.Dto.Ranking;
using TimeNetConnector.Util;

namespace Time.NETConnector.Logic
{
    /**
     * This class handles the trigger creation flow for a given SportEvent (race).
     * 
     * It supports the mode of operation for External Triggering with late start --> existing races.
     * 
     * It handles a number of websocket channels to analyze the race and its HeatRuns. 
     * 
     * On each change the it will apply that to the TriggerList and ranking.  
     */
    public class Mt1TriggerHandler
    {

        /// <summary>
        /// Cancellation value that means the run is not cancelled. handleHeatRunEntity treats a
        /// null or empty cancellation the same way.
        /// </summary>
        private const String _NOT_CANCELLED = "UNDEFINED";

        /// <summary>
        /// Local copy of the event. Heats, their HeatCycle entries and the competitor list are
        /// searched here to find stored run data and start numbers. A full event push replaces it
        /// entirely.
        /// </summary>
        private SportEventDetailDto _event;

        /// <summary>
        /// Turns a section key into the type value handed to CreateTriggerDto. It is built from the
        /// event setup, so EventReceived rebuilds it whenever a new event replaces _event.
        /// </summary>
        private TimingSetupMapper _timingMapper;

        /**
         * SportEvent channel below "/devices/websocket": 
         * 
         *  delivers the SportEvent and RunDto, HeatDto and HeatRunDto updates
         * */
        private WebsocketHandler<SportEventDetailDto> _eventHandler;


        /// <summary>
        /// Taken around most writes to _event. In .NET a thread may re-enter a lock it already
        /// holds, which the nested locks in EventReceived and handleHeatEntity depend on.
        /// </summary>
        private readonly object _eventLock = new object();

        /* event handlers */
        public event EventHandler<TriggerDto> TriggerReceived;

        public event EventHandler<EventLogMessageDto> EventLogMessageReceived;

        public event EventHandler<Exception> ConnectionFailure;

        public event EventHandler<object> ConnectionReconnected;

        public event EventHandler<SportEventDetailDto> EventUpdateReceived;

        public event EventHandler<HeatRankingDto> HeatRankingReceived;

        public event EventHandler<EventRankingDto> EventRankingReceived;

        public event EventHandler<HeatRunDto> RunCancelledReceived;

        public Mt1TriggerHandler(SportEventDetailDto sportevent, Boolean development = true)
        {
            // The mapper is built from the initial event before connecting, so any message that
            // arrives early can already map section keys.
            this._event = sportevent;
            this._timingMapper = new TimingSetupMapper(this._event.Setup);

            // ------------ Register for WebSockets --------------
            this._eventHandler = new SportEventHandler(development, "/devices/websocket");
            // All three connection callbacks are attached before Connect is called, so an
            // establishment or failure reported right away still reaches this instance.
            this._eventHandler.ConnectionEstablished += EventWebSocketEstablished;
            this._eventHandler.ConnectionReconnected += EventConnectionReconnected;
            this._eventHandler.ConnectionFailure += EventConnectionFailure;
            this._eventHandler.Connect();
        }

        /// <summary>
        /// Reads from the current _event, so after a full event push the id comes from the newest
        /// copy.
        /// </summary>
        public String GetEventId()
        {
            return this._event.Id;
        }

        /**
         * Closes the TriggerHandler and unregisters from the WebSocket channels.
         */
        public void Close()
        {
            // Listeners are detached before the socket is closed, so no more pushes reach the
            // handlers while it shuts down.
            this.unregisterEvents();

            this._eventHandler.Close();
        }

        /**
         * Handling of a loss of the WebSocket connection.
         */
        private void EventConnectionFailure(Exception ex)
        {
            // The socket exception is passed to subscribers unchanged.
            ConnectionFailure?.Invoke(this, ex);
        }

        /**
         * Handle the opening of the WebSocket connection and Subscribe to all necessary channels.
         */
        private void EventWebSocketEstablished()
        {
            // Data handlers are attached only on first establishment. Broadcast entities and
            // individual replies both go to EventReceived, and each one replaces the whole local
            // event.
            this._eventHandler.EntityReceived += EventReceived;
            this._eventHandler.IndividualEntityReceived += EventReceived;
            this._eventHandler.MessageReceived += MessageReceived;

            // Registers for replies meant for this client before subscribing to the event id.
            this._eventHandler.SubscribeForIndividualReplies();
            this._eventHandler.SubscribeById(_event.Id);
        }

        /// <summary>
        /// Subscriptions are renewed after a reconnect, but handlers are not attached again because
        /// they are still attached from the first establishment.
        /// </summary>
        private void EventConnectionReconnected()
        {
            this._eventHandler.SubscribeForIndividualReplies();
            this._eventHandler.SubscribeById(_event.Id);
            // Subscribers receive null as the event argument.
            ConnectionReconnected?.Invoke(this, null);
        }

        /**
         * This method gets all messages form the STOMP subscribed channels and parses them either to RunDtos or HeatDtos in generaly.
         * 
         * The parsed messages are passed to the responsibale handle* methods.
         */
        private void MessageReceived(StompMessageArgs args)
        {
            StompMessage message = args.Message;
            // Frames that are not MESSAGE commands, such as receipts or errors, carry no entity
            // and are dropped.
            if (message == null || message.Command != StompCommand.MESSAGE)
            {
                return;
            }
            // The type discriminator is a JSON field whose name comes from DtoHelper. The body is
            // then parsed again by the matching CreateDto or CreateDtos call.
            String entityType = JObject.Parse(args.Message.Body)[DtoHelper<IDto>._ENTITY_TYPE].ToString();
            switch (entityType)
            {
                case "HeatDto":
                    handleHeatEntity(DtoHelper<HeatDto>.CreateDto(message.Body), NotificationTypeMethods.GetNotificationType(message.Body));
                    break;
                case "RunDto":
                    handleRunEntity(DtoHelper<RunDto>.CreateDto(message.Body), NotificationTypeMethods.GetNotificationType(message.Body));
                    break;
                case "HeatRunDto":
                    List<HeatRunDto> heatRunDtos = new List<HeatRunDto>();
                    // Bulk notifications carry a list and are decoded with CreateDtos. Any other
                    // notification carries one entity, which is wrapped in a one-element list so
                    // the handler treats both forms the same way.
                    if (NotificationTypeMethods.IsBulk(NotificationTypeMethods.GetNotificationType(message.Body)))
                    {
                        heatRunDtos = DtoHelper<HeatRunDto>.CreateDtos(message.Body);
                    }
                    else
                    {
                        heatRunDtos.Add(DtoHelper<HeatRunDto>.CreateDto(message.Body));
                    }
                    handleHeatRunEntity(heatRunDtos, NotificationTypeMethods.GetNotificationType(message.Body));
                    break;
                case "HeatCycleDto":
                    handleHeatCycleEntity(DtoHelper<HeatCycleDto>.CreateDto(message.Body), NotificationTypeMethods.GetNotificationType(message.Body));
                    break;
                case "EventLogMessageDto":
                    // Event log messages are not stored; they are only forwarded to subscribers.
                    EventLogMessageReceived?.Invoke(this, DtoHelper<EventLogMessageDto>.CreateDto(message.Body));
                    break;
                case "CompetitorDto":
                    List<CompetitorDto> competitorDtos = new List<CompetitorDto>();
                    if (NotificationTypeMethods.IsBulk(NotificationTypeMethods.GetNotificationType(message.Body)))
                    {
                        competitorDtos = DtoHelper<CompetitorDto>.CreateDtos(message.Body);
                    }
                    else
                    {
                        competitorDtos.Add(DtoHelper<CompetitorDto>.CreateDto(message.Body));
                    }
                    handleCompetitor(competitorDtos, NotificationTypeMethods.GetNotificationType(message.Body));
                    break;
                case "HeatRankingDto":
                    handleHeatRanking(DtoHelper<HeatRankingDto>.CreateDto(message.Body), NotificationTypeMethods.GetNotificationType(message.Body));
                    break;
                case "EventRankingDto":
                    handleEventRanking(DtoHelper<EventRankingDto>.CreateDto(message.Body), NotificationTypeMethods.GetNotificationType(message.Body));
                    break;
                default:
                    // Entity types with no case here are logged and ignored.
                    Logging.Info("Entity: '" + entityType + "' not used for melrilor trigger handling.");
                    break;
            }
        }

        /**
         * Handling of EventRanking update.
         * 
         * The ranking is stored in the loaded event and passed on.
         */
        private void handleEventRanking(EventRankingDto rankingDto, NotificationType notificationType)
        {
            // The ranking is stored and listeners are notified while the lock is held, so
            // subscriber code runs under _eventLock.
            lock (this._eventLock)
            {
                this._event.OverallRanking = rankingDto;

                EventRankingReceived?.Invoke(this, rankingDto);
            }
        }
        
        private void handleHeatRanking(HeatRankingDto heatRankingDto, NotificationType notificationType)
        {

            // Heat rankings are not stored on the event; they are only forwarded, under the lock.
            lock (_eventLock)
            {
                HeatRankingReceived?.Invoke(this, heatRankingDto);
            }

        }

        /// <summary>
        /// Only ENTITY_ADD and BULK_ADD change anything: each competitor is appended. Updates and
        /// deletes are ignored, and nothing checks whether the id is already in the list.
        /// </summary>
        private void handleCompetitor(List<CompetitorDto> competitorDtos, NotificationType notificationType)
        {
            foreach (CompetitorDto competitorDto in competitorDtos)
            {
                if(notificationType == NotificationType.ENTITY_ADD || notificationType == NotificationType.BULK_ADD)
                {
                    lock (_eventLock)
                    {
                        _event.Competitors.Add(competitorDto);
                    }
                }
            }
        }

        /// <summary>
        /// Heat cycle pushes are accepted without any action. Only an unexpected notification type
        /// is logged, at error level.
        /// </summary>
        private void handleHeatCycleEntity(HeatCycleDto heatCycleDto, NotificationType notificationType)
        {
            switch (notificationType)
            {
                case NotificationType.ENTITY_UPDATE:
                    break;
                case NotificationType.ENTITY_ADD:
                    break;
                case NotificationType.ENTITY_DELETE:
                    break;
                default:
                    Logging.Error(String.Format("Invalid notification type {0}", notificationType));
                    break;
            }
        }

        /**
         * ENTITY_UPDATE: find the heat and currently "loaded" RunEntry.
         *  ranges over the loaded Run, trigger clear to all sections which are missing in the updated Run
         *  
         *  update lokal event
         */
        private void handleRunEntity(RunDto runDto, NotificationType notificationType)
        {
            // Any exception, such as no matching run, competitor or heat, is caught and logged.
            // When that happens, no trigger is fired and the local event is left as it was.
            try
            {
                switch (notificationType)
                {
                    case NotificationType.ENTITY_UPDATE:
                        // ENTITY_UPDATE searches each heat's cycle entries for the run id and
                        // stops at the first heat that has it. heatId then names that heat.
                        HeatCycleDto.RunEntryDto currentRun = null;
                        string heatId = string.Empty;
                        foreach (HeatDto heat in _event.Heats)
                        {
                            // SingleOrDefault throws if one heat holds two entries with the same
                            // run id.
                            currentRun = heat.HeatCycle.Entries.Where(e => e.RunId.Equals(runDto.Id)).SingleOrDefault();
                            heatId = heat.Id;
                            if (currentRun != null)
                            {
                                break;
                            }
                        }
                        // Clears only the sections the updated run no longer has, then stores its
                        // sections under the heat found above.
                        handleDeviceClearTrigger(runDto, currentRun,heatId);
                        break;

                    case NotificationType.ENTITY_ADD:
                        break;
                    case NotificationType.ENTITY_DELETE:
                        break;
                    default:
                        Logging.Info(string.Format("Invalid notification type {0}", notificationType));
                        break;
                }
            }
            catch (Exception e)
            {
                Logging.Error("Could not handle RunEntity websocket push: " + e.GetType().Name + " - " + e.Message);
            }
        }

        /**
         * add new HeatRun
         *      generate new trigger
         *      add new entry to the table
         * updated HeatRun
         *      competitor changed --> clear triggers for the old competitor, regular triggers for the new one
         *      cancellation --> cancellation triggers
         *      new or changed sections --> triggers for these sections
         *      
         * heatRun removed  --> Clear Trigger
         */
        private void handleHeatRunEntity(List<HeatRunDto> dtos, NotificationType notificationType)
        {
            foreach (HeatRunDto dto in dtos)
            {
                handleHeatRunEntity(dto, notificationType);
            }
        }

        /// <summary>
        /// The try sits inside the single-entry method, so a failing entry in a bulk list is logged
        /// and the remaining entries are still processed.
        /// </summary>
        private void handleHeatRunEntity(HeatRunDto heatRunDto, NotificationType notificationType)
        {
            try
            {
                switch (notificationType)
                {
                    case NotificationType.ENTITY_ADD:
                    case NotificationType.BULK_ADD:
                        // Both single and bulk adds fire REGULAR triggers for every section and
                        // append a new entry to the heat.
                        generateNewTriggers(heatRunDto);
                        break;
                    case NotificationType.ENTITY_UPDATE:
                        // Single throws if the heat or the run entry is missing. The catch below
                        // then logs the error and fires nothing.
                        HeatCycleDto.RunEntryDto currentRun =
                            _event.Heats.Where(h => h.Id.Equals(heatRunDto.HeatId)).Single().HeatCycle.Entries.Where(e => e.RunId.Equals(heatRunDto.RunId)).Single();

                        // A competitor change takes priority. The return skips the cancellation
                        // checks and the finished-entry handling below.
                        if (currentRun.CompetitorId != heatRunDto.CompetitorId)
                        {
                            // CompetitorId Switch
                            reassignRun(currentRun, heatRunDto);
                            return;
                        }
                        // First case: the stored entry was cancelled and the incoming one is not.
                        // Example: stored "DSQ", incoming "UNDEFINED" or empty, so every section
                        // is fired again as REGULAR.
                        if ((heatRunDto.Data.Cancellation == _NOT_CANCELLED || String.IsNullOrEmpty(heatRunDto.Data.Cancellation))
                            && (currentRun.Data.Cancellation != _NOT_CANCELLED && !String.IsNullOrEmpty(currentRun.Data.Cancellation)))
                        {
                            reactivateTriggers(heatRunDto);
                        }
                        else if (heatRunDto.Data.Cancellation == _NOT_CANCELLED || String.IsNullOrEmpty(heatRunDto.Data.Cancellation))
                        {
                            // No Cancellation --> add triggers for the new data 
                            handleNewEntries(heatRunDto);
                        }
                        else
                        {
                            // Subscribers hear about the cancellation before its triggers are
                            // fired.
                            RunCancelledReceived?.Invoke(this, heatRunDto);
                            handleRunCancellation(heatRunDto, currentRun);
                        }
                        // add complete entry to loaded Heat
                        if (heatRunDto.IsFinished())
                        {
                            HeatDto heatDto = _event.Heats.Where(h => h.Id == heatRunDto.HeatId).FirstOrDefault();
                            if (heatDto != null)
                            {
                                if (!heatDto.HeatCycle.Entries.Any(e => e.CompetitorId == heatRunDto.CompetitorId))
                                {
                                    heatDto.HeatCycle.Entries.Add(heatRunDto);
                                }
                            }
                        }
                        break;
                    case NotificationType.ENTITY_DELETE:
                        // Deletion clears the stored entry's sections, not the incoming ones, and
                        // then removes that entry from the heat.
                        HeatCycleDto.RunEntryDto run = _event.Heats.Where(h => h.Id.Equals(heatRunDto.HeatId)).Single().HeatCycle.Entries.Where(e => e.RunId.Equals(heatRunDto.RunId)).Single();
                        handleRunDeletion(heatRunDto, run);
                        break;
                    default:
                        Logging.Info(string.Format("Invalid notification type {0}", notificationType));
                        break;
                }
            }
            catch (Exception e)
            {
                Logging.Error("Could not handle HeatRunEntity websocket push: " + e.GetType().Name + " - " + e.Message);
            }
        }

        /**
         * The Runs section which are not ocur in the new HeatRun are removed from the triggerList
         */
        private void handleDeviceClearTrigger(RunDto runDto, HeatCycleDto.RunEntryDto currentRun, string heatId)
        {
            // The start number comes from the run's own competitor. Only sections that exist in
            // the stored entry but are missing from runDto get a CLEAR; changed times produce
            // nothing here. Example: stored START, INT1, FINISH and incoming START, INT1 give one
            // CLEAR, for FINISH, using the stored time.
            int oldStartNumber = _event.Competitors.Where(c => c.Id.Equals(runDto.Competitor.Id)).Single().StartNumber.Value;

            foreach (KeyValuePair<String, HeatCycleDto.RunEntryDto.RunEntryData.SectionTimeDto> kvp in currentRun.Data.Sections)
            {
                if (!runDto.Sections.ContainsKey(kvp.Key))
                {
                    fireTriggerReceived(
                                    DtoHelper<TriggerDto>.CreateTriggerDto(oldStartNumber, kvp.Value, TriggerType.CLEAR, _timingMapper.MapType(kvp.Key))
                           );
                }
            }

            lock (_eventLock)
            {
                // The stored entry now points to the runDto's own Sections dictionary instead of a
                // copy.
                _event.Heats.Where(h => h.Id.Equals(heatId)).Single().HeatCycle.Entries.Where(r => r.RunId.Equals(currentRun.RunId)).Single().Data.Sections = runDto.Sections;
            }

        }

        /**
         * Triggers ClEAR for all sections of the old competitor
         * Triggers REGULAR for all sections of the new competitor
         * Will set the new data for the run
         */
        private void reassignRun(HeatCycleDto.RunEntryDto currentRun, HeatRunDto heatRunDto)
        {
            // Each start number is looked up separately. The old competitor's stored sections are
            // cleared under the old number, and the incoming sections are fired as REGULAR under
            // the new number.
            int oldStartNumber = _event.Competitors.Where(c => c.Id.Equals(currentRun.CompetitorId)).Single().StartNumber.Value;
            generateTriggers(currentRun.Data.Sections, oldStartNumber, TriggerType.CLEAR);

            int newStartNumber = _event.Competitors.Where(c => c.Id.Equals(heatRunDto.CompetitorId)).Single().StartNumber.Value;
            generateTriggers(heatRunDto, newStartNumber, TriggerType.REGULAR);

            // Competitor id, cancellation and a copy of the sections are written into the stored
            // entry after both rounds of triggers.
            updateEventRun(heatRunDto);
        }

        /**
         * Remove all triggers of the Run and remove from local loaded heat
         */
        private void handleRunDeletion(HeatRunDto heatRunDto, HeatCycleDto.RunEntryDto oldRun)
        {
            // The start number comes from the incoming competitor id, but the cleared sections
            // come from the stored entry.
            int startnumber = _event.Competitors.Where(c => c.Id.Equals(heatRunDto.CompetitorId)).Single().StartNumber.Value;
            generateTriggers(oldRun.Data.Sections, startnumber, TriggerType.CLEAR);

            lock (_eventLock)
            {
                _event.Heats.Where(h => h.Id.Equals(heatRunDto.HeatId)).Single().HeatCycle.Entries.Remove(oldRun);
            }
        }

        /**
         * DSQ: clears all sections and triggers them as DSQ
         * DNS: clears all sections
         * DNF: if the last state was DSQ all sections except FINISH are triggered again, the FINISH-Section is cleared
         * Will set the new data for the run
         */
        private void handleRunCancellation(HeatRunDto heatRunDto, HeatCycleDto.RunEntryDto currentRun)
        {
            // DSQ clears and re-fires every incoming section as DSQ, and DNS clears them all. DNF
            // after a stored DSQ re-fires every section except FINISH as REGULAR. Any other
            // cancellation value fires nothing but still updates the stored entry.
            int startNumber = _event.Competitors.Where(c => c.Id.Equals(heatRunDto.CompetitorId)).Single().StartNumber.Value;
            if (heatRunDto.Data.Cancellation == "DSQ")
            {
                generateDSQTriggers(heatRunDto);
            }
            if (heatRunDto.Data.Cancellation == "DNS")
            {
                generateClearTriggers(heatRunDto);
            }
            if (heatRunDto.Data.Cancellation == "DNF")
            {
                // if last state was DSQ generate Triggers for all sections
                if (currentRun.Data.Cancellation == "DSQ")
                {
                    foreach (KeyValuePair<string, HeatCycleDto.RunEntryDto.RunEntryData.SectionTimeDto> kvp in heatRunDto.Data.Sections)
                    {
                        if (kvp.Key != "FINISH")
                        {
                            TriggerDto t = DtoHelper<TriggerDto>.CreateTriggerDto(startNumber, kvp.Value, TriggerType.REGULAR, _timingMapper.MapType(kvp.Key));
                            fireTriggerReceived(t);
                        }
                    }
                }
                // FINISH is cleared for every DNF, whether or not the previous state was DSQ.
                if (heatRunDto.Data.Sections.ContainsKey("FINISH"))
                {
                    HeatCycleDto.RunEntryDto.RunEntryData.SectionTimeDto section = heatRunDto.Data.Sections["FINISH"];
                    TriggerDto t = DtoHelper<TriggerDto>.CreateTriggerDto(startNumber, section, TriggerType.CLEAR, _timingMapper.MapType("FINISH"));
                    fireTriggerReceived(t);
                }
            }
            // Always set new Entry data
            updateEventRun(heatRunDto);
        }

        /**
         * ENTITY_UPDATE: generates the triggers for the changed heat, passes on its ranking and replaces the heat in the loaded event
         */
        private void handleHeatEntity(HeatDto heatDto, NotificationType notificationType)
        {
            try
            {
                switch (notificationType)
                {
                    case NotificationType.ENTITY_UPDATE:
                        // The whole update runs under the lock. handleHeatUpdate compares against
                        // the stored heat while it is still in place, and only then is the stored
                        // heat replaced. Swapping first would make it compare the heat with
                        // itself.
                        lock (_eventLock)
                        {
                            // If no stored heat has this id, nothing is fired and the pushed heat
                            // is not added.
                            for (int i = 0; i < _event.Heats.Count; i++)
                            {
                                if (_event.Heats[i].Id.Equals(heatDto.Id))
                                {
                                    handleHeatUpdate(heatDto);
                                    // A ranking DTO is built from the pushed heat's ranking
                                    // entries and id, and listeners get it while the lock is held.
                                    HeatRankingReceived?.Invoke(this, new HeatRankingDto
                                    {
                                        Entries = heatDto.Ranking.Entries,
                                        HeatId = heatDto.Id
                                    });
                                    _event.Heats[i] = heatDto;
                                    break;
                                }
                            }
                        }
                        break;
                    case NotificationType.ENTITY_ADD:
                        break;
                    case NotificationType.ENTITY_DELETE:
                        break;
                    default:
                        Logging.Info(string.Format("Invalid notification type {0}", notificationType));
                        break;
                }
            }
            catch (Exception e)
            {
                Logging.Error("Could not handle HeatEntity websocket push: " + e.GetType().Name + " - " + e.Message);
            }
        }

        /**
         * Generate a TriggerdTO and fires it to the TriggerList
         */
        private void generateTriggers(HeatRunDto heatRunDto, int startnumber, TriggerType type)
        {
            // Uses the sections held in the HeatRunDto's data.
            generateTriggers(heatRunDto.Data.Sections, startnumber, type);
        }

        /**
         * Generate a TriggerdTO and fires it to the TriggerList
         */
        private void generateTriggers(IDictionary<String, HeatCycleDto.RunEntryDto.RunEntryData.SectionTimeDto> sections, int startnumber, TriggerType type)
        {
            // Fires one trigger per section, each with the same start number and type. An empty
            // dictionary fires nothing.
            foreach (KeyValuePair<String, HeatCycleDto.RunEntryDto.RunEntryData.SectionTimeDto> kvp in sections)
            {
                TriggerDto t = DtoHelper<TriggerDto>.CreateTriggerDto(startnumber, kvp.Value, type, _timingMapper.MapType(kvp.Key));
                fireTriggerReceived(t);
            }
        }

        /**
         * Triggers the clear trigger for all sections of the HeatRun
         */
        private void generateClearTriggers(HeatRunDto heatRunDto)
        {
            // The start number comes from the HeatRunDto's competitor id. Single throws if that
            // competitor is missing or appears twice.
            int oldStartNumber = _event.Competitors.Where(c => c.Id.Equals(heatRunDto.CompetitorId)).Single().StartNumber.Value;
            generateTriggers(heatRunDto, oldStartNumber, TriggerType.CLEAR);
        }

        /**
         * Clears all sections of the HeatRun and triggers them again as DSQ
         */
        private void generateDSQTriggers(HeatRunDto heatRunDto)
        {
            // For each section a CLEAR is fired first, then a DSQ, each in its own pass over the
            // sections.
            int oldStartNumber = _event.Competitors.Where(c => c.Id.Equals(heatRunDto.CompetitorId)).Single().StartNumber.Value;
            generateTriggers(heatRunDto, oldStartNumber, TriggerType.CLEAR);
            generateTriggers(heatRunDto, oldStartNumber, TriggerType.DSQ);
        }

        /**
         * Compares the changed HR with the currently loaded run, and generates Triggers for not mached Sections.
         */
        private void handleNewEntries(HeatRunDto heatRunDto)
        {
            // The stored entry is found by run id in the first heat that has it. If no heat has
            // it, nothing happens. Example: stored START=a, FINISH=b and incoming START=a,
            // FINISH=c, INT1=d. START fires nothing, FINISH fires CLEAR b then REGULAR c, and INT1
            // fires REGULAR d and is added to the stored sections.
            int startnumber = _event.Competitors.Where(c => c.Id.Equals(heatRunDto.CompetitorId)).Single().StartNumber.Value;
            foreach (HeatDto heat in _event.Heats)
            {
                var heatRun = heat.HeatCycle.Entries.Where(r => r.RunId.Equals(heatRunDto.RunId)).SingleOrDefault();
                if (heatRun != null)
                {
                    // Keys the stored entry has but the incoming one lacks get a CLEAR with the
                    // stored time. This lazy sequence is fully enumerated before any key is added
                    // to the stored dictionary below.
                    var clearKeys = heatRun.Data.Sections.Keys.Except(heatRunDto.Data.Sections.Keys);
                    foreach (String key in clearKeys)
                    {
                        HeatCycleDto.RunEntryDto.RunEntryData.SectionTimeDto oldSection = heatRun.Data.Sections[key];
                        TriggerDto t = DtoHelper<TriggerDto>.CreateTriggerDto(startnumber, oldSection, TriggerType.CLEAR, _timingMapper.MapType(key));
                        fireTriggerReceived(t);
                    }

                    foreach (KeyValuePair<String, HeatCycleDto.RunEntryDto.RunEntryData.SectionTimeDto> kvp in heatRunDto.Data.Sections)
                    {
                        // A section counts as new until some stored key matches it. A matching key
                        // with a different time fires a CLEAR and a REGULAR; a matching key with
                        // an equal time fires nothing.
                        Boolean newSection = true;
                        foreach (KeyValuePair<String, HeatCycleDto.RunEntryDto.RunEntryData.SectionTimeDto> kvp2 in heatRun.Data.Sections)
                        {
                            if (kvp.Key.Equals(kvp2.Key) && !TimeUtil.EqualTimes(kvp.Value, kvp2.Value))
                            {
                                newSection = false;
                                HeatCycleDto.RunEntryDto.RunEntryData.SectionTimeDto oldSection = kvp2.Value;
                                TriggerDto tOld = DtoHelper<TriggerDto>.CreateTriggerDto(startnumber, oldSection, TriggerType.CLEAR, _timingMapper.MapType(kvp2.Key));
                                fireTriggerReceived(tOld);

                                HeatCycleDto.RunEntryDto.RunEntryData.SectionTimeDto section = heatRunDto.Data.Sections[kvp2.Key];
                                TriggerDto t = DtoHelper<TriggerDto>.CreateTriggerDto(startnumber, section, TriggerType.REGULAR, _timingMapper.MapType(kvp2.Key));
                                fireTriggerReceived(t);
                            }
                            if (kvp.Key.Equals(kvp2.Key) && TimeUtil.EqualTimes(kvp.Value, kvp2.Value))
                            {
                                newSection = false;
                            }
                        }
                        if (newSection)
                        {
                            TriggerDto t = DtoHelper<TriggerDto>.CreateTriggerDto(startnumber, kvp.Value, TriggerType.REGULAR, _timingMapper.MapType(kvp.Key));
                            // Only a key the stored entry did not have is added. Existing keys are
                            // overwritten below, after the inner loop over the stored dictionary
                            // has finished.
                            heatRun.Data.Sections.Add(kvp);
                            fireTriggerReceived(t);
                        }
                        else
                        {
                            heatRun.Data.Sections[kvp.Key] = kvp.Value;
                        }
                    }
                    // Only the first heat holding this run id is updated.
                    return;
                }
            }
        }

        /// <summary>
        /// Fires REGULAR triggers for every section, then appends a new entry to the heat named by
        /// HeatId. Its sections are a new dictionary copied from the DTO, so later changes to the
        /// DTO's dictionary do not reach the stored entry.
        /// </summary>
        private void generateNewTriggers(HeatRunDto heatRunDto)
        {
            int startnumber = _event.Competitors.Where(c => c.Id.Equals(heatRunDto.CompetitorId)).Single().StartNumber.Value;

            generateTriggers(heatRunDto, startnumber, TriggerType.REGULAR);
            lock (_eventLock)
            {
                _event.Heats.Where(h => h.Id.Equals(heatRunDto.HeatId)).Single().HeatCycle.Entries.Add(new HeatCycleDto.RunEntryDto
                {
                    CompetitorId = heatRunDto.CompetitorId,
                    RunId = heatRunDto.RunId,
                    State = heatRunDto.State,
                    Data = new HeatCycleDto.RunEntryDto.RunEntryData
                    {
                        Cancellation = heatRunDto.Data.Cancellation,
                        Sections = new Dictionary<String, HeatCycleDto.RunEntryDto.RunEntryData.SectionTimeDto>(heatRunDto.Data.Sections)
                    }
                });
            }
        }

        /// <summary>
        /// Used when a cancelled run becomes active again. Every incoming section is fired as
        /// REGULAR, with no CLEAR first, and then the stored entry is overwritten.
        /// </summary>
        private void reactivateTriggers(HeatRunDto heatRunDto)
        {
            int startnumber = _event.Competitors.Where(c => c.Id.Equals(heatRunDto.CompetitorId)).Single().StartNumber.Value;
            generateTriggers(heatRunDto, startnumber, TriggerType.REGULAR);
            updateEventRun(heatRunDto);
        }

        /// <summary>
        /// Updates the first entry with a matching run id across all heats: competitor id,
        /// cancellation and a copied sections dictionary. If no heat holds the run, nothing
        /// changes.
        /// </summary>
        private void updateEventRun(HeatRunDto heatRunDto)
        {
            lock (_eventLock)
            {
                foreach (HeatDto heat in _event.Heats)
                {
                    HeatCycleDto.RunEntryDto run = heat.HeatCycle.Entries.Where(r => r.RunId.Equals(heatRunDto.RunId)).SingleOrDefault();
                    if (run != null)
                    {
                        run.CompetitorId = heatRunDto.CompetitorId;
                        run.Data = new HeatCycleDto.RunEntryDto.RunEntryData
                        {
                            Cancellation = heatRunDto.Data.Cancellation,
                            Sections = new Dictionary<String, HeatCycleDto.RunEntryDto.RunEntryData.SectionTimeDto>(heatRunDto.Data.Sections)
                        };
                        return;
                    }
                }
            }

        }

        /**
         * HeatUpdate is delegated to handleNew 
         *      If there are no entries, since the heat is not started, the triggers will get displayed as Clear.
         * Can only generate Triggers for new or deleted sections
         */
        private void handleHeatUpdate(HeatDto heatDto)
        {
            // Called from handleHeatEntity while _eventLock is held. A pushed heat with no entries
            // clears every section of every stored entry in that heat, each under its own
            // competitor's start number. Otherwise each pushed entry is compared with the stored
            // one through handleNewEntries.
            if (heatDto.HeatCycle.Entries.Count == 0)
            {
                foreach (HeatCycleDto.RunEntryDto run in _event.Heats.Where(h => h.Id.Equals(heatDto.Id)).Single().HeatCycle.Entries)
                {
                    int startnumber = _event.Competitors.Where(c => c.Id.Equals(run.CompetitorId)).Single().StartNumber.Value;
                    foreach (KeyValuePair<String, HeatCycleDto.RunEntryDto.RunEntryData.SectionTimeDto> kvp in run.Data.Sections)
                    {
                        TriggerDto t = DtoHelper<TriggerDto>.CreateTriggerDto(startnumber, kvp.Value, TriggerType.CLEAR, _timingMapper.MapType(kvp.Key));
                        fireTriggerReceived(t);
                    }
                }
            }
            else
            {
                foreach (HeatCycleDto.RunEntryDto run in heatDto.HeatCycle.Entries)
                {
                    // Each pushed entry is wrapped with the heat id, so handleNewEntries can look
                    // up its start number and stored run.
                    HeatRunDto heatRunDto = new HeatRunDto(heatDto.Id, run);
                    handleNewEntries(heatRunDto);
                }
            }
        }

        /**
         * Entity contains the Sportevent on any websocket update; recieved over the heats/individual websocket
         */
        private void EventReceived(EntityReceivedArgs<SportEventDetailDto> args)
        {
            // The new event replaces the local copy before listeners are told. The mapper is
            // rebuilt from the new setup only after listeners return.
            lock (this._eventLock)
            {
                eventChanged(args.Entity);
                EventUpdateReceived?.Invoke(this, args.Entity);
                this._timingMapper = new TimingSetupMapper(this._event.Setup);
            }
        }

        private void eventChanged(SportEventDetailDto entity)
        {
            lock (_eventLock)
            {
                // Swaps the reference; pending lookups in other handlers see the new event on
                // their next access.
                _event = entity;
            }
        }

        /**
         * Unregister websocket listeners
         */
        private void unregisterEvents()
        {
            // Only these three handlers are removed here. Close then closes the socket itself.
            this._eventHandler.ConnectionEstablished -= EventWebSocketEstablished;
            this._eventHandler.EntityReceived -= EventReceived;
            this._eventHandler.MessageReceived -= MessageReceived;
        }

        private void fireTriggerReceived(TriggerDto trigger)
        {
            // Raised on the thread that handles the push, sometimes while _eventLock is held, for
            // example when called from a heat update.
            TriggerReceived?.Invoke(this, trigger);
        }

        public SportEventDetailDto GetEvent()
        {
            // Returns what _event holds right now, read without taking _eventLock. After a full
            // event push this is the newly received object.
            return _event;
        }
    }
}
