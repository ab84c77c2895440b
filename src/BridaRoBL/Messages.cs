using GarlanixUIUtilities.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace BridaRoBL
{
    /// <summary>
    /// Every message on the pipe carries its id; ProcessMessage reads it first and then parses the
    /// whole text again as the message type that the id names. Fields are snake_case on the wire;
    /// the messages inherit that naming from here.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class MessageBase
    {
        public uint Id { get; set; }
    }

    public class CommMessageBase : MessageBase
    {
        public enum MsgId : uint
        {
            PLUGIN_REGISTER = 1,
            PLUGIN_UNREGISTER = 2,
            PLUGIN_ACTIVATE = 3,
            PLUGIN_DEACTIVATE = 4,
            PLUGIN_MANIFEST_UPDATE = 5,
            PLUGIN_TOOL_CHANGE = 6,
            CROWN_EVENT = 7,
            CLOSE_OVERLAY = 8,
            ACTIVATE_DPI_OVERLAY = 9,
            UPDATE_DPI_OVERLAY = 10,
            NOTIFICATION_EVENT = 11,
            TASK_STATUS_EVENT = 12,

            // Sent by the overlay to the device manager
            TOOL_OPTION_CHANGED = 13
        }
    }

    public class PluginRegisterMessage : CommMessageBase
    {
        public string PluginGuid { get; set; }
        public PluginToolsManifest Tools { get; set; }
    }

    public class PluginUnregisterMessage : CommMessageBase
    {
        public string PluginGuid { get; set; }
    }

    public class PluginDeactivateMessage : CommMessageBase
    {
        public string PluginGuid { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class TaskOption
    {
        public string CurrentTool { get; set; }
        public string CurrentToolOption { get; set; }
    }

    public class CrownEventMessage : CommMessageBase
    {
        public string PluginGuid { get; set; }
        public CrownEventTypes CrownEvent { get; set; }
        public string TaskId { get; set; }
        public TaskOption TaskOptions { get; set; }
        public string CrownEventValue { get; set; }
        public int ProcessId { get; set; }
    }

    public class ToolChangeMessage : CommMessageBase
    {
        public string PluginGuid { get; set; }
        public TaskOption TaskOptions { get; set; }
        public int ProcessId { get; set; }
    }

    /// <summary>
    /// DeviceEvent and TaskOptions are not sent by the manager; DPIViewModel fills them from Mode
    /// and IsEditing before handling the message.
    /// </summary>
    public class DPIEventMessage : CommMessageBase
    {
        public CrownEventTypes DeviceEvent { get; set; }
        public TaskOption TaskOptions { get; set; }
        public int DeviceType { get; set; }
        public int? MinValue { get; set; }
        public int? MaxValue { get; set; }
        public int Value { get; set; }
        public string ProfileGuid { get; set; }
        public string IconPath { get; set; }
        public string Mode { get; set; }
        public bool IsEditing { get; set; }
    }

    public class NotificationEventMessage : CommMessageBase
    {
        public NotificationEventTypes Event { get; set; }
        public int Value { get; set; }
        public bool FosterMini { get; set; }
        // Milliseconds the pop-up stays up; zero or less means the default
        public int duration { get; set; }
    }

    public class TaskStatusEventMessage : CommMessageBase
    {
        public TaskStatusEventTypes Event { get; set; }
        public TaskState State { get; set; }
        public TaskState notificationState { get; set; }
        public TaskState IconState { get; set; }
    }
}
