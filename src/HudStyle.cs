using UnityEngine;

namespace prinerix.ChestCategories;

/// <summary>
/// The HUD's look: dark wood panels, gold lettering and a drop shadow under every text.
/// Every texture is a plain colour made in code; the game's own art can't be loaded from
/// here, so where it would go the panel just shows its flat colour.
/// </summary>
internal static class HudStyle
{
    private static readonly Color Wood = new Color(0.15f, 0.10f, 0.065f, 0.96f);
    private static readonly Color WoodLight = new Color(0.27f, 0.19f, 0.12f, 0.96f);
    internal static readonly Color Edge = new Color(0.07f, 0.045f, 0.03f, 0.95f);
    private static readonly Color Gold = new Color(0.85f, 0.70f, 0.42f, 1f);
    private static readonly Color GoldDark = new Color(0.55f, 0.42f, 0.22f, 1f);

    // Category without a colour of its own: the same warm grey as its tag.
    internal static readonly Color Dim = new Color(0.62f, 0.57f, 0.50f, 1f);
    internal static readonly Color GoldBright = new Color(1f, 0.86f, 0.52f, 1f);

    internal static GUISkin Skin;
    internal static GUIStyle Button, TabOn, Row, Slot, SlotOn, Field, Label, Small, Notice, Wrap, Heading, Plain, PlainRight;
    private static GUIStyle _title;

    internal static void Ensure()
    {
        if (Skin != null)
        {
            return;
        }

        // Text styles keep a white text colour where the window tints them through
        // GUI.contentColor (selected gold, category colours); IMGUI multiplies the two.
        Plain = TextStyle(18, TextAnchor.MiddleLeft, Color.white);
        PlainRight = TextStyle(18, TextAnchor.MiddleRight, Color.white);
        Label = TextStyle(17, TextAnchor.MiddleLeft, Color.white);
        Small = TextStyle(14, TextAnchor.MiddleLeft, new Color(0.80f, 0.74f, 0.64f, 1f));
        Notice = TextStyle(15, TextAnchor.MiddleLeft, GoldBright);
        Wrap = TextStyle(17, TextAnchor.UpperLeft, Color.white);
        Wrap.wordWrap = true;
        Heading = TextStyle(21, TextAnchor.MiddleLeft, Gold, FontStyle.Bold);
        _title = TextStyle(30, TextAnchor.MiddleCenter, Gold, FontStyle.Bold);

        Button = TextStyle(17, TextAnchor.MiddleCenter, Gold, FontStyle.Bold);
        Button.normal.background = Solid(WoodLight);
        Button.hover.background = Solid(new Color(0.36f, 0.26f, 0.16f, 0.98f));
        Button.hover.textColor = GoldBright;

        TabOn = new GUIStyle(Button);
        TabOn.normal.background = Solid(new Color(0.48f, 0.34f, 0.17f, 1f));
        TabOn.normal.textColor = GoldBright;
        TabOn.hover.background = TabOn.normal.background;

        // Laid over cells and rows that are drawn by hand: clickable, never seen.
        Row = new GUIStyle();

        Slot = new GUIStyle();
        Slot.normal.background = Solid(new Color(0.09f, 0.06f, 0.04f, 0.88f));
        SlotOn = new GUIStyle();
        SlotOn.normal.background = Solid(new Color(0.33f, 0.23f, 0.11f, 0.95f));

        Field = TextStyle(18, TextAnchor.MiddleLeft, Color.white);
        Field.normal.background = Solid(new Color(0.05f, 0.035f, 0.025f, 0.95f));
        Field.padding = new RectOffset(8, 8, 4, 4);

        Skin = ScriptableObject.CreateInstance<GUISkin>();
        Skin.box = Slot;
        Skin.button = Button;
        Skin.label = Label;
        Skin.textField = Field;
    }

    /// <summary>
    /// The panel: dark wood with a dark edge and a thin gold line inside it.
    /// </summary>
    internal static void Frame(Rect rect)
    {
        Fill(rect, Wood);
        Border(rect, Edge, 3f);
        Border(new Rect(rect.x + 3f, rect.y + 3f, rect.width - 6f, rect.height - 6f), GoldDark, 1f);
    }

    internal static void DrawTitle(Rect rect, string text)
    {
        Shadowed(rect, text, _title);
    }

    internal static void Divider(float x0, float x1, float y)
    {
        Fill(new Rect(x0, y, x1 - x0, 2f), GoldDark);
        Fill(new Rect(x0, y + 2f, x1 - x0, 1f), Edge);
    }

    /// <summary>
    /// The text over a dark copy of itself moved down and right, so it reads on any backdrop.
    /// The text takes the current GUI.contentColor.
    /// </summary>
    internal static void Shadowed(Rect rect, string text, GUIStyle style)
    {
        var colour = GUI.contentColor;
        GUI.contentColor = new Color(0f, 0f, 0f, 0.85f * colour.a);
        GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height), text, style);
        GUI.contentColor = colour;
        GUI.Label(rect, text, style);
    }

    internal static void Fill(Rect rect, Color colour)
    {
        var saved = GUI.color;
        // The alpha already set (a faded cell) carries over to what is drawn in it.
        GUI.color = new Color(colour.r, colour.g, colour.b, colour.a * saved.a);
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
        GUI.color = saved;
    }

    internal static void Border(Rect rect, Color colour, float thickness)
    {
        Fill(new Rect(rect.x, rect.y, rect.width, thickness), colour);
        Fill(new Rect(rect.x, rect.yMax - thickness, rect.width, thickness), colour);
        Fill(new Rect(rect.x, rect.y + thickness, thickness, rect.height - 2f * thickness), colour);
        Fill(new Rect(rect.xMax - thickness, rect.y + thickness, thickness, rect.height - 2f * thickness), colour);
    }

    internal static void SlotIcon(Rect rect, Sprite sprite)
    {
        if (sprite != null)
        {
            GUI.DrawTexture(rect, sprite.texture);
        }
    }

    private static GUIStyle TextStyle(int size, TextAnchor alignment, Color colour,
                                      FontStyle fontStyle = FontStyle.Normal)
    {
        var style = new GUIStyle { fontSize = size, alignment = alignment, fontStyle = fontStyle };
        style.normal.textColor = colour;
        return style;
    }

    private static Texture2D Solid(Color colour)
    {
        var texture = new Texture2D(1, 1);
        texture.SetPixel(0, 0, colour);
        texture.Apply();
        return texture;
    }
}
