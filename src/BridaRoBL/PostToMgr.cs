using System;
using System.IO.Pipes;
using System.Text;
using GarlanixUIUtilities;
using Newtonsoft.Json;

namespace BridaRoBL
{
    /// <summary>
    /// Messages from the overlay to the device manager, one connection each on the manager's pipe.
    /// </summary>
    public static class PostToMgr
    {
        public const string PipeName = "BridaRoUiToMgr";
        private const int ConnectTimeoutMilliseconds = 200;

        public static void SendToolOptionChanged(string pluginGuid, string taskId, TaskOption taskOption)
        {
            Send(JsonConvert.SerializeObject(new
            {
                id = (uint)CommMessageBase.MsgId.TOOL_OPTION_CHANGED,
                plugin_guid = pluginGuid,
                task_id = taskId,
                task_options = taskOption
            }));
        }

        /// <summary>
        /// A manager that isn't listening is traced, not thrown, and holds the caller no longer
        /// than the connect timeout.
        /// </summary>
        private static void Send(string message)
        {
            GarlanixTracer.TraceInformation($"PostToMgr.Send() - {message}");

            try
            {
                using (NamedPipeClientStream pipeClient = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                {
                    pipeClient.Connect(ConnectTimeoutMilliseconds);
                    byte[] bytes = Encoding.UTF8.GetBytes(message);
                    pipeClient.Write(bytes, 0, bytes.Length);
                    pipeClient.Flush();
                }
            }
            catch (Exception ex)
            {
                GarlanixTracer.TraceWarning($"PostToMgr.Send() - The device manager did not take the message: {ex.Message}");
            }
        }
    }
}
