/*
 * Checks the message contract in both directions. A VALUE_CHANGED crown line from messages.jsonl
 * must parse as MessageBase for its id and then as CrownEventMessage for its fields. PostToMgr
 * must write a tool-option-changed message that a listening ManagerPipe can parse, and must return
 * within two seconds when nothing listens. messages.jsonl is read relative to the working
 * directory.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using BridaRoBL;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BridaRo.Tests
{
    public class WireContractTests
    {
        [Fact]
        public void SampleCrownEventParsesAsProcessMessageParsesIt()
        {
            // Takes the first line containing that exact key and value; First throws
            // InvalidOperationException if the file has none.
            string line = File.ReadLines("messages.jsonl").First(l => l.Contains("\"crown_event\":\"VALUE_CHANGED\""));

            // The line is parsed twice: first as the base type only to read the id, then as the
            // full message type.
            MessageBase messageBase = JsonConvert.DeserializeObject<MessageBase>(line);
            Assert.Equal((uint)CommMessageBase.MsgId.CROWN_EVENT, messageBase.Id);

            CrownEventMessage message = JsonConvert.DeserializeObject<CrownEventMessage>(line);
            Assert.Equal("3f2a7c1e-5b6d-4e8f-9a0b-1c2d3e4f5a6b", message.PluginGuid);
            Assert.Equal(CrownEventTypes.VALUE_CHANGED, message.CrownEvent);
            Assert.Equal("changetoolvalue", message.TaskId);
            Assert.Equal("brush", message.TaskOptions.CurrentTool);
            Assert.Equal("size", message.TaskOptions.CurrentToolOption);
            Assert.Equal("12", message.CrownEventValue);
        }

        [Fact]
        public void PostToMgrDeliversToAListeningManager()
        {
            using (ManagerPipe manager = new ManagerPipe())
            {
                PostToMgr.SendToolOptionChanged("plugin", "changetoolvalue", new TaskOption { CurrentTool = "brush", CurrentToolOption = "opacity" });

                JObject message = manager.Received();
                Assert.Equal((uint)CommMessageBase.MsgId.TOOL_OPTION_CHANGED, (uint)message["id"]);
                Assert.Equal("plugin", (string)message["plugin_guid"]);
                Assert.Equal("changetoolvalue", (string)message["task_id"]);
                Assert.Equal("brush", (string)message["task_options"]["current_tool"]);
                Assert.Equal("opacity", (string)message["task_options"]["current_tool_option"]);
            }
        }

        [Fact]
        public void PostToMgrReturnsWhenNoManagerListens()
        {
            Stopwatch stopwatch = Stopwatch.StartNew();

            PostToMgr.SendToolOptionChanged("plugin", "changetoolvalue", new TaskOption { CurrentTool = "brush", CurrentToolOption = "size" });

            // Only an upper bound is asserted, so the sender's exact connect timeout can change as
            // long as it stays under 2000 ms.
            Assert.True(stopwatch.ElapsedMilliseconds < 2000);
        }
    }
}
