using System.IO;
using System.Linq;
using BridaRoBL;
using Newtonsoft.Json;
using Xunit;

namespace BridaRo.Tests
{
    public class WireContractTests
    {
        [Fact]
        public void SampleCrownEventParsesAsProcessMessageParsesIt()
        {
            string line = File.ReadLines("messages.jsonl").First(l => l.Contains("\"crown_event\":\"VALUE_CHANGED\""));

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
    }
}
