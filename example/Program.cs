// Does the loader's and the game's part, so the plug-in runs here: Load as BepInEx calls it, then the
// world's start and one player action a line from standard input, each followed by a frame of 0.1 s.
using BepInEx;
using Sons.Gameplay.GPS;
using TheForest;
using TheForest.Items.Special;
using TheForest.Utils;
using TMPro;
using UnityEngine;

Paths.ConfigPath = args.Length > 0 ? args[0] : Paths.ConfigPath;
new LogCapacity.LogCapacity().Load();

LocalPlayer.IsInWorld = true;
new GameObject("ToggleableHUD");
new GameObject("GPS").AddComponent<GPSTrackerSystem>();

HeldOnlyItemController hands = (HeldOnlyItemController)LocalPlayer.Inventory.HeldOnlyItemController;
string line;
while ((line = Console.ReadLine()) != null)
{
    KeyCode[] keys = [];
    int frames = 1;
    switch (line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
    {
        case ["pickup", string id] when int.TryParse(id, out int itemId):
            LocalPlayer.Inventory.TryEquip(itemId, false, false, false);
            break;
        case ["place"]:
            LocalPlayer.Inventory.RemoveItem(hands._heldItemId, 1, false, true, true, hands.HeldItem, true);
            break;
        case ["press", string key] when Enum.TryParse(key, out KeyCode keyCode):
            keys = [keyCode];
            break;
        case ["wait", string count] when int.TryParse(count, out frames):
            break;
        default:
            Console.WriteLine($"unknown: {line}");
            continue;
    }

    for (int i = 0; i < frames; i++)
    {
        Engine.RunFrame(0.1f, i == 0 ? keys : []);
    }

    GameObject counter = GameObject.Find("LogCountUi");
    Console.WriteLine($"> {line}: hands {hands._heldCount} of {hands._heldItemId}, counter "
        + (counter == null ? "hidden" : counter.transform.GetChild(0).gameObject.GetComponent<TextMeshProUGUI>().text)
        + ", loghack " + (DebugConsole.Instance.logHack ? "on" : "off"));
}
