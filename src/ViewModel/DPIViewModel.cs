/*
 * Drives a DPI value overlay through a small state machine over Norender, Draw and Select.
 * ActivateDPIHandle and UpdateDPIHandle turn an incoming DPIEventMessage into a crown event and a
 * TaskOption whose tool is the message Mode plus "_dpi". They then hand it to OverlayEventHandle
 * and start the fadeout. OverlayEventHandle first makes sure the plugin entry exists and that the
 * active plugin, active tool and rendered elements match the message, then lets ChangeState pick
 * the next state. Rendering builds one DPIOverlayUI per enabled tool option into
 * OverlayUIElements, and later edits update those elements in place. The methods share
 * _overlayUIState, _activePlugin, _activeTool, the element collection and the two hint and fadeout
 * fields below.
 */
using BridaRoBL;
using GarlanixUIUtilities;
using GarlanixUIUtilities.Helpers;
using GarlanixUIUtilities.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace BridaRo.ViewModel
{
    public class DPIViewModel : BaseViewModel
    {
        /// <summary>
        /// Key used for the _pluginsDictionary lookups and all translation lookups, and compared
        /// against _activePlugin to tell whether the rendered overlay belongs to this view model.
        /// </summary>
        private const string ApplicationGuid = "9ce6ef53-2501-4ecc-93fe-06a076b1695e";
        /// <summary>
        /// Compared with the message DeviceType in UpdateOverlayTranslationStrings to choose the
        /// trackball variant of the edit-mode hint text.
        /// </summary>
        private const int TrackballDeviceType = 5;

        /// <summary>
        /// Application entries used by UpdateOverlayApplication to resolve a profile id into a name
        /// and icon path; it is null-checked there, so an unloaded table only skips that lookup.
        /// </summary>
        ApplicationTable _appTable = null;
        /// <summary>
        /// Rebuilt from scratch by RenderOverlay, while ExecuteUpdateFunction,
        /// ReplaceRenderedOverlay and ClearOverlayState change the existing elements in place.
        /// </summary>
        public ObservableCollection<DPIOverlayUI> OverlayUIElements { get; set; }
        /// <summary>
        /// Written by RenderOverlay once per rendered element, so the hint state of the last
        /// enabled option decides the value. ActivateDPIHandle and non-editing UpdateDPIHandle
        /// calls pass it to ExecuteFadeOut.
        /// </summary>
        private double _fadeoutTimerMiliseconds = 5000;
        /// <summary>
        /// Set by ExecuteUpdateFunction and consumed and cleared by the next RenderOverlay, so hint
        /// mode ends only after the value has been edited once.
        /// </summary>
        private bool _disableHintModeOnNextRender = false;

        public DPIViewModel()
        {
            // Created before the table load so the collection exists even if loading the table
            // fails.
            this.OverlayUIElements = new ObservableCollection<DPIOverlayUI>();

            //Load the applications table
            ReloadApplicationTable();
        }

        /// <summary>
        /// Public so the table can be refreshed later; names and icons resolved afterwards use the
        /// new table, while already rendered elements keep their values.
        /// </summary>
        public void ReloadApplicationTable()
        {
            _appTable = ApplicationTable.ReloadApplicationTable();
        }

        #region State Machine Nodes
        /// <summary>
        /// Resets the overlay to the Norender state. The elements are made invisible but stay in
        /// the collection, which ExecuteUpdateFunction relies on when it checks whether the first
        /// element is invisible.
        /// </summary>
        public override void ClearOverlayState(bool force = false)
        {
            GarlanixTracer.TraceInformation("DPIViewModel.ClearOverlayState() - Start");

            // A pending stop request means this call came from a fadeout that should be ignored,
            // so no state is touched.
            if (IsFadeoutTimerStopRequested())
            {
                GarlanixTracer.TraceInformation("DPIViewModel.ClearOverlayState() - Timer stop was requested so ignoring the timer ellapsed");
                return;
            }

            StopFadeoutTimer();

            this.HideOverlayWindow();

            this._overlayUIState = OverlayStates.Norender;
            // Emptying the active plugin and tool makes OverlayEventHandle skip its
            // plugin-mismatch and tool-replacement checks for the next message.
            this._activePlugin = "";
            this._activeTool = "";

            foreach (var element in this.OverlayUIElements)
                element.OverlayVisualState = OverlayVisualState.Invisible;
        }

        /// <summary>
        /// Rebuilds the elements for the message's tool and returns their combined size. A zero
        /// size means nothing was rendered, and ExecuteFadeInFunction treats that as failure.
        /// </summary>
        private Size RenderOverlay(DPIEventMessage dpiEventMessage)
        {
            GarlanixTracer.TraceInformation(String.Format("DPIViewModel.RenderOverlay() - Start"));
            //Disable blur in all cases
            this.RaiseSetBackgroundBlur(false);

            //Hiding before rendering
            this.HideOverlayWindow();

            Size overlaySize = new Size(0, 0);

            string currentToolOption = dpiEventMessage.TaskOptions.CurrentTool;         
            string pluginGuid = ApplicationGuid;

            // Cleared before the lookups, so any early return below leaves an empty collection
            // along with the zero size.
            this.OverlayUIElements.Clear();

            if (!PluginHelper.ContainsToolsData(this._pluginsDictionary, ApplicationGuid, CRAFT_DEVICE_ID))
            {
                GarlanixTracer.TraceError(String.Format("DPIViewModel.RenderOverlay() - Plugin tool data not found: {0}", dpiEventMessage.TaskOptions.CurrentTool));
                return overlaySize;
            }

            // Tools are matched by CurrentTool name. For Mode "x" that name is "x_dpi", as built
            // by ShowDPIOverlay and UpdateDPIHandle.
            var selectedTool = this._pluginsDictionary[ApplicationGuid].Devices[CRAFT_DEVICE_ID]
                .Tools.PluginTools.FirstOrDefault(t => t.Name == dpiEventMessage.TaskOptions.CurrentTool);

            // in case the tools list change on the fly in background (adding / remvoing tools) we may not find the currently selected tool.
            // just do nothing in this case.
            if (selectedTool == null)
            {
                GarlanixTracer.TraceError(String.Format("DPIViewModel.RenderOverlay() - Plugin tool not recognized: {0}", dpiEventMessage.TaskOptions.CurrentTool));
                return overlaySize;
            }

            // Accepts an option named either like the tool or like the tool without "_dpi": for
            // CurrentTool "x_dpi" an option "x_dpi" or "x" matches. The match only gates
            // rendering; all enabled options are rendered below.
            var appOption = selectedTool.ToolOptions.FirstOrDefault(x => x.Name == currentToolOption || x.Name == currentToolOption.Replace("_dpi", ""));

            if (appOption != null)
            {
                IEnumerable<PluginToolOption> enabledTools = selectedTool.ToolOptions.Where(tool => tool.IsEnabled);

                foreach (PluginToolOption toolOption in enabledTools)
                {
                    // Each element starts invisible and is made visible only after its
                    // application, texts and hint state are set.
                    var dPIOverlayUI = new DPIOverlayUI()
                    {
                        OverlayVisualState = OverlayVisualState.Invisible,
                        OptionName = toolOption.Name
                    };

                    //Overlay Application
                    UpdateOverlayApplication(dPIOverlayUI, dpiEventMessage);

                    //Setting up the translations strings 
                    UpdateOverlayTranslationStrings(dPIOverlayUI, toolOption, dpiEventMessage.DeviceType);

                    // Leave hint mode once the value has been edited
                    if (_disableHintModeOnNextRender)
                    {
                        dPIOverlayUI.IsHintMode = false;
                    }

                    // Set the fadeout tiemr milliseconds
                    if (dPIOverlayUI.IsHintMode)
                        _fadeoutTimerMiliseconds = 5000;
                    else
                        _fadeoutTimerMiliseconds = FADEOUT_TIMER_INTERVAL;

                    // Visible is set before the values and size are read, so the element is
                    // complete by the time it is added to the collection.
                    dPIOverlayUI.OverlayVisualState = OverlayVisualState.Visible;

                    if (dpiEventMessage.MinValue.HasValue)
                        dPIOverlayUI.OptionMinValue = dpiEventMessage.MinValue.Value;

                    if (dpiEventMessage.MaxValue.HasValue)
                        dPIOverlayUI.OptionMaxValue = dpiEventMessage.MaxValue.Value;

                    dPIOverlayUI.OptionValue = dpiEventMessage.Value.ToString();

                    // Elements sit side by side, so widths add and the height is the tallest one;
                    // widths 120 and 80 with heights 40 and 60 give 200 x 60.
                    overlaySize.Width += dPIOverlayUI.OptionWidth;
                    
                    if (overlaySize.Height < dPIOverlayUI.OptionHeight)
                        overlaySize.Height = dPIOverlayUI.OptionHeight;

                    // Forwards each element's own size requests to the window through
                    // RaiseSetWindowSize.
                    dPIOverlayUI.SetWindowSize += OverlayUI_SetWindowSize;

                    this.OverlayUIElements.Add(dPIOverlayUI);
                }

                // Cleared after the loop, so every element of this render leaves hint mode.
                _disableHintModeOnNextRender = false;
                // The active plugin and tool are recorded only when a matching option was found,
                // which the mismatch checks in OverlayEventHandle depend on.
                this._activePlugin = pluginGuid;
                this._activeTool = selectedTool.Name;

                GarlanixTracer.TraceInformation(String.Format("DPIViewModel.RenderOverlay() - Tool - Active plugin set to:{0}, Active tool set to:{1}", this._activePlugin, this._activeTool));
            }

            return overlaySize;
        }

        private void OverlayUI_SetWindowSize(object sender, DPIOverlayUI.SetWindowSizeEventArgs e)
        {
            this.RaiseSetWindowSize(e.DesiredSize, e.ProcessId, e.HideDuringRender);
        }

        /// <summary>
        /// Returns the next state for the event and the current state without assigning it. Rotated
        /// moves Norender to Draw when the fade-in succeeds and keeps Draw or Select. Touched keeps
        /// Norender and sends Draw or Select to Select after a select. Tap fades in and selects
        /// from Norender, selects from Draw, and updates the value in Select.
        /// </summary>
        private OverlayStates ChangeState(DPIEventMessage dpiEventMessage)
        {
            try
            {
                GarlanixTracer.TraceInformation(String.Format("DPIViewModel.ChangeState() - Start - OverlayUIState:{0}, CrownEvent:{1}", this._overlayUIState, dpiEventMessage.DeviceEvent));

                // The timer is stopped before any transition so that a running fadeout cannot
                // clear the overlay in the middle of the change.
                StopFadeoutTimer();

                switch (dpiEventMessage.DeviceEvent)
                {
                    case CrownEventTypes.Rotated:
                        switch (this._overlayUIState)
                        {
                            case OverlayStates.Norender: 
                                return ExecuteFadeInFunction(dpiEventMessage) ? OverlayStates.Draw : OverlayStates.Norender;
                            case OverlayStates.Draw: 
                                return OverlayStates.Draw;
                            case OverlayStates.Select: 
                                return OverlayStates.Select;
                            default:
                                this.HandleInvalidState(dpiEventMessage.DeviceEvent);
                                break;
                        }
                        break;
                    case CrownEventTypes.Touched:
                        switch (this._overlayUIState)
                        {
                            case OverlayStates.Norender: 
                                return OverlayStates.Norender;
                            case OverlayStates.Draw: 
                                ExecuteSelectFunction();
                                return OverlayStates.Select;
                            case OverlayStates.Select: 
                                ExecuteSelectFunction();
                                return OverlayStates.Select;
                            default:
                                this.HandleInvalidState(dpiEventMessage.DeviceEvent);
                                break;
                        }
                        break;
                    case CrownEventTypes.Tap:
                        switch (this._overlayUIState)
                        {
                            case OverlayStates.Norender: 
                                if (ExecuteFadeInFunction(dpiEventMessage))
                                {
                                    ExecuteSelectFunction();
                                    return OverlayStates.Select;
                                }
                                else
                                {
                                    return OverlayStates.Norender;
                                }
                            case OverlayStates.Draw: 
                                ExecuteSelectFunction();
                                return OverlayStates.Select;
                            case OverlayStates.Select: 
                                ExecuteUpdateFunction(dpiEventMessage);
                                return OverlayStates.Select;
                            default:
                                this.HandleInvalidState(dpiEventMessage.DeviceEvent);
                                break;
                        }
                        break;
                    default:
                        this.HandleInvalidState(dpiEventMessage.DeviceEvent);
                        break;
                }
            }
            catch (Exception ex)
            {
                GarlanixTracer.TraceError(String.Format("DPIViewModel.ChangeState() - Exception: {0}", ex.Message));
                GarlanixTracer.TraceException(ex);
            }

            // Reached only when no case returned, after an unknown event or state or after an
            // exception; the state then stays unchanged.
            this.HandleInvalidState(dpiEventMessage.DeviceEvent);
            return this._overlayUIState;
        }

        /// <summary>
        /// Returns true only when rendering produced a non-zero width and height; that result is
        /// what moves Norender to Draw or Select. A null TaskOptions keeps the size at zero, so the
        /// fade-in fails.
        /// </summary>
        private bool ExecuteFadeInFunction(DPIEventMessage dpiEventMessage)
        {
            Size overlaySize = new Size(0, 0);

            GarlanixTracer.TraceInformation(String.Format("DPIViewModel.ExecuteFadeInFunction() - Start - GUID:{0}", ApplicationGuid));

            if (!PluginHelper.ContainsToolsData(this._pluginsDictionary, ApplicationGuid, CRAFT_DEVICE_ID))
            {
                GarlanixTracer.TraceError(String.Format("Plugin tool data not found: {0}", ApplicationGuid));
                return false;
            }

            if(dpiEventMessage.TaskOptions != null)
            {
                overlaySize = RenderOverlay(dpiEventMessage);
            }

            if (overlaySize.Width > 0 && overlaySize.Height > 0)
            {
                // Blur is turned on only for a successful fade-in; the select and update steps
                // turn it off again.
                this.RaiseSetBackgroundBlur(true);
                return true;
            }
            
            this.RaiseSetBackgroundBlur(false);
            this.HideOverlayWindow();
            return false;
        }

        /// <summary>
        /// Takes every element out of edit mode. Only ExecuteUpdateFunction turns edit mode back
        /// on, and only for the first element.
        /// </summary>
        private void ExecuteSelectFunction()
        {
            GarlanixTracer.TraceInformation(String.Format("DPIViewModel.ExecuteSelectFunction() - Start"));

            //Disable blur in all cases
            this.RaiseSetBackgroundBlur(false);

            foreach (var element in this.OverlayUIElements)
            {
                element.IsEditMode = false;
            }
        }

        /// <summary>
        /// Fills in the application name, the "for" text and the icon from the message profile.
        /// With no profile all three are cleared. With a profile but no table they are left as they
        /// were, and a missing or unnamed entry leaves the previous name in place.
        /// </summary>
        private void UpdateOverlayApplication(DPIOverlayUI dPIOverlayUI, DPIEventMessage dpiEventMessage)
        {
            GarlanixTracer.TraceInformation(String.Format("DPIViewModel.UpdateOverlayApplication() - Start"));

            if (!String.IsNullOrWhiteSpace(dpiEventMessage.ProfileGuid))
            {
                GarlanixTracer.TraceInformation(String.Format("DPIViewModel.UpdateOverlayApplication() - Got the application profile :{0}", dpiEventMessage.ProfileGuid));
                if (this._appTable != null && this._appTable.AppEntries != null)
                {
                    GarlanixTracer.TraceInformation(String.Format("DPIViewModel.UpdateOverlayApplication() - App table entry count :{0}", this._appTable.AppEntries.Count));

                    dPIOverlayUI.ApplicationForTranslation = this._translationHelper.GetTranslationString(ApplicationGuid, "aplicationfortext", true);
                    var appEntry = this._appTable.AppEntries.FirstOrDefault(x => x.Id == dpiEventMessage.ProfileGuid);
                    if (appEntry != null && !String.IsNullOrWhiteSpace(appEntry.Name))
                    {
                        GarlanixTracer.TraceInformation(String.Format("DPIViewModel.UpdateOverlayApplication() - Got a valid App table entry :{0}", appEntry.Name));
                        dPIOverlayUI.ApplicationName = appEntry.Name;
                    }

                    // The icon path is the entry's IconPath, falling back to its FullPath, then to
                    // the message IconPath. An entry with an empty IconPath and a FullPath of
                    // "a.exe" uses "a.exe".
                    var iconPath = dpiEventMessage.IconPath;
                    if(appEntry != null)
                    {
                        if (String.IsNullOrWhiteSpace(appEntry.IconPath))
                        {
                            if(!String.IsNullOrWhiteSpace(appEntry.FullPath))
                            {
                                iconPath = appEntry.FullPath;
                            }
                        }
                        else
                        {
                            iconPath = appEntry.IconPath;
                        }
                    }

                    GarlanixTracer.TraceInformation(String.Format("DPIViewModel.UpdateOverlayApplication() - Getting the icon from path :{0}", iconPath));
                    dPIOverlayUI.ApplicationIconBitmap = ApplicationIconHelper.GetExeLargeIcon(iconPath);
                }
                else
                {
                    GarlanixTracer.TraceInformation(String.Format("DPIViewModel.UpdateOverlayApplication() - App table empty"));
                }
            }
            else
            {
                GarlanixTracer.TraceInformation(String.Format("DPIViewModel.UpdateOverlayApplication() - No application profile detected"));
                dPIOverlayUI.ApplicationName = null;
                dPIOverlayUI.ApplicationForTranslation = "";
                dPIOverlayUI.ApplicationIconBitmap = null;
            }
        }

        /// <summary>
        /// The option name is always translated. Every other text is set only when its source key
        /// is non-blank, so a blank key keeps whatever the element already showed.
        /// </summary>
        private void UpdateOverlayTranslationStrings(DPIOverlayUI dPIOverlayUI, PluginToolOption pluginToolOption, int deviceType = 0)
        {
            GarlanixTracer.TraceInformation(String.Format("DPIViewModel.UpdateOverlayTranslationStrings() - Start"));

            dPIOverlayUI.OptionTranslationString = this._translationHelper.GetTranslationString(ApplicationGuid, pluginToolOption.Name);
            if (!String.IsNullOrWhiteSpace(pluginToolOption.HintText))
                dPIOverlayUI.OverlayHintText = this._translationHelper.GetTranslationString(ApplicationGuid, pluginToolOption.HintText);

            // Only the edit-mode hint depends on the device type; all other texts are the same for
            // every device.
            if (deviceType == TrackballDeviceType)
            {
                if (!String.IsNullOrWhiteSpace(pluginToolOption.HintTextEditForTrackball))
                    dPIOverlayUI.OverlayHintTextEditMode = this._translationHelper.GetTranslationString(ApplicationGuid, pluginToolOption.HintTextEditForTrackball);
            }
            else
            {
                if (!String.IsNullOrWhiteSpace(pluginToolOption.HintTextEdit))
                    dPIOverlayUI.OverlayHintTextEditMode = this._translationHelper.GetTranslationString(ApplicationGuid, pluginToolOption.HintTextEdit);
            }

            if (!String.IsNullOrWhiteSpace(pluginToolOption.MinValueText))
                dPIOverlayUI.OptionMinTranslation = this._translationHelper.GetTranslationString(ApplicationGuid, pluginToolOption.MinValueText);

            if (!String.IsNullOrWhiteSpace(pluginToolOption.MaxValueText))
                dPIOverlayUI.OptionMaxTranslation = this._translationHelper.GetTranslationString(ApplicationGuid, pluginToolOption.MaxValueText);
        }

        /// <summary>
        /// Applies an edited value to the first element only and puts it into edit mode. If that
        /// element is invisible, as after ClearOverlayState, the overlay is rebuilt instead and the
        /// method returns early.
        /// </summary>
        private void ExecuteUpdateFunction(DPIEventMessage dpiEventMessage)
        {
            GarlanixTracer.TraceInformation(String.Format("DPIViewModel.ExecuteUpdateFunction() - Start - GUID:{0}, CrownEvent:{1}", ApplicationGuid, dpiEventMessage.DeviceEvent));

            //Disable blur in all cases
            this.RaiseSetBackgroundBlur(false);

            var firstElement = this.OverlayUIElements.FirstOrDefault();
            if (firstElement != null)
            {
                if (firstElement.OverlayVisualState == OverlayVisualState.Invisible)
                {
                    RenderOverlay(dpiEventMessage);
                    // Returning here skips setting the hint flag, so the rebuilt overlay stays in
                    // hint mode until the next edit.
                    return;
                }
                else
                { 
                    firstElement.IsEditMode = true;

                    if (dpiEventMessage.MinValue.HasValue)
                        firstElement.OptionMinValue = dpiEventMessage.MinValue.Value;

                    if (dpiEventMessage.MaxValue.HasValue)
                        firstElement.OptionMaxValue = dpiEventMessage.MaxValue.Value;

                    firstElement.OptionValue = dpiEventMessage.Value.ToString();

                    UpdateOverlayApplication(firstElement, dpiEventMessage);
                }
            }

            // Also set when the collection is empty, so the next RenderOverlay still leaves hint
            // mode.
            this._disableHintModeOnNextRender = true;
        }

        /// <summary>
        /// Retargets the existing elements to the message's CurrentToolOption instead of rebuilding
        /// them. Every element gets the same option name, and an empty collection means nothing
        /// becomes visible. The caller sets the state to Draw afterwards.
        /// </summary>
        private void ReplaceRenderedOverlay(DPIEventMessage dpiEventMessage)
        {
            GarlanixTracer.TraceInformation(String.Format("DPIViewModel.ReplaceRenderedOverlay() - Start - GUID:{0}, CrownEvent:{1}", ApplicationGuid, dpiEventMessage.DeviceEvent));

            //Disable blur in all cases
            this.RaiseSetBackgroundBlur(false);

            if (!PluginHelper.ContainsToolsData(this._pluginsDictionary, ApplicationGuid, CRAFT_DEVICE_ID))
            {
                GarlanixTracer.TraceError(String.Format("Plugin tool data not found: {0}", ApplicationGuid));
                return;
            }
            
            var selectedTool = this._pluginsDictionary[ApplicationGuid].Devices[CRAFT_DEVICE_ID]
                .Tools.PluginTools.FirstOrDefault(t => t.Name == dpiEventMessage.TaskOptions.CurrentTool);

            if (selectedTool != null)
            {
                // The active tool is updated even when no option matches, so the next message with
                // this tool takes the "matches" path.
                _activeTool = selectedTool.Name;

                var currentToolOption = selectedTool.ToolOptions.FirstOrDefault(x => x.Name == dpiEventMessage.TaskOptions.CurrentToolOption);

                if (currentToolOption != null)
                {
                    foreach (var element in this.OverlayUIElements)
                    {
                        element.OptionName = currentToolOption.Name;
                        UpdateOverlayTranslationStrings(element, currentToolOption, dpiEventMessage.DeviceType);
                        element.OverlayVisualState = OverlayVisualState.Visible;

                        if (dpiEventMessage.MinValue.HasValue)
                            element.OptionMinValue = dpiEventMessage.MinValue.Value;

                        if (dpiEventMessage.MaxValue.HasValue)
                            element.OptionMaxValue = dpiEventMessage.MaxValue.Value;

                        element.OptionValue = dpiEventMessage.Value.ToString();

                        UpdateOverlayApplication(element, dpiEventMessage);
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// The order matters. Registration has to come first because the dictionary lookup below
        /// indexes the entry directly. A foreign or changed overlay is then cleared, replaced or
        /// redrawn, and ChangeState runs last on the resulting state.
        /// </summary>
        public void OverlayEventHandle(DPIEventMessage dpiEventMessage)
        {
            GarlanixTracer.TraceInformation(String.Format("DPIViewModel.OverlayEventHandle() - Start - GUID:{0}, CrownEvent:{1}", ApplicationGuid, dpiEventMessage.DeviceEvent));

            StopFadeoutTimer();

            //Validate if the Plugin is registered
            if (!PluginHelper.ContainsToolsData(this._pluginsDictionary, ApplicationGuid, CRAFT_DEVICE_ID))
            {
                GarlanixTracer.TraceWarning(String.Format("DPIViewModel.OverlayEventHandle() - GUID:{0} - plugin is not yet registered, register it now", ApplicationGuid));
                // Registers an empty tool manifest just so the entry exists. With no tools, the
                // later lookups find nothing to render.
                var registerEvent = new PluginRegisterMessage()
                {
                    PluginGuid = ApplicationGuid,
                    Tools = new PluginToolsManifest()
                };
                this.PluginRegistrationHandle(registerEvent);
            }

            // validate if whatever is currently rendered is not from another plugin
            if (!String.IsNullOrWhiteSpace(_activePlugin) && !_activePlugin.Equals(ApplicationGuid))
            {
                GarlanixTracer.TraceWarning("DPIViewModel.OverlayEventHandle() - Active plugin doesn't match the message we need to clear and render new overlay");
                this.ClearOverlayState();
            }

            var currentTool = this._pluginsDictionary[ApplicationGuid].Devices[CRAFT_DEVICE_ID]
                .Tools.PluginTools.FirstOrDefault(t => t.Name == dpiEventMessage.TaskOptions.CurrentTool);

            if (dpiEventMessage.TaskOptions != null && !String.IsNullOrWhiteSpace(dpiEventMessage.TaskOptions.CurrentTool))
            {
                // A tool change reuses the current elements. The state is forced to Draw first, so
                // ChangeState then treats Rotated as staying in Draw and treats Touched and Tap as
                // selects.
                if (_activeTool != "" && !_activeTool.Equals(dpiEventMessage.TaskOptions.CurrentTool))
                {
                    GarlanixTracer.TraceWarning(String.Format("DPIViewModel.OverlayEventHandle() - Active tool ({0}) doesn't match the message we need to clear and render new overlay", this._activeTool));
                                       
                    this.ReplaceRenderedOverlay(dpiEventMessage);
                    this._overlayUIState = OverlayStates.Draw;
                }
                else
                {
                    GarlanixTracer.TraceInformation("DPIViewModel.OverlayEventHandle() - Active tool matches the message");

                    if (dpiEventMessage.TaskOptions != null && currentTool != null)
                    {
                        bool mustRedraw = false;

                        // A redraw is needed when any enabled option has no element with its name.
                        // On the first message the collection is empty, so the fade-in runs and
                        // sets Draw, and a Rotated event then stays in Draw.
                        foreach (var toolOption in currentTool.ToolOptions.Where(option => option.IsEnabled))
                        {
                            if (this.OverlayUIElements.Count(x => x.OptionName == toolOption.Name) == 0)
                            {
                                mustRedraw = true;
                                break;
                            }
                        }

                        if(mustRedraw)
                        {
                            GarlanixTracer.TraceWarning("DPIViewModel.OverlayEventHandle() - Rendered overlay doesn't match the message we need to clear and render new overlay");

                            // A failed fade-in leaves the previous state for ChangeState to work
                            // from.
                            if (this.ExecuteFadeInFunction(dpiEventMessage))
                            {
                                this._overlayUIState = OverlayStates.Draw;
                            }
                        }
                    }
                }
            }
            
            // The result of ChangeState overwrites any state set above, which was only its
            // starting point.
            this._overlayUIState = ChangeState(dpiEventMessage);

            GarlanixTracer.TraceInformation(String.Format("DPIViewModel.OverlayEventHandle() - New overlay state:{0}, CrownEvent:{1}", this._overlayUIState, dpiEventMessage.DeviceEvent));
        }

        /// <summary>
        /// Shows the overlay as a Rotated event, then starts the fadeout with the interval chosen
        /// by the latest render.
        /// </summary>
        public void ActivateDPIHandle(DPIEventMessage activateDPIOverlayMessage)
        {
            GarlanixTracer.TraceInformation(String.Format("DPIViewModel.ActivateDPIHandle() - Start"));

            ShowDPIOverlay(activateDPIOverlayMessage);
            ExecuteFadeOut(this._fadeoutTimerMiliseconds);
        }

        private void ShowDPIOverlay(DPIEventMessage activateDPIOverlayMessage)
        {
            GarlanixTracer.TraceInformation("DPIViewModel.ShowDPIOverlay() - Start");

            // Mode "x" gives CurrentTool "x_dpi" and CurrentToolOption "x", matching the tool
            // lookup and the "_dpi"-stripping option match in RenderOverlay.
            TaskOption taskOptions = new TaskOption()
            {
                CurrentTool = activateDPIOverlayMessage.Mode + "_dpi",
                CurrentToolOption = activateDPIOverlayMessage.Mode,
            };

            // Rotated fades the overlay in from Norender and leaves Draw or Select unchanged, so
            // activation never changes a value that is already being edited.
            activateDPIOverlayMessage.DeviceEvent = CrownEventTypes.Rotated;
            activateDPIOverlayMessage.TaskOptions = taskOptions;

            this.OverlayEventHandle(activateDPIOverlayMessage);
        }

        /// <summary>
        /// Maps an edit to Tap, which updates the value once the overlay is selected and is given a
        /// 15 s fadeout. Any other update maps to Touched, which only selects and does nothing from
        /// Norender.
        /// </summary>
        public void UpdateDPIHandle(DPIEventMessage updateDPIOverlayMessage)
        {
            GarlanixTracer.TraceInformation(String.Format("DPIViewModel.UpdateDPIHandle() - Start - min:{0}, value:{1}, max:{2}", updateDPIOverlayMessage.MinValue, updateDPIOverlayMessage.Value, updateDPIOverlayMessage.MaxValue));

            TaskOption taskOptions = new TaskOption()
            {
                CurrentTool = updateDPIOverlayMessage.Mode + "_dpi",
                CurrentToolOption = updateDPIOverlayMessage.Mode,
            };

            updateDPIOverlayMessage.TaskOptions = taskOptions;

            // The interval is read before OverlayEventHandle runs, so a render during this call
            // changes only the interval used by later calls.
            var fadeoutTimer = this._fadeoutTimerMiliseconds;
            
            if(updateDPIOverlayMessage.IsEditing)
            {
                updateDPIOverlayMessage.DeviceEvent = CrownEventTypes.Tap;
                fadeoutTimer = 15 * 1000;
            }
            else
            {
                updateDPIOverlayMessage.DeviceEvent = CrownEventTypes.Touched;
            }
            
            this.OverlayEventHandle(updateDPIOverlayMessage);
            ExecuteFadeOut(fadeoutTimer);
        }
    }
}
