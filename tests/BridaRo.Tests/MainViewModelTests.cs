/*
 * Drives MainViewModel through its message handlers with a fresh plugin guid per test. Each test
 * first registers a manifest of two tools and one task. It then sends crown, tool-change,
 * deactivate or unregister messages and checks the overlay elements and the window sizes raised
 * through SetWindowSize. xUnit builds a new instance for each test, so every test gets its own
 * view model, guid and size log. Dispose clears the overlay and deletes any directories the test
 * created. Tests that check what reaches the device manager open a ManagerPipe before the call
 * that posts to it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using BridaRo.ViewModel;
using BridaRoBL;
using GarlanixUIUtilities;
using GarlanixUIUtilities.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BridaRo.Tests
{
    /// <summary>
    /// MainViewModel called as MainScreen calls it; states are checked under the names that the
    /// item controls switch on. TAP on a shown overlay reads the keyboard, which Mono lacks, so
    /// that path is not run here.
    /// </summary>
    public class MainViewModelTests : IDisposable
    {
        /// <summary>
        /// A new guid per test keeps one test's manifest files and plugin directory apart from
        /// another's.
        /// </summary>
        private readonly string _guid = Guid.NewGuid().ToString();
        private readonly MainViewModel _viewModel = new MainViewModel();
        /// <summary>
        /// Records every size the view model requests, in order; tests read the last one, and (0,0)
        /// is what a cleared overlay requests.
        /// </summary>
        private readonly List<Size> _windowSizes = new List<Size>();
        private readonly List<string> _createdDirectories = new List<string>();

        public MainViewModelTests()
        {
            _viewModel.SetWindowSize += (sender, e) => _windowSizes.Add(e.DesiredSize);
        }

        public void Dispose()
        {
            // Also stops a running fade-out
            _viewModel.ClearOverlayState(true);
            // Where(Directory.Exists) skips directories a test already removed, and the recursive
            // delete takes the manifest files and images written inside.
            foreach (string directory in _createdDirectories.Where(Directory.Exists))
            {
                Directory.Delete(directory, true);
            }
        }

        /// <summary>
        /// Brush has size, opacity, flow and density with flow disabled; eraser has hardness and
        /// strength with hardness disabled. The first brush option's name can be swapped, so a test
        /// can tell from that name which manifest source the view model loaded.
        /// </summary>
        private PluginToolsManifest Manifest(string firstBrushOption = "size")
        {
            return new PluginToolsManifest
            {
                GUID = _guid,
                PluginTools =
                {
                    new PluginTool { Name = "brush", ToolOptions = { Option(firstBrushOption), Option("opacity"), Option("flow", false), Option("density") } },
                    new PluginTool { Name = "eraser", ToolOptions = { Option("hardness", false), Option("strength") } }
                },
                PluginTasks =
                {
                    new PluginTask { Name = "zoom", RotateLeftText = "zoom_out", RotateLeftImageFilePath = "left.png", RotateRightText = "zoom_in", RotateRightImageFilePath = "right.png" }
                }
            };
        }

        private static PluginToolOption Option(string name, bool isEnabled = true)
        {
            return new PluginToolOption { Name = name, IsEnabled = isEnabled };
        }

        private void Register(PluginToolsManifest manifest)
        {
            _viewModel.PluginRegistrationHandle(new PluginRegisterMessage { PluginGuid = _guid, Tools = manifest });
        }

        /// <summary>
        /// Defaults to the changetoolvalue task on brush/size, which is the tool-option path;
        /// CrownTask sends the zoom task instead.
        /// </summary>
        private void Crown(CrownEventTypes crownEvent, string tool = "brush", string option = "size", string value = null)
        {
            _viewModel.CrownEventHandle(new CrownEventMessage
            {
                PluginGuid = _guid,
                CrownEvent = crownEvent,
                TaskId = "changetoolvalue",
                TaskOptions = new TaskOption { CurrentTool = tool, CurrentToolOption = option },
                CrownEventValue = value
            });
        }

        private void CrownTask(CrownEventTypes crownEvent, string value)
        {
            _viewModel.CrownEventHandle(new CrownEventMessage { PluginGuid = _guid, CrownEvent = crownEvent, TaskId = "zoom", CrownEventValue = value });
        }

        private void ToolChange(string tool, string option)
        {
            _viewModel.ToolChangeHandle(new ToolChangeMessage { PluginGuid = _guid, TaskOptions = new TaskOption { CurrentTool = tool, CurrentToolOption = option } });
        }

        /// <summary>
        /// Recording the directory lets Dispose remove it even when an assertion fails partway
        /// through the test.
        /// </summary>
        private string CreateDirectory(string directory)
        {
            Directory.CreateDirectory(directory);
            _createdDirectories.Add(directory);
            return directory;
        }

        private void WriteManifest(string filePath, string firstBrushOption)
        {
            CreateDirectory(Path.GetDirectoryName(filePath));
            File.WriteAllText(filePath, JsonConvert.SerializeObject(Manifest(firstBrushOption)));
        }

        private IEnumerable<string> OptionNames => _viewModel.OverlayUIElements.Select(e => e.OptionName);

        /// <summary>
        /// The cleared state is a last requested size of (0,0) with every element Hidden.
        /// </summary>
        private void AssertCleared()
        {
            Assert.Equal(new Size(0, 0), _windowSizes.Last());
            Assert.All(_viewModel.OverlayUIElements, e => Assert.Equal(OverlayVisualState.Hidden, e.OverlayVisualState));
        }

        [Fact]
        public void ActivateShowsEachEnabledOptionWithTheCurrentOneHighlighted()
        {
            Register(Manifest());

            Crown(CrownEventTypes.ACTIVATE, option: "opacity");

            // flow is disabled in the manifest, so only three of the four brush options appear, in
            // manifest order.
            Assert.Equal(new[] { "size", "opacity", "density" }, OptionNames);
            OverlayUI current = Assert.Single(_viewModel.OverlayUIElements, e => e.IsActive);
            Assert.Equal("opacity", current.OptionName);
            Assert.Equal(OverlayVisualState.Selected, current.OverlayVisualState);
            Assert.All(_viewModel.OverlayUIElements.Where(e => e != current), e => Assert.Equal(OverlayVisualState.Shown, e.OverlayVisualState));
            // Three shown options at 160 wide each, and 112 high.
            Assert.Equal(new Size(3 * 160, 112), _windowSizes.Last());
        }

        [Fact]
        public void RegistrationTakesTheUserFileFirstThenThePluginsOwnDeviceAndThirdPartyFiles()
        {
            // The user file's first option is "user" while the message carries "message", so
            // seeing "user" proves the file wins over the message's own tools.
            string userFile = DirectoryHelper.GetUserToolsManifestJsonFilePath(_guid);
            WriteManifest(userFile, "user");
            Register(Manifest("message"));
            Crown(CrownEventTypes.ACTIVATE, option: "opacity");
            Assert.Equal("user", OptionNames.First());
            File.Delete(userFile);

            string[] files =
            {
                DirectoryHelper.GetToolsManifestJsonFilePath(_guid),
                DirectoryHelper.GetToolsManifestJsonFilePathForDevice(_guid, BaseViewModel.CRAFT_DEVICE_ID),
                DirectoryHelper.GetThirdpartyToolsManifestJsonFilePath(_guid)
            };
            string[] sources = { "own", "device", "thirdparty" };
            for (int i = 0; i < files.Length; i++)
            {
                WriteManifest(files[i], sources[i]);
            }

            for (int i = 0; i < files.Length; i++)
            {
                // Registering with null tools makes the view model read the files. Each pass then
                // deletes the file it just checked, so the expected precedence is own, then
                // device, then third-party.
                Register(null);
                Crown(CrownEventTypes.ACTIVATE, option: "opacity");
                Assert.Equal(sources[i], OptionNames.First());
                File.Delete(files[i]);
            }
        }

        [Fact]
        public void TapHoldThenValueChangedShowTheValueOfTheCurrentOption()
        {
            Register(Manifest());

            // TAP_HOLD with no ACTIVATE before it still shows the overlay, with size current.
            Crown(CrownEventTypes.TAP_HOLD, value: "10");

            OverlayUI current = _viewModel.OverlayUIElements.Single(e => e.IsActive);
            Assert.Equal("size", current.OptionName);
            Assert.Equal(OverlayDataStates.Value, current.OverlayDataState);
            Assert.Equal("10", current.OptionValue);
            // While a value is being edited, every other option is Faded rather than Shown.
            Assert.All(_viewModel.OverlayUIElements.Where(e => !e.IsActive), e => Assert.Equal(OverlayVisualState.Faded, e.OverlayVisualState));

            Crown(CrownEventTypes.VALUE_CHANGED, value: "12");

            // current was captured before VALUE_CHANGED, so this checks that the same element
            // object is updated in place.
            Assert.Equal("12", current.OptionValue);
            Assert.Equal(OverlayDataStates.Value, current.OverlayDataState);
        }

        [Fact]
        public void OnATaskALowerValueTurnsLeftAndAHigherOneRight()
        {
            // The rotate images named in the manifest are written as empty files in the plugin's
            // directory under GetPluginDirectory.
            string pluginDirectory = CreateDirectory(Path.Combine(DirectoryHelper.GetPluginDirectory(), _guid));
            File.WriteAllText(Path.Combine(pluginDirectory, "left.png"), "");
            File.WriteAllText(Path.Combine(pluginDirectory, "right.png"), "");
            Register(Manifest());

            CrownTask(CrownEventTypes.TAP_HOLD, "100");
            // The zoom task shows one element of its own, not the tool options.
            OverlayUI task = Assert.Single(_viewModel.OverlayUIElements);
            Assert.Equal("zoom", task.OptionName);

            // Each value is compared with the previous one: 100 to 90 to 80 falls, giving
            // RotateLeft. Then 80 to 95 rises, giving RotateRight even though 95 is still below
            // the starting 100.
            CrownTask(CrownEventTypes.VALUE_CHANGED, "90");
            CrownTask(CrownEventTypes.VALUE_CHANGED, "80");
            Assert.Equal(OverlayDataStates.RotateLeft, task.OverlayDataState);

            CrownTask(CrownEventTypes.VALUE_CHANGED, "95");
            Assert.Equal(OverlayDataStates.RotateRight, task.OverlayDataState);
        }

        [Fact]
        public void ADisabledCurrentOptionGivesWayToTheFirstEnabledOneAndTheManagerIsTold()
        {
            Register(Manifest());

            // The pipe must be listening before the crown event, because the view model posts to
            // the manager while handling it and PostToMgr returns quickly when nothing listens.
            using (ManagerPipe manager = new ManagerPipe())
            {
                // hardness is disabled, so the first enabled eraser option, strength, takes its
                // place and is what gets posted.
                Crown(CrownEventTypes.ACTIVATE, tool: "eraser", option: "hardness");

                OverlayUI current = Assert.Single(_viewModel.OverlayUIElements);
                Assert.Equal("strength", current.OptionName);
                Assert.Equal(OverlayVisualState.Selected, current.OverlayVisualState);

                JObject message = manager.Received();
                Assert.Equal(_guid, (string)message["plugin_guid"]);
                Assert.Equal("eraser", (string)message["task_options"]["current_tool"]);
                Assert.Equal("strength", (string)message["task_options"]["current_tool_option"]);
            }
        }

        [Fact]
        public void DeactivateAndCloseOverlayClearTheOverlayOnceHideStartedItsFadeOut()
        {
            Register(Manifest());
            Crown(CrownEventTypes.ACTIVATE);
            // HIDE starts the fade-out, so both deactivations below act on a fading overlay.
            Crown(CrownEventTypes.HIDE);

            // A different plugin's guid leaves the overlay alone, so the last size is still the
            // three-option one.
            _viewModel.PluginDeactivationHandle(new PluginDeactivateMessage { PluginGuid = "another plugin" });
            Assert.Equal(new Size(3 * 160, 112), _windowSizes.Last());

            _viewModel.PluginDeactivationHandle(new PluginDeactivateMessage { PluginGuid = _guid });
            AssertCleared();

            Crown(CrownEventTypes.ACTIVATE);
            Crown(CrownEventTypes.HIDE);
            // What CLOSE_OVERLAY raises
            _viewModel.PluginDeactivationHandle(new PluginDeactivateMessage { PluginGuid = null });
            AssertCleared();
        }

        [Fact]
        public void UnregisterDropsThePlugin()
        {
            Register(Manifest());

            _viewModel.PluginUnRegistrationHandle(new PluginUnregisterMessage { PluginGuid = _guid });
            // After unregistering, ACTIVATE for this guid finds no manifest and shows nothing.
            Crown(CrownEventTypes.ACTIVATE);

            Assert.Empty(_viewModel.OverlayUIElements);
        }

        [Fact]
        public void AToolChangeReRendersTheShownOverlayAndClearsAFadingOne()
        {
            Register(Manifest());
            Crown(CrownEventTypes.ACTIVATE);

            // On a shown overlay, switching to eraser/strength re-renders it with the eraser's
            // single enabled option, 160 by 112.
            ToolChange("eraser", "strength");

            Assert.Equal(new[] { "strength" }, OptionNames);
            Assert.Equal(new Size(160, 112), _windowSizes.Last());

            // Once HIDE has started the fade, a tool change clears the overlay instead of
            // re-rendering it.
            Crown(CrownEventTypes.HIDE, tool: "eraser", option: "strength");
            ToolChange("brush", "size");

            AssertCleared();
        }
    }
}
