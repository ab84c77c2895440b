/*
 * Receives JSON messages over a named pipe and raises each one on the WPF main window as a routed
 * event. CreatePipeServer starts two background STA threads. PipeServer reads whole pipe messages,
 * queues each under the queue's SyncRoot lock and signals an AutoResetEvent. MessageDispatcher
 * wakes on that signal, drains the queue and runs ProcessMessage on the UI thread through
 * Dispatcher.Invoke. ProcessMessage reads the Id, then deserializes the matching concrete message
 * type. StopPipeServer aborts and joins both threads. All state is static, so the process holds
 * one set of these threads.
 */
using System;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Windows;
using Newtonsoft.Json;
using GarlanixUIUtilities;
using BridaRoBL;

namespace BridaRo.Utils
{
    public class NamedPipeMgrToUiService
    {
        /// <summary>
        /// Size in bytes of each pipe read and of the char buffer; a UTF-8 byte yields at most one
        /// char, so the char buffer is never too small.
        /// </summary>
        private static readonly int _bufferSize = 8192;
        /// <summary>
        /// Set by the reader thread, but only that thread's local reference is disposed when it
        /// ends.
        /// </summary>
        private static NamedPipeServerStream _pipeServer;

        // Contains the messages to dispatch to the Application thread
        private static AutoResetEvent _serverMessageAvailableEvent = new AutoResetEvent(false);
        /// <summary>
        /// Shared between the reader and the dispatcher; every Enqueue and Dequeue runs under its
        /// SyncRoot lock.
        /// </summary>
        private static Queue _serverMessages = new Queue();
        private static Thread _pipeServerThread;
        private static Thread _messageDispatcherThread;

        /// <summary>
        /// Starts the dispatcher before the reader, so a consumer is waiting before the first
        /// message can be queued; being background threads, neither keeps the process alive.
        /// </summary>
        public static void CreatePipeServer(string pipeName)
        {
            GarlanixTracer.TraceInformation("[OVERLAY] [PIPEIPC] Creating Server Message Dispatcher");
            // Start the message dispatcher thread first
            // Create dispatcher thread and set as background so it will be closed when process is closed
            _messageDispatcherThread = new Thread(new ThreadStart(MessageDispatcher));
            _messageDispatcherThread.SetApartmentState(ApartmentState.STA);
            _messageDispatcherThread.IsBackground = true;
            _messageDispatcherThread.Start();

            GarlanixTracer.TraceInformation($"[OVERLAY] [PIPEIPC] Creating PipeServer, pipeName={pipeName}");
            // Create pipe server thread and set as background so it will be closed when process is closed
            _pipeServerThread = new Thread(new ParameterizedThreadStart(PipeServer));
            _pipeServerThread.SetApartmentState(ApartmentState.STA);
            _pipeServerThread.IsBackground = true;
            _pipeServerThread.Start(pipeName);
        }


        /// <summary>
        /// Aborting throws ThreadAbortException in each thread, where their handlers trace it and
        /// the reader's finally disposes its stream; the joins make sure both have ended before
        /// this returns. pipeName is only traced, and CreatePipeServer must have run first.
        /// </summary>
        public static void StopPipeServer(string pipeName)
        {
            GarlanixTracer.TraceInformation($"[OVERLAY] [PIPEIPC] Stopping PipeServer, pipeName={pipeName}");
            _pipeServerThread.Abort();
            _messageDispatcherThread.Abort();
            _pipeServerThread.Join();
            _messageDispatcherThread.Join();
            GarlanixTracer.TraceInformation("[OVERLAY] [PIPEIPC] PipeServer stopped");
        }

        /// <summary>
        /// Loops until aborted. One signal of the AutoResetEvent drains every queued message, so
        /// several messages queued before it wakes are handled in a single pass. Invoke blocks
        /// until the UI thread finishes each message, which keeps them in arrival order and one at
        /// a time.
        /// </summary>
        private static void MessageDispatcher()
        {
            try
            {
                while (true)
                {
                    _serverMessageAvailableEvent.WaitOne();
                    while (_serverMessages.Count > 0)
                    {
                        string stringMsg;
                        // Only the Dequeue is locked; the UI work below runs outside the lock, so
                        // the reader can keep queueing meanwhile.
                        lock (_serverMessages.SyncRoot)
                        {
                            stringMsg = (string)_serverMessages.Dequeue();
                        }
                        GarlanixTracer.TraceInformation($"[OVERLAY] [PIPEIPC] Processing message={stringMsg}");

                        // Invoke handler in the UI thread
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Exceptions from one message are caught here, so a bad message is
                            // traced and the dispatcher keeps running.
                            try
                            {
                                // The reader queues only StringBuilder results, which are never
                                // null, so this branch is just a trace.
                                if (stringMsg != null)
                                {
                                    ProcessMessage(stringMsg);
                                }
                                else
                                {
                                    GarlanixTracer.TraceError("[OVERLAY] [PIPEIPC] [WARN] Empty message called ");
                                }
                            }
                            catch (NullReferenceException)
                            {
                                // A NullReferenceException while the main window is gone is traced
                                // as information; with a window still present it is traced as a
                                // warning.
                                if (Application.Current.MainWindow == null)
                                {
                                    GarlanixTracer.TraceInformation("[OVERLAY] [PIPEIPC] PipeServer ProcessMessage aborted processing of current message (MainWindow no longer available)");
                                }
                                else
                                {
                                    GarlanixTracer.TraceWarning("[OVERLAY] [PIPEIPC] [WARN]: PipeServer ProcessMessage caught NullReferenceException");
                                }
                            }
                            catch (Exception e)
                            {
                                GarlanixTracer.TraceError($"[OVERLAY] [PIPEIPC] [ERROR] Caught exception in PipeServer ProcessMessage: {e.Message}, Message: {stringMsg}");
                                GarlanixTracer.TraceException(e);
                            }
                        });
                    }
                }
            }
            catch (ThreadAbortException)
            {
                // An abort from StopPipeServer ends up here; any other exception that escapes the
                // loop is traced below, and in both cases the thread ends and no further queued
                // messages are dispatched.
                GarlanixTracer.TraceWarning("[OVERLAY] [PIPEIPC] PipeServer MessageDispatcher aborted");
            }
            catch (Exception exc)
            {
                GarlanixTracer.TraceError($"[OVERLAY] [PIPEIPC] [WARN] Caught exception in PipeServer MessageDispatcher: {exc.Message}");
                GarlanixTracer.TraceException(exc);
            }
        }

        /// <summary>
        /// The stream is held in a static field for the life of the thread and disposed when the
        /// thread ends, so a later server can take the pipe name again.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "Coverity will not break flow go from server to client")]
        private static void PipeServer(object pipeName)
        {
            // A Decoder keeps partial UTF-8 sequences between calls, so a multi-byte character
            // split across two reads still decodes correctly.
            Decoder decoder = Encoding.UTF8.GetDecoder();

            byte[] buffer = new byte[_bufferSize];
            char[] charBuffer = new char[_bufferSize];
            int bytes;
            StringBuilder messageBuilder = new StringBuilder();
            NamedPipeServerStream pipeServer = null;

            try
            {
                // One instance, inbound only, in message mode, so each client write arrives as one
                // message whose end IsMessageComplete reports. Creating it a second time under a
                // name already in use throws, and the catch below traces that and ends this
                // thread.
                _pipeServer = pipeServer = new NamedPipeServerStream((string)pipeName, PipeDirection.In, 1, PipeTransmissionMode.Message, PipeOptions.Asynchronous);
                while (true)
                {
                    GarlanixTracer.TraceInformation($"[OVERLAY] [PIPEIPC] PipeServer thread waiting for connection, pipeName={pipeName}");
                    // Blocks until a client connects; once that client closes, the pipe is
                    // disconnected and the loop waits here for the next one.
                    _pipeServer.WaitForConnection();

                    do
                    {
                        // Read the request from the client.
                        messageBuilder.Length = 0;
                        // Reads chunks until the message is complete. Example: a 20000-byte
                        // message gives reads of 8192, 8192 and 3616 bytes, and IsMessageComplete
                        // is true only after the third, so all three are joined into one string.
                        do
                        {
                            bytes = _pipeServer.Read(buffer, 0, _bufferSize);
                            if (bytes > 0)
                            {
                                int charCount = decoder.GetCharCount(buffer, 0, bytes);
                                decoder.GetChars(buffer, 0, bytes, charBuffer, 0);
                                messageBuilder.Append(charBuffer, 0, charCount);
                            }
                        } while (bytes > 0 && !_pipeServer.IsMessageComplete); // Last chunk read will have zero bytes

                        // Drops any leftover partial character so it cannot carry into the next
                        // message.
                        decoder.Reset();  // clear decoder of state

                        // A read of 0 bytes means the client closed its end: nothing is queued,
                        // and the outer loop ends so the pipe is disconnected.
                        if (bytes > 0)
                        {
                            lock (_serverMessages.SyncRoot)
                            {
                                _serverMessages.Enqueue(messageBuilder.ToString());
                            }

                            // Set after the lock is released; an AutoResetEvent set several times
                            // before the dispatcher waits still wakes it once, which is why the
                            // dispatcher drains the whole queue.
                            _serverMessageAvailableEvent.Set();
                        }

                    }
                    while (bytes != 0);

                    _pipeServer.Disconnect();
                }
            }
            catch (ThreadAbortException exc)
            {
                GarlanixTracer.TraceInformation($"[OVERLAY] [PIPEIPC] MgrToUi pipe server aborted: {exc.Message}");
            }
            catch (Exception exc)
            {
                // Any other failure is traced and ends this thread, and finally still disposes
                // whatever stream it created.
                GarlanixTracer.TraceInformation($"[OVERLAY] [PIPEIPC] [ERROR] Caught exception in MgrToUi pipe server: {exc.Message}");
            }
            finally
            {
                // Only the stream this thread created, so a failed second server leaves a
                // running one alone.
                pipeServer?.Dispose();
            }
        }

        /// <summary>
        /// Returns without action for a null or empty string, or when there is no main window.
        /// Otherwise the JSON is parsed twice, first as MessageBase to read Id and then as the
        /// concrete type, and the result is wrapped in a routed event raised on the main window.
        /// RaiseEvent needs the UI thread, which the dispatcher's Invoke provides.
        /// </summary>
        public static void ProcessMessage(string msg)
        {
            if (string.IsNullOrEmpty(msg))
                return;

            // Do not process messages if the Wpf Application has lost window
            if (Application.Current.MainWindow == null)
                return;

            // A JSON literal null gives a null messageBase, so reading Id throws
            // NullReferenceException, which the dispatcher catches and traces.
            MessageBase messageBase = JsonConvert.DeserializeObject<MessageBase>(msg);

            switch (messageBase.Id)
            {
                case (uint)CommMessageBase.MsgId.PLUGIN_REGISTER:
                    GarlanixTracer.TraceInformation("NamedPipeMgrToUiService.ProcessMessage() - IPC Message received: LDEVICEMGR_PLUGIN_REGISTER");
                    PluginRegisterMessage pluginRegisterMessage = JsonConvert.DeserializeObject<PluginRegisterMessage>(msg);
                    Application.Current.MainWindow.RaiseEvent(new MainWindow.PluginRegisterChangeEventArgs(pluginRegisterMessage));
                    break;
                case (uint)CommMessageBase.MsgId.PLUGIN_UNREGISTER:
                    GarlanixTracer.TraceInformation("NamedPipeMgrToUiService.ProcessMessage() - IPC Message received: LDEVICEMGR_PLUGIN_UNREGISTER");
                    PluginUnregisterMessage pluginUnregisterMessage = JsonConvert.DeserializeObject<PluginUnregisterMessage>(msg);
                    Application.Current.MainWindow.RaiseEvent(new MainWindow.PluginUnRegisterChangeEventArgs(pluginUnregisterMessage));
                    break;
                case (uint)CommMessageBase.MsgId.CROWN_EVENT:
                    GarlanixTracer.TraceInformation("NamedPipeMgrToUiService.ProcessMessage() - IPC Message received: LDEVICEMGR_CROWN_EVENT");
                    CrownEventMessage crownEventMessage = JsonConvert.DeserializeObject<CrownEventMessage>(msg);
                    Application.Current.MainWindow.RaiseEvent(new MainWindow.CrownEventChangeEventArgs(crownEventMessage));
                    break;
                case (uint)CommMessageBase.MsgId.NOTIFICATION_EVENT:
                    GarlanixTracer.TraceInformation("NamedPipeMgrToUiService.ProcessMessage() - IPC Message received: LDEVICEMGR_NOTIFICATION_EVENT");
                    NotificationEventMessage notificationEventMessage = JsonConvert.DeserializeObject<NotificationEventMessage>(msg);
                    Application.Current.MainWindow.RaiseEvent(new MainWindow.NotificationEventChangeEventArgs(notificationEventMessage));
                    break;
                case (uint)CommMessageBase.MsgId.TASK_STATUS_EVENT:
                    GarlanixTracer.TraceInformation("NamedPipeMgrToUiService.ProcessMessage() - IPC Message received: LDEVICEMGR_TASK_STATUS_EVENT");
                    TaskStatusEventMessage taskStatusEventMessage = JsonConvert.DeserializeObject<TaskStatusEventMessage>(msg);
                    Application.Current.MainWindow.RaiseEvent(new MainWindow.TaskStatusChangeEventArgs(taskStatusEventMessage));
                    break;
                // Nothing is read from the message here; it is raised as a deactivate event
                // carrying a null PluginGuid.
                case (uint)CommMessageBase.MsgId.CLOSE_OVERLAY:
                    GarlanixTracer.TraceInformation("NamedPipeMgrToUiService.ProcessMessage() - IPC Message received: LDEVICEMGR_CLOSE_OVERLAY");
                    PluginDeactivateMessage pluginDeactivateCloseOverlay = new PluginDeactivateMessage { PluginGuid = null };
                    Application.Current.MainWindow.RaiseEvent(new MainWindow.PluginDeactivateChangeEventArgs(pluginDeactivateCloseOverlay));
                    break;
                case (uint)CommMessageBase.MsgId.PLUGIN_DEACTIVATE:
                    GarlanixTracer.TraceInformation("NamedPipeMgrToUiService.ProcessMessage() - IPC Message received: LDEVICEMGR_PLUGIN_DEACTIVATE");
                    PluginDeactivateMessage pluginDeactivateMessage = JsonConvert.DeserializeObject<PluginDeactivateMessage>(msg);
                    Application.Current.MainWindow.RaiseEvent(new MainWindow.PluginDeactivateChangeEventArgs(pluginDeactivateMessage));
                    break;
                case (uint)CommMessageBase.MsgId.PLUGIN_TOOL_CHANGE:
                    GarlanixTracer.TraceInformation("NamedPipeMgrToUiService.ProcessMessage() - IPC Message received: LDEVICEMGR_PLUGIN_TOOL_CHANGE");
                    ToolChangeMessage toolChangeMessage = JsonConvert.DeserializeObject<ToolChangeMessage>(msg);
                    Application.Current.MainWindow.RaiseEvent(new MainWindow.ToolChangeChangeEventArgs(toolChangeMessage));
                    break;
                // Only traced; no event is raised for this id.
                case (uint)CommMessageBase.MsgId.PLUGIN_ACTIVATE:
                    GarlanixTracer.TraceInformation("NamedPipeMgrToUiService.ProcessMessage() - IPC Message received: LDEVICEMGR_PLUGIN_ACTIVATE - not implemented");
                    break;
                // A manifest update is parsed as a register message and goes out through the same
                // register event.
                case (uint)CommMessageBase.MsgId.PLUGIN_MANIFEST_UPDATE:
                    GarlanixTracer.TraceInformation("NamedPipeMgrToUiService.ProcessMessage() - IPC Message received: LDEVICEMGR_MANIFEST_UPDATE");
                    PluginRegisterMessage pluginRegisterMessageMan = JsonConvert.DeserializeObject<PluginRegisterMessage>(msg);
                    Application.Current.MainWindow.RaiseEvent(new MainWindow.PluginRegisterChangeEventArgs(pluginRegisterMessageMan));
                    break;
                case (uint)CommMessageBase.MsgId.ACTIVATE_DPI_OVERLAY:
                    GarlanixTracer.TraceInformation("NamedPipeMgrToUiService.ProcessMessage() - IPC Message received: LDEVICEMGR_ACTIVATE_DPI_OVERLAY");
                    DPIEventMessage dpiEventMessage = JsonConvert.DeserializeObject<DPIEventMessage>(msg);
                    Application.Current.MainWindow.RaiseEvent(new MainWindow.ActivateDPIOverlayChangeEventArgs(dpiEventMessage));
                    break;
                case (uint)CommMessageBase.MsgId.UPDATE_DPI_OVERLAY:
                    GarlanixTracer.TraceInformation("NamedPipeMgrToUiService.ProcessMessage() - IPC Message received: LDEVICEMGR_UPDATE_DPI_OVERLAY");
                    DPIEventMessage dpiEventMessageUpdate = JsonConvert.DeserializeObject<DPIEventMessage>(msg);
                    Application.Current.MainWindow.RaiseEvent(new MainWindow.UpdateDPIOverlayChangeEventArgs(dpiEventMessageUpdate));
                    break;
                // An unknown id is traced in decimal and hex, and the message is then dropped.
                default:
                    GarlanixTracer.TraceError($"[OVERLAY] [PIPEIPC] ERROR: Unknown IPC message type received! Message ID: {messageBase.Id} (0x{messageBase.Id:x})");
                    break;
            }
        }
    }
}
