/*
 * Base view model for an overlay driven by crown event messages. It keeps a dictionary of plugin
 * tool manifests for a single device id, and a one-shot fadeout timer whose expiry calls the
 * subclass's ClearOverlayState on the WPF dispatcher. It also raises events that ask the hosting
 * window to resize, blur or show itself. PluginRegistrationHandle fills the dictionary and
 * IsInputToolValid reads it to accept or reject incoming messages. ExecuteFadeOut arms the timer,
 * and StopFadeoutTimer cancels it through both Stop and a volatile flag. HideOverlayWindow is sent
 * as a zero-size SetWindowSize request.
 */
using BridaRoBL;
using GarlanixUIUtilities;
using GarlanixUIUtilities.Helpers;
using GarlanixUIUtilities.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace BridaRo.ViewModel
{
    public abstract class BaseViewModel
    {
        public delegate void SetWindowSizeEventHandler(object sender, BaseViewModel.SetWindowSizeEventArgs e);
        public delegate void SetBackgroundBlurEventHandler(object sender, BaseViewModel.SetBackgroundBlurEventArgs e);
        public delegate void ShowMainWindowEventHandler(object sender, BaseViewModel.ShowMainWindowEventArgs e);

        /// <summary>
        /// Written on the caller's thread and read in the Elapsed handler, which
        /// System.Timers.Timer runs on a thread-pool thread. Volatile keeps that read current, so
        /// an Elapsed that was already queued when Stop was called can still see the stop request
        /// and skip clearing.
        /// </summary>
        private volatile bool _requestStop;

        public event BaseViewModel.SetWindowSizeEventHandler SetWindowSize;

        public event BaseViewModel.SetBackgroundBlurEventHandler SetBackgroundBlur;

        public event BaseViewModel.ShowMainWindowEventHandler ShowMainWindow;

        /// <summary>
        /// Key into each plugin's Devices dictionary, both when registering tools and when
        /// validating crown events.
        /// </summary>
        public const uint CRAFT_DEVICE_ID = 439120U;
        private readonly System.Timers.Timer _fadeoutTimer = new System.Timers.Timer();
        protected const int FADEOUT_TIMER_INTERVAL = 1500;
        /// <summary>
        /// The constructor replaces this initial value with the application base directory followed
        /// by "\Plugins\".
        /// </summary>
        protected string _pluginInstallPath = DirectoryHelper.GetPluginDirectory();
        protected string _sdkPluginInstallPath = DirectoryHelper.GetThirdpartyPluginDirectory();
        protected string[] _pluginInstallPaths;
        /// <summary>
        /// Keyed by plugin GUID, or by the tools GUID when the registration message carries one.
        /// Each entry holds a Devices map that registration populates only under CRAFT_DEVICE_ID.
        /// </summary>
        protected readonly Dictionary<string, PluginModel> _pluginsDictionary = new Dictionary<string, PluginModel>();
        protected string _activePlugin = "";
        protected string _activeTool = "";
        protected BridaRoBL.OverlayStates _overlayUIState;
        protected PluginTranslationHelper _translationHelper = new PluginTranslationHelper();
        protected DateTime _overlayRenderedTimestamp;

        /// <summary>
        /// The install path array lists the application plugin folder first and the third-party
        /// folder second. AutoReset false makes the timer one-shot, so each ExecuteFadeOut yields
        /// at most one Elapsed.
        /// </summary>
        public BaseViewModel()
        {
            _pluginInstallPath = AppDomain.CurrentDomain.BaseDirectory + "\\Plugins\\";
            _pluginInstallPaths = new string[] { _pluginInstallPath, _sdkPluginInstallPath };

            _overlayUIState = OverlayStates.ClosedOverlay;
            _fadeoutTimer.Interval = FADEOUT_TIMER_INTERVAL;
            _fadeoutTimer.Elapsed += new System.Timers.ElapsedEventHandler(_fadeoutTimer_Elapsed);
            _fadeoutTimer.AutoReset = false;
        }

        /// <summary>
        /// Used when a crown event arrives in an overlay state that cannot handle it. It logs both
        /// values and resets the overlay, relying on ClearOverlayState's default force of false.
        /// </summary>
        protected void HandleInvalidState(CrownEventTypes crownEvent)
        {
            GarlanixTracer.TraceError($"BaseViewModel.HandleInvalidState() - INVALID STATE - OverlayUIState:{_overlayUIState}, CrownEvent:{crownEvent}");

            ClearOverlayState();
        }

        public abstract void ClearOverlayState(bool force = false);

        /// <summary>
        /// Any timeout of zero or less falls back to the default. For example, ExecuteFadeOut(3000)
        /// clears after 3 s, while ExecuteFadeOut() or ExecuteFadeOut(-5) clears after 1.5 s.
        /// Clearing the stop flag before Start re-arms the handler after an earlier
        /// StopFadeoutTimer; otherwise the new expiry would be ignored.
        /// </summary>
        protected void ExecuteFadeOut(double timeout = 0)
        {
            if (timeout > 0)
            {
                _fadeoutTimer.Interval = timeout;     
            }
            else
            {
                _fadeoutTimer.Interval = FADEOUT_TIMER_INTERVAL;
            }

            GarlanixTracer.TraceInformation($"BaseViewModel.ExecuteFadeOut - {_fadeoutTimer.Interval}ms");

            _requestStop = false;
            _fadeoutTimer.Start();
        }


        protected void StopFadeoutTimer()
        {
            GarlanixTracer.TraceInformation("BaseViewModel.StopFadeoutTimer() - Start");

            // The flag is set before Stop so that an Elapsed callback already dispatched to the
            // thread pool sees the request and does nothing.
            _requestStop = true;
            _fadeoutTimer.Stop();
        }

        /// <summary>
        /// Because AutoReset is false, Enabled turns false once the single Elapsed has fired, as
        /// well as after StopFadeoutTimer.
        /// </summary>
        protected bool IsFadeoutTimerEnabled()
        {
            GarlanixTracer.TraceInformation($"BaseViewModel.IsFadeoutTimerEnabled() - Start");

            return _fadeoutTimer.Enabled;
        }

        /// <summary>
        /// True from a StopFadeoutTimer call until the next ExecuteFadeOut resets it.
        /// </summary>
        protected bool IsFadeoutTimerStopRequested()
        {
            GarlanixTracer.TraceInformation($"BaseViewModel.IsFadeoutTimerStopRequested() - Start");

            return _requestStop;
        }


        /// <summary>
        /// Runs off the UI thread, so the clear is marshalled with Dispatcher.Invoke, which blocks
        /// until the UI thread has run ClearOverlayState with force set to false.
        /// </summary>
        private void _fadeoutTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            GarlanixTracer.TraceInformation("BaseViewModel._fadeoutTimer_Elapsed() - Start");

            if (!_requestStop)
            {
                _fadeoutTimer.Stop();
                System.Windows.Application.Current.Dispatcher.Invoke((Action<bool>)((v) =>
                {
                    ClearOverlayState(v);
                }), false);
            }
            else
            {
                GarlanixTracer.TraceInformation($"BaseViewModel._fadeoutTimer_Elapsed() - Stop was requested so ignoring the elapsed timer");
            }
        }

        /// <summary>
        /// Accepts a message only when its plugin has tool data for CRAFT_DEVICE_ID. For a
        /// "changetoolvalue" message that has options, TaskOptions.CurrentTool must name a
        /// PluginTools entry; for any other message, TaskId must name a PluginTasks entry.
        /// </summary>
        protected bool IsInputToolValid(CrownEventMessage crownEventMessage)
        {
            GarlanixTracer.TraceInformation("BaseViewModel.IsInputToolValid() - Start");

            if (!PluginHelper.ContainsToolsData(_pluginsDictionary, crownEventMessage.PluginGuid, BaseViewModel.CRAFT_DEVICE_ID))
            {
                GarlanixTracer.TraceInformation("BaseViewModel.IsInputToolValid() - Plugin tools data missing");
                return false;
            }

            // Reached only after the helper check above has passed for this plugin GUID and
            // device.
            var pluginTools = _pluginsDictionary[crownEventMessage.PluginGuid].Devices[BaseViewModel.CRAFT_DEVICE_ID].Tools;

            // A "changetoolvalue" message with null TaskOptions does not enter this branch. It
            // falls to the PluginTasks check with "changetoolvalue" as the task name.
            if (crownEventMessage.TaskId == "changetoolvalue" && crownEventMessage.TaskOptions != null)
            {
                if (pluginTools.PluginTools.FirstOrDefault(t => t.Name == crownEventMessage.TaskOptions.CurrentTool) != null)
                {
                    return true;
                }
            }
            else if(pluginTools.PluginTasks.FirstOrDefault(t => t.Name == crownEventMessage.TaskId) != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Hiding is signalled as a 0x0 size with process id 0, leaving the subscriber to treat a
        /// zero size as hide.
        /// </summary>
        protected void HideOverlayWindow()
        {
            GarlanixTracer.TraceInformation($"BaseViewModel.HideOverlayWindowWindow() - Start");

            this.RaiseSetWindowSize(new Size(0, 0), 0);
        }

        protected void RaiseSetWindowSize(Size overlaySize, int processId, bool hideDuringRender=true)
        {
            GarlanixTracer.TraceInformation($"BaseViewModel.RaiseSetWindowSize() - Start - overlay size: {overlaySize}, process id: {processId}, hide during render: {hideDuringRender}");

            // The handler is copied to a local before the null check, so an unsubscribe on another
            // thread between the check and the call cannot leave a null delegate being invoked.
            BaseViewModel.SetWindowSizeEventHandler setWindowSize = this.SetWindowSize;
            if (setWindowSize != null)
            {
                setWindowSize(this, new BaseViewModel.SetWindowSizeEventArgs(overlaySize, processId, hideDuringRender));
            }
        }

        protected void RaiseShowMainWindow(Size overlaySize)
        {
            GarlanixTracer.TraceInformation($"BaseViewModel.RaiseShowMainWindow() - Start");

            BaseViewModel.ShowMainWindowEventHandler showMainWindow = this.ShowMainWindow;
            if (showMainWindow != null)
            {
                showMainWindow(this, new BaseViewModel.ShowMainWindowEventArgs(overlaySize));
            }
        }

        protected virtual void RaiseSetBackgroundBlur(bool isBlurEnabled)
        {
            GarlanixTracer.TraceInformation($"BaseViewModel.RaiseSetBackgroundBlur() - Start - is blur enabled: {isBlurEnabled}");

            BaseViewModel.SetBackgroundBlurEventHandler setBackgroundBlur = this.SetBackgroundBlur;
            if (setBackgroundBlur != null)
            {
                setBackgroundBlur(this, new BaseViewModel.SetBackgroundBlurEventArgs(isBlurEnabled));
            }
        }

        /// <summary>
        /// Resolves a tools manifest, rebuilds the plugin's dictionary entry under CRAFT_DEVICE_ID
        /// with it, and then registers translations from the folder where the manifest was found.
        /// </summary>
        public void PluginRegistrationHandle(PluginRegisterMessage pluginRegisterMessage)
        {
            GarlanixTracer.TraceInformation($"BaseViewModel.PluginRegistrationHandle() - Start - GUID:{pluginRegisterMessage.PluginGuid}");

            string pluginGuid = pluginRegisterMessage.PluginGuid;
            PluginToolsManifest toolsManifest = pluginRegisterMessage.Tools;

            // Setting it from app directory
            string installDir = _pluginInstallPath;

            // Tools in the message win only if they carry a nonblank GUID. That GUID then becomes
            // the dictionary key in place of the message's PluginGuid.
            if (pluginRegisterMessage.Tools != null && string.IsNullOrWhiteSpace(pluginRegisterMessage.Tools.GUID) == false)
            {
                // Since we are getting the tools from the plugin via IPC, the plugin guid may not be the same as the tools GUID
                
                GarlanixTracer.TraceInformation($"BaseViewModel.PluginRegistrationHandle() - Getting the tools for the pluginugin {pluginRegisterMessage.Tools.GUID} from the registration IPC message");
                pluginGuid = pluginRegisterMessage.Tools.GUID;
                toolsManifest = pluginRegisterMessage.Tools;
                
                // Check if we have a user tool settings file, if we do then use that one instead of getting it from the plugin via IPC
                string userToolsFilePath = DirectoryHelper.GetUserToolsManifestJsonFilePath(pluginGuid);

                // A user tools file for the tools GUID overrides the tools sent in the message.
                if (File.Exists(userToolsFilePath))
                {
                    GarlanixTracer.TraceInformation($"BaseViewModel.PluginRegistrationHandle() - Found the user settings file for plugin {userToolsFilePath}, so we are overwriting the IPC message");
                    toolsManifest = JsonConvert.DeserializeObject<PluginToolsManifest>(File.ReadAllText(userToolsFilePath));
                }                
            }
            else // Read it from the file if it's not available from the plugin registration IPC message
            {
                GarlanixTracer.TraceInformation($"BaseViewModel.PluginRegistrationHandle() - Tools for this plugin {pluginGuid} are missing in the IPC message, we need to read the file");

                // If we didn't parse it from the message then we still need to load the tools so check the user settings path first
                string toolsFilePath = DirectoryHelper.GetUserToolsManifestJsonFilePath(pluginGuid);

                // When the message has no usable tools, files are tried in this order: user tools
                // file, original manifest, device-specific manifest, then the third-party
                // manifest. Each step runs only if the previous file is missing.
                if (!File.Exists(toolsFilePath))
                {
                    GarlanixTracer.TraceInformation($"BaseViewModel.PluginRegistrationHandle() - User tools file doesn't exist for this plugin {toolsFilePath}, getting the original manifest file");

                    // We need to retrieve the original plugin manifest
                    toolsFilePath = DirectoryHelper.GetToolsManifestJsonFilePath(pluginGuid);

                    if (!File.Exists(toolsFilePath))
                    {
                        GarlanixTracer.TraceInformation($"BaseViewModel.PluginRegistrationHandle() - Original manifest file was not found in the app directory {toolsFilePath}, checking the V2");
                        toolsFilePath = DirectoryHelper.GetToolsManifestJsonFilePathForDevice(pluginGuid, CRAFT_DEVICE_ID);

                        if (!File.Exists(toolsFilePath))
                        {
                            GarlanixTracer.TraceInformation($"BaseViewModel.PluginRegistrationHandle() - V2 manifest file was not found in the app directory {toolsFilePath}, checking the sdk one");
                            // Read it from the 3rd party plugin folder
                            installDir = _sdkPluginInstallPath;
                            toolsFilePath = DirectoryHelper.GetThirdpartyToolsManifestJsonFilePath(pluginGuid);
                        }
                    }
                }

                // The third-party path is not checked before this point. If it is also missing,
                // toolsManifest keeps the message's Tools value, which may be null or carry a
                // blank GUID.
                if (File.Exists(toolsFilePath))
                {
                    GarlanixTracer.TraceInformation($"BaseViewModel.PluginRegistrationHandle() - Manifest file found in: {toolsFilePath}");

                    toolsManifest = JsonConvert.DeserializeObject<PluginToolsManifest>(File.ReadAllText(toolsFilePath));
                }
            }

            // Removing any existing entry makes re-registration replace, rather than merge, the
            // plugin's previous devices and tools.
            if (_pluginsDictionary.ContainsKey(pluginGuid))
            {
                GarlanixTracer.TraceInformation($"BaseViewModel.PluginRegistrationHandle() - Plugin {pluginGuid} exists in dictionary so removing it first");

                _pluginsDictionary.Remove(pluginGuid);
            }

            if (!PluginHelper.ContainsDevice(_pluginsDictionary, pluginGuid, CRAFT_DEVICE_ID))
            {
                if (!PluginHelper.ContainsPlugin(_pluginsDictionary, pluginGuid))
                {
                    _pluginsDictionary.Add(pluginGuid, new PluginModel());
                    _pluginsDictionary[pluginGuid].Devices = new Dictionary<uint, PluginDevice>();
                }
                
                _pluginsDictionary[pluginGuid].Devices.Add(CRAFT_DEVICE_ID, new PluginDevice());
            }

            // Adding the tools from input
            _pluginsDictionary[pluginGuid].Devices[CRAFT_DEVICE_ID].Tools = toolsManifest;

            GarlanixTracer.TraceInformation("Added plug in tools: " + pluginGuid);

            // Now translations
            _translationHelper.RegisterNewPlugin(pluginGuid, installDir, CultureHelper.Instance.CultureObject);
        }

        /// <summary>
        /// Carries the window size requested by RaiseSetWindowSize, the process id and whether to
        /// hide during render. RaiseSetWindowSize defaults HideDuringRender to true, and
        /// HideOverlayWindow sends a zero DesiredSize.
        /// </summary>
        public class SetWindowSizeEventArgs : EventArgs
        {
            public Size DesiredSize { get; }
            public int ProcessId { get; }

            public bool HideDuringRender { get; }

            public SetWindowSizeEventArgs(Size size, int processId, bool hideDuringRender)
            {
                this.DesiredSize = size;
                this.ProcessId = processId;
                this.HideDuringRender = hideDuringRender;
            }
        }

        /// <summary>
        /// Carries the on or off value passed to RaiseSetBackgroundBlur, exposed read-only.
        /// </summary>
        public class SetBackgroundBlurEventArgs : EventArgs
        {
            private readonly bool _isBlurEnabled;

            public bool IsBlurEnabled => _isBlurEnabled;

            public SetBackgroundBlurEventArgs(bool isBlurEnabled)
            {
                _isBlurEnabled = isBlurEnabled;
            }
        }

        /// <summary>
        /// Carries the size passed to RaiseShowMainWindow for the main window.
        /// </summary>
        public class ShowMainWindowEventArgs : EventArgs
        {
            public Size DesiredSize { get; }

            public ShowMainWindowEventArgs(Size size)
            {
               
                this.DesiredSize = size;
            }
        }
    }
}
