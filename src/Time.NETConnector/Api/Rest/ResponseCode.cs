namespace Time.NETConnector.Api.Rest
{
    /// <summary>
    /// Only SUCCESS has an explicit value, so every other member takes its integer value from its
    /// position: AUTH_INVALID_CREDENTIALS is 1, AUTH_DATA_MISSING is 2, and so on. That integer is
    /// unrelated to the code in the Response attribute: AUTH_INVALID_CREDENTIALS is 1, while its
    /// attribute code is -1000. Inserting, removing or reordering a member shifts the integer value
    /// of every member after it, including UNKNOWN at the end. The attribute codes stay as written.
    /// Attribute codes are grouped by thousands per domain: -1000 authentication, -2000 devices,
    /// -3000 events, -4000 DTOs, -5000 timing points, -6000 competitors, -7000 mappings, -8000
    /// manual triggers. A new code belongs in its domain's block, with the next free number in that
    /// block. Each attribute code and text should stay unique so that the two can be told apart.
    /// Within a block the attribute codes run without gaps, e.g. -3000 to -3020 for events.
    /// </summary>
    public enum ResponseCode
    {
        /// <summary>
        /// SUCCESS is the only member whose integer value and attribute code agree, both 0.
        /// default(ResponseCode) is therefore SUCCESS. Any field left unset reads as success, not
        /// as an error.
        /// </summary>
        [Response(0, "OK")]
        SUCCESS = 0,

        //##################################
        // Authentication
        //##################################
        /// Signin: Username or password wrong
        [Response(-1000, "Invalid Credentials")]
        AUTH_INVALID_CREDENTIALS,
        /// Signin/Signup: Required data is missing
        [Response(-1001, "Validation of input failed")]
        AUTH_DATA_MISSING,
        /// Signup/Change: Selected username is already in use
        [Response(-1002, "Username already in use")]
        AUTH_USERNAME_ALREADY_IN_USE,
        /// Change: The old password does not match with the old password in the database
        [Response(-1003, "Old password incorrect")]
        AUTH_PASSWORD_MISMATCH,
        /// Change: Something went wrong while updating the password
        [Response(-1004, "Password could not be changed")]
        AUTH_PASSWORD_CHANGE_FAILED,
        /// Change: Something went wrong while updating the user account
        [Response(-1005, "User update failed")]
        AUTH_USER_UPDATE_FAILED,
        /// Signin: This user account is disable
        [Response(-1006, "Account disabled")]
        AUTH_USER_DISABLED,
        /// Someone a service was called without having valid credentials
        [Response(-1007, "Not logged in")]
        AUTH_NOT_LOGGED_IN,
        /// Something with the provided arguments went wrong (e.g. provided DTO UUID doesn't match with the URI UUID)
        [Response(-1008, "Invalid argument")]
        AUTH_INVALID_ARGUMENT,

        //##################################
        //  Devices
        //##################################
        /// The specified device could not be found
        [Response(-2000, "Device not found")]
        DEVICE_NOT_FOUND,
        /// There was an error when updating the device.
        [Response(-2001, "Device update timed out")]
        DEVICE_UPDATE_TIMEOUT,
        /// The device could not be registered.
        [Response(-2002, "Device registration failed")]
        DEVICE_REGISTRATION_FAILED,
        /// The requested device could not be authorized.
        [Response(-2003, "Device authorization failed")]
        DEVICE_AUTHORIZATION_FAILED,
        /// The requested device is not released.
        [Response(-2004, "Device is owned by someone else")]
        DEVICE_NOT_RELEASED,
        /// The requested device is already released.
        [Response(-2005, "Device is already released")]
        DEVICE_ALREADY_RELEASED,
        /// The requested device could not be deregistered.
        [Response(-2006, "Device deregistration failed")]
        DEVICE_DEREGISTRATION_FAILED,
        /// The device could not be registered because no user is assigned.
        [Response(-2007, "Device registration failed (no user)")]
        DEVICE_NO_USER_ASSIGNED,
        /// Something went wrong while sending data to the Master- / ETC-Device
        [Response(-2008, "Device communication failed")]
        DEVICE_COMMUNICATION_FAILED,
        /// The sync type is invalid (must in between 0 and 2)
        [Response(-2009, "Invalid sync type")]
        DEVICE_INVALID_SYNC_TYPE,
        /// The dead time is invalid (must be in between 0 and 3'600'000)
        [Response(-2010, "Invalid dead time")]
        DEVICE_INVALID_DEAD_TIME,
        /// The timing channel is invalid setting (must in between 0 and 255)
        [Response(-2011, "Invalid timing channel")]
        DEVICE_INVALID_TIMING_CHANNEL,

        //##################################
        //  EventDomain
        //##################################
        /// The event with the provided id could not be found
        [Response(-3000, "Event not found")]
        EVENT_NOT_FOUND,
        /// A heat cancellation failed (e.g. device related)
        [Response(-3001, "Heat cancellation failed")]
        EVENT_HEAT_CANCEL_FAILED,
        /// A run reset failed (e.g. device related)
        [Response(-3002, "Run reset failed")]
        EVENT_RESET_RUN_FAILED,
        /// A heat reset failed (e.g. device related)
        [Response(-3003, "Event restart failed")]
        EVENT_RESTART_FAILED,
        /// A startlist reordering failed (e.g. device related)
        [Response(-3004, "Event startlist reorder failed")]
        EVENT_STARTLIST_REORDER_FAILED,
        /// Finishing a heat failed (e.g. device related)
        [Response(-3005, "Finishing heat failed")]
        EVENT_HEAT_FINISH_FAILED,
        /// A run cancellation failed (e.g. device related)
        [Response(-3006, "Run cancellation failed")]
        EVENT_RUN_CANCEL_FAILED,
        /// A runcancellation failed because of invalid reason code 
        [Response(-3007, "Run cancellation failed (invalid reason)")]
        EVENT_RUN_CANCEL_FAILED_REASON,
        /// An server error occurred while creating an event.
        [Response(-3008, "Event creation failed")]
        EVENT_CREATION_FAILED,
        /// The event could not be created because there are insufficient timing points
        [Response(-3009, "Insufficient Timing Points")]
        EVENT_CREATION_INSUFF_TPS,
        /// The event could not be created because a starter number is assigned twice.
        [Response(-3010, "Startnumber is already in use")]
        EVENT_DUPLICATED_START_NUMBER,
        /// An manipulation command could not be executed, because the given heat does not exist.
        [Response(-3011, "Heat does not exist")]
        EVENT_HEAT_DOES_NOT_EXIST,
        /// The removal of an event was failed
        [Response(-3012, "Event deletion failed")]
        EVENT_DELETION_FAILED,
        /// The name of the event is invalid
        [Response(-3013, "Event name invalid")]
        EVENT_NAME_INVALID,
        /// The event update failed
        [Response(-3014, "Event could not be updated")]
        EVENT_UPDATE_FAILED,
        /// A run reassign  failed (e.g. device related)
        [Response(-3015, "Run could not be reassigned")]
        EVENT_REASSIGN_RUN_FAILED,
        /// A heat activation failed (e.g. device related)
        [Response(-3016, "Heat could not be activated")]
        EVENT_HEAT_ACTIVATION_FAILED,
        /// A heat deactivation failed (e.g. device related)
        [Response(-3017, "Heat could not be deactivated")]
        EVENT_HEAT_DEACTIVATION_FAILED,
        /// An event is already finished
        [Response(-3018, "Event is alreay finished")]
        EVENT_ALREADY_FINISHED,
        /// Undoing the run cancellation failed (e.g. device related)
        [Response(-3019, "Could not undo run cancellation")]
        EVENT_RUN_RESET_CANCEL_FAILED,
        /// The heat edit command could not be excecuted because there are insufficient timing points
        [Response(-3020, "Heat update failed because of insufficient Timing Points")]
        EVENT_HEAT_UPDATE_INSUFF_TPS,

        //##################################
        //  Dtos
        //##################################
        /// The dto validation failed
        [Response(-4000, "The dto could not be validated")]
        DTO_VALIDATION_FAILED,
        /// The image datatype is not supported
        [Response(-4001, "The image datatype is not supported")]
        DTO_INVALID_IMAGE_TYPE,

        //##################################
        //  Timing Points
        //##################################
        /// The given Timing Points account does not exists.
        [Response(-5000, "Timing points account does not exists.")]
        TP_ACCOUNT_DOES_NOT_EXISTS,
        /// The given Timing Points account does already exists.
        [Response(-5001, "Timing points account already exists.")]
        TP_ACCOUNT_ALREADY_EXISTS,
        /// The given email is not valid (regex based).
        [Response(-5002, "Invalid order email.")]
        TP_INVALID_ORDER_EMAIL,

        //##################################
        //  Competitors
        //##################################
        /// Something went wrong while updating the given competitor.
        [Response(-6000, "Competitor update failed.")]
        COMPETITOR_UPDATE_FAILED,
        /// Something went wrong while deleting the given competitor.
        [Response(-6001, "Competitor deletion failed.")]
        COMPETITOR_DELETION_FAILED,
        /// Something went wrong while registering the given competitor.
        [Response(-6002, "Competitor public registration failed.")]
        COMPETITOR_REGISTRATION_FAILED,

        //##################################
        //  Mappings
        //##################################
        /// Something went wrong while mapping the DTO to or from JSON.
        [Response(-7000, "JSON data could not be mapped.")]
        JSON_MAPPING_FAILED,

        //##################################
        //  ManualTrigger
        //##################################
        /// A manual trigger couldn't be created
        [Response(-8000, "Manual Trigger could not be created")]
        MANUAL_TRIGGER_CREATION_FAILED,

        //##################################
        //  Default
        //##################################
        /// A default unknown error fallback used when the client deserialize a response code value which is unknown.
        [Response(-9999, "Unknown error")]
        UNKNOWN,
    }
}
