// Stand-in for the device manager, the host program that drives the overlay and isn't part of
// this repository. It places the sample plugin's files where the overlay reads them, sends each
// line of a messages file as one message on the overlay's pipe, a short pause apart, and prints
// each message that the overlay sends back on the manager's pipe.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace DeviceManagerStub
{
    internal static class Program
    {
        // The names that BridaRo.App and BridaRoBL.PostToMgr use
        private const string MgrToUiPipeName = "BridaRoMgrToUi";
        private const string UiToMgrPipeName = "BridaRoUiToMgr";

        // The plugin that messages.jsonl registers
        private const string SamplePluginGuid = "3f2a7c1e-5b6d-4e8f-9a0b-1c2d3e4f5a6b";

        private static int Main(string[] args)
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string messagesFile = args.Length > 0 ? args[0] : Path.Combine(baseDir, "messages.jsonl");
            int pauseMilliseconds = args.Length > 1 ? int.Parse(args[1]) : 1500;

            // The application table that the overlay's DPI pop-up reads
            string productDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BridaRo");
            string appTablePath = Path.Combine(productDir, "ApplicationTable.json");
            Directory.CreateDirectory(productDir);
            File.Copy(Path.Combine(baseDir, "ApplicationTable.json"), appTablePath, true);
            Console.WriteLine($"Application table written to {appTablePath}");

            // The sample plugin's images, in the third-party plugins folder that the overlay searches
            string pluginImagesDir = Path.Combine(productDir, "Plugins", SamplePluginGuid, "images");
            Directory.CreateDirectory(pluginImagesDir);
            foreach (string image in Directory.GetFiles(Path.Combine(baseDir, "images")))
            {
                File.Copy(image, Path.Combine(pluginImagesDir, Path.GetFileName(image)), true);
            }
            Console.WriteLine($"Sample plugin images written to {pluginImagesDir}");

            Thread listener = new Thread(ListenToOverlay) { IsBackground = true };
            listener.Start();

            using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", MgrToUiPipeName, PipeDirection.Out))
            {
                Console.WriteLine($"Connecting to the overlay's pipe {MgrToUiPipeName}...");
                pipe.Connect(30000);

                foreach (string line in File.ReadAllLines(messagesFile))
                {
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    Console.WriteLine($"-> {line}");
                    byte[] bytes = Encoding.UTF8.GetBytes(line);
                    pipe.Write(bytes, 0, bytes.Length);
                    pipe.Flush();
                    Thread.Sleep(pauseMilliseconds);
                }
            }

            // Leave the overlay time for its last answers
            Thread.Sleep(pauseMilliseconds);
            return 0;
        }

        /// <summary>
        /// Serves the manager's pipe: each connection carries one message from the overlay.
        /// </summary>
        private static void ListenToOverlay()
        {
            while (true)
            {
                using (NamedPipeServerStream server = new NamedPipeServerStream(UiToMgrPipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte))
                {
                    server.WaitForConnection();
                    using (StreamReader reader = new StreamReader(server, Encoding.UTF8))
                    {
                        Console.WriteLine($"<- {reader.ReadToEnd()}");
                    }
                }
            }
        }
    }
}
