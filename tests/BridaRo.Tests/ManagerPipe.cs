using System;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using BridaRoBL;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BridaRo.Tests
{
    /// <summary>
    /// Listens on the device manager's pipe for the one message that PostToMgr sends. Byte mode,
    /// since Mono serves no message-mode pipes.
    /// </summary>
    internal sealed class ManagerPipe : IDisposable
    {
        private readonly NamedPipeServerStream _server = new NamedPipeServerStream(PostToMgr.PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte);
        private readonly Task<string> _received;

        public ManagerPipe()
        {
            _received = Task.Run(() =>
            {
                _server.WaitForConnection();
                return new StreamReader(_server).ReadToEnd();
            });
        }

        public JObject Received()
        {
            Assert.True(_received.Wait(5000), "nothing reached the manager's pipe");
            return JObject.Parse(_received.Result);
        }

        public void Dispose()
        {
            _server.Dispose();
        }
    }
}
