using HarmonyLib;

// Joins the marker popup to the game: closing the map closes the popup, and while the popup takes
// typing the game's map, chat and movement keys do nothing.
internal static class GameKeys
{
    [HarmonyPatch(typeof(Map), nameof(Map.ToggleMap))]
    private static class ToggleMapPatch
    {
        private static void Postfix(Map __instance)
        {
            ValheimLikeMapsPlugin.Instance?.OnMapToggled(__instance.active);
        }
    }

    [HarmonyPatch(typeof(OtherInput), "Update")]
    private static class OtherInputPatch
    {
        private static bool Prefix() => !ValheimLikeMapsPlugin.BlockGameKeys;
    }

    [HarmonyPatch(typeof(ChatBox), "Update")]
    private static class ChatBoxPatch
    {
        private static bool Prefix() => !ValheimLikeMapsPlugin.BlockGameKeys;
    }

    [HarmonyPatch(typeof(PlayerInput), "Update")]
    private static class PlayerInputPatch
    {
        private static bool Prefix() => !ValheimLikeMapsPlugin.BlockGameKeys;
    }
}
