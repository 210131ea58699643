using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace prinerix.ChestCategories
{
    // Archivo de categorías por defecto: categorías del día a día y una última que se queda con
    // el resto de materiales. El encabezado explicativo va aparte para poder reescribirlo igual
    // al guardar. / Default category file. The header lives in its own constant so it can be
    // written again word for word when the file is saved.
    internal static class CategoryDefaults
    {
        internal const string FileName = "prinerix.ChestCategories.categories.txt";

        // Encabezado que explica el formato al jugador. /
        // Header explaining the file format to the player.
        internal const string Header =
            "# ChestCategories - categorías de cofres / chest categories\n#\n" +
            "# Puedes editar este archivo a mano o desde el HUD del juego (tecla F7). Cuando guardas desde el HUD, el mod\n" +
            "# reescribe el archivo entero: tus categorías se conservan y estos comentarios se vuelven a generar.\n" +
            "# Edit this file by hand or from the in-game HUD (F7 key). Saving from the HUD rewrites the whole file:\n" +
            "# your categories are kept and these comments are regenerated.\n#\n" +
            "# Cada bloque [id] es una categoría. Si lo editas a mano, el mod recarga el archivo al abrir el HUD o pulsar F8.\n" +
            "#\n# Claves / keys:\n#   es / en = nombre en español / name in English\n#   color   = color en el HUD, #RRGGBB\n" +
            "#   item    = nombre interno del objeto (el de la consola: spawn Wood), separados por comas.\n" +
            "#             Admite un * al principio o al final:  Mead*   *Uncooked\n" +
            "#             También acepta el nombre traducible del juego:  $item_wood\n" +
            "#   type    = tipo de objeto del juego: Material, Consumable, OneHandedWeapon, TwoHandedWeapon, TwoHandedWeaponLeft,\n" +
            "#             Bow, Shield, Helmet, Chest, Legs, Shoulder, Hands, Ammo, AmmoNonEquipable, Trophy, Torch, Tool, Utility,\n" +
            "#             Trinket, Fish, Misc, Customization ... y dos tipos derivados:\n" +
            "#             Food   = consumible que da vida, aguante o eitr\n" +
            "#             Potion = consumible que no es comida (pociones, hidromieles)\n#\n" +
            "# Prioridad, de más a menos específica: 1) nombre exacto (Wood, $item_wood), 2) nombre con * (Mead*), 3) type.\n" +
            "# Dentro de cada nivel gana la primera categoría del archivo. Por eso un objeto que asignas a mano desde el HUD\n" +
            "# (nombre exacto) siempre gana a las reglas por tipo de cualquier categoría.\n" +
            "# Un cambio de id (lo que va entre corchetes) desvincula los cofres que ya lo tenían asignado.\n\n";

        // Las categorías por defecto, con sus nombres, colores y reglas. /
        // The default categories with their names, colors and rules.
        internal const string Body =
            "[wood]\nes = Madera\nen = Wood\ncolor = #C8864A\nitem = Wood, FineWood, RoundLog, ElderBark, YggdrasilWood, Blackwood, Frostwood\n\n" +
            "[metals]\nes = Metales\nen = Metals\ncolor = #8DB4CC\n" +
            "item = Copper, Tin, Bronze, Iron, Silver, BlackMetal, Gold, Flametal*\nitem = CopperOre, TinOre, IronOre, IronScrap, SilverOre, BlackMetalScrap, GoldOre\n" +
            "item = BronzeNails, IronNails, Chain\n\n" +
            "[stone]\nes = Piedras\nen = Stone\ncolor = #A5A9B8\nitem = Stone, Flint, Obsidian, Blackmarble, Grausten, Crystal\n\n" +
            "[valuables]\nes = Tesoros\nen = Valuables\ncolor = #E0BE4A\nitem = Coins, Amber, AmberPearl, Ruby, SilverNecklace, GemstoneRed, GemstoneBlue, GemstoneGreen\n\n" +
            "[hides]\nes = Pieles y cuero\nen = Hides and leather\ncolor = #B8895C\nitem = LeatherScraps, DeerHide, TrollHide, WolfPelt, LoxPelt, ScaleHide, MooseHide, SealHide, Leatherstraps\n\n" +
            "[farming]\nes = Cultivo y semillas\nen = Farming and seeds\ncolor = #8FB24F\n" +
            "item = *Seeds, Acorn, FirCone, PineCone, Barley, Flax\n\n" +
            "[vegetables]\nes = Vegetales y bayas\nen = Vegetables and berries\ncolor = #5FAE6E\n" +
            "item = Carrot, Turnip, Onion, Kale, Fiddleheadfern\nitem = Cloudberry, Raspberry, Blueberries, Pukeberries, Lingonberry, Vineberry\n" +
            "item = Mushroom, MushroomBlue, MushroomYellow, MushroomJotunPuffs, MushroomMagecap, MushroomSmokePuff\n\n" +
            "[meats]\nes = Carnes\nen = Meats\ncolor = #C0524E\ntype = Fish\n" +
            "item = RawMeat, DeerMeat, WolfMeat, LoxMeat, SerpentMeat, BugMeat, MooseMeat, ChickenMeat, HareMeat\n" +
            "item = BjornMeat, BoneMawSerpentMeat, VoltureMeat, AsksvinMeat, NeckTail, FishRaw, RottenMeat\n" +
            "item = Cooked*, *MeatCooked, FishCooked, NeckTailGrilled\n\n" +
            "[meals]\nes = Comidas preparadas\nen = Prepared meals\ncolor = #D99A3A\ntype = Food\n" +
            "item = Feast*, KaleChipsUncooked\n\n" +
            "[cooking]\nes = Materiales para comida\nen = Cooking ingredients\ncolor = #C97BA6\n" +
            "item = BarleyFlour, BreadDough, Honey, RoyalJelly, ChickenEgg, Oat, Entrails, Bloodbag\n" +
            "item = sap, Dandelion, Thistle, SpiceDeepNorth, SealBlubber, GlowWorm\n\n" +
            "[tools]\nes = Herramientas\nen = Tools\ncolor = #52AFA0\ntype = Tool, Torch\nitem = Pickaxe*, FishingRod*, FishingBait\n\n" +
            "[potions]\nes = Pociones e hidromieles\nen = Potions and meads\ncolor = #9879C4\ntype = Potion\nitem = Mead*, BarleyWine*\n\n" +
            "[weapons]\nes = Armas y escudos\nen = Weapons and shields\ncolor = #B83F4A\n" +
            "type = OneHandedWeapon, TwoHandedWeapon, TwoHandedWeaponLeft, Bow, Attach_Atgeir, Shield\n\n" +
            "[armor]\nes = Armaduras\nen = Armor\ncolor = #5C86C4\ntype = Helmet, Chest, Legs, Shoulder, Hands\n\n" +
            "[trinkets]\nes = Accesorios\nen = Accessories\ncolor = #D6B04A\ntype = Utility, Trinket\n\n" +
            "[ammo]\nes = Munición\nen = Ammunition\ncolor = #C98A4E\ntype = Ammo, AmmoNonEquipable\n\n" +
            "[trophies]\nes = Trofeos\nen = Trophies\ncolor = #CFCBE0\ntype = Trophy\n\n" +
            "[drops]\nes = Botín de criaturas\nen = Creature drops\ncolor = #98A844\n" +
            "item = Bilebag, Ooze, OozeMork, Guck, BoneFragments, WolfFang, WolfClaw, WolfHairBundle\n" +
            "item = Mandible, Chitin, Carapace, Needle, Softtissue, HardAntler, Feathers, GreydwarfEye, FreezeGland\n" +
            "item = GiantBloodSack, SerpentScale, DragonTear, Root, MoleClaws, MooseSinew, ElakingHairBundle, WrithanRoots\n\n" +
            "[other]\nes = Materiales varios\nen = Other materials\ncolor = #8E8A80\n" +
            "type = Material, Misc, Customization\n";

        /// <summary>
        /// Serialize writes Header plus SerializeBody, so a fresh default file matches this text
        /// only if the body serializes back to Body exactly.
        /// </summary>
        internal const string Text = Header + Body;

        // Huellas SHA-256 de archivos por defecto de versiones anteriores. /
        // SHA-256 fingerprints of default files shipped by earlier versions.
        private static readonly string[] PreviousDefaultHashes =
        {
            "0b90d6ba8756d4ba07116a8b3c69f95aefbe9743ce91e97c065d845a320adf0b",
        };

        // El archivo generado por una versión anterior, sin una sola línea tocada por el jugador. /
        // True only when the text is exactly a previously shipped default text, character for
        // character apart from line endings and a UTF-8 byte-order mark.
        internal static bool IsUntouchedPreviousDefault(string fileText)
        {
            // A match means the file text is exactly one of these earlier default texts, so the
            // player never edited it.
            foreach (var fixedHash in PreviousDefaultHashes)
            {
                // Fingerprint is computed again on every pass through the loop; the result is the
                // same each time.
                if (Fingerprint(fileText) == fixedHash) return true;
            }
            return false;
        }

        // SHA-256 de los bytes del archivo con los finales de línea ya normalizados a "\n", para
        // no romper el emparejamiento con Windows. /
        // SHA-256 of the text in hex, with line endings normalized and the byte-order mark dropped.
        internal static string Fingerprint(string text)
        {
            // Only a leading byte-order mark is removed and CRLF is turned into LF, so the same
            // text saved on Windows or elsewhere gives one hash; any other change, including
            // trailing whitespace, gives a different hash.
            var normalized = (text ?? string.Empty).TrimStart('\uFEFF').Replace("\r\n", "\n");
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(normalized));
                var hex = new StringBuilder(hash.Length * 2);
                // Lowercase two-digit hex per byte: 32 bytes give 64 characters, the form used in
                // PreviousDefaultHashes.
                foreach (var b in hash) hex.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return hex.ToString();
            }
        }
    }
}
