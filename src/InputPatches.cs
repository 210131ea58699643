using HarmonyLib;

namespace prinerix.ChestCategories;

/// <summary>
/// The game takes no player input (moving, attacking, its own keys) while a text box is up.
/// Answering true while the HUD blocks makes the game treat the HUD the same way, the frame
/// after it closes included.
/// </summary>
[HarmonyPatch(typeof(TextInput), nameof(TextInput.IsVisible))]
internal static class TextInputVisiblePatch
{
    private static void Postfix(ref bool __result)
    {
        __result |= CategoryHud.Blocking;
    }
}

/// <summary>
/// The wheel zooms the camera and switches the hotbar; while the HUD blocks it reads 0,
/// so scrolling the HUD's lists does neither.
/// </summary>
[HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
internal static class ScrollWheelPatch
{
    private static void Postfix(ref float __result)
    {
        if (CategoryHud.Blocking)
        {
            __result = 0f;
        }
    }
}
