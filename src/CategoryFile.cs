using System;
using System.Collections.Generic;
using System.Text;

namespace prinerix.ChestCategories
{
    // Formato del archivo de categorías (categories.txt), sin Unity ni GUI: solo texto.
    // Pure text parsing and serialization of the category file, with no Unity dependency.
    internal static class CategoryFile
    {
        // Lee el archivo entero. Las líneas mal formadas no se descartan en silencio: acaban en
        // "problems" para avisar al jugador, y el resto del archivo sigue valiendo.
        // Parses a whole category file. Bad lines are reported in "problems" for the player and
        // the rest of the file is still loaded.
        internal static List<Category> Parse(IEnumerable<string> lines, List<string> problems)
        {
            var result = new List<Category>();
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Category current = null;
            var number = 0;

            foreach (var raw in lines)
            {
                number++;
                var line = raw.Trim();
                // Lines starting with '#' or ';' are comments, and blank lines are skipped, but
                // the line counter still advances so reported numbers match the file.
                if (line.Length == 0 || line[0] == '#' || line[0] == ';') continue;

                // A bad header returns null, so the key lines after it are reported as outside a
                // category instead of being added to the previous block.
                if (line[0] == '[') current = StartCategory(line, number, ids, result, problems);
                else
                {
                    var equals = line.IndexOf('=');
                    // An '=' at position 0 means an empty key and is treated as malformed, the
                    // same as a line without '='.
                    if (current == null || equals <= 0)
                    {
                        problems.Add("line " + number + ": ignored ("
                            + (current == null ? "outside a [category]" : "expected key = value") + "): " + line);
                        continue;
                    }
                    // Keys are case-insensitive; values keep their case, apart from colors, which
                    // are upper-cased in ApplyKey.
                    ApplyKey(current, line.Substring(0, equals).Trim().ToLowerInvariant(),
                        line.Substring(equals + 1).Trim(), number, problems);
                }
            }
            return result;
        }

        // Categoría de un objeto; el orden es la prioridad de las reglas. /
        // The category of an item; the order is the rules' own priority.
        internal static Category Classify(IReadOnlyList<Category> categories, string prefab, string shared,
            string itemType, bool isFood, bool isPotion)
        {
            // Three full passes rather than one: an exact match in a later category beats a
            // pattern or type match in an earlier one. The order of the list breaks ties only
            // within a pass.
            for (var i = 0; i < categories.Count; i++) if (categories[i].MatchesExact(prefab, shared)) return categories[i];
            for (var i = 0; i < categories.Count; i++) if (categories[i].MatchesPattern(prefab)) return categories[i];
            for (var i = 0; i < categories.Count; i++) if (categories[i].MatchesType(itemType, isFood, isPotion)) return categories[i];
            // Null means no category; an item matched by nothing stays unclassified.
            return null;
        }

        // Escritura completa, con un encabezado que explica el formato al jugador. /
        // Full output file, with a header explaining the format to whoever opens it.
        internal static string Serialize(IReadOnlyList<Category> categories)
        {
            return CategoryDefaults.Header + SerializeBody(categories);
        }

        // Solo los bloques de categorías, sin encabezado. /
        // Only the category blocks, without the header.
        internal static string SerializeBody(IReadOnlyList<Category> categories)
        {
            var text = new StringBuilder();
            foreach (var category in categories)
            {
                text.Append('[').Append(category.Id).Append("]\n");
                AppendValue(text, "es", category.NameEs);
                AppendValue(text, "en", category.NameEn);
                AppendValue(text, "color", category.Color);
                if (category.Types.Count > 0)
                    text.Append("type = ").Append(string.Join(", ", category.Types)).Append('\n');
                // Exact names and patterns share the "item" key and AddItem separates them again
                // by their '*' on reload, so writing them together round-trips.
                var names = new List<string>(category.Items);
                names.AddRange(category.Patterns);
                // Eight names per line; 19 names give lines of 8, 8 and 3.
                for (var i = 0; i < names.Count; i += 8) // líneas cortas, fáciles de repasar a mano / short lines
                    text.Append("item = ").Append(string.Join(", ", names.GetRange(i, Math.Min(8, names.Count - i)))).Append('\n');
                text.Append('\n');
            }
            return text.ToString();
        }

        internal static bool IsValidColor(string color)
        {
            // Exactly '#' plus six hex digits, case-insensitive; short forms like "#FFF" and alpha
            // like "#RRGGBBAA" are rejected.
            if (color == null || color.Length != 7 || color[0] != '#') return false;
            for (var i = 1; i < 7; i++) if (!Uri.IsHexDigit(color[i])) return false;
            return true;
        }

        private static void AppendValue(StringBuilder text, string key, string value)
        {
            if (!string.IsNullOrEmpty(value)) text.Append(key).Append(" = ").Append(value).Append('\n');
        }

        private static Category StartCategory(string line, int number, HashSet<string> ids,
            List<Category> result, List<string> problems)
        {
            var close = line.IndexOf(']');
            if (close < 0)
            {
                problems.Add("line " + number + ": missing ']': " + line);
                return null;
            }
            // Ids are lower-cased before validation and the duplicate check, so "[Wood]" and
            // "[wood]" are the same category.
            var id = line.Substring(1, close - 1).Trim().ToLowerInvariant();
            if (!IsValidId(id))
            {
                problems.Add("line " + number + ": invalid category id '" + id + "' (use a-z, 0-9 and _, up to 32 characters)");
                return null;
            }
            if (!ids.Add(id))
            {
                // The ignored block's key lines are reported as outside a category, because
                // current becomes null.
                problems.Add("line " + number + ": category '" + id + "' is defined twice; the second block is ignored");
                return null;
            }
            var category = new Category { Id = id };
            result.Add(category);
            return category;
        }

        private static void ApplyKey(Category category, string key, string value, int number, List<string> problems)
        {
            switch (key)
            {
                case "en":
                    category.NameEn = value;
                    break;
                case "es":
                    category.NameEs = value;
                    break;
                case "color":
                    // Stored in upper case so that the saved file and color comparisons stay
                    // consistent.
                    if (IsValidColor(value)) category.Color = value.ToUpperInvariant();
                    else problems.Add("line " + number + ": color '" + value + "' ignored (use #RRGGBB)");
                    break;
                case "items":
                case "item":
                    foreach (var entry in Split(value)) AddItem(category, entry, number, problems);
                    break;
                case "types":
                case "type":
                    foreach (var type in Split(value)) category.Types.Add(type);
                    break;
                default:
                    problems.Add("line " + number + ": unknown key '" + key + "' (use es, en, color, item, type)");
                    break;
            }
        }

        private static void AddItem(Category category, string entry, int number, List<string> problems)
        {
            var stars = 0;
            foreach (var c in entry) if (c == '*') stars++;
            if (stars == 0) { category.Items.Add(entry); return; }
            // A single '*' at either end; "*" alone, "a*b" and "**x" are reported and dropped.
            if (stars == 1 && entry.Length > 1 && (entry[0] == '*' || entry[entry.Length - 1] == '*'))
            {
                category.Patterns.Add(entry);
                return;
            }
            problems.Add("line " + number + ": '" + entry + "' ignored (a * is only allowed at the start or the end)");
        }

        private static IEnumerable<string> Split(string value)
        {
            // Empty entries from doubled or trailing commas are skipped silently.
            foreach (var part in value.Split(','))
            {
                var trimmed = part.Trim();
                if (trimmed.Length > 0) yield return trimmed;
            }
        }

        // Minúsculas, números y guiones bajos. El nombre a la vista va en es/en, así que el id del
        // bloque puede ser sobrio sin ser feo. / Lowercase, digits and underscore only.
        private static bool IsValidId(string id)
        {
            // The 32-character limit is above MakeId's 28-character base, which leaves room for a
            // numeric suffix.
            if (id.Length == 0 || id.Length > 32) return false;
            foreach (var c in id)
            {
                if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_')) return false;
            }
            return true;
        }
    }
}
