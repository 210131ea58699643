using System;

namespace prinerix.ChestCategories
{
    // Una categoría de cofre: nombres en los dos idiomas, color del HUD y reglas de emparejamiento.
    // Una regla puede valer para un objeto (Items), para un nombre (Patterns) o para un tipo del juego (Types).
    // A category matches an exact item, an item name pattern or an item type of the game.
    sealed class Category
    {
        internal string Id;
        internal string NameEn;
        internal string NameEs;
        internal string Color;
        internal readonly NameSet Items = new NameSet();
        internal readonly NameSet Patterns = new NameSet();
        internal readonly NameSet Types = new NameSet();

        // Nombre a mostrar en el HUD: el del idioma del juego, con el otro como reserva. /
        // Display name for the game language, with the other one as a fallback.
        internal string DisplayName(bool spanish)
        {
            // A name that is null falls back to the other language; an empty string is still
            // chosen and then replaced by the Id.
            var name = spanish ? (NameEs ?? NameEn) : (NameEn ?? NameEs);
            return string.IsNullOrEmpty(name) ? Id : name;
        }

        // Emparejamiento exacto: el nombre interno (Root), o el nombre traducible del juego
        // ($item_resin_seed), que es lo que guarda una asignación hecha a mano desde el HUD. /
        // Exact matching: internal name (Root) or the game's localizable name ($item_resin_seed).
        internal bool MatchesExact(string prefab, string shared)
        {
            if (!string.IsNullOrEmpty(prefab) && Items.Contains(prefab)) return true;
            // The localizable name is only tried when it starts with '$', so a plain shared name
            // never matches an item entry by accident.
            return !string.IsNullOrEmpty(shared) && shared[0] == '$' && Items.Contains(shared);
        }

        // Patrones: "Mead*" por el principio, "*Meat" por el final. / Patterns: "Mead*" prefix, "*Meat" suffix.
        internal bool MatchesPattern(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            foreach (var raw in Patterns)
            {
                // Patterns hold exactly one '*', at the start or the end, and are longer than one
                // character, so the stripped text is never empty; "Mead*" tests StartsWith("Mead")
                // and "*Meat" tests EndsWith("Meat").
                if (raw[raw.Length - 1] == '*'
                    ? prefab.StartsWith(raw.Substring(0, raw.Length - 1), StringComparison.OrdinalIgnoreCase)
                    : prefab.EndsWith(raw.Substring(1), StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        // Tipo "Food" / "Potion": el tipo de comida o poción que el juego ya calcula. /
        // Game-derived type "Food" / "Potion": the food or potion flag the game already computes.
        internal bool MatchesType(string itemType, bool isFood, bool isPotion)
        {
            if (!string.IsNullOrEmpty(itemType) && Types.Contains(itemType)) return true;
            // Food and Potion are flags the caller computes; they only match when a category lists
            // those literal type names.
            return (isFood && Types.Contains("Food")) || (isPotion && Types.Contains("Potion"));
        }
    }
}
