using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace prinerix.ChestCategories
{
    // Edición pura de la lista de categorías: nombres, identificadores y asignaciones.
    // Sin Unity, sin GUI ni Player; el panel IMGUI solo pinta y delega aquí.
    // The whole editing model of the HUD (names, ids and assignments), with no engine
    // dependency: the IMGUI panel only draws and delegates every decision in here.
    internal static class CategoryEditor
    {
        // Longitud máxima de un nombre limpio. / Maximum length of a cleaned name.
        internal const int MaxNameLength = 40;

        // Colores que reciben, en orden, las categorías nuevas. /
        // Colors handed out to new categories, in order.
        internal static readonly string[] Palette =
        {
            "#C8864A", "#8DB4CC", "#E0BE4A", "#5FAE6E",
            "#C0524E", "#9879C4", "#5C86C4", "#C97BA6"
        };

        // Limpia un nombre de lo que no debe llegar al archivo: caracteres de control y
        // espacios repetidos. El archivo guarda cada valor en una línea, así que un nombre con un
        // fin de línea se rompería al volver a cargarlo. / Strips anything that would break the
        // file format: control characters, tabs and repeated spaces. Each value is one line in the
        // file, so a name with a line break could not be loaded back.
        internal static string CleanName(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return string.Empty;
            var text = new StringBuilder(raw.Length);
            var pendingSpace = false;
            foreach (var c in raw)
            {
                // Tabs, line breaks and other control characters are turned into one space between
                // words; the ones at the start are dropped because pendingSpace stays false while
                // text is empty.
                if (char.IsControl(c) || char.IsWhiteSpace(c))
                {
                    pendingSpace = text.Length > 0;
                    continue;
                }
                if (pendingSpace) { text.Append(' '); pendingSpace = false; }
                text.Append(c);
            }
            var result = text.ToString();
            // The cut to 40 can end on a space, which TrimEnd removes, so the result may be
            // shorter than 40.
            return result.Length > MaxNameLength ? result.Substring(0, MaxNameLength).TrimEnd() : result;
        }

        // Identificador en ASCII (minúsculas, números y guion bajo) y sin repetir ninguno de los
        // ya existentes. El nombre a la vista va en es/en, así que el idioma no estorba en el id:
        // un nombre sin letras latinas cae a "category" y se desambigua con sufijos. / Lowercase
        // ASCII identifier with digits and underscores, unique among the existing ids.
        internal static string MakeId(string name, IEnumerable<string> existing)
        {
            var used = new HashSet<string>(existing, StringComparer.OrdinalIgnoreCase);
            var text = new StringBuilder();
            // FormD splits accented letters into a base letter plus a mark; the marks are skipped,
            // so "Piñas" becomes "pinas".
            var decomposed = (name ?? string.Empty).Normalize(NormalizationForm.FormD);
            foreach (var rawChar in decomposed)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(rawChar) == UnicodeCategory.NonSpacingMark)
                    continue; // acentos y demás marcas de combinación / accents and combining marks
                var plain = char.ToLowerInvariant(rawChar);
                if ((plain >= 'a' && plain <= 'z') || (plain >= '0' && plain <= '9')) text.Append(plain);
                else if (text.Length > 0 && text[text.Length - 1] != '_') text.Append('_');
            }
            var id = text.ToString().Trim('_');
            if (id.Length == 0) id = "category";
            // Cut to 28 so that a "_N" suffix still fits within IsValidId's 32 characters.
            if (id.Length > 28) id = id.Substring(0, 28).TrimEnd('_');
            var candidate = id;
            var suffix = 2;
            // Suffixes start at 2: "wood", then "wood_2", "wood_3"; the comparison ignores case,
            // like the parser's id set.
            while (used.Contains(candidate))
            {
                candidate = id + "_" + suffix.ToString(CultureInfo.InvariantCulture);
                suffix++;
            }
            return candidate;
        }

        // Un color de la paleta que ninguna categoría usara todavía; si están los ocho en uso, se
        // repite uno según el número de categorías. / A palette color no used yet by any category.
        internal static string NextColor(IReadOnlyList<Category> categories)
        {
            foreach (var candidate in Palette)
            {
                var taken = false;
                foreach (var category in categories)
                {
                    if (string.Equals(category.Color, candidate, StringComparison.OrdinalIgnoreCase)) { taken = true; break; }
                }
                if (!taken) return candidate;
            }
            // With all eight palette colors taken, the fallback cycles by count; for example, 10
            // categories give Palette[2].
            return Palette[categories.Count % Palette.Length];
        }

        // Null cuando el nombre limpio queda vacío: no hay categoría que crear. /
        // Null when the cleaned name is empty: there is no category to create.
        internal static Category Add(List<Category> categories, string name)
        {
            var clean = CleanName(name);
            // A name that is only whitespace or control characters cleans to empty and creates
            // nothing.
            if (clean.Length == 0) return null;
            var existing = new List<string>();
            foreach (var category in categories) existing.Add(category.Id);
            var created = new Category
            {
                Id = MakeId(clean, existing),
                NameEs = clean,
                NameEn = clean,
                Color = NextColor(categories)
            };
            categories.Add(created);
            return created;
        }

        internal static bool Remove(List<Category> categories, string id)
        {
            return categories.RemoveAll(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase)) > 0;
        }

        // Nombres nuevos para las dos etiquetas; un campo vacío conserva el que ya tenía.
        // Names for both labels; an empty field keeps the stored one.
        internal static bool Rename(Category category, string spanish, string english)
        {
            var cleanEs = CleanName(spanish);
            var cleanEn = CleanName(english);
            var changed = false;
            // An empty or unchanged value leaves the stored name alone; the return value reports
            // whether anything changed.
            if (cleanEs.Length > 0 && cleanEs != category.NameEs) { category.NameEs = cleanEs; changed = true; }
            if (cleanEn.Length > 0 && cleanEn != category.NameEn) { category.NameEn = cleanEn; changed = true; }
            return changed;
        }

        // Una cosa vive en una sola categoría: mover la asignación se ve igual que en el archivo.
        // An item lives in exactly one category, so an assignment move matches the file 1:1.
        internal static void Assign(IReadOnlyList<Category> categories, Category target, string name)
        {
            // Removing the name from every category first, the target included, keeps each exact
            // name in at most one category and re-adding keeps a single entry.
            foreach (var category in categories) category.Items.Remove(name);
            target.Items.Add(name);
        }

        internal static bool Unassign(Category category, string name)
        {
            return category.Items.Remove(name);
        }
    }
}
