using UnityEngine;
namespace prinerix.ChestCategories;
internal static class HudStyle
{
    internal static GUISkin Skin;
    internal static GUIStyle Button, TabOn, Row, Slot, SlotOn, Field, Label, Small, Notice, Wrap, Heading, Plain, PlainRight;
    internal static Color Dim, GoldBright;
    internal static void Ensure() { }
    internal static void Frame(Rect r) { }
    internal static void DrawTitle(Rect r, string t) { }
    internal static void Divider(float a, float b, float y) { }
    internal static void Shadowed(Rect r, string t, GUIStyle s) { }
    internal static void Fill(Rect r, Color c) { }
    internal static void Border(Rect r, Color c, float t) { }
    internal static void SlotIcon(Rect r, Sprite s) { }
}
