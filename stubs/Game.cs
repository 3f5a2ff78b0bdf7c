// Stand-in for the game, which is not served here: the player and its log views, the hands'
// inventory of held-only items such as logs, the debug console and the GPS tracker.
using System.Runtime.CompilerServices;
using Construction.Anim;
using Il2CppInterop.Runtime;
using TheForest.Items.Inventory;
using UnityEngine;

namespace TheForest
{
    public class DebugConsole
    {
        public static DebugConsole Instance { get; } = new();

        /// <summary>Stand-in only: whether infinite logs are on.</summary>
        public bool logHack { get; private set; }

        public void _loghack(string onoff) => logHack = onoff == "on";
    }
}

namespace TheForest.Utils
{
    public static class LocalPlayer
    {
        public static bool IsInWorld { get; set; }

        public static bool IsUnderwater { get; set; }

        public static PlayerInventory Inventory { get; } = new();

        /// <summary>Child 6 has a child 8 with the log views, whose override object has 9 children of 2.</summary>
        public static GameObject GameObject { get; } = Player();

        private static GameObject Player()
        {
            GameObject player = Tree("Player", 7, 9);
            player.transform.GetChild(6).GetChild(8).gameObject.AddComponent<LogVisibilityController>()._heldLogVisibilityOverride = Tree("HeldLogs", 9, 2);
            return player;
        }

        private static GameObject Tree(string name, params int[] widths)
        {
            GameObject node = new(name);
            for (int i = 0; widths.Length > 0 && i < widths[0]; i++)
            {
                Tree(name + "/" + i, widths[1..]).transform.SetParent(node.transform);
            }

            return node;
        }
    }
}

namespace TheForest.Items.Special
{
    public class IHeldOnlyItemController : Il2CppObjectBase
    {
        private static readonly int[] HeldOnlyItems = [78, 406, 408, 409, 395, 576, 577, 578, 640];

        /// <summary>The held item's view; the stand-in draws none.</summary>
        public GameObject HeldItem { get; }

        public bool Controlling(int itemId) => HeldOnlyItems.Contains(itemId);
    }

    public class HeldOnlyItemController : IHeldOnlyItemController
    {
        public int _heldCount;
        public int _heldItemId;

        public bool HasItem => _heldCount > 0;
    }
}

namespace TheForest.Items.Inventory
{
    using TheForest.Items.Special;

    public class PlayerInventory
    {
        private readonly HeldOnlyItemController hands = new();

        public PlayerInventory() => HeldOnlyItemController = hands;

        public enum HandEquipState { HandEmpty, Holding }

        public IHeldOnlyItemController HeldOnlyItemController { get; set; }

        public HandEquipState _currentEquipState => IsRightHandEmpty() ? HandEquipState.HandEmpty : HandEquipState.Holding;

        /// <summary>The hands take one; NoInlining lets a Harmony postfix reach every caller.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetMaxAmountOf(int itemId) => 1;

        public bool TryEquip(int itemId, bool unused1, bool unused2, bool unused3)
        {
            if (hands._heldCount >= GetMaxAmountOf(itemId))
            {
                return false;
            }

            hands._heldItemId = itemId;
            hands._heldCount++;
            return true;
        }

        public void RemoveItem(int itemId, int amount, bool unused1, bool unused2, bool unused3, GameObject heldItem, bool unused4) =>
            hands._heldCount = Math.Max(0, hands._heldCount - amount);

        public bool IsRightHandEmpty() => hands._heldCount == 0;

        public bool IsLeftHandEmpty() => hands._heldCount == 0;

        public bool HasRoomFor(int itemId, int amount) => hands._heldCount + amount <= GetMaxAmountOf(itemId);

        public bool IsInventoryToggleBlocked() => false;
    }
}

namespace Construction.Anim
{
    public class LogVisibilityController(IntPtr ptr) : MonoBehaviour(ptr)
    {
        public GameObject _heldLogVisibilityOverride;

        /// <summary>Stand-in only: whether the extra logs show on the player.</summary>
        public bool additionalLogsVisible { get; private set; } = true;

        public void SetAdditionalLogVisibility(bool show) => additionalLogsVisible = show;
    }
}

namespace Sons.Gameplay.GPS
{
    public class GPSTrackerSystem(IntPtr ptr) : MonoBehaviour(ptr)
    {
        private void OnEnable()
        {
        }
    }
}
