/*
 * Lets the player carry a configurable number of held-only items (log, plank and stone IDs get
 * labels) by holding one in hand and counting the rest in a static buffer. MaxAmountPatch raises
 * the game's limit to 2 for items the held-only controller manages, so a second pickup can happen
 * at all. CustomComponent's per-frame Update then folds that second item back into the buffer and
 * re-equips one from the buffer once the hands empty. LogPatcher builds the on-screen counter when
 * the GPS tracker enables. The configuration, the logger and CustomComponent's static fields are
 * the state all three classes share.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Construction.Anim;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using TheForest;
using TheForest.Items.Inventory;
using TheForest.Items.Special;
using TheForest.Utils;
using TMPro;
using UnityEngine;

namespace LogCapacity
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class LogCapacity : BasePlugin
    {
        public const string GUID = "QuaneVia.LogCarryAmount";
        public const string NAME = "LogCarryAmount";
        public const string VERSION = "1.4.1";
        public const string AUTHOR = "SollaLin & QuaneVia";

        /// <summary>
        /// Written to its own file in the BepInEx config folder, separate from the plugin's default
        /// config. The second constructor argument saves the file as soon as entries are bound.
        /// </summary>
        internal static ConfigFile configFile;
        internal static ConfigEntry<int> MaxLogCapacity;
        internal static ConfigEntry<bool> ToggleMaxLogCapacity;
        internal static ConfigEntry<bool> StoreLogs;
        internal static ConfigEntry<KeyCode> StoreLogsKey;
        internal static ConfigEntry<bool> ToggleUI;
        internal static ConfigEntry<bool> LegacyLogHack;
        internal static ConfigEntry<bool> LogToConsole;
        internal static ConfigEntry<bool> ToggleLogCapacity;
        internal static ConfigEntry<float> awaitGiveLog;
        internal static ConfigEntry<float> UIPOSX;
        internal static ConfigEntry<float> UIPOSY;
        internal static ManualLogSource DLog;
        /// <summary>
        /// Lets the catch in SetLogVisibility warn once per session instead of every frame it
        /// fails.
        /// </summary>
        private static bool loggedVisibilityFailure;

        /// <summary>
        /// Runs after the static constructor, so DLog and every config entry already exist when the
        /// source is registered and the patches applied.
        /// </summary>
        public override void Load()
        {
            BepInEx.Logging.Logger.Sources.Add(DLog);
            new Harmony(GUID).CreateClassProcessor(typeof(LogPatcher)).Patch();
            new Harmony(GUID).CreateClassProcessor(typeof(MaxAmountPatch)).Patch();

            // An injected managed type must be registered with the IL2CPP runtime before
            // AddComponent can create it.
            ClassInjector.RegisterTypeInIl2Cpp<CustomComponent>();
            // HideAndDontSave together with DontDestroyOnLoad keeps the object, and so its Update
            // loop, alive across scene loads.
            GameObject gameObject = new GameObject("CustomGameObject")
            {
                hideFlags = HideFlags.HideAndDontSave
            };

            gameObject.AddComponent<CustomComponent>();
            UnityEngine.Object.DontDestroyOnLoad(gameObject);
            Log.LogInfo("Loaded " + NAME + " " + VERSION + " by " + AUTHOR);
        }

        static LogCapacity()
        {
            // Config ranges are clamped by AcceptableValueRange, so a LogCapacityAmount of 150 in
            // the file reads back as 100.
            configFile = new ConfigFile(Path.Combine(Paths.ConfigPath, "LogCarryAmount.cfg"), true);
            MaxLogCapacity = configFile.Bind("General", "LogCapacityAmount", 4, new ConfigDescription("Max amount of logs you can carry", new AcceptableValueRange<int>(2, 100)));
            ToggleMaxLogCapacity = configFile.Bind("General", "MaxLogCapacity", true, "Limits");
            StoreLogs = configFile.Bind("General", "StoreLogs", false, "Makes it possible to store logs");
            StoreLogsKey = configFile.Bind("General", "StoreLogsKey", KeyCode.Keypad6, "Key For Storing Logs");
            ToggleUI = configFile.Bind("General", "LogCounterUI", true, "Log Counter On Screen");
            LegacyLogHack = configFile.Bind("General", "Loghack method", false, "Different Log types not supported, Only recommended if experiencing problems");
            LogToConsole = configFile.Bind("General", "ShowLogs", false, new ConfigDescription("Logs will be displayed in the console", null, "Advanced"));
            ToggleLogCapacity = configFile.Bind("Advanced", "LogCapacity", true, new ConfigDescription("The entire Mod", null, "Advanced"));
            // Seconds CustomComponent waits after the hands empty before re-equipping a buffered
            // item, unless AreEmpty forces it sooner.
            awaitGiveLog = configFile.Bind("Advanced", "AwaitLog", 0.8f, new ConfigDescription("Delay against voiding logs", new AcceptableValueRange<float>(0f, 1f), "Advanced"));
            UIPOSX = configFile.Bind("UIPos, WIP requires relaunch", "X Position", 540f, new ConfigDescription("defines the x position of logs UI", new AcceptableValueRange<float>(-500f, 666f), "Advanced"));
            UIPOSY = configFile.Bind("UIPos, WIP requires relaunch", "Y Position", 160f, new ConfigDescription("defines the z position of logs UI", new AcceptableValueRange<float>(-50f, 590f), "Advanced"));
            DLog = new ManualLogSource("DLog");
        }

        /// <summary>
        /// Finds a LogVisibilityController by fixed child indices under the local player (child 6,
        /// then its child 8). It returns silently whenever any level of the hierarchy is missing.
        /// </summary>
        internal static void SetLogVisibility(bool show)
        {
            try
            {
                GameObject gameObject = LocalPlayer.GameObject;
                if (gameObject == null || gameObject.transform.childCount <= 6)
                {
                    return;
                }

                Transform child = gameObject.transform.GetChild(6);
                if (child.childCount <= 8)
                {
                    return;
                }

                LogVisibilityController component = child.GetChild(8).gameObject.GetComponent<LogVisibilityController>();
                if (component == null)
                {
                    return;
                }

                // Indices 0–3 call SetAdditionalLogVisibility, and index 4 is skipped. Indices 5–8
                // toggle the second child of the override object's child at that index, if both
                // exist.
                for (int i = 0; i < 9; i++)
                {
                    if (i < 4)
                    {
                        component.SetAdditionalLogVisibility(show);
                    }
                    else if (i > 4)
                    {
                        GameObject heldLogVisibilityOverride = component._heldLogVisibilityOverride;
                        if (heldLogVisibilityOverride != null && heldLogVisibilityOverride.transform.childCount > i)
                        {
                            Transform transform = heldLogVisibilityOverride.transform.GetChild(i);
                            if (transform.childCount > 1)
                            {
                                transform.GetChild(1).gameObject.SetActive(show);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (!loggedVisibilityFailure)
                {
                    loggedVisibilityFailure = true;
                    DLog.LogWarning("Could not update extra log visibility: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Prints only when ShowLogs is enabled. With rateLimit it prints only on frames whose
        /// count is a multiple of 15, which keeps per-frame callers from flooding the console.
        /// </summary>
        internal static void DLogInfo(string message, bool rateLimit)
        {
            if (!LogToConsole.Value)
            {
                return;
            }

            if (rateLimit && Time.frameCount % 15 != 0)
            {
                return;
            }

            DLog.LogInfo(message);
        }
    }

    /// <summary>
    /// Instance flags track the store and give-back state machine. The counts are static so they
    /// persist with the single hidden instance and are readable by the static helpers and patches.
    /// </summary>
    public class CustomComponent : MonoBehaviour
    {
        /// <summary>
        /// Items carried beyond the one the controller shows. Shown total = bufferedCount +
        /// _heldCount.
        /// </summary>
        private static int bufferedCount;
        private static bool infinitewood;
        /// <summary>
        /// Item ID remembered from the last frame with exactly one item held. GiveLog, StoreLog,
        /// AreEmpty and WoodType all use it, and it is 0 until the first such frame.
        /// </summary>
        private static int helditem;
        internal static GameObject panel;
        internal static TextMeshProUGUI LogText;

        private bool isLogsStored;
        private bool shouldGiveLog;
        private bool forceGiveLog;
        private float timerGiveLog;
        private bool loggedMissingController;

        /// <summary>
        /// Il2CppInterop needs this pointer constructor to wrap injected components.
        /// </summary>
        public CustomComponent(IntPtr ptr) : base(ptr)
        {
        }

        /// <summary>
        /// Each frame this reads the held count, applies the store key, and normalises a held count
        /// of 2 back to 1. It then re-equips from the buffer when the hands empty and refreshes the
        /// counter UI.
        /// </summary>
        private void Update()
        {
            if (!LocalPlayer.IsInWorld || !LogCapacity.ToggleLogCapacity.Value)
            {
                return;
            }

            HeldOnlyItemController controller = GetController();
            if (controller == null)
            {
                if (!loggedMissingController)
                {
                    loggedMissingController = true;
                    LogCapacity.DLog.LogWarning("HeldOnlyItemController was not available. Carry changes are paused until it exists.");
                }
                return;
            }

            // Called every frame with the current infinitewood flag while the legacy method is
            // enabled.
            if (LogCapacity.LegacyLogHack.Value && DebugConsole.Instance != null)
            {
                DebugConsole.Instance._loghack(infinitewood ? "on" : "off");
            }

            int heldCount = controller._heldCount;

            // The key toggles isLogsStored, and while that flag is set, Update skips all carry
            // logic below.
            if (LogCapacity.StoreLogs.Value && Input.GetKeyDown(LogCapacity.StoreLogsKey.Value))
            {
                StoreLog(controller, heldCount);
            }

            if (isLogsStored)
            {
                return;
            }

            if (heldCount == 1)
            {
                infinitewood = false;

                LogCapacity.SetLogVisibility(false);
                helditem = controller._heldItemId;
            }
            else if (heldCount == 2)
            {
                // Example with a max of 4: buffered 1 and held 2 gives 3 < 4, so held drops to 1,
                // buffered becomes 2, and the total stays 3. The next pickup gives 2 + 2 = 4,
                // which is not < 4, so held stays 2 and the total is 4. The cap is reached and
                // further pickups are not absorbed.
                if (!LogCapacity.ToggleMaxLogCapacity.Value || bufferedCount + heldCount < LogCapacity.MaxLogCapacity.Value)
                {
                    LogCapacity.DLogInfo("case2", false);
                    controller._heldCount = 1;
                    LogCapacity.SetLogVisibility(false);
                    bufferedCount++;
                }
            }
            else if (LogCapacity.LegacyLogHack.Value && !infinitewood && bufferedCount > 0 && !controller.HasItem)
            {
                // Legacy path: once nothing is held, one buffered item is consumed and
                // infinitewood is set until a single item is held again.
                infinitewood = true;
                bufferedCount--;
            }
            else if (!LogCapacity.LegacyLogHack.Value && bufferedCount > 0 && heldCount < 1)
            {
                // Non-legacy path: when the hands hold nothing but the buffer is not empty, a
                // delayed re-equip is requested.
                LogCapacity.DLogInfo("default", true);
                shouldGiveLog = true;
            }

            if (shouldGiveLog)
            {
                timerGiveLog += Time.deltaTime;
                // Default 0.8 s: the give-back fires once about 0.8 s of frame time has
                // accumulated. If AreEmpty reports fully free hands first, forceGiveLog makes it
                // fire on the following frame.
                if (timerGiveLog >= LogCapacity.awaitGiveLog.Value || forceGiveLog)
                {
                    GiveLog();
                    timerGiveLog = 0f;
                    shouldGiveLog = false;
                    forceGiveLog = false;
                }
                else if (AreEmpty())
                {
                    forceGiveLog = true;
                }
            }

            // Read after the adjustments above, so a held count just reduced from 2 to 1 is
            // already reflected.
            int totalLogCount = bufferedCount + controller._heldCount;
            if (totalLogCount >= 1)
            {
                if (LogCapacity.ToggleUI.Value && LogText != null && panel != null)
                {
                    // For example, 3 plus item 78 renders as "3 Logs".
                    LogText.SetText(totalLogCount + WoodType(helditem));
                    panel.SetActive(true);
                }

                LogCapacity.DLogInfo(totalLogCount + WoodType(helditem), true);
                return;
            }

            if (panel != null)
            {
                panel.SetActive(false);
            }
        }

        /// <summary>
        /// The first press moves the whole held count into the buffer, keeps one in the controller
        /// and removes one of helditem from the inventory. The second press only clears the flag,
        /// so carry logic resumes with the buffered count.
        /// </summary>
        private void StoreLog(HeldOnlyItemController controller, int heldCount)
        {
            if (!isLogsStored)
            {
                isLogsStored = true;
                LogCapacity.DLogInfo("In heldCount = " + heldCount, false);
                bufferedCount += heldCount;
                controller._heldCount = 1;
                LogCapacity.SetLogVisibility(false);

                PlayerInventory inventory = LocalPlayer.Inventory;
                inventory.RemoveItem(helditem, 1, false, true, true, inventory.HeldOnlyItemController.HeldItem, true);
                return;
            }

            isLogsStored = false;
        }

        /// <summary>
        /// Takes one item from the buffer and asks the inventory to equip helditem. The
        /// shouldGiveLog check in Update only starts this when bufferedCount &gt; 0.
        /// </summary>
        private void GiveLog()
        {
            bufferedCount--;
            LocalPlayer.Inventory.TryEquip(helditem, false, false, false);
        }

        /// <summary>
        /// True only when both hands are empty, there is room for 2 of helditem, the inventory
        /// toggle is not blocked, the player is not underwater and the equip state is HandEmpty.
        /// </summary>
        private static bool AreEmpty()
        {
            PlayerInventory inventory = LocalPlayer.Inventory;
            return inventory.IsRightHandEmpty()
                && inventory.IsLeftHandEmpty()
                && inventory.HasRoomFor(helditem, 2)
                && !inventory.IsInventoryToggleBlocked()
                && !LocalPlayer.IsUnderwater
                && inventory._currentEquipState == PlayerInventory.HandEquipState.HandEmpty;
        }

        /// <summary>
        /// Label appended to the count in the UI and console. Unlisted IDs, including the initial
        /// 0, give " null".
        /// </summary>
        private static string WoodType(int itemId)
        {
            switch (itemId)
            {
                case 78:
                case 406:
                case 408:
                case 409:
                    return " Logs";
                case 395:
                case 576:
                case 577:
                case 578:
                    return " Planks";
                case 640:
                    return " Stones";
                default:
                    return " null";
            }
        }

        /// <summary>
        /// Returns null while the inventory or its held-only controller is absent, and Update
        /// pauses in that case. TryCast converts the interface reference to the concrete controller
        /// type.
        /// </summary>
        private static HeldOnlyItemController GetController()
        {
            PlayerInventory inventory = LocalPlayer.Inventory;
            if (inventory == null || inventory.HeldOnlyItemController == null)
            {
                return null;
            }

            return inventory.HeldOnlyItemController.TryCast<HeldOnlyItemController>();
        }
    }

    /// <summary>
    /// The GPS tracker's OnEnable is used only as a point where the HUD exists, to build the
    /// counter once.
    /// </summary>
    [HarmonyPatch(typeof(Sons.Gameplay.GPS.GPSTrackerSystem), "OnEnable")]
    internal static class LogPatcher
    {
        [HarmonyPostfix]
        private static void OnEnablePostfix()
        {
            LogCapacity.DLog.LogInfo("IN From GPS OnEnablePostfix");
            // The panel stays null if the UI is disabled or the HUD is not found, so a later
            // OnEnable tries again.
            if (CustomComponent.panel == null)
            {
                loadUI();
            }
        }

        private static void loadUI()
        {
            if (LogCapacity.LogToConsole.Value)
            {
                LogCapacity.DLog.LogInfo("IN loadUI");
            }

            if (!LogCapacity.ToggleUI.Value)
            {
                return;
            }

            GameObject hudParent = GameObject.Find("ToggleableHUD");
            if (hudParent == null)
            {
                return;
            }

            // The panel sits 460 units below the HUD origin, and the text is offset within it by
            // the configured X/Y, which are read only here.
            CustomComponent.panel = new GameObject("LogCountUi");
            CustomComponent.panel.transform.SetParent(hudParent.transform);
            CustomComponent.panel.transform.localPosition = new Vector3(0f, -460f, 0f);

            GameObject logTextObject = new GameObject("LogCountText");
            CustomComponent.LogText = logTextObject.AddComponent<TextMeshProUGUI>();
            CustomComponent.LogText.SetText("LogCount");
            CustomComponent.LogText.fontSize = 36f;
            logTextObject.transform.SetParent(CustomComponent.panel.transform);
            CustomComponent.LogText.rectTransform.localPosition = new Vector3(LogCapacity.UIPOSX.Value, LogCapacity.UIPOSY.Value, 0f);
            // Hidden until Update sees a total of at least 1.
            CustomComponent.panel.SetActive(false);
        }
    }

    [HarmonyPatch(typeof(PlayerInventory), "GetMaxAmountOf")]
    internal static class MaxAmountPatch
    {
        /// <summary>
        /// Any item the held-only controller claims and the game caps below 2 is raised to exactly
        /// 2. That second slot is what lets Update observe a held count of 2 and buffer the extra
        /// item.
        /// </summary>
        private static void Postfix(PlayerInventory __instance, int itemId, ref int __result)
        {
            // Results already 2 or more are left unchanged.
            if (!LogCapacity.ToggleLogCapacity.Value || __result >= 2)
            {
                return;
            }

            IHeldOnlyItemController controller = __instance?.HeldOnlyItemController;
            if (controller != null && controller.Controlling(itemId))
            {
                __result = 2;
            }
        }
    }
}
