/*
 * Tests the LogCapacity plug-in against the stub loader and engine. LoadedPlugin loads it once for
 * the class and records every setting's value. Each PluginTests instance then restores those
 * values, resets CustomComponent's value-type fields and empties the hands, so tests start from
 * the same state. Tests act through the inventory, run frames through Engine.RunFrame, and check
 * the held count, the counter text, the loghack flag, the written cfg and captured console output.
 */
using System.Reflection;
using BepInEx;
using Construction.Anim;
using LogCapacity;
using Sons.Gameplay.GPS;
using TheForest;
using TheForest.Items.Special;
using TheForest.Utils;
using UnityEngine;
using Xunit;
using Plugin = LogCapacity.LogCapacity;

namespace Tests
{
    /// <summary>
    /// Does the loader's and the game's part once, as the plug-in keeps static state: a cfg that a user
    /// edited, Load, the player in the world, a HUD and a GPS tracker.
    /// </summary>
    public class LoadedPlugin
    {
        public readonly string ConfigFile;
        public readonly GameObject Hud = new("ToggleableHUD");
        public readonly GameObject Gps = new("GPS");
        public readonly HeldOnlyItemController Hands = (HeldOnlyItemController)LocalPlayer.Inventory.HeldOnlyItemController;
        public readonly CustomComponent Driver;
        public readonly Dictionary<FieldInfo, object> Settings;

        public LoadedPlugin()
        {
            // A fresh temporary folder gives every run a cfg with only the line written below, and
            // it must be set before Load, which binds its settings under this path.
            Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
            ConfigFile = Path.Combine(Paths.ConfigPath, "LogCarryAmount.cfg");
            // Only one key is given, with a non-default value, so the first test can tell a kept
            // user edit from defaults written by Bind.
            File.WriteAllText(ConfigFile, "[General]\nLogCapacityAmount = 3\n");
            new Plugin().Load();
            LocalPlayer.IsInWorld = true;
            // On an active object the stub's AddComponent calls OnEnable at once, which is when
            // the counter panel is expected to be built.
            Gps.AddComponent<GPSTrackerSystem>();
            // Find returns null unless Load left an active object of this name, so a missing
            // driver fails here with a NullReferenceException.
            Driver = GameObject.Find("CustomGameObject").GetComponent<CustomComponent>();
            // ConfigEntry`1 is the runtime name of the one-parameter generic, so this picks every
            // private static setting field and snapshots its Value right after Load.
            Settings = typeof(Plugin).GetFields(BindingFlags.NonPublic | BindingFlags.Static)
                .Where(field => field.FieldType.Name == "ConfigEntry`1")
                .ToDictionary(field => field, field => Entry(field).GetValue(field.GetValue(null)));
        }

        /// <summary>
        /// Value is looked up on each closed generic type, because T differs from field to field.
        /// </summary>
        public static PropertyInfo Entry(FieldInfo field) => field.FieldType.GetProperty("Value");
    }

    /// <summary>
    /// xUnit makes one LoadedPlugin for all tests of this class and runs those tests one at a time,
    /// which the shared static state needs.
    /// </summary>
    public class PluginTests : IClassFixture<LoadedPlugin>
    {
        private readonly LoadedPlugin world;
        private readonly HeldOnlyItemController hands;

        /// <summary>Each test starts with the settings as loaded, empty hands and buffer, and the player in the world.</summary>
        public PluginTests(LoadedPlugin world)
        {
            this.world = world;
            hands = world.Hands;
            foreach ((FieldInfo field, object value) in world.Settings)
            {
                LoadedPlugin.Entry(field).SetValue(field.GetValue(null), value);
            }

            // Activator.CreateInstance on a value type gives its default, such as 0 or false, so
            // counters, timers and flags restart. Reference fields such as the panel and its text
            // are kept.
            foreach (FieldInfo field in typeof(CustomComponent).GetFields(BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).Where(field => field.FieldType.IsValueType))
            {
                field.SetValue(field.IsStatic ? null : world.Driver, Activator.CreateInstance(field.FieldType));
            }

            // Restores the controller, which a test sets to null.
            LocalPlayer.Inventory.HeldOnlyItemController = hands;
            LocalPlayer.IsInWorld = true;
            LocalPlayer.IsUnderwater = false;
            hands._heldCount = 0;
        }

        /// <summary>
        /// Needs the panel to exist, as reading activeSelf on a null panel throws.
        /// </summary>
        private static string Counter => CustomComponent.panel.activeSelf ? CustomComponent.LogText.text : "hidden";

        private static void Frames(int count, float deltaTime = 0.1f)
        {
            for (int i = 0; i < count; i++)
            {
                Engine.RunFrame(deltaTime);
            }
        }

        /// <summary>Each pickup is followed by one frame.</summary>
        private static void Pickup(int itemId, int count)
        {
            for (int i = 0; i < count; i++)
            {
                LocalPlayer.Inventory.TryEquip(itemId, false, false, false);
                Frames(1);
            }
        }

        /// <summary>
        /// The stub's SetActive calls OnEnable only on a change from inactive to active, so the
        /// object is first turned off.
        /// </summary>
        private void EnableGps()
        {
            world.Gps.SetActive(false);
            world.Gps.SetActive(true);
        }

        private void Place(int count = 1) => LocalPlayer.Inventory.RemoveItem(hands._heldItemId, count, false, true, true, null, true);

        /// <summary>
        /// The finally puts the old writer back even when the action throws, so later tests still
        /// write to the real console.
        /// </summary>
        private static string Output(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter output = new();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }

            return output.ToString();
        }

        [Fact]
        public void LoadKeepsTheEditedSettingWritesTheRestAppliesBothPatchesAndDrivesFrames()
        {
            Assert.Equal(3, Plugin.MaxLogCapacity.Value);
            string[] written = File.ReadAllLines(world.ConfigFile);
            // Eleven "Key = Value" lines means eleven settings were bound and written.
            Assert.Equal(11, written.Count(line => line.Contains(" = ")));
            Assert.Contains("LogCapacityAmount = 3", written);
            Assert.Contains("StoreLogsKey = Keypad6", written);
            Assert.Contains("[Advanced]", written);
            Assert.Contains("AwaitLog = 0.8", written);
            // The stub returns 1, so 2 shows that the plug-in's patch on GetMaxAmountOf is in
            // place.
            Assert.Equal(2, LocalPlayer.Inventory.GetMaxAmountOf(78));
            Assert.NotNull(CustomComponent.panel);

            Pickup(78, 2);
            Assert.Equal(1, hands._heldCount);
        }

        [Fact]
        public void PickupsFoldIntoTheBufferUpToTheLimitWithTheExtraLogsHidden()
        {
            Plugin.MaxLogCapacity.Value = 4;
            Plugin.SetLogVisibility(true);
            LogVisibilityController views = LocalPlayer.GameObject.transform.GetChild(6).GetChild(8).gameObject.GetComponent<LogVisibilityController>();

            Pickup(78, 5);
            Assert.Equal(2, hands._heldCount);
            Assert.Equal("4 Logs", Counter);
            Assert.False(views.additionalLogsVisible);
            // Children 5 to 8 are the last four of the override's nine, and each one's second
            // child is expected to be hidden.
            Assert.All(Enumerable.Range(5, 4), i => Assert.False(views._heldLogVisibilityOverride.transform.GetChild(i).GetChild(1).gameObject.activeSelf));

            Plugin.ToggleMaxLogCapacity.Value = false;
            Pickup(78, 3);
            Assert.Equal(1, hands._heldCount);
            Assert.Equal("6 Logs", Counter);
        }

        [Fact]
        public void ThePlacedLastLogComesBackOnceTheHandsAreFreeOrAfterTheDelay()
        {
            Pickup(78, 3);
            Place(2);
            // Two frames let the driver act on the emptied hands.
            Frames(2);
            Assert.Equal(1, hands._heldCount);
            Assert.Equal("1 Logs", Counter);

            Pickup(78, 1);
            LocalPlayer.IsUnderwater = true;
            Place();
            // With AwaitLog at 0.8 s and frames of 0.1 s, the hands are still empty after 7 frames
            // (0.7 s) and hold one again after 9 (0.9 s).
            Frames(7);
            Assert.Equal(0, hands._heldCount);
            Frames(2);
            Assert.Equal(1, hands._heldCount);
        }

        [Fact]
        public void TheStoreKeyBuffersTheHeldLogsUntilItIsPressedAgain()
        {
            Pickup(78, 3);
            // Keypad6 is the StoreLogsKey written to the cfg. With StoreLogs off, the press leaves
            // the count at 2.
            Engine.RunFrame(0.1f, KeyCode.Keypad6);
            Assert.Equal(2, hands._heldCount);

            Plugin.StoreLogs.Value = true;
            Engine.RunFrame(0.1f, KeyCode.Keypad6);
            Frames(3);
            Assert.Equal(0, hands._heldCount);
            Assert.Equal("3 Logs", Counter);

            Engine.RunFrame(0.1f, KeyCode.Keypad6);
            Frames(1);
            Assert.Equal(1, hands._heldCount);
            Assert.Equal("3 Logs", Counter);
        }

        [Fact]
        public void LoghackGoesOnWhenTheHandsEmptyWithLogsBufferedAndOffWhenOneIsHeld()
        {
            Plugin.LegacyLogHack.Value = true;
            Pickup(78, 3);
            Place(2);
            Frames(2);
            Assert.True(DebugConsole.Instance.logHack);
            // The counter is expected to be hidden while loghack is on.
            Assert.Equal("hidden", Counter);

            Pickup(78, 2);
            Assert.False(DebugConsole.Instance.logHack);
        }

        [Fact]
        public void TheCounterIsBuiltUnderTheHudAndNamesTheHeldKind()
        {
            CustomComponent.panel = null;
            // The stub's Find skips inactive objects, so with the HUD off no parent is found and
            // no panel is built.
            world.Hud.SetActive(false);
            EnableGps();
            Assert.Null(CustomComponent.panel);

            world.Hud.SetActive(true);
            Plugin.ToggleUI.Value = false;
            EnableGps();
            Assert.Null(CustomComponent.panel);

            Plugin.ToggleUI.Value = true;
            EnableGps();
            // The new panel is expected to be the HUD's last child.
            Assert.Same(CustomComponent.panel.transform, world.Hud.transform.GetChild(world.Hud.transform.childCount - 1));
            Assert.Equal(new Vector3(540f, 160f, 0f), CustomComponent.LogText.rectTransform.localPosition);
            Assert.Equal("hidden", Counter);
            // 395 and 640 are held-only items in the stub. Item 1 is not, and is expected to be
            // named "null".
            foreach ((int itemId, string text) in new[] { (395, "1 Planks"), (640, "1 Stones"), (1, "1 null") })
            {
                Pickup(itemId, 1);
                Assert.Equal(text, Counter);
                Place();
                Frames(1);
                Assert.Equal("hidden", Counter);
            }
        }

        [Fact]
        public void ShowLogsSendsTheDebugLinesToTheConsole()
        {
            Plugin.MaxLogCapacity.Value = 100;
            // Logging to the console is off by default, so nothing is expected to be printed.
            Assert.Empty(Output(() => Pickup(78, 2)));

            Plugin.LogToConsole.Value = true;
            Assert.Contains("[Info: DLog] case2", Output(() => Pickup(78, 1)));
        }

        [Fact]
        public void WithTheModOffNothingFoldsAndUncontrolledItemsKeepTheirLimit()
        {
            Plugin.ToggleLogCapacity.Value = false;
            Assert.Equal(1, LocalPlayer.Inventory.GetMaxAmountOf(78));
            // Two held logs stay in the hands through a frame when the mod is off.
            hands._heldCount = 2;
            Frames(1);
            Assert.Equal(2, hands._heldCount);

            Plugin.ToggleLogCapacity.Value = true;
            Assert.Equal(1, LocalPlayer.Inventory.GetMaxAmountOf(1));
        }

        [Fact]
        public void WithoutAControllerOrOutsideTheWorldCarryingPauses()
        {
            hands._heldCount = 2;
            LocalPlayer.Inventory.HeldOnlyItemController = null;
            string output = Output(() => Frames(3));
            // Exactly one warning line is expected across three frames, not one line for each
            // frame.
            Assert.Single(output.Split('\n'), line => line.Contains("HeldOnlyItemController was not available"));
            Assert.Equal(2, hands._heldCount);

            LocalPlayer.Inventory.HeldOnlyItemController = hands;
            LocalPlayer.IsInWorld = false;
            // Outside the world a frame leaves the held count unchanged.
            Frames(1);
            Assert.Equal(2, hands._heldCount);
        }
    }
}
