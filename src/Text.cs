/*
 * Holds all the text the mod shows, each string choosing its Spanish or English form through T at
 * the moment it is read. Properties and helpers are evaluated on every access and nothing is
 * cached, so a language change shows up the next time a string is read. The helpers insert item
 * and category names, keys, counts and revisions into fixed sentences. Any selected language other
 * than exactly "Spanish", and the case where Localization.instance is missing, produces English.
 */
namespace prinerix.ChestCategories;

/// <summary>
/// Every string the mod shows: in Spanish when the game's language is Spanish,
/// in English otherwise.
/// </summary>
internal static class Text
{
    /// <summary>
    /// Empty while Localization.instance is null, which makes every string English until the game's
    /// localization exists.
    /// </summary>
    internal static string Language =>
        Localization.instance == null ? string.Empty : Localization.instance.GetSelectedLanguage();

    /// <summary>
    /// An exact, case-sensitive comparison with the game's language name.
    /// </summary>
    internal static bool Spanish => Language == "Spanish";

    internal static string CategoryLabel => T("Categoría", "Category");
    internal static string NoCategory => T("sin categoría", "no category");
    internal static string LookAtChest => T("Mira un cofre para cambiar su categoría",
                                            "Look at a chest to change its category");
    internal static string NoAccess => T("No tienes acceso a este cofre", "You don't have access to this chest");
    internal static string ChestInUse => T("Alguien tiene este cofre abierto", "Someone has this chest open");
    internal static string ChestGone => T("Ese cofre ya no está disponible", "That chest is no longer available");
    internal static string NoCategoriesDefined =>
        T("No hay categorías definidas (crea una en el HUD)", "No categories defined (create one in the HUD)");
    internal static string ChestCleared => T("Cofre: sin categoría", "Chest: no category");
    internal static string NothingToSort => T("Nada que ordenar", "Nothing to sort");

    /// <summary>
    /// The key name in this text is written literally rather than taken from SortKey.
    /// </summary>
    internal static string ItemLocked(string name) =>
        T("Bloqueado para F8: " + name, "Locked from F8: " + name);

    internal static string ItemUnlocked(string name) =>
        T("Desbloqueado: " + name, "Unlocked: " + name);

    /// <summary>
    /// The raw id is shown as stored, for chests tagged with a category id that the list no longer
    /// has.
    /// </summary>
    internal static string UnknownCategory(string id) =>
        T("desconocida (" + id + ")", "unknown (" + id + ")");

    internal static string ChestSet(string name) => T("Cofre: " + name, "Chest: " + name);

    internal static string StrictBlocked(string name) =>
        T("Este cofre es de: " + name, "This chest is for: " + name);

    /// <summary>
    /// The key argument is the label to show. Callers pass the menu key's text, such as
    /// MenuKeyLabel.
    /// </summary>
    internal static string NoTaggedChests(string key) =>
        T("Ningún cofre cercano tiene categoría (mira uno y pulsa " + key + ")",
          "No nearby chest has a category (look at one and press " + key + ")");

    /// <summary>
    /// Example: moved 12 with stuck 0 gives "Sorted: 12 items moved", and stuck 3 adds ", 3 did not
    /// fit". A stuck value of zero or less omits the second part.
    /// </summary>
    internal static string Sorted(int moved, int stuck) =>
        stuck <= 0
            ? T($"Ordenado: {moved} objetos movidos", $"Sorted: {moved} items moved")
            : T($"Ordenado: {moved} objetos movidos, {stuck} no cupieron",
                $"Sorted: {moved} items moved, {stuck} did not fit");

    /// <summary>
    /// Example: moved 40 and places 3 gives "Ordered by category and name: 40 items in 3 places".
    /// </summary>
    internal static string Ordered(int moved, int places) =>
        T($"Ordenado por categoría y nombre: {moved} objetos en {places} sitios",
          $"Ordered by category and name: {moved} items in {places} places");

    internal static string SharedLoaded =>
        T("Categorías compartidas del mundo cargadas", "Using the world's shared categories");

    internal static string SharedUpdated =>
        T("Otro jugador cambió las categorías compartidas", "Another player changed the shared categories");

    /// <summary>
    /// Example: revision 7 gives "Shared (v7)".
    /// </summary>
    internal static string SharedFooter(int revision) =>
        T($"Compartidas (v{revision})", $"Shared (v{revision})");

    internal static string OrderChests => T("Ordenar cofres", "Order chests");
    internal static string AlreadyOrdered => T("Ya está ordenado", "Already in order");

    internal static string OrderSkipped =>
        T("Algún sitio no se pudo ordenar (mira LogOutput.log)",
          "Some place could not be ordered (see LogOutput.log)");

    internal static string HudTitle => T("CATEGORÍAS DE COFRES", "CHEST CATEGORIES");
    internal static string TabChest => T("COFRE", "CHEST");
    internal static string TabCategories => T("CATEGORÍAS", "CATEGORIES");
    internal static string Close => T("Cerrar", "Close");

    /// <summary>
    /// The key argument is inserted as given, for example "Esc or F7 to close".
    /// </summary>
    internal static string FooterHint(string key) =>
        T("Esc o " + key + " para cerrar", "Esc or " + key + " to close");

    /// <summary>
    /// Shown in the HUD when no chest was being looked at when it opened. The key argument is the
    /// menu key's label.
    /// </summary>
    internal static string NoChestTarget(string key) =>
        T("No estás mirando ningún cofre. Mira uno y pulsa " + key +
            " para asignarle una categoría, o edita las categorías.",
          "You are not looking at a chest. Look at one and press " + key +
            " to give it a category, or edit the categories.");

    internal static string ChestHeader(string name) => T("Cofre: " + name, "Chest: " + name);
    internal static string CurrentCategory => T("Categoría actual", "Current category");
    internal static string NoCategoryOption => T("Sin categoría", "No category");
    internal static string EditCategories => T("Editar categorías", "Edit categories");
    internal static string NewCategory => T("+ Nueva categoría", "+ New category");
    internal static string Create => T("Crear", "Create");
    internal static string Cancel => T("Cancelar", "Cancel");
    internal static string SelectCategory =>
        T("Selecciona una categoría de la lista o crea una nueva.",
          "Pick a category from the list or create a new one.");

    internal static string NameSpanish => T("Nombre (español)", "Name (Spanish)");
    internal static string NameEnglish => T("Nombre (inglés)", "Name (English)");
    internal static string SaveNames => T("Guardar nombres", "Save names");
    /// <summary>
    /// The count is inserted as is, for example "Items and rules (5)".
    /// </summary>
    internal static string ItemsHeader(int count) =>
        T($"Objetos y reglas ({count})", $"Items and rules ({count})");
    internal static string AddItems => T("+ Añadir objetos", "+ Add items");
    internal static string DeleteCategory => T("Eliminar categoría", "Delete category");
    internal static string ConfirmDelete => T("¿Seguro? Pulsa otra vez", "Sure? Click again");
    internal static string EmptyCategory =>
        T("Esta categoría no tiene objetos. Usa «Añadir objetos».",
          "This category has no items. Use \"Add items\".");

    /// <summary>
    /// The Spanish form wraps the pattern in angle quotes and the English form in straight double
    /// quotes. A pattern containing * appears exactly as stored.
    /// </summary>
    internal static string RuleName(string pattern) =>
        T("Nombres «" + pattern + "»", "Names \"" + pattern + "\"");

    /// <summary>
    /// The type text is inserted without translation.
    /// </summary>
    internal static string RuleType(string type) => T("Tipo: " + type, "Type: " + type);

    internal static string Done => T("Listo", "Done");
    internal static string SearchHint =>
        T("Escribe para buscar. Clic en un objeto: lo asigna a esta categoría (o lo quita si ya estaba).",
          "Type to search. Click an item to assign it to this category (or take it out if it is already there).");
    internal static string FilterAll => T("Todos", "All");
    internal static string FilterInventory => T("Mi inventario", "My inventory");
    internal static string FilterNone => T("Sin categoría", "No category");
    internal static string NoResults => T("Ningún objeto coincide.", "No item matches.");
    internal static string ByRule => T("por regla", "by rule");
    internal static string InThisCategory => T("En esta categoría", "In this category");
    internal static string InThisCategoryByRule =>
        T("En esta categoría (por regla)", "In this category (by rule)");
    internal static string ByRuleHint =>
        T("Ese objeto pertenece por una regla (tipo o nombre con *). Asígnalo a otra categoría para moverlo.",
          "That item belongs here by a rule (type or name with *). Assign it to another category to move it.");
    internal static string Saved => T("Guardado", "Saved");
    internal static string SaveFailed => T("No se pudo guardar el archivo (mira LogOutput.log)",
                                           "Could not save the file (see LogOutput.log)");

    /// <summary>
    /// Uses the same text in both languages, for example "Wood -&gt; Materials", so it does not go
    /// through T.
    /// </summary>
    internal static string Assigned(string item, string category) => item + " -> " + category;
    internal static string Removed(string item) => T(item + ": quitado de la categoría",
                                                     item + ": taken out of the category");
    internal static string Created(string category) => T("Categoría creada: " + category,
                                                         "Category created: " + category);
    internal static string Deleted(string category) => T("Categoría eliminada: " + category,
                                                         "Category deleted: " + category);

    /// <summary>
    /// Both arguments are built before the language is checked, so every call concatenates both
    /// forms even though only one is returned.
    /// </summary>
    private static string T(string spanish, string english) => Spanish ? spanish : english;
}
