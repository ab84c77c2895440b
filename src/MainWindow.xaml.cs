/*
 * Routes incoming messages to three overlay screens and a task status object through tunneling
 * routed events, and links the process to two machine-wide named events. The constructor opens or
 * creates the named instance event, loads the XAML, arms a wait on the shutdown event, builds the
 * screens, and then attaches a handler for each of nine routed events. Each handler hides the
 * screens that should not show and passes its message to one target. The Raise methods wrap a
 * message in its args and call RaiseEvent on the window. When any process signals the shutdown
 * event, a thread-pool callback ends this process.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Principal;
using BridaRoBL;

namespace BridaRo
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Receives plugin, crown and tool change messages; the notification and both DPI handlers
        /// hide it.
        /// </summary>
        private readonly MainScreen _mainScreen;
        /// <summary>
        /// Receives both DPI overlay messages after its app table is reloaded; the plugin, crown,
        /// tool change and notification handlers hide it.
        /// </summary>
        private readonly DPIScreen _dpiScreen;
        /// <summary>
        /// Receives notification messages; the plugin, crown and tool change handlers hide it, and
        /// the DPI and task status handlers leave it as it is.
        /// </summary>
        private readonly NotificationScreen _notificationScreen;
        /// <summary>
        /// Receives only task status messages, and its handler does not change which screen is
        /// showing.
        /// </summary>
        private readonly TaskStatus _taskStatus;
        /// <summary>
        /// Keeps the named instance event open for as long as this window object is alive; nothing
        /// in this class waits on it or sets it.
        /// </summary>
        private WaitHandle _globalInstanceEventHandle;
        public MainWindow()
        {
            GarlanixUIUtilities.GarlanixTracer.TraceInformation("MainWindow.MainWindow() - Start");

            // Runs before InitializeComponent, so if creating or opening the named event throws,
            // the exception leaves the constructor before any XAML is loaded.
            RegisterGlobalInstanceEvent();
            InitializeComponent();
            // Arms the shutdown wait after the XAML loads but before the screens exist; if the
            // shutdown event is already signalled, the exit callback can run on a pool thread
            // while construction is still going on.
            RegisterGlobalShutdownEvent();

            // The screens are created before any handler is attached, so no handler can find one
            // of these fields still null.
            _mainScreen = new MainScreen();
            _dpiScreen = new DPIScreen();
            _notificationScreen = new NotificationScreen();
            _taskStatus = new TaskStatus();

            // Each event tunnels from the root toward its source, and the window is the root, so
            // these handlers run whether the event is raised on the window or on an element inside
            // it.
            this.AddHandler(PluginRegisterChangeUpdatedEvent, new PluginRegisterChangeEventHandler(MainWindow_PluginRegisterChangeUpdated));
            this.AddHandler(PluginUnRegisterChangeUpdatedEvent, new PluginUnRegisterChangeEventHandler(MainWindow_PluginUnRegisterChangeUpdated));
            this.AddHandler(CrownEventChangeUpdatedEvent, new CrownEventChangeEventHandler(MainWindow_CrownEventChangeUpdated));
            this.AddHandler(PluginDeactivateChangeUpdatedEvent, new PluginDeactivateChangeEventHandler(MainWindow_PluginDeactivateChangeUpdated));
            this.AddHandler(ToolChangeChangeUpdatedEvent, new ToolChangeChangeEventHandler(MainWindow_ToolChangeChangeUpdated));
            this.AddHandler(ActivateDPIOverlayChangeUpdatedEvent, new ActivateDPIOverlayChangeEventHandler(MainWindow_ActivateDPIOverlayChangeUpdated));
            this.AddHandler(UpdateDPIOverlayChangeUpdatedEvent, new UpdateDPIOverlayChangeEventHandler(MainWindow_UpdateDPIOverlayChangeUpdated));
            this.AddHandler(NotificationEventChangeUpdatedEvent, new NotificationEventChangeEventHandler(MainWindow_NotificationEventChangeUpdated));
            this.AddHandler(TaskStatusEventChangeUpdatedEvent, new TaskStatusChangeEventHandler(MainWindow_TaskStatusChangeUpdated));

            GarlanixUIUtilities.GarlanixTracer.TraceInformation("MainWindow.MainWindow() - Initialized");
        }

        /// <summary>
        /// The native window handle exists only once the source is initialized; in the constructor
        /// WindowInteropHelper.Handle would still be zero, so the handle is passed to the utility
        /// here.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            GarlanixUIUtilities.WindowsServices.SetWindowExTransparent(new System.Windows.Interop.WindowInteropHelper(this).Handle);
        }
        

        #region PluginRegisterChangeUpdated
        /// <summary>
        /// Hides the DPI and notification screens first and then hands the message to the main
        /// screen, so the main screen is the only overlay left to react.
        /// </summary>
        void MainWindow_PluginRegisterChangeUpdated(object sender, PluginRegisterChangeEventArgs e)
        {
            GarlanixUIUtilities.GarlanixTracer.TraceInformation("MainWindow.MainWindow_PluginRegisterChangeUpdated() - Start");

            _dpiScreen.HideScreen();
            _notificationScreen.HideScreen();
            _mainScreen.PluginRegistrationHandle(e.PluginRegisterMessage);
        }
        /// <summary>
        /// Static, so it is registered once per process; RegisterRoutedEvent rejects a second event
        /// with the same name on the same owner type, so every name registered on MainWindow must
        /// stay unique.
        /// </summary>
        public static readonly RoutedEvent PluginRegisterChangeUpdatedEvent = EventManager.RegisterRoutedEvent("PluginRegisterChangeUpdated", RoutingStrategy.Tunnel, typeof(PluginRegisterChangeEventHandler), typeof(MainWindow));


        /// <summary>
        /// Carries a plugin registration message through the route; the parameterless constructor
        /// binds the args to their routed event, which RaiseEvent needs in order to know what to
        /// route.
        /// </summary>
        public class PluginRegisterChangeEventArgs : RoutedEventArgs
        {
            public PluginRegisterChangeEventArgs() : base()
            {
                this.RoutedEvent = MainWindow.PluginRegisterChangeUpdatedEvent;
            }
            /// <summary>
            /// Chains to the parameterless constructor, so the routed event is set before the
            /// message is stored.
            /// </summary>
            public PluginRegisterChangeEventArgs(PluginRegisterMessage pluginRegisterMessage) : this()
            {
                this.PluginRegisterMessage = pluginRegisterMessage;
            }

            public PluginRegisterMessage PluginRegisterMessage;
        }

        public delegate void PluginRegisterChangeEventHandler(object sender, PluginRegisterChangeEventArgs e);
        #endregion PluginRegisterChangeUpdated



        #region PluginUnRegisterChangeUpdated
        /// <summary>
        /// Follows the same hide-then-forward order as registration and ends in the main screen's
        /// unregistration handling.
        /// </summary>
        void MainWindow_PluginUnRegisterChangeUpdated(object sender, PluginUnRegisterChangeEventArgs e)
        {
            GarlanixUIUtilities.GarlanixTracer.TraceInformation("MainWindow.MainWindow_PluginUnRegisterChangeUpdated() - Start");

            _dpiScreen.HideScreen();
            _notificationScreen.HideScreen();
            _mainScreen.PluginUnRegistrationHandle(e.PluginUnRegisterMessage);
        }
        public static readonly RoutedEvent PluginUnRegisterChangeUpdatedEvent = EventManager.RegisterRoutedEvent("PluginUnRegisterChangeUpdated", RoutingStrategy.Tunnel, typeof(PluginUnRegisterChangeEventHandler), typeof(MainWindow));

        /// <summary>
        /// Lets callers subscribe with += and -= instead of calling AddHandler and RemoveHandler
        /// with the routed event field.
        /// </summary>
        public event PluginUnRegisterChangeEventHandler PluginUnRegisterChangeUpdated
        {
            add { AddHandler(PluginUnRegisterChangeUpdatedEvent, value); }
            remove { RemoveHandler(PluginUnRegisterChangeUpdatedEvent, value); }
        }

        /// <summary>
        /// Like every args type here, its constructors chain so that RoutedEvent is set on every
        /// instance.
        /// </summary>
        public class PluginUnRegisterChangeEventArgs : RoutedEventArgs
        {
            public PluginUnRegisterChangeEventArgs()
                : base()
            {
                this.RoutedEvent = MainWindow.PluginUnRegisterChangeUpdatedEvent;
            }

            public PluginUnRegisterChangeEventArgs(PluginUnregisterMessage pluginUnRegisterMessage)
                : this()
            {
                this.PluginUnRegisterMessage = pluginUnRegisterMessage;
            }

            public PluginUnregisterMessage PluginUnRegisterMessage;
        }

        public delegate void PluginUnRegisterChangeEventHandler(object sender, PluginUnRegisterChangeEventArgs e);

        
        /// <summary>
        /// Wraps the message in new args and raises them on this window; handlers run
        /// synchronously, so by the time this returns the DPI and notification screens are hidden
        /// and the main screen has handled the message.
        /// </summary>
        public void RaisePluginUnRegisterChangeUpdatedEvent(PluginUnregisterMessage pluginUnRegisterMessage)
        {
            MainWindow.PluginUnRegisterChangeEventArgs newEventArgs = new MainWindow.PluginUnRegisterChangeEventArgs(pluginUnRegisterMessage);
            this.RaiseEvent(newEventArgs);
        }
        #endregion PluginUnRegisterChangeUpdated



        #region PluginDeactivateChangeUpdated
        /// <summary>
        /// Deactivation takes the same path as registration: the DPI and notification screens are
        /// hidden, then the main screen handles the message.
        /// </summary>
        void MainWindow_PluginDeactivateChangeUpdated(object sender, PluginDeactivateChangeEventArgs e)
        {
            GarlanixUIUtilities.GarlanixTracer.TraceInformation("MainWindow.MainWindow_PluginDeactivateChangeUpdated() - Start");

            _dpiScreen.HideScreen();
            _notificationScreen.HideScreen();
            _mainScreen.PluginDeactivationHandle(e.PluginDeactivateMessage);
        }
        public static readonly RoutedEvent PluginDeactivateChangeUpdatedEvent = EventManager.RegisterRoutedEvent("PluginDeactivateChangeUpdated", RoutingStrategy.Tunnel, typeof(PluginDeactivateChangeEventHandler), typeof(MainWindow));

        public event PluginDeactivateChangeEventHandler PluginDeactivateChangeUpdated
        {
            add { AddHandler(PluginDeactivateChangeUpdatedEvent, value); }
            remove { RemoveHandler(PluginDeactivateChangeUpdatedEvent, value); }
        }

        public class PluginDeactivateChangeEventArgs : RoutedEventArgs
        {
            public PluginDeactivateChangeEventArgs()
                : base()
            {
                this.RoutedEvent = MainWindow.PluginDeactivateChangeUpdatedEvent;
            }

            public PluginDeactivateChangeEventArgs(PluginDeactivateMessage pluginDeactivateMessage)
                : this()
            {
                this.PluginDeactivateMessage = pluginDeactivateMessage;
            }

            public PluginDeactivateMessage PluginDeactivateMessage;
        }

        public delegate void PluginDeactivateChangeEventHandler(object sender, PluginDeactivateChangeEventArgs e);


        /// <summary>
        /// Raises the deactivation event on this window; the window's own handler runs before this
        /// method returns.
        /// </summary>
        public void RaisePluginDeactivateChangeUpdatedEvent(PluginDeactivateMessage pluginDeactivateMessage)
        {
            MainWindow.PluginDeactivateChangeEventArgs newEventArgs = new MainWindow.PluginDeactivateChangeEventArgs(pluginDeactivateMessage);
            this.RaiseEvent(newEventArgs);
        }

        #endregion PluginDeactivateChangeUpdated


        #region CrownEventChangeUpdated
        /// <summary>
        /// Crown messages also go to the main screen after the DPI and notification screens are
        /// hidden.
        /// </summary>
        void MainWindow_CrownEventChangeUpdated(object sender, CrownEventChangeEventArgs e)
        {
            GarlanixUIUtilities.GarlanixTracer.TraceInformation("MainWindow.MainWindow_CrownEventChangeUpdated() - Start");

            _dpiScreen.HideScreen();
            _notificationScreen.HideScreen();
            _mainScreen.CrownEventHandle(e.CrownEventMessage);
        }
        public static readonly RoutedEvent CrownEventChangeUpdatedEvent = EventManager.RegisterRoutedEvent("CrownEventChangeUpdated", RoutingStrategy.Tunnel, typeof(CrownEventChangeEventHandler), typeof(MainWindow));

        public event CrownEventChangeEventHandler CrownEventChangeUpdated
        {
            add { AddHandler(CrownEventChangeUpdatedEvent, value); }
            remove { RemoveHandler(CrownEventChangeUpdatedEvent, value); }
        }


        public class CrownEventChangeEventArgs : RoutedEventArgs
        {
            public CrownEventChangeEventArgs()
                : base()
            {
                this.RoutedEvent = MainWindow.CrownEventChangeUpdatedEvent;
            }

            public CrownEventChangeEventArgs(CrownEventMessage crownEventMessage)
                : this()
            {
                this.CrownEventMessage = crownEventMessage;
            }

            public CrownEventMessage CrownEventMessage;
        }

        public delegate void CrownEventChangeEventHandler(object sender, CrownEventChangeEventArgs e);

        /// <summary>
        /// Raises the crown event on this window, and its handler runs synchronously before this
        /// method returns.
        /// </summary>
        public void RaiseCrownEventChangeUpdatedEvent(CrownEventMessage crownEventMessage)
        {
            MainWindow.CrownEventChangeEventArgs newEventArgs = new MainWindow.CrownEventChangeEventArgs(crownEventMessage);
            this.RaiseEvent(newEventArgs);
        }

        #endregion CrownEventChangeUpdated

        #region NotificationEventChangeUpdated
        /// <summary>
        /// The reverse of the plugin and crown cases: the DPI and main screens are hidden and the
        /// notification screen takes the message.
        /// </summary>
        void MainWindow_NotificationEventChangeUpdated(object sender, NotificationEventChangeEventArgs e)
        {
            GarlanixUIUtilities.GarlanixTracer.TraceInformation("MainWindow.MainWindow_CrownEventChangeUpdated() - Start");

            _dpiScreen.HideScreen();
            _mainScreen.HideScreen();
            _notificationScreen.NotificationEventHandle(e.NotificationEventMessage);
        }
        public static readonly RoutedEvent NotificationEventChangeUpdatedEvent = EventManager.RegisterRoutedEvent("NotificationEventChangeUpdated", RoutingStrategy.Tunnel, typeof(NotificationEventChangeEventHandler), typeof(MainWindow));

        /// <summary>
        /// Lets callers subscribe with += instead of calling AddHandler with the routed event
        /// field.
        /// </summary>
        public event NotificationEventChangeEventHandler NotificationEventChangeUpdated
        {
            add { AddHandler(NotificationEventChangeUpdatedEvent, value); }
            remove { RemoveHandler(NotificationEventChangeUpdatedEvent, value); }
        }


        public class NotificationEventChangeEventArgs : RoutedEventArgs
        {
            public NotificationEventChangeEventArgs()
                : base()
            {
                this.RoutedEvent = MainWindow.NotificationEventChangeUpdatedEvent;
            }

            public NotificationEventChangeEventArgs(NotificationEventMessage notificationEventMessage)
                : this()
            {
                this.NotificationEventMessage = notificationEventMessage;
            }

            public NotificationEventMessage NotificationEventMessage;
        }

        public delegate void NotificationEventChangeEventHandler(object sender, NotificationEventChangeEventArgs e);

        #endregion NotificationEventChangeUpdated

        #region TaskStatusChangeUpdated
        /// <summary>
        /// Hides no screen; the message goes straight to the task status object, so it can arrive
        /// while any overlay is showing without changing it.
        /// </summary>
        void MainWindow_TaskStatusChangeUpdated(object sender, TaskStatusChangeEventArgs e)
        {
            GarlanixUIUtilities.GarlanixTracer.TraceInformation("MainWindow.MainWindow_TaskStatusChangeUpdated() - Start");
            _taskStatus.TaskStatusEventHandle(e.TaskStatusEventMessage);
        }
        /// <summary>
        /// The registered name differs from the field name; only the registered name must be unique
        /// on MainWindow.
        /// </summary>
        public static readonly RoutedEvent TaskStatusEventChangeUpdatedEvent = EventManager.RegisterRoutedEvent("TaskStatusChangeUpdated", RoutingStrategy.Tunnel, typeof(TaskStatusChangeEventHandler), typeof(MainWindow));

        public event TaskStatusChangeEventHandler TaskStatusChangeUpdated
        {
            add { AddHandler(TaskStatusEventChangeUpdatedEvent, value); }
            remove { RemoveHandler(TaskStatusEventChangeUpdatedEvent, value); }
        }


        public class TaskStatusChangeEventArgs : RoutedEventArgs
        {
            public TaskStatusChangeEventArgs() : base()
            {
                this.RoutedEvent = MainWindow.TaskStatusEventChangeUpdatedEvent;
            }

            public TaskStatusChangeEventArgs(TaskStatusEventMessage taskStatusMessage) : this()
            {
                this.TaskStatusEventMessage = taskStatusMessage;
            }

            public TaskStatusEventMessage TaskStatusEventMessage;
        }

        public delegate void TaskStatusChangeEventHandler(object sender, TaskStatusChangeEventArgs e);
        #endregion TaskStatusChangeUpdated

        #region ToolChangeChangeUpdated
        /// <summary>
        /// Tool change messages go to the main screen after the DPI and notification screens are
        /// hidden.
        /// </summary>
        void MainWindow_ToolChangeChangeUpdated(object sender, ToolChangeChangeEventArgs e)
        {
            GarlanixUIUtilities.GarlanixTracer.TraceInformation("MainWindow.MainWindow_ToolChangeChangeUpdated() - Start");

            _dpiScreen.HideScreen();
            _notificationScreen.HideScreen();
            _mainScreen.ToolChangeHandle(e.ToolChangeMessage);
        }
        public static readonly RoutedEvent ToolChangeChangeUpdatedEvent = EventManager.RegisterRoutedEvent("ToolChangeChangeUpdated", RoutingStrategy.Tunnel, typeof(ToolChangeChangeEventHandler), typeof(MainWindow));

        public event ToolChangeChangeEventHandler ToolChangeChangeUpdated
        {
            add { AddHandler(ToolChangeChangeUpdatedEvent, value); }
            remove { RemoveHandler(ToolChangeChangeUpdatedEvent, value); }
        }


        public class ToolChangeChangeEventArgs : RoutedEventArgs
        {
            public ToolChangeChangeEventArgs() : base()
            {
                this.RoutedEvent = MainWindow.ToolChangeChangeUpdatedEvent;
            }

            public ToolChangeChangeEventArgs(ToolChangeMessage toolChangeMessage) : this()
            {
                this.ToolChangeMessage = toolChangeMessage;
            }

            public ToolChangeMessage ToolChangeMessage;
        }

        public delegate void ToolChangeChangeEventHandler(object sender, ToolChangeChangeEventArgs e);

        /// <summary>
        /// Raises the tool change event on this window; the window's own handler runs before this
        /// method returns.
        /// </summary>
        public void RaiseToolChangeChangeUpdatedEvent(ToolChangeMessage toolChangeMessage)
        {
            MainWindow.ToolChangeChangeEventArgs newEventArgs = new MainWindow.ToolChangeChangeEventArgs(toolChangeMessage);
            this.RaiseEvent(newEventArgs);
        }
        #endregion ToolChangeChangeUpdated

        /// <summary>
        /// Reloads the DPI screen's app table before hiding the main screen, so the DPI screen
        /// handles the message after its table is refreshed; the notification screen is not hidden
        /// here.
        /// </summary>
        void MainWindow_ActivateDPIOverlayChangeUpdated(object sender, ActivateDPIOverlayChangeEventArgs e)
        {
            GarlanixUIUtilities.GarlanixTracer.TraceInformation("MainWindow.MainWindow_ActivateDPIOverlayChangeUpdated() - Start");

            _dpiScreen.ReloadAppTable();
            _mainScreen.HideScreen();
            _dpiScreen.ActivateDPIOverlayHandle(e.ActivateDPIOverlayMessage);
        }
        public static readonly RoutedEvent ActivateDPIOverlayChangeUpdatedEvent = EventManager.RegisterRoutedEvent("ActivateDPIOverlayChangeUpdated", RoutingStrategy.Tunnel, typeof(ActivateDPIOverlayChangeEventHandler), typeof(MainWindow));


        /// <summary>
        /// Both DPI args types carry a DPIEventMessage; the routed event that the args set decides
        /// whether activation or update handling runs.
        /// </summary>
        public class ActivateDPIOverlayChangeEventArgs : RoutedEventArgs
        {
            public ActivateDPIOverlayChangeEventArgs() : base()
            {
                this.RoutedEvent = MainWindow.ActivateDPIOverlayChangeUpdatedEvent;
            }
            public ActivateDPIOverlayChangeEventArgs(DPIEventMessage activateDPIOverlayMessage) : this()
            {
                this.ActivateDPIOverlayMessage = activateDPIOverlayMessage;
            }

            public DPIEventMessage ActivateDPIOverlayMessage;
        }

        public delegate void ActivateDPIOverlayChangeEventHandler(object sender, ActivateDPIOverlayChangeEventArgs e);



        #region UpdateDPIOverlayChangeUpdated
        /// <summary>
        /// Same order as activation: reload the app table, hide the main screen, then pass the
        /// message to the DPI screen's update handling.
        /// </summary>
        void MainWindow_UpdateDPIOverlayChangeUpdated(object sender, UpdateDPIOverlayChangeEventArgs e)
        {
            GarlanixUIUtilities.GarlanixTracer.TraceInformation("MainWindow.MainWindow_UpdateDPIOverlayChangeUpdated() - Start");

            _dpiScreen.ReloadAppTable();
            _mainScreen.HideScreen();
            _dpiScreen.UpdateDPIOverlayHandle(e.UpdateDPIOverlayMessage);
        }
        public static readonly RoutedEvent UpdateDPIOverlayChangeUpdatedEvent = EventManager.RegisterRoutedEvent("UpdateDPIOverlayChangeUpdated", RoutingStrategy.Tunnel, typeof(UpdateDPIOverlayChangeEventHandler), typeof(MainWindow));

        public class UpdateDPIOverlayChangeEventArgs : RoutedEventArgs
        {
            public UpdateDPIOverlayChangeEventArgs() : base()
            {
                this.RoutedEvent = MainWindow.UpdateDPIOverlayChangeUpdatedEvent;
            }
            public UpdateDPIOverlayChangeEventArgs(DPIEventMessage updateDPIOverlayMessage) : this()
            {
                this.UpdateDPIOverlayMessage = updateDPIOverlayMessage;
            }

            public DPIEventMessage UpdateDPIOverlayMessage;
        }

        public delegate void UpdateDPIOverlayChangeEventHandler(object sender, UpdateDPIOverlayChangeEventArgs e);
        #endregion UpdateDPIOverlayChangeUpdated

        #region RegisterGlobalInstanceEvent
        /// <summary>
        /// Creates a global instance event, accessible to everyone, that is held for the lifetime of this window.
        /// </summary>
        private void RegisterGlobalInstanceEvent()
        {

            // The Global\ prefix places the event in the machine-wide namespace, so processes in
            // every session open the same object; the braced identifier keeps this name apart from
            // the shutdown event's name.
            string globalInstanceEventKey = "Global\\LDeviceManagerGlobal-{88DCC618-DAB0-4468-9CB9-268BEA18A042}";
            GarlanixUIUtilities.GarlanixTracer.TraceInformation(String.Format("RegisterGlobalInstanceEvent() - Global Instance event event key: {0}", globalInstanceEventKey));

            
            {
                bool globalInstanceEventCreatedNew;
                // Starts from an empty security object, so only the rule added below is granted
                // through it.
                EventWaitHandleSecurity eventWaitHandleSecurity = new EventWaitHandleSecurity();
                GarlanixUIUtilities.GarlanixTracer.TraceInformation(String.Format("RegisterGlobalInstanceEvent() - Obtained EventWaitHandleSecurity: {0}", eventWaitHandleSecurity.ToString()));


                // WorldSid is the Everyone group; it needs no domain SID, so null is passed.
                IdentityReference everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                // Synchronize lets any process wait on the event and Modify lets it set or reset
                // it; Windows applies this ACL only when this call creates the object, not when it
                // opens an existing one.
                eventWaitHandleSecurity.AddAccessRule(new EventWaitHandleAccessRule(everyone, EventWaitHandleRights.Synchronize | EventWaitHandleRights.Modify, AccessControlType.Allow));
                GarlanixUIUtilities.GarlanixTracer.TraceInformation("RegisterGlobalInstanceEvent() - Added EventWaitHandleAccessRule for Everyone");


                // Manual reset and initially not signalled; if an event with this name already
                // exists it is opened instead and createdNew is false, which is only logged, so
                // construction goes on either way. A name clash with another kind of object or an
                // access failure throws out of the constructor.
                _globalInstanceEventHandle = new EventWaitHandle(false, EventResetMode.ManualReset, globalInstanceEventKey, out globalInstanceEventCreatedNew, eventWaitHandleSecurity);

                GarlanixUIUtilities.GarlanixTracer.TraceInformation(String.Format("RegisterGlobalInstanceEvent() - EventWaitHandle result (createdNew={0}): {1}", globalInstanceEventCreatedNew, _globalInstanceEventHandle.ToString()));
            
            }
        }
        #endregion RegisterGlobalInstanceEvent

        #region RegisterGlobalShutdownEvent
        /// <summary>
        /// Registers a global shutdown event that exits the process when it is signalled.
        /// </summary>
        private void RegisterGlobalShutdownEvent()
        {
            GarlanixUIUtilities.GarlanixTracer.TraceInformation("MainWindow.RegisterGlobalShutdownEvent() - Start");

            // The same machine-wide namespace as the instance event, under a different identifier.
            string globalShutdownEventKey = "Global\\LDeviceManagerGlobal-{FFE5FFA7-0E87-4bd4-B463-88DCA58A0D05}";
            GarlanixUIUtilities.GarlanixTracer.TraceInformation(String.Format("MainWindow.RegisterGlobalShutdownEvent() - Global Shutdown event key: {0}", globalShutdownEventKey));
            {
                bool globalShutdownEventCreatedNew;
                EventWaitHandleSecurity eventWaitHandleSecurity = new EventWaitHandleSecurity();
                GarlanixUIUtilities.GarlanixTracer.TraceInformation(String.Format("MainWindow.RegisterGlobalShutdownEvent() - Obtained EventWaitHandleSecurity: {0}", eventWaitHandleSecurity.ToString()));                

                IdentityReference everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                // Grants the same Everyone rights as the instance event, so any process can set
                // this event and end every running instance.
                eventWaitHandleSecurity.AddAccessRule(new EventWaitHandleAccessRule(everyone, EventWaitHandleRights.Synchronize | EventWaitHandleRights.Modify, AccessControlType.Allow));
                GarlanixUIUtilities.GarlanixTracer.TraceInformation("MainWindow.RegisterGlobalShutdownEvent() - Added EventWaitHandleAccessRule for Everyone");

                // A manual-reset event stays signalled until something resets it; for example, if
                // a process sets it and nothing resets it, every later instance that opens it
                // exits as soon as its wait is registered.
                WaitHandle globalShutdownEventHandle = new EventWaitHandle(false, EventResetMode.ManualReset, globalShutdownEventKey, out globalShutdownEventCreatedNew, eventWaitHandleSecurity);
                GarlanixUIUtilities.GarlanixTracer.TraceInformation(String.Format("MainWindow.RegisterGlobalShutdownEvent() - EventWaitHandle result (createdNew={0}): {1}", globalShutdownEventCreatedNew, globalShutdownEventHandle));

                // A timeout of -1 waits without limit, so the callback's timedOut is always false;
                // executeOnlyOnce set to true means the callback runs at most once. The returned
                // registration is not kept.
                ThreadPool.RegisterWaitForSingleObject(globalShutdownEventHandle, RegisterGlobalShutdownEvent_Callback, null, -1, true);
                GarlanixUIUtilities.GarlanixTracer.TraceInformation("MainWindow.RegisterGlobalShutdownEvent() - Registered thread pool wait handle callback (done)");
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, not the UI thread, and uses neither state nor timedOut.
        /// </summary>
        private void RegisterGlobalShutdownEvent_Callback(Object state, bool timedOut)
        {
            GarlanixUIUtilities.GarlanixTracer.TraceInformation("MainWindow.RegisterGlobalShutdownEvent_Callback() - Environment.Exit");
            // Ends the whole process at once with exit code 0 from the pool thread, without going
            // through the dispatcher or the window's closing path.
            Environment.Exit(0);
        }
        #endregion RegisterGlobalShutdownEvent
    }
}
