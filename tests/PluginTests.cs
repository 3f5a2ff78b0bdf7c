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
            Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
            ConfigFile = Path.Combine(Paths.ConfigPath, "LogCarryAmount.cfg");
            File.WriteAllText(ConfigFile, "[General]\nLogCapacityAmount = 3\n");
            new Plugin().Load();
            LocalPlayer.IsInWorld = true;
            Gps.AddComponent<GPSTrackerSystem>();
            Driver = GameObject.Find("CustomGameObject").GetComponent<CustomComponent>();
            Settings = typeof(Plugin).GetFields(BindingFlags.NonPublic | BindingFlags.Static)
                .Where(field => field.FieldType.Name == "ConfigEntry`1")
                .ToDictionary(field => field, field => Entry(field).GetValue(field.GetValue(null)));
        }

        public static PropertyInfo Entry(FieldInfo field) => field.FieldType.GetProperty("Value");
    }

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

            foreach (FieldInfo field in typeof(CustomComponent).GetFields(BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).Where(field => field.FieldType.IsValueType))
            {
                field.SetValue(field.IsStatic ? null : world.Driver, Activator.CreateInstance(field.FieldType));
            }

            LocalPlayer.Inventory.HeldOnlyItemController = hands;
            LocalPlayer.IsInWorld = true;
            LocalPlayer.IsUnderwater = false;
            hands._heldCount = 0;
        }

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

        private void Place(int count = 1) => LocalPlayer.Inventory.RemoveItem(hands._heldItemId, count, false, true, true, null, true);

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
            Assert.Equal(11, written.Count(line => line.Contains(" = ")));
            Assert.Contains("LogCapacityAmount = 3", written);
            Assert.Contains("StoreLogsKey = Keypad6", written);
            Assert.Contains("[Advanced]", written);
            Assert.Contains("AwaitLog = 0.8", written);
            Assert.Equal(2, LocalPlayer.Inventory.GetMaxAmountOf(78));
            Assert.NotNull(CustomComponent.panel);

            Pickup(78, 2);
            Assert.Equal(1, hands._heldCount);
        }
    }
}
