/*
 * Drives an on-screen overlay from crown events sent by plugins. CrownEventHandle is the entry
 * point: it checks the message, rebuilds the overlay when the plugin, task or tool differs from
 * what is shown, and then passes the event to ChangeState, which maps each event and overlay state
 * to the next state. Rendering goes through ExecuteFadeInFunction, which reads the plugin's
 * manifest from _pluginsDictionary and fills OverlayUIElements through one of the two
 * RenderOverlay overloads; ExecuteNextOverlayFunction, ExecuteSelectFunction and
 * ExecuteUpdateFunction then edit those elements in place. _activePlugin, _activeTask and
 * _activeTool record what is currently rendered, and ClearOverlayState resets all three together.
 * The other public handlers react to unregistration, deactivation and tool-change messages by
 * removing manifest data, clearing the overlay or rendering it again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using BridaRoBL;
using GarlanixUIUtilities.Helpers;
using GarlanixUIUtilities.Models;
using Keyboard = System.Windows.Input.Keyboard;
using Key = System.Windows.Input.Key;

namespace BridaRo.ViewModel
{
    /// <summary>
    /// Holds the overlay's element list and the task last rendered. The other state it reads and
    /// writes, such as _overlayUIState, _activePlugin, _activeTool, _overlayRenderedTimestamp and
    /// _pluginsDictionary, is not declared in this class and comes through BaseViewModel.
    /// </summary>
    public class MainViewModel : BaseViewModel
    {
        /// <summary>
        /// Each RenderOverlay call rebuilds this from scratch, and the next, select and update
        /// functions then edit it in place. The active element is the one with IsActive set.
        /// </summary>
        public ObservableCollection<OverlayUI> OverlayUIElements { get; set; }

        /// <summary>
        /// Task of the overlay last rendered: "changetoolvalue" for a tool overlay, the task name
        /// for a task overlay, and "" once cleared. It starts as "" rather than null because
        /// CrownEventHandle calls _activeTask.Equals on it directly.
        /// </summary>
        private string _activeTask = "";

        /// <summary>
        /// Created here so that handlers which enumerate or clear the collection never see null.
        /// </summary>
        public MainViewModel()
        {
            OverlayUIElements = new ObservableCollection<OverlayUI>();
        }

        /// <summary>
        /// Sets the overlay to Hidden and forgets the active plugin, task and tool. Without force,
        /// it returns early whenever IsFadeoutTimerStopRequested reports true. CrownEventHandle
        /// always forces; PluginDeactivationHandle and ToolChangeHandle never do. Elements stay in
        /// OverlayUIElements and only get the Hidden visual state, so a later render must empty the
        /// list itself, as both RenderOverlay overloads do.
        /// </summary>
        public override void ClearOverlayState(bool force = false)
        {
            // Clear only when the time is elapsed or the stop timer wasn't requested

            GarlanixUIUtilities.GarlanixTracer.TraceInformation($"MainViewModel.ClearOverlayState() - Start force:{force}");

            if (this.IsFadeoutTimerStopRequested() && force == false)
            {
                GarlanixUIUtilities.GarlanixTracer.TraceInformation("MainViewModel.ClearOverlayState() - Timer stop was requested so ignoring the timer ellapsed");
                return;
            }

            // Make sure the timer is disposed
            this.StopFadeoutTimer();

            // Hide the main window
            HideOverlayWindow();

            // Clear the state
            _overlayUIState = OverlayStates.Hidden;
            // Blanking these fields makes the next CrownEventHandle call see a task mismatch for
            // any non-empty TaskId, so it renders a new overlay.
            _activePlugin = "";
            _activeTask = "";
            _activeTool = "";

            // Dehighlight any overlay elements just in case
            foreach (OverlayUI overlayUI in OverlayUIElements)
            {
                overlayUI.OverlayVisualState = OverlayVisualState.Hidden;
            }
        }

        /// <summary>
        /// Builds one element per enabled option of a tool and returns the window size they need,
        /// or 0 by 0 when nothing was rendered. The collection is cleared before the option lookup,
        /// so every failure path leaves it empty. If currentToolOption names no option at all, the
        /// whole rendering block is skipped and the active fields keep their old values. Width is
        /// the sum of the option widths: options of 160×112, 160×112 and 200×130 give 520 wide.
        /// </summary>
        private Size RenderOverlay(string guid, PluginTool pluginTool, string currentToolOption)
        {
            GarlanixUIUtilities.GarlanixTracer.TraceInformation($"MainViewModel.RenderOverlay() - Start - Tool:{pluginTool.Name}");

            // Hide the background overlay since we are going to rerender it
            RaiseSetBackgroundBlur(false);

            // Hide the main window but since we keep the window truncated during showing the Tasks overlay, the background window and backdrop remains
            HideOverlayWindow();

            Size overlayWindowSize = new Size
            {
                Width = 0,
                Height = 0
            };

            // Clear existing options so we can recreate them anew
            OverlayUIElements.Clear();
            
            // See if we have an existing tool that we can use
            PluginToolOption activeToolOption = pluginTool.ToolOptions.FirstOrDefault(x => x.Name == currentToolOption);

            // See if the tool is disabled, pick a first enabled tool option if we find this scenario, this typically happens when using on/off tools (without slider)
            if (activeToolOption != null)
            {
                // Only enabled options are rendered below, so a disabled current option would
                // leave nothing highlighted. The first enabled option replaces it and the plugin
                // is told of the switch. If no option is enabled, the method returns 0 by 0
                // without touching the active fields.
                if (activeToolOption.IsEnabled == false)
                {
                    GarlanixUIUtilities.GarlanixTracer.TraceInformation("MainViewModel.RenderOverlay() - Active tool is disabled so picking the new one");

                    // Try getting first enabled tool option
                    activeToolOption = pluginTool.ToolOptions.FirstOrDefault(x => x.IsEnabled);
                    if (activeToolOption != null)
                    {
                        GarlanixUIUtilities.GarlanixTracer.TraceInformation($"MainViewModel.RenderOverlay() - New active tool for plugin {guid}, Active tool set to:{pluginTool.Name}");

                        TaskOption taskOption = new TaskOption
                        {
                            CurrentTool = pluginTool.Name,
                            CurrentToolOption = activeToolOption.Name
                        };

                        // Make sure the Plugin knows about the change and change the active tool
                        PostToMgr.SendToolOptionChanged(guid, pluginTool.Name, taskOption);
                        // currentToolOption is reassigned so that the loop below marks the
                        // replacement option as active and highlighted.
                        currentToolOption = activeToolOption.Name;
                    }
                    else
                    {
                        GarlanixUIUtilities.GarlanixTracer.TraceInformation($"MainViewModel.RenderOverlay() - New active tool not found");
                        return new Size(0, 0);
                    }
                }

                // Render each option
                foreach (PluginToolOption toolOption in pluginTool.ToolOptions.Where(tool => tool.IsEnabled))
                {
                    // IsActive here and the highlight chosen below both depend on name equality
                    // with currentToolOption, so they agree for each element.
                    OverlayUI overlayUIElement = new OverlayUI
                    {
                        OverlayVisualState = OverlayVisualState.ShowNormal,

                        OverlayDataState = OverlayDataStates.ShowIcon,

                        IsActive = toolOption.Name == currentToolOption,

                        // Textual stuff
                        OptionName = toolOption.Name,

                        OptionTranslationString = this._translationHelper.GetTranslationString(guid, toolOption.Name, false),

                        // Images stuff
                        OverlayImageName = PluginHelper.GetImagePaths(this._pluginInstallPaths, guid, toolOption.ImageFilePath)

                    };

                    // Width and height are overwritten only when the manifest supplies them;
                    // otherwise the OverlayUI defaults are used and counted in the window size
                    // below.
                    if (toolOption.OverlayWidth != null)
                    {
                        overlayUIElement.OptionWidth = toolOption.OverlayWidth.Value;
                    }

                    if (toolOption.OverlayHeight != null)
                    {
                        overlayUIElement.OptionHeight = toolOption.OverlayHeight.Value;
                    }

                    if (toolOption.Name == currentToolOption)
                    {
                        overlayUIElement.OverlayVisualState = OverlayVisualState.ShowHighlight;
                    }
                    else
                    {
                        overlayUIElement.OverlayVisualState = OverlayVisualState.ShowNormal;
                    }

                    // A missing UpdateOverlayOnValueChange counts as true. Only an explicit false
                    // stops ExecuteSelectFunction and ExecuteUpdateFunction from switching the
                    // element to ShowIconAndValue.
                    if (toolOption.UpdateOverlayOnValueChange == null || toolOption.UpdateOverlayOnValueChange == true)
                    {
                        overlayUIElement.UpdateOverlayOnValueChange = true;
                    }
                    else
                    {
                        overlayUIElement.UpdateOverlayOnValueChange = false;
                    }

                    // Set window size dynamically
                    overlayWindowSize.Width += overlayUIElement.OptionWidth;

                    // Height takes the tallest option while widths are summed above, so the
                    // 160×112, 160×112, 200×130 example ends at 520×130.
                    if (overlayWindowSize.Height < overlayUIElement.OptionHeight)
                    {
                        overlayWindowSize.Height = overlayUIElement.OptionHeight;
                    }

                    OverlayUIElements.Add(overlayUIElement);
                }

                // Store crown event type
                this._activePlugin = guid;

                // Store active task
                this._activeTask = "changetoolvalue";
                // These assignments run only when a current option was found. CrownEventHandle and
                // ToolChangeHandle then compare later messages against this plugin,
                // "changetoolvalue" and this tool.
                this._activeTool = pluginTool.Name; 
                GarlanixUIUtilities.GarlanixTracer.TraceInformation($"MainViewModel.RenderOverlay() - Tool - Active plugin set to:{this._activePlugin}, Active task set to:{this._activeTask}, Active tool set to:{this._activeTool}");
            }

            return overlayWindowSize;
        }

        /// <summary>
        /// Builds a single active, highlighted element for a task, including the left and right
        /// rotation texts and images that ExecuteUpdateFunction uses to show direction. The
        /// returned size is the element's own OptionWidth and OptionHeight. This method never sets
        /// them, so the size comes from the OverlayUI defaults, and ExecuteFadeInFunction treats a
        /// zero in either as a failed render.
        /// </summary>
        private Size RenderOverlay(string guid, PluginTask pluginTask)
        {
            GarlanixUIUtilities.GarlanixTracer.TraceInformation($"MainViewModel.RenderOverlay() - Start - Task:{pluginTask.Name}");

            // Hide the background overlay since we are going to rerender it
            RaiseSetBackgroundBlur(false);

            // Hide the main window but since we keep the window truncated during showing the Tasks overlay, the background window and backdrop remains
            HideOverlayWindow();

            // Clear existing options so we can recreate them anew
            OverlayUIElements.Clear();
            
            // Add an option
            OverlayUI overlayUIElement = new OverlayUI
            {
                IsActive = true,
                OptionName  = pluginTask.Name,

                // Icon and translations
                OptionTranslationString = this._translationHelper.GetTranslationString(guid, pluginTask.Name, false),
                OverlayImageName = PluginHelper.GetImagePaths(this._pluginInstallPaths, guid, pluginTask.ImageFilePath),

                // Initial image state
                OverlayVisualState = OverlayVisualState.ShowHighlight,
                OverlayDataState = OverlayDataStates.ShowIcon,

                // Rotation text and images
                RotateLeftText = pluginTask.RotateLeftText,
                RotateLeftTranslation = this._translationHelper.GetTranslationString(guid, pluginTask.RotateLeftText, false),
                RotateLeftImageName = PluginHelper.GetImagePaths(this._pluginInstallPaths, guid, pluginTask.RotateLeftImageFilePath),

                RotateRightText = pluginTask.RotateRightText,
                RotateRightTranslation = this._translationHelper.GetTranslationString(guid, pluginTask.RotateRightText, false),
                RotateRightImageName = PluginHelper.GetImagePaths(this._pluginInstallPaths, guid, pluginTask.RotateRightImageFilePath),

                // Default
                UpdateOverlayOnValueChange = false
            };


            OverlayUIElements.Add(overlayUIElement);

            // Store crown event type
            this._activePlugin = guid;

            // Store active task
            this._activeTask = pluginTask.Name;
            // _activeTool is blanked so that a later message naming a tool counts as a tool change
            // in CrownEventHandle and ToolChangeHandle.
            this._activeTool = "";

            GarlanixUIUtilities.GarlanixTracer.TraceInformation($"MainViewModel.RenderOverlay() - Task - Active plugin set to:{this._activePlugin}, Active task set to:{this._activeTask}, Active tool set to:{this._activeTool}");

            // Update window size dynamically
            return new Size(overlayUIElement.OptionWidth, overlayUIElement.OptionHeight);
        }

        /// <summary>
        /// Maps the incoming crown event and the current overlay state to the next state, running
        /// the render, select, update, next-option and fade-out steps on the way. The caller stores
        /// the result in _overlayUIState. ACTIVATE only renders, and only from Hidden. TAP renders
        /// from Hidden, otherwise moves to the next option, and ends in VisibleClearClick. TAP_HOLD
        /// and VALUE_CHANGED end in VisibleSelected; VALUE_CHANGED only updates the value once
        /// already selected. ADJUSTMENT_START changes nothing. HIDE calls ExecuteFadeOut in every
        /// state without changing it.
        /// </summary>
        private OverlayStates ChangeState(CrownEventMessage crownEventMessage)
        {
            try
            {
                GarlanixUIUtilities.GarlanixTracer.TraceInformation($"MainViewModel.ChangeState() - Start - OverlayUIState:{this._overlayUIState}, CrownEvent:{crownEventMessage.CrownEvent}");

                // Make sure we aren't closing due to timer event stop - we always finish displaying the overlay for longer than spcified time
                this.StopFadeoutTimer();

                // Every handled case returns directly. Only the default branches break out of the
                // switch, which leads to the fall-through at the end of the method.
                switch (crownEventMessage.CrownEvent)
                {
                    case CrownEventTypes.ACTIVATE:
                    {
                        switch (_overlayUIState)
                        {
                            case OverlayStates.Hidden:
                            {
                                // A failed render keeps the overlay Hidden; causes include missing
                                // plugin data, an unknown tool or task, or no enabled option.
                                if (this.ExecuteFadeInFunction(crownEventMessage))
                                {
                                    return OverlayStates.VisibleClearClick;
                                }
                                return OverlayStates.Hidden;
                            }
                                
                            case OverlayStates.VisibleClearClick:
                            {
                                return OverlayStates.VisibleClearClick;
                            }

                            case OverlayStates.VisibleSelected:
                            {
                                return OverlayStates.VisibleSelected;
                            }

                            default:
                                HandleInvalidState(crownEventMessage.CrownEvent);
                                break;
                        }

                        break;
                    }

                    case CrownEventTypes.TAP:
                    {
                        switch (_overlayUIState)
                        {
                            case OverlayStates.Hidden:
                            {
                                if (this.ExecuteFadeInFunction(crownEventMessage))
                                {
                                    // A tap from Hidden renders the overlay and immediately calls
                                    // ExecuteFadeOut. It ends in VisibleClearClick without moving
                                    // to another option.
                                    this.ExecuteFadeOut();
                                    return OverlayStates.VisibleClearClick;
                                }
                                return OverlayStates.Hidden;
                            }

                            case OverlayStates.VisibleClearClick:
                            {
                                // Last render time should be at least 100ms - ignore the click otherwise
                                // HID events sometimes spam two taps in quick succession
                                if (DateTime.Now - this._overlayRenderedTimestamp > TimeSpan.FromMilliseconds(100))
                                {
                                    // The first tap within 100 ms of a render is dropped. This
                                    // matters for a TAP that CrownEventHandle has just rendered
                                    // for a new task or tool: that render sets the timestamp and
                                    // VisibleClearClick, so this branch skips the same tap instead
                                    // of also moving to the next option.
                                    this.ExecuteNextOverlayFunction(crownEventMessage);
                                    this.ExecuteFadeOut();
                                }
                                else
                                {
                                    // Move the timestamp back just in case
                                    this._overlayRenderedTimestamp = this._overlayRenderedTimestamp - TimeSpan.FromMilliseconds(1000);
                                    // Moving the timestamp back 1000 ms means the guard drops only
                                    // one tap. Rendered at 0 ms, a tap at 40 ms is skipped and the
                                    // timestamp becomes −1000 ms; a second tap at 60 ms is then
                                    // 1060 ms past it and goes through. The logged figure is
                                    // measured after the move.
                                    GarlanixUIUtilities.GarlanixTracer.TraceInformation($"MainViewModel.ChangeState() - Skipping TAP event - It's been {(DateTime.Now - this._overlayRenderedTimestamp).TotalMilliseconds} ms since overlay was drawn");
                                }

                                return OverlayStates.VisibleClearClick;
                            }

                            case OverlayStates.VisibleSelected:
                            {
                                // From VisibleSelected a tap moves to the next option and returns
                                // to VisibleClearClick, with no 100 ms guard.
                                this.ExecuteNextOverlayFunction(crownEventMessage);
                                this.ExecuteFadeOut();
                                return OverlayStates.VisibleClearClick;
                            }

                            default:
                                HandleInvalidState(crownEventMessage.CrownEvent);
                                break;
                        }

                        break;
                    }

                    case CrownEventTypes.TAP_HOLD:
                    {
                        switch (_overlayUIState)
                        {
                            case OverlayStates.Hidden:
                            {
                                if (this.ExecuteFadeInFunction(crownEventMessage))
                                {
                                    // ExecuteSelectFunction runs after a successful render so the
                                    // freshly built elements get their active and disabled looks.
                                    this.ExecuteSelectFunction(crownEventMessage);
                                    return OverlayStates.VisibleSelected;
                                }
                                return OverlayStates.Hidden;
                            }

                            case OverlayStates.VisibleClearClick:
                            {
                                // An already visible overlay needs no render; it is only switched
                                // to the selected look.
                                this.ExecuteSelectFunction(crownEventMessage);
                                return OverlayStates.VisibleSelected;
                            }

                            case OverlayStates.VisibleSelected:
                            {
                                this.ExecuteSelectFunction(crownEventMessage);
                                return OverlayStates.VisibleSelected;
                            }

                            default:
                                HandleInvalidState(crownEventMessage.CrownEvent);
                                break;
                        }

                        break;
                    }


                    case CrownEventTypes.VALUE_CHANGED:
                    {
                        switch (_overlayUIState)
                        {
                            case OverlayStates.Hidden:
                            {
                                if (this.ExecuteFadeInFunction(crownEventMessage))
                                {
                                    // A value change on a hidden overlay renders and selects but
                                    // does not call ExecuteUpdateFunction, so this first event
                                    // shows no rotation direction.
                                    this.ExecuteSelectFunction(crownEventMessage);
                                    return OverlayStates.VisibleSelected;
                                }
                                return OverlayStates.Hidden;

                            }

                            case OverlayStates.VisibleClearClick:
                            {
                                this.ExecuteSelectFunction(crownEventMessage);
                                return OverlayStates.VisibleSelected;
                            }

                            // A value change reaches ExecuteUpdateFunction only in
                            // VisibleSelected, and that function is the only place that compares
                            // old and new values.
                            case OverlayStates.VisibleSelected:
                            {
                                // Execute the 'update' function and update the slider so we can display progress
                                this.ExecuteUpdateFunction(crownEventMessage);
                                return OverlayStates.VisibleSelected;
                            }

                            default:
                                HandleInvalidState(crownEventMessage.CrownEvent);
                                break;
                        }

                        break;
                    }

                    // ADJUSTMENT_START is accepted in every state without any action, though
                    // StopFadeoutTimer has already been called above.
                    case CrownEventTypes.ADJUSTMENT_START:
                    {
                        switch (_overlayUIState)
                        {
                            case OverlayStates.Hidden:
                            {
                                return OverlayStates.Hidden;
                            }

                            case OverlayStates.VisibleClearClick:
                            {
                                return OverlayStates.VisibleClearClick;
                            }

                            case OverlayStates.VisibleSelected:
                            {
                                return OverlayStates.VisibleSelected;
                            }

                            default:
                                HandleInvalidState(crownEventMessage.CrownEvent);
                                break;
                        }
                        break;
                    }

                    // HIDE keeps the current state and relies on ExecuteFadeOut. CrownEventHandle
                    // also lets HIDE skip its re-render checks.
                    case CrownEventTypes.HIDE:
                    {
                        switch (_overlayUIState)
                        {
                            case OverlayStates.Hidden:
                            {
                                this.ExecuteFadeOut();
                                return OverlayStates.Hidden;
                            }

                            case OverlayStates.VisibleClearClick:
                            {
                                this.ExecuteFadeOut();
                                return OverlayStates.VisibleClearClick;
                            }

                            case OverlayStates.VisibleSelected:
                            {
                                this.ExecuteFadeOut();
                                return OverlayStates.VisibleSelected;
                            }

                            default:
                                HandleInvalidState(crownEventMessage.CrownEvent);
                                break;
                        }

                        break;
                    }
                    default:
                        HandleInvalidState(crownEventMessage.CrownEvent);
                        break;
                }
            }
            catch (Exception e)
            {
                // An exception in any step is logged and swallowed, so the caller still receives a
                // state.
                GarlanixUIUtilities.GarlanixTracer.TraceError($"MainViewModel.ChangeState() - Exception: {e.Message}");
                GarlanixUIUtilities.GarlanixTracer.TraceException(e);
            }

            // Reached after an unknown event, an unknown state or an exception. HandleInvalidState
            // is called here even when a default branch already called it, and the state is
            // returned unchanged.
            HandleInvalidState(crownEventMessage.CrownEvent);
            return _overlayUIState;
        }

        /// <summary>
        /// Renders the overlay named by the message and returns whether anything was rendered. On
        /// success it records the render time, turns the background blur on and requests the window
        /// size with true as the final argument. A message with TaskId "changetoolvalue" and
        /// TaskOptions set renders the options of its CurrentTool; any other message is looked up
        /// as a task by TaskId. If the plugin has no tools data for CRAFT_DEVICE_ID, it returns
        /// false before touching the window or the elements.
        /// </summary>
        private bool ExecuteFadeInFunction(CrownEventMessage crownEventMessage)
        {
            Size OverlayWindowSize = new Size(0,0);
            GarlanixUIUtilities.GarlanixTracer.TraceInformation($"MainViewModel.ExecuteFadeInFunction() - Start - GUID:{crownEventMessage.PluginGuid}");

            // Sanity checks
            if (!PluginHelper.ContainsToolsData(_pluginsDictionary, crownEventMessage.PluginGuid, CRAFT_DEVICE_ID))
            {
                GarlanixUIUtilities.GarlanixTracer.TraceError($"Plugin tool data not found: {crownEventMessage.PluginGuid}");
                return false;
            }

            // Get plugin manifest from memory
            PluginToolsManifest pluginToolsManifest =
                _pluginsDictionary[crownEventMessage.PluginGuid].Devices[CRAFT_DEVICE_ID].Tools;

            // Render toolbox options or just overlay game overlay items, depends on the message we get

            if (crownEventMessage.TaskId == "changetoolvalue" && crownEventMessage.TaskOptions != null)
            {
                // An unknown tool or task leaves the size at 0 by 0 and OverlayUIElements
                // untouched, so the failure branch below runs.
                PluginTool pluginTool =
                    pluginToolsManifest.PluginTools.FirstOrDefault(t => t.Name == crownEventMessage.TaskOptions.CurrentTool);
                if (pluginTool != null)
                {
                    // Render the overlay  - might not render if all the options are disabled
                    OverlayWindowSize = RenderOverlay(crownEventMessage.PluginGuid, pluginTool, crownEventMessage.TaskOptions.CurrentToolOption);
                }
                else
                {
                    GarlanixUIUtilities.GarlanixTracer.TraceError($"MainViewModel.ExecuteFadeInFunction() - Plugin tool not recognized: {crownEventMessage.TaskOptions.CurrentTool}");
                }
            }
            else
            {
                PluginTask pluginTask = pluginToolsManifest.PluginTasks.FirstOrDefault(t => t.Name == crownEventMessage.TaskId);
                if (pluginTask != null)
                {
                    // Render the overlay
                    OverlayWindowSize = RenderOverlay(crownEventMessage.PluginGuid, pluginTask);
                }
                else
                {
                    GarlanixUIUtilities.GarlanixTracer.TraceError($"MainViewModel.ExecuteFadeInFunction() - Plugin task not recognized: {crownEventMessage.TaskId}");
                }
            }

            // See if render operation suceeded
            if (OverlayWindowSize.Width > 0 && OverlayWindowSize.Height > 0)
            {
                // Success needs both dimensions to be positive. The timestamp set here is what the
                // 100 ms tap guard in ChangeState measures against.
                this._overlayRenderedTimestamp = DateTime.Now;

                // Render the background overlay first
                RaiseSetBackgroundBlur(true);

                // Use asynchronous handler, render the window when possible
                RaiseSetWindowSize(OverlayWindowSize, crownEventMessage.ProcessId, true);
                return true;
            }

            // On failure the blur is turned off and the window hidden. A failed tool render has
            // already emptied OverlayUIElements, while a failed tool or task lookup leaves the
            // previous elements in place.
            RaiseSetBackgroundBlur(false);
            HideOverlayWindow();
            return false;
        }

        /// <summary>
        /// Moves the highlight to the next option, or to the previous one while either Shift key is
        /// held, wrapping at both ends, and tells the plugin which option is now current. With
        /// three elements and index 2 active, a plain tap goes to 0 and a Shift tap to 1; with
        /// index 0 active, Shift goes to 2. If no element is active, IndexOf returns −1 and a plain
        /// tap picks index 0.
        /// </summary>
        private void ExecuteNextOverlayFunction(CrownEventMessage crownEventMessage)
        {
            // The window is sized at a fixed 160 per element by 112, not from the sizes
            // RenderOverlay summed; three options give 480 by 112. The final argument here is
            // false, whereas ExecuteFadeInFunction passes true.
            GarlanixUIUtilities.GarlanixTracer.TraceInformation($"MainViewModel.ExecuteNextOverlayFunction() - Start - GUID:{crownEventMessage.PluginGuid}, CrownEvent:{crownEventMessage.CrownEvent}");

            // Render the background overlay first
            RaiseSetBackgroundBlur(true);

            // Resize the window
            RaiseSetWindowSize(new Size(OverlayUIElements.Count * 160, 112), crownEventMessage.ProcessId, false);
            
            if (OverlayUIElements.Count > 1)
            {
                OverlayUI currentUI = OverlayUIElements.FirstOrDefault(x => x.IsActive);
                int currentUIIndex = OverlayUIElements.IndexOf(currentUI);
                // Defaults to 0, which is also the forward wrap when the last element is active,
                // because the forward branch assigns only when not at the end.
                int nextUIIndex = 0;

                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    GarlanixUIUtilities.GarlanixTracer.TraceInformation($"MainViewModel.ExecuteNextOverlayFunction() - SHIFT key was detected");
                    if (currentUIIndex == 0)
                    {
                        nextUIIndex = OverlayUIElements.Count - 1;
                    }
                    else
                    {
                        nextUIIndex = currentUIIndex - 1;
                    }
                }
                else
                {
                    GarlanixUIUtilities.GarlanixTracer.TraceInformation($"MainViewModel.ExecuteNextOverlayFunction() - SHIFT key was NOT detected");
                    if (currentUIIndex != OverlayUIElements.Count - 1)
                    {
                        nextUIIndex = currentUIIndex + 1;
                    }
                }

                // Every element's OptionValue is cleared and its data state set back to ShowIcon,
                // so a value or rotation shown for the previous option does not carry over. On its
                // next call, ExecuteUpdateFunction finds an empty previous value and shows no
                // direction.
                foreach (OverlayUI selectedOverlayUIElement in OverlayUIElements)
                {
                    // Make sure we have the proper fields cleaned and updated
                    selectedOverlayUIElement.OptionValue = "";
                    selectedOverlayUIElement.OverlayDataState = OverlayDataStates.ShowIcon;

                    if (OverlayUIElements.IndexOf(selectedOverlayUIElement) == nextUIIndex)
                    {
                        selectedOverlayUIElement.IsActive = true;
                        selectedOverlayUIElement.OverlayVisualState = OverlayVisualState.ShowHighlight;
                    }
                    else
                    {
                        selectedOverlayUIElement.IsActive = false;
                        selectedOverlayUIElement.OverlayVisualState = OverlayVisualState.ShowNormal;
                    }
                }

                // Get active overlay element
                OverlayUI activeOverlayUI = OverlayUIElements.FirstOrDefault(x => x.IsActive == true);

                // Notify the plugin that user has switched the option - plugin will update the tool state in turn after a while
                if (activeOverlayUI != null && crownEventMessage.TaskOptions != null)
                {
                    // The plugin is notified only when the message carries TaskOptions. The tool
                    // from the message is paired with the newly active option's name.
                    TaskOption taskOption = new TaskOption
                    {
                        CurrentTool = crownEventMessage.TaskOptions.CurrentTool,
                        CurrentToolOption = activeOverlayUI.OptionName
                    };
                    PostToMgr.SendToolOptionChanged(crownEventMessage.PluginGuid, crownEventMessage.TaskId, taskOption);
                }
            }

            // Make sure at least first element is selected, if there are some other options we select one above right away
            else
            {
                // With a single element there is nothing to move to, so it is re-activated and
                // re-highlighted with its value cleared.
                OverlayUIElements[0].OptionValue = "";
                OverlayUIElements[0].IsActive = true;
                OverlayUIElements[0].OverlayDataState = OverlayDataStates.ShowIcon;

                OverlayUIElements[0].OverlayVisualState = OverlayVisualState.ShowHighlight;
            }
        }

        /// <summary>
        /// Puts the overlay into its selected look. The active element is highlighted and shows the
        /// tool icon, the plugin's value or its plain icon; every other element is set to
        /// ShowDisabled. The main window is shown again, 160 wide per element and as tall as the
        /// first element. A CrownEventValue of the literal text "null", in any letter case, selects
        /// ShowToolIcon, which differs from a missing value (C# null), which gives ShowIcon.
        /// </summary>
        private void ExecuteSelectFunction(CrownEventMessage crownEventMessage)
        {
            GarlanixUIUtilities.GarlanixTracer.TraceInformation($"MainViewModel.ExecuteSelectFunction() - Start - GUID:{crownEventMessage.PluginGuid}, CrownEvent:{crownEventMessage.CrownEvent}");

            // Remove the background overlay
            RaiseSetBackgroundBlur(false);

            // Guarded because the height is read from the first element.
            if (OverlayUIElements.Count > 0)
            {
                // Make sure we add visible window back in case of still in progress fade out timer
                RaiseShowMainWindow(new Size(OverlayUIElements.Count * 160, OverlayUIElements[0].OptionHeight));
            }

            foreach (OverlayUI selectedOverlayUIElement in OverlayUIElements)
            {
                // Active element must be updated
                if (selectedOverlayUIElement.IsActive == true)
                {
                    // Update the status title and set the image based on the event value, some might be null
                    if (crownEventMessage.CrownEventValue != null && crownEventMessage.CrownEventValue.Equals("null", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // here we show the icon for the tool
                        selectedOverlayUIElement.OverlayDataState = OverlayDataStates.ShowToolIcon;
                    }
                    else if (selectedOverlayUIElement.UpdateOverlayOnValueChange == true)
                    {
                        // here we have to show the value from the plugin state and also check for rotation elements
                        if (crownEventMessage.CrownEventValue != null)
                        {
                            // OptionValue is set only in this branch, so when
                            // UpdateOverlayOnValueChange is false a select leaves the stored value
                            // as it was.
                            selectedOverlayUIElement.OverlayDataState = OverlayDataStates.ShowIconAndValue;
                            selectedOverlayUIElement.OptionValue = crownEventMessage.CrownEventValue;
                        }
                        else
                        {
                            GarlanixUIUtilities.GarlanixTracer.TraceWarning($"MainViewModel.ExecuteSelectFunction() - GUID:{crownEventMessage.PluginGuid}, CrownEvent:{crownEventMessage.CrownEvent} - crown_event_value field is missing so we are going to show an icon instead");
                            selectedOverlayUIElement.OverlayDataState = OverlayDataStates.ShowIcon;
                        }
                    }
                    else
                    {
                        // here we have to show default highlighted state since we didn't setup anything else for this item
                        selectedOverlayUIElement.OverlayDataState = OverlayDataStates.ShowIcon;
                    }

                    selectedOverlayUIElement.OverlayVisualState = OverlayVisualState.ShowHighlight;

                    // continue skips the reset below, so only non-active elements are disabled.
                    continue;
                }

                // Inactive element - always show the default unless it's active
                selectedOverlayUIElement.OverlayDataState = OverlayDataStates.ShowIcon;
                selectedOverlayUIElement.OverlayVisualState = OverlayVisualState.ShowDisabled;
            }
        }

        /// <summary>
        /// Refreshes the active element for a value change while selected. The new value is always
        /// stored; the literal "null" switches to ShowToolIcon; otherwise the data state follows
        /// UpdateOverlayOnValueChange. If the element has both rotate images and both old and new
        /// values parse as integers, a rotation state replaces that: 40 to 35 gives
        /// ShowRotatingLeft, while 40 to 45 and 40 to 40 both give ShowRotatingRight. In this class
        /// only RenderOverlay(guid, PluginTask) sets rotate image names.
        /// </summary>
        private void ExecuteUpdateFunction(CrownEventMessage crownEventMessage)
        {
            GarlanixUIUtilities.GarlanixTracer.TraceInformation($"MainViewModel.ExecuteUpdateFunction() - Start - GUID:{crownEventMessage.PluginGuid}, CrownEvent:{crownEventMessage.CrownEvent}");
            
            // Remove the background overlay
            RaiseSetBackgroundBlur(false);
            
            // If we already have the overlay open, just update the display
            OverlayUI activeOverlayUIElm = OverlayUIElements.FirstOrDefault(x => x.IsActive == true);

            // With no active element nothing is shown or changed, and an error is logged.
            if (activeOverlayUIElm != null)
            {
                // Gets called several times sometimes
                RaiseShowMainWindow(new Size(OverlayUIElements.Count * 160, activeOverlayUIElm.OptionHeight));

                GarlanixUIUtilities.GarlanixTracer.TraceInformation($"MainViewModel.ExecuteUpdateFunction() - we have an active element");

                if (crownEventMessage.CrownEventValue != null)
                {
                    // The previous value must be read before the assignment below, because it is
                    // the only record of the last value for the direction comparison.
                    string previousOptionValue = activeOverlayUIElm.OptionValue;

                    // Always update the option value
                    activeOverlayUIElm.OptionValue = crownEventMessage.CrownEventValue;

                    // The text "null" is stored as the value before this early return. A following
                    // numeric value then cannot parse the previous one, so it shows no direction.
                    if (crownEventMessage.CrownEventValue.Equals("null", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // here we show the icon for the tool
                        activeOverlayUIElm.OverlayDataState = OverlayDataStates.ShowToolIcon;
                        return;
                    }

                    // here we have to show the value from the plugin state and also check for rotation elements
                    if (activeOverlayUIElm.UpdateOverlayOnValueChange == true)
                    {
                        // The state set here is final unless the rotation check below applies.
                        activeOverlayUIElm.OverlayDataState = OverlayDataStates.ShowIconAndValue;
                    }
                    else
                    {
                        activeOverlayUIElm.OverlayDataState = OverlayDataStates.ShowIcon;
                    }

                    int newOptionValue, currentOptionValue;

                    if (!String.IsNullOrWhiteSpace(activeOverlayUIElm.RotateLeftImageName) && !String.IsNullOrWhiteSpace(activeOverlayUIElm.RotateRightImageName) && 
                        int.TryParse(crownEventMessage.CrownEventValue, out newOptionValue) && int.TryParse(previousOptionValue, out currentOptionValue))
                    {
                        // Display rotation direction in case we have a right and left image available
                        if (currentOptionValue > newOptionValue)
                        {
                            activeOverlayUIElm.OverlayDataState = OverlayDataStates.ShowRotatingLeft;
                            return;
                        }
                        else
                        {
                            activeOverlayUIElm.OverlayDataState = OverlayDataStates.ShowRotatingRight;
                            return;
                        }
                    }
                }
                else
                {
                    GarlanixUIUtilities.GarlanixTracer.TraceWarning($"MainViewModel.ExecuteUpdateFunction() - GUID:{crownEventMessage.PluginGuid}, CrownEvent:{crownEventMessage.CrownEvent} - crown_event_value field is missing so we are going to show an icon instead");
                    activeOverlayUIElm.OverlayDataState = OverlayDataStates.ShowIcon;
                    return;
                }

            }
            else
            {
                GarlanixUIUtilities.GarlanixTracer.TraceError($"MainViewModel.ExecuteUpdateFunction() - there is no active element");
            }
        }

        /// <summary>
        /// Removes the plugin's manifest from _pluginsDictionary if present; a missing key is
        /// ignored. The overlay and the active fields are left untouched, so this method does not
        /// hide an overlay that is showing for that plugin.
        /// </summary>
        public void PluginUnRegistrationHandle(PluginUnregisterMessage pluginUnregisterMessage)
        {
            GarlanixUIUtilities.GarlanixTracer.TraceInformation($"MainViewModel.PluginUnRegistrationHandle() - Start - GUID:{pluginUnregisterMessage.PluginGuid}");

            // Remove the plugin data from the memory for sanity
            if (_pluginsDictionary.ContainsKey(pluginUnregisterMessage.PluginGuid))
            {
                GarlanixUIUtilities.GarlanixTracer.TraceInformation($"MainViewModel.PluginUnRegistrationHandle() - Plugin {pluginUnregisterMessage.PluginGuid} exists in dictionary so removing it");
                _pluginsDictionary.Remove(pluginUnregisterMessage.PluginGuid);
            }
        }

        /// <summary>
        /// Entry point for every crown event. It makes sure the plugin has an entry and
        /// force-clears on an invalid message. For any event except HIDE, it renders again at once
        /// when the plugin, task or tool differs from what is shown, or when an enabled option of
        /// the current tool has no element; such a render sets VisibleClearClick. ChangeState then
        /// always runs on the resulting state, so a TAP that caused a fresh render is skipped by
        /// its 100 ms guard, while a VALUE_CHANGED goes on to ExecuteSelectFunction and
        /// VisibleSelected.
        /// </summary>
        public void CrownEventHandle(CrownEventMessage crownEventMessage)
        {
            GarlanixUIUtilities.GarlanixTracer.TraceInformation($"MainViewModel.CrownEventHandle() - Start - GUID:{crownEventMessage.PluginGuid}, CrownEvent:{crownEventMessage.CrownEvent}");

            // Handle missing plugin scenario
            if (!_pluginsDictionary.ContainsKey(crownEventMessage.PluginGuid))
            {
                GarlanixUIUtilities.GarlanixTracer.TraceWarning($"MainViewModel.CrownEventHandle() - GUID:{crownEventMessage.PluginGuid} - plugin is not yet registered, register it now");
                // A message from a plugin without an entry is passed to PluginRegistrationHandle
                // with an empty PluginToolsManifest before anything else reads the dictionary.
                PluginRegisterMessage pluginRegisterMessage = new PluginRegisterMessage
                {
                    PluginGuid = crownEventMessage.PluginGuid,
                    Tools = new PluginToolsManifest()
                };

                PluginRegistrationHandle(pluginRegisterMessage);
            }

            // Check if the message is valid
            if (!IsInputToolValid(crownEventMessage))
            {
                GarlanixUIUtilities.GarlanixTracer.TraceWarning($"MainViewModel.CrownEventHandle() - GUID:{crownEventMessage.PluginGuid} - input tool is not valid");

                // An invalid message clears with force, so IsFadeoutTimerStopRequested cannot keep
                // the overlay up, and ChangeState is not run.
                this.ClearOverlayState(true);
                return;
            }


            // Hide message is just a special case
            if (crownEventMessage.CrownEvent != CrownEventTypes.HIDE)
            {

                // Clear the overlay whenever the plugin doesn't match
                if (!String.IsNullOrWhiteSpace(_activePlugin) && _activePlugin.Equals(crownEventMessage.PluginGuid) == false)
                {
                    // This clear also blanks _activeTask, so the task check below sees a mismatch
                    // for any non-empty TaskId and renders the new plugin's overlay.
                    GarlanixUIUtilities.GarlanixTracer.TraceWarning($"MainViewModel.CrownEventHandle() - Active plugin doesn't match the message we need to clear and render new overlay");
                    this.ClearOverlayState(true);
                }

                // Clear the overlay whenever the active task changes
                if (_activeTask.Equals(crownEventMessage.TaskId) == false)
                {
                    // If the fade-in fails, the state stays Hidden as the forced clear left it.
                    // For events that render from Hidden, ChangeState below then tries to render
                    // again.
                    GarlanixUIUtilities.GarlanixTracer.TraceWarning($"MainViewModel.CrownEventHandle() - Active task ({_activeTask}) doesn't match the message we need to clear and render new overlay");
                    this.ClearOverlayState(true);

                    // Create new overlay right away since we have a crown event - improve usability by displaying the overlay fast
                    if (ExecuteFadeInFunction(crownEventMessage))
                    {
                        _overlayUIState = OverlayStates.VisibleClearClick;
                    }
                }
                // Handle tools separately
                else if (crownEventMessage.TaskOptions != null && !String.IsNullOrWhiteSpace(crownEventMessage.TaskOptions.CurrentTool))
                {
                    // Check if we don't have the right tool rendered at the moment
                    if (!_activeTool.Equals(crownEventMessage.TaskOptions.CurrentTool))
                    {
                        // The same task with a different CurrentTool, for example a second
                        // "changetoolvalue" message for another tool, is cleared and rendered like
                        // a task change.
                        GarlanixUIUtilities.GarlanixTracer.TraceWarning($"MainViewModel.CrownEventHandle() - Active tool ({_activeTool}) doesn't match the message we need to clear and render new overlay");
                        this.ClearOverlayState(true);

                        // Create new overlay right away since we have a crown event - improve usability by displaying the overlay fast
                        if (ExecuteFadeInFunction(crownEventMessage))
                        {
                            _overlayUIState = OverlayStates.VisibleClearClick;
                        }
                    }

                    // We have the right tool rendered, check if all the options are in place
                    else
                    {
                        // With the same tool, the overlay is rebuilt only if some enabled option
                        // has no element with its name, which covers options enabled since the
                        // last render. That rebuild skips ClearOverlayState, and elements for
                        // options disabled since then are not looked for here.
                        GarlanixUIUtilities.GarlanixTracer.TraceInformation($"MainViewModel.CrownEventHandle() - Active tool matches the message");

                        // Get plugin manifest from memory
                        PluginToolsManifest pluginToolsManifest =
                            _pluginsDictionary[crownEventMessage.PluginGuid].Devices[CRAFT_DEVICE_ID].Tools;

                        // We are dealing with tools
                        if (crownEventMessage.TaskId == "changetoolvalue" && crownEventMessage.TaskOptions != null)
                        {
                            PluginTool pluginTool =
                                pluginToolsManifest.PluginTools.FirstOrDefault(t => t.Name == crownEventMessage.TaskOptions.CurrentTool);
                            if (pluginTool != null)
                            {
                                bool clearState = false;

                                // Check if any of the enabled options are missing
                                foreach (var pluginToolOption in pluginTool.ToolOptions.Where(option => option.IsEnabled))
                                {
                                    if (OverlayUIElements.Count(x => x.OptionName == pluginToolOption.Name) == 0)
                                    {
                                        clearState = true;
                                        break;
                                    }
                                }

                                // Enabled options are missing at the moment - render the overlay anew
                                if (clearState)
                                {
                                    GarlanixUIUtilities.GarlanixTracer.TraceWarning($"MainViewModel.CrownEventHandle() - Rendered overlay doesn't match the message we need to clear and render new overlay");

                                    // Create new overlay right away since we have a crown event - improve usability by displaying the overlay fast
                                    if (ExecuteFadeInFunction(crownEventMessage))
                                    {
                                        _overlayUIState = OverlayStates.VisibleClearClick;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Change state and activate whatever is needed - just in case we didn't execute the change above
            _overlayUIState = this.ChangeState(crownEventMessage);
            GarlanixUIUtilities.GarlanixTracer.TraceInformation($"MainViewModel.CrownEventHandle() - New overlay state:{this._overlayUIState}, CrownEvent:{crownEventMessage.CrownEvent}");

        }

        /// <summary>
        /// Hides the overlay when the message has no plugin GUID or names the plugin currently
        /// shown; a message for any other plugin is ignored. Both calls are unforced, so
        /// ClearOverlayState returns without hiding while IsFadeoutTimerStopRequested reports true.
        /// </summary>
        public void PluginDeactivationHandle(PluginDeactivateMessage pluginDeactivateMessage)
        {
            GarlanixUIUtilities.GarlanixTracer.TraceInformation($"MainViewModel.PluginDeactivationHandle() - Start - GUID:{pluginDeactivateMessage.PluginGuid}");

            // Blanket clear - no plugin was specified
            if (pluginDeactivateMessage.PluginGuid == null)
            {
                GarlanixUIUtilities.GarlanixTracer.TraceInformation($"MainViewModel.PluginDeactivationHandle() - Empty plugin guid means we are hiding the overlay");
                this.ClearOverlayState();
            }
            else
            {
                // Compared with ==, an ordinal comparison, so a GUID that differs only in letter
                // case does not match.
                if (this._activePlugin == pluginDeactivateMessage.PluginGuid)
                {
                    GarlanixUIUtilities.GarlanixTracer.TraceInformation($"MainViewModel.PluginDeactivationHandle() - active plugin is a match so we are hiding the overlay");
                    this.ClearOverlayState();
                }
            }
        }

        /// <summary>
        /// Renders the overlay again when a plugin reports a tool change while the overlay is
        /// visible. It does nothing when the plugin and tool match what is shown; a message without
        /// TaskOptions is compared as tool "". While the fade-out timer is enabled, it calls the
        /// unforced ClearOverlayState and stops there instead of rendering.
        /// </summary>
        public void ToolChangeHandle(ToolChangeMessage toolChangeMessage)
        {
            GarlanixUIUtilities.GarlanixTracer.TraceInformation($"MainViewModel.ToolChangeHandle() - Start - GUID:{toolChangeMessage.PluginGuid}");

            string currentTool = ""; 

            // Get the current tool from the tool change message if it's available
            if (toolChangeMessage.TaskOptions != null)
            {
                currentTool = toolChangeMessage.TaskOptions.CurrentTool;
            }

            // Skip the event if it's the same tool
            if (this._activePlugin == toolChangeMessage.PluginGuid && this._activeTool == currentTool)
            {
                GarlanixUIUtilities.GarlanixTracer.TraceInformation($"MainViewModel.ToolChangeHandle() - Skipping the tool change since the active plugin and active tool are the same - active plugin:{_activePlugin} - active tool:{_activeTool}");
                return;
            }

            // Skip changing overlay state in case the main overlay is still fading out
            if (this.IsFadeoutTimerEnabled())
            {
                GarlanixUIUtilities.GarlanixTracer.TraceWarning($"MainViewModel.ToolChangeHandle() - Skipping the tool change since overlay fadeout started");
                this.ClearOverlayState();
                return;
            }

            // Only re-render the overlay when it's currently shown, otherwise ignore
            if (this._overlayUIState != OverlayStates.Hidden)
            {
                // A built "changetoolvalue" message reuses the crown fade-in path. Its result is
                // ignored and _overlayUIState is not changed here, so a failed render leaves the
                // window hidden with the old state value.
                CrownEventMessage crownEventMessage = new CrownEventMessage
                {
                    PluginGuid = toolChangeMessage.PluginGuid,
                    ProcessId = toolChangeMessage.ProcessId,
                    TaskId = "changetoolvalue",
                    TaskOptions = toolChangeMessage.TaskOptions
                };
                
                this.ExecuteFadeInFunction(crownEventMessage);
            }
        }
    }
}
