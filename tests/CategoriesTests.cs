using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using W = prinerix.ChestCategories.Example.World;

namespace prinerix.ChestCategories.Tests;

public class CategoriesFileTests : InWorld
{
    [Fact]
    public void CreatedFromTheDefaultsAtFirstStart()
    {
        Assert.Equal(CategoryDefaults.Text, File.ReadAllText(CategoriesFile).Replace("\r\n", "\n"));
        Assert.Equal(19, Categories.All.Count);
        // Makes sure the file's line endings are normalised to \n before comparing, so the check
        // holds whether the file was written with CRLF or LF. 19 is the number of categories the
        // default text defines, and the later tests fall back to the same count.
        Assert.Contains("Created the default categories file", Log);
    }

    [Fact]
    public void HandEditIsPickedUpWhenTheHudOpensOrF8IsPressed()
    {
        // Opening the HUD with F7 must reload the edited name, so Timber is shown without pressing
        // F8.
        EditByHand("en = Wood", "en = Timber", 1);
        W.Press(KeyCode.F7);
        Assert.True(W.Shows("Timber"));

        // The second F7 closes the HUD. The IsOpen check makes sure that the later F8 reload is
        // not the HUD's own reload on opening.
        W.Press(KeyCode.F7);
        World.Wait(0.2f); // the frame after closing still holds the game's keys
        Assert.False(CategoryHud.IsOpen);
        EditByHand("en = Timber", "en = Lumber", 2);
        W.Press(KeyCode.F8);
        Assert.Equal("Lumber", Categories.Get("wood").NameEn);
    }

    [Fact]
    public void SavesKeepTheFirstFileAsBakAndACopyOfAnOutsideEdit()
    {
        string original = File.ReadAllText(CategoriesFile);
        // The first save creates .bak holding the file as it was before any save. The second save
        // must leave .bak as it is and must make no timestamped copy.
        Categories.Create("Alpha", out bool saved);
        Assert.True(saved);
        Categories.Create("Beta", out _);
        Assert.Equal(original, File.ReadAllText(CategoriesFile + ".bak"));
        Assert.Empty(Directory.GetFiles(ConfigFolder, "*.bak-*"));

        // Appending here changes the file behind the plug-in's back. The next save must then keep
        // that text in exactly one *.categories.txt.bak-* copy, still write the new [gamma] block
        // (the id is the name in lower case), and leave the first .bak untouched.
        File.AppendAllText(CategoriesFile, "\n[outside]\nen = Outside\n");
        Categories.Create("Gamma", out _);

        string copy = Assert.Single(Directory.GetFiles(ConfigFolder, "*.categories.txt.bak-*"));
        Assert.Contains("[outside]", File.ReadAllText(copy));
        Assert.Contains("[gamma]", File.ReadAllText(CategoriesFile));
        Assert.Equal(original, File.ReadAllText(CategoriesFile + ".bak"));
    }

    // Each edit is dated further back: an older write time counts as a change too.
    private void EditByHand(string from, string to, int minutes)
    {
        // Replace changes every occurrence of the text. Each call must find its text, or the
        // reload that follows has nothing new to show.
        File.WriteAllText(CategoriesFile, File.ReadAllText(CategoriesFile).Replace(from, to));
        File.SetLastWriteTimeUtc(CategoriesFile, DateTime.UtcNow.AddMinutes(-minutes));
    }
}

// Each test writes the categories file before the plug-in loads.
public class CategoriesPreparedFileTests : InWorld
{
    public CategoriesPreparedFileTests() : base(load: false)
    {
        // The plug-in has not run to make the config folder, and File.WriteAllText in Start throws
        // DirectoryNotFoundException when the folder does not exist.
        Directory.CreateDirectory(ConfigFolder);
    }

    [Fact]
    public void BadLinesAreReportedAndTheRestLoads()
    {
        Start("""
            item = Wood
            [Bad Id!]
            [good]
            en = Good
            color = red
            item = Wo*d, Stone
            size = 3
            no equals sign
            type = Material, Gizmo
            [GOOD]
            en = Again
            """);

        Assert.Contains("line 1: ignored (outside a [category]): item = Wood", Log);
        Assert.Contains("line 2: invalid category id 'bad id!'", Log);
        Assert.Contains("line 5: color 'red' ignored (use #RRGGBB)", Log);
        Assert.Contains("line 6: 'Wo*d' ignored (a * is only allowed at the start or the end)", Log);
        Assert.Contains("line 7: unknown key 'size'", Log);
        Assert.Contains("line 8: ignored (expected key = value): no equals sign", Log);
        // The unknown type is reported against the category, with no line number.
        Assert.Contains("[good] type 'Gizmo' is not an item type", Log);
        Assert.Contains("line 10: category 'good' is defined twice; the second block is ignored", Log);
        Assert.Contains("line 11: ignored (outside a [category]): en = Again", Log);

        // Only [good] survives. Its bad colour gives null, not a default. The starred pattern is
        // dropped while Stone on the same line is kept, and a Stone item then maps to this
        // category.
        Category good = Assert.Single(Categories.All);
        Assert.Equal("Good", good.NameEn);
        Assert.Null(good.Color);
        Assert.Equal(new[] { "Stone" }, good.Items.ToArray());
        Assert.Same(good, Categories.Of(Item("Stone")));
    }

    [Fact]
    public void FileThatCannotBeReadIsNeverOverwritten()
    {
        // A link to itself exists but fails to read, even for root.
        File.CreateSymbolicLink(CategoriesFile, CategoriesFile);
        // Load is called directly, not through Start, because Start would first write through the
        // link.
        World.Load(ConfigFolder);
        Assert.Contains("Could not read", Log);
        // An unreadable file leaves the default list in use, 19 categories, the same count as on a
        // first start.
        Assert.Equal(19, Categories.All.Count);

        Categories.Create("Extra", out bool saved);

        // The save is refused and logged. The link still points at itself, and no backup of any
        // suffix is made.
        Assert.False(saved);
        Assert.Contains("Not saving", Log);
        Assert.Equal(CategoriesFile, new FileInfo(CategoriesFile).LinkTarget);
        Assert.Empty(Directory.GetFiles(ConfigFolder, "*.bak*"));
    }

    [Fact]
    public void EditedDefaultsAreNotTakenForAnEarlierDefault()
    {
        // Only the edited branch can be reached: the earlier default text is not at hand.
        string edited = CategoryDefaults.Text + "\n[extra]\nen = Extra\n";
        // The defaults with one block appended must be kept byte for byte, not replaced as
        // outdated defaults. That gives 19 default categories plus [extra], making 20.
        Start(edited);

        Assert.Equal(edited, File.ReadAllText(CategoriesFile));
        Assert.False(File.Exists(CategoriesFile + ".old-defaults.bak"));
        Assert.Equal(20, Categories.All.Count);
    }

    [Fact]
    public void ExactBeatsPatternBeatsTypeAndTheFirstWinsWithinALevel()
    {
        // Worked through: Wood is listed exactly in both byexact and exact2, and the earlier
        // byexact wins. Coins matches both Coi* and *ns, and the earlier bypattern wins. RawMeat
        // matches *eat. Stone matches only Sto*. The resin item has no name match, and of the two
        // blocks listing Material, bytype comes first. CryptKey matches nothing, so the result is
        // null.
        Start("""
            [bytype]
            type = Material, OneHandedWeapon
            [bypattern]
            item = Coi*, *eat
            [byexact]
            item = Wood
            [pattern2]
            item = *ns, Sto*
            [exact2]
            item = Wood, Club
            type = Material
            """);

        Assert.Equal("byexact", Categories.Of(Item("Wood")).Id);
        Assert.Equal("exact2", Categories.Of(Item("Club")).Id);
        Assert.Equal("bypattern", Categories.Of(Item("Coins")).Id);
        Assert.Equal("bypattern", Categories.Of(Item("RawMeat")).Id);
        Assert.Equal("pattern2", Categories.Of(Item("Stone")).Id);
        Assert.Equal("bytype", Categories.Of(Made("$item_resin", ItemDrop.ItemData.ItemType.Material)).Id);
        Assert.Null(Categories.Of(Item("CryptKey")));
    }

    [Fact]
    public void ConsumablesThatFeedAreFoodAndTheRestPotions()
    {
        // The file names Food and Potion while the items are Consumable. A consumable with any
        // health, stamina or eitr value goes to meals, the mead from the database goes to potions,
        // and a Material with a health value still counts as a Material.
        Start("[meals]\ntype = Food\n[potions]\ntype = Potion\n[other]\ntype = Material\n");
        var consumable = ItemDrop.ItemData.ItemType.Consumable;

        Assert.Equal("potions", Categories.Of(Item("MeadHealthMinor")).Id);
        Assert.Equal("meals", Categories.Of(Made("$item_stew", consumable, health: 20)).Id);
        Assert.Equal("meals", Categories.Of(Made("$item_tea", consumable, stamina: 20)).Id);
        Assert.Equal("meals", Categories.Of(Made("$item_jam", consumable, eitr: 20)).Id);
        Assert.Equal("other", Categories.Of(Made("$item_flax", ItemDrop.ItemData.ItemType.Material, health: 5)).Id);
    }

    [Fact]
    public void SharedNamesMatchOnlyAsDollarTokens()
    {
        // Stone matches through the $item_stone token. The bare "plainname" entry does not match
        // an item whose shared name is plainname, so that item falls through to the Material type.
        Start("[tokens]\nitem = $item_stone, plainname\n[wood]\nitem = Wood\n[other]\ntype = Material\n");

        Assert.Equal("tokens", Categories.Of(Item("Stone")).Id);
        Assert.Equal("other", Categories.Of(Made("plainname", ItemDrop.ItemData.ItemType.Material)).Id);
        // An item without its drop prefab is found in the item database by its shared name.
        var wood = new ItemDrop.ItemData { m_shared = Item("Wood").m_shared };
        Assert.Equal("wood", Categories.Of(wood).Id);
    }

    private void Start(string text)
    {
        // The file must be written before World.Load, since loading reads it once, when the
        // plug-in starts.
        File.WriteAllText(CategoriesFile, text);
        World.Load(ConfigFolder);
    }

    /// <summary>
    /// The item shares the prefab's SharedData object and keeps the prefab as its drop prefab, so
    /// prefab-name entries can match it.
    /// </summary>
    internal static ItemDrop.ItemData Item(string prefab)
    {
        GameObject drop = ObjectDB.instance.m_items.Find(p => p.name == prefab);
        return new ItemDrop.ItemData { m_shared = drop.GetComponent<ItemDrop>().m_itemData.m_shared, m_dropPrefab = drop };
    }

    /// <summary>
    /// An item with no drop prefab: only its shared name, type and food values are available for
    /// matching.
    /// </summary>
    private static ItemDrop.ItemData Made(string name, ItemDrop.ItemData.ItemType type,
        float health = 0f, float stamina = 0f, float eitr = 0f) => new()
    {
        m_shared = new ItemDrop.ItemData.SharedData
        {
            m_name = name, m_itemType = type, m_food = health, m_foodStamina = stamina, m_foodEitr = eitr,
        },
    };
}

public class CategorySharingTests : InWorld
{
    private static string Key
    {
        // Gives null when the world has no key under SharedCodec.KeyName. The setter passes the
        // name and value joined by one space, and the adopt test reads back exactly the string it
        // set.
        get => ZoneSystem.instance.m_globalKeysValues.TryGetValue(SharedCodec.KeyName, out string value) ? value : null;
        set => ZoneSystem.instance.SetGlobalKey(SharedCodec.KeyName + " " + value);
    }

    private static (int Revision, string Body) Stored()
    {
        // Fails the test when the key is missing or does not decode.
        Assert.True(SharedCodec.TryDecode(Key, out int revision, out string body));
        return (revision, body);
    }

    [Fact]
    public void FirstPlayerSeedsTheWorldKey()
    {
        // At 2.5 s of world time there is still no key. By 3.5 s the key is seeded with revision 1
        // and the serialized current list, so seeding happens between the two.
        World.Wait(2.5f);
        Assert.Null(Key);
        World.Wait(1f);

        Assert.Equal((1, CategoryFile.SerializeBody(Categories.All)), Stored());
        Assert.True(Categories.SharedActive);
    }

    [Fact]
    public void SecondPlayerAdoptsTheWorldsListAndKeepsTheirOwn()
    {
        // The world key holds revision 4 before the player's check runs. After adopting it, the
        // list is only [timber], the file is rewritten, the previous file (the defaults) is kept
        // as *.before-shared-*, and the key string is left exactly as it was.
        string world = SharedCodec.Encode(4, "[timber]\nen = Timber\nitem = Wood\n\n");
        Key = world;

        World.Wait(3.5f);

        Assert.Equal("timber", Assert.Single(Categories.All).Id);
        Assert.Equal("Using the world's shared categories", LastMessage);
        Assert.Equal(4, Categories.SharedRevision);
        Assert.Contains("[timber]", File.ReadAllText(CategoriesFile));
        string kept = Assert.Single(Directory.GetFiles(ConfigFolder, "*.categories.txt.before-shared-*"));
        Assert.Equal(CategoryDefaults.Text, File.ReadAllText(kept).Replace("\r\n", "\n"));
        Assert.Equal(world, Key);
    }

    [Fact]
    public void EditIsPublishedWhenTheHudClosesOrAfterAMinuteOpen()
    {
        // Revision 1 is seeded first. Creating Gamma with the HUD open must not publish within 5
        // s, and closing the HUD publishes revision 2 within 1.5 s. After reopening and creating
        // Delta, nothing is published by 55 s, but revision 3 appears by 61 s while the HUD stays
        // open.
        World.Wait(3.5f);
        W.Press(KeyCode.F7);
        Categories.Create("Gamma", out _);
        World.Wait(5f);
        Assert.Equal(1, Stored().Revision);

        W.Press(KeyCode.F7);
        World.Wait(1.5f);
        Assert.Equal(2, Stored().Revision);
        Assert.Contains("[gamma]", Stored().Body);

        W.Press(KeyCode.F7);
        Categories.Create("Delta", out _);
        World.Wait(55f);
        Assert.Equal(2, Stored().Revision);
        World.Wait(6f);
        Assert.True(CategoryHud.IsOpen);
        Assert.Equal((3, CategoryFile.SerializeBody(Categories.All)), Stored());
        Assert.Contains("[delta]", Stored().Body);
    }

    [Fact]
    public void DamagedKeyIsLeftAlone()
    {
        // The key has a readable revision (5) but a body that does not decode. It must stay
        // untouched, and the defaults (19) stay in use.
        Key = "v1.5.zz";

        World.Wait(6f);

        Assert.Equal("v1.5.zz", Key);
        Assert.Equal(19, Categories.All.Count);
        // Exactly one log line over 6 s: the failure is reported once, not on every check.
        Assert.Single(Log.Split('\n'), line => line.Contains("shared categories could not be read"));
    }

    [Fact]
    public void CodecRoundTripsAndDecideChoosesSeedAdoptOrNothing()
    {
        // Checks that a non-ASCII character survives a round trip, that an empty body decodes, and
        // that "v1.3.00" gives revision 3 with an empty body. It also checks that the two short
        // bodies and a 2,000,000-character body are refused.
        const string text = "[baúl]\nen = Chest\n";
        Assert.True(SharedCodec.TryDecode(SharedCodec.Encode(7, text), out int revision, out string body));
        Assert.Equal((7, text), (revision, body));
        Assert.True(SharedCodec.TryDecode(SharedCodec.Encode(2, ""), out revision, out body));
        Assert.Equal((2, ""), (revision, body));
        Assert.True(SharedCodec.TryDecode("v1.3.00", out revision, out body));
        Assert.Equal((3, ""), (revision, body));
        Assert.False(SharedCodec.TryDecode("v1.1.abc", out _, out _));
        Assert.False(SharedCodec.TryDecode("v1.1.abcd", out _, out _));
        Assert.False(SharedCodec.TryDecode(SharedCodec.Encode(1, new string('a', 2_000_000)), out _, out _));

        // Each of these gives -1: null, empty, missing or empty parts, a non-number or negative
        // revision, a first part other than v1, and an extra part. "v1.5.zz" still gives 5, so the
        // revision is read without decoding the body.
        foreach (string bad in new[] { null, "", "v1.2", "v1.2.", "v1.x.00", "v1.-2.00", "v2.2.00", "v1.2.00.00" })
        {
            Assert.Equal(-1, SharedCodec.RevisionOf(bad));
        }
        Assert.Equal(5, SharedCodec.RevisionOf("v1.5.zz"));

        string mine = SharedCodec.Encode(3, "a"), older = SharedCodec.Encode(2, "b"), newer = SharedCodec.Encode(4, "c");
        // Decide by case, with the first two arguments the world's key and the player's own: no
        // key and nothing of the player's gives Seed. No key with the player's own and true gives
        // None with 1 and Seed with 11. A v2 key, or a key equal to the player's, gives None. An
        // older key gives None with true and 1, and Adopt with true and 11 or with false. A newer
        // key gives Adopt even with true and 1.
        Assert.Equal(SyncAction.Seed, SharedCodec.Decide(null, null, false, 0));
        Assert.Equal(SyncAction.None, SharedCodec.Decide(null, mine, true, 1));
        Assert.Equal(SyncAction.Seed, SharedCodec.Decide(null, mine, true, 11));
        Assert.Equal(SyncAction.None, SharedCodec.Decide("v2.9.00", mine, false, 0));
        Assert.Equal(SyncAction.None, SharedCodec.Decide(mine, mine, false, 0));
        Assert.Equal(SyncAction.None, SharedCodec.Decide(older, mine, true, 1));
        Assert.Equal(SyncAction.Adopt, SharedCodec.Decide(older, mine, true, 11));
        Assert.Equal(SyncAction.Adopt, SharedCodec.Decide(older, mine, false, 0));
        Assert.Equal(SyncAction.Adopt, SharedCodec.Decide(newer, mine, true, 1));
    }
}
