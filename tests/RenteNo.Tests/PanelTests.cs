/*
 * Drives the F9 calibration panel and the LeftShift+F9 admin panel through simulated key presses
 * and clicks, reading back the recorded GUI text lines. Helpers reset input focus, create a tamed
 * test Bjorn through the admin panel, poll in real time for map updates, and snapshot then restore
 * the server and personal preset libraries around tests that change them. The remaining tests call
 * the preset library directly: factory preset validation, server catalogue refusals, exchange
 * folder rules, the preset limit, atomic file replacement and language-neutral server notices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace RenteNo.Tests;

/// <summary>Jobs 38-45: the F9 and LeftShift+F9 panels, presets, map markers and languages, driven as a player does.</summary>
[Collection("World")]
public class PanelTests
{
    private readonly World world;
    /// <summary>
    /// For(this) binds the shared world fixture to this test instance before any test runs.
    /// </summary>
    public PanelTests(World world) => this.world = world.For(this);

    /// <summary>
    /// These are the GUI lines EngineLoop recorded, in a "Kind: text" form such as "Button:
    /// Discard" or "Toggle[#3]".
    /// </summary>
    private IReadOnlyList<string> Drawn => EngineLoop.Drawn;
    /// <summary>
    /// The match is on a substring, so it finds a caption whatever kind of control draws it.
    /// </summary>
    private bool Shows(string text) => Drawn.Any(line => line.Contains(text));

    /// <summary>The place ("#N") of the captionless checkbox drawn just before the line holding the text.</summary>
    private string CheckboxBefore(string text)
    {
        List<string> lines = Drawn.ToList();
        // The first line containing the text is found and the line just before it is read, taking
        // the "#N" place out of its Toggle[...] prefix. If the text is missing, FindIndex gives -1
        // and the index -2 throws.
        return System.Text.RegularExpressions.Regex.Match(lines[lines.FindIndex(line => line.Contains(text)) - 1], @"Toggle\[(#\d+)\]").Groups[1].Value;
    }
    /// <summary>
    /// A tenth of a second of frames lets the focused field take the typed text before the next
    /// step.
    /// </summary>
    private void Type(string text) { EngineLoop.Type(text); world.Run(0.1); }

    /// <summary>Starts alone, with the game's inventory and menu closed, no text field focused, once the last panel has handed input back.</summary>
    private void Start()
    {
        world.Clear();
        // At most four Escapes close any inventory or menu left open by an earlier test; the bound
        // keeps a stuck menu from looping forever.
        for (int i = 0; i < 4 && (InventoryGui.IsVisible() || global::Menu.IsVisible()); i++) world.Press(KeyCode.Escape);
        // Clearing keyboard focus stops a leftover text field from swallowing the F9 key press.
        GUIUtility.keyboardControl = 0;
        world.Run(0.3);
    }

    /// <summary>Escape until the panel is gone (discarding unsaved changes), then waits for input to come back.</summary>
    private void Close()
    {
        for (int i = 0; i < 4 && Shows("Window:"); i++)
        {
            // An unsaved-changes box does not close on Escape, so its Discard button is clicked
            // instead.
            if (Shows("Box: Unsaved changes")) world.Click("Discard");
            else world.Press(KeyCode.Escape);
        }
        GUIUtility.keyboardControl = 0;
        world.Run(0.3);
    }

    /// <summary>Runs frames until the condition holds, for up to a few seconds of wall clock (map updates follow real time).</summary>
    private bool Until(Func<bool> condition, double seconds = 5)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Map pins update on wall-clock time, so each step runs 0.02 s of frames and also sleeps
        // 20 ms for up to the given seconds.
        while (!condition() && clock.Elapsed.TotalSeconds < seconds) { world.Run(0.02); System.Threading.Thread.Sleep(20); }
        // The condition is read once more so the caller sees its final state even when time ran
        // out.
        return condition();
    }

    /// <summary>Creates a tamed test Bjorn through the admin panel and closes the panel again.</summary>
    private Character TestBjorn()
    {
        world.Press(KeyCode.LeftShift, KeyCode.F9);
        // Bjorn is only selected when the working origin does not already show it, because
        // clicking it again is not needed.
        if (!Shows("Working origin: Automatic placement · Bjorn /")) world.Click("$enemy_bjorn [Bjorn] · mount");
        // The host answers one admin request per half second of wall clock.
        System.Threading.Thread.Sleep(600);
        world.Click("Create a tamed test animal");
        // Creation goes through the host, so the animal only appears after a later frame; the wait
        // fails the test after five seconds.
        Assert.True(Until(() => Character.GetAllCharacters().Any(c => c.name.StartsWith("Bjorn") && c.IsTamed())));
        Close();
        // Single fails the test if more than one tamed Bjorn exists at this point.
        return Character.GetAllCharacters().Single(c => c.name.StartsWith("Bjorn") && c.IsTamed());
    }

    /// <summary>Keeps the server catalogue and the personal library as they were, whatever the test does to them.</summary>
    private static Action KeepLibraries()
    {
        // Both libraries are serialised now, before the test runs, so the restore action below
        // writes back exactly this state.
        string server = PresetJson.ToJson(PresetLibrary.Server, false), personal = PresetJson.ToJson(PresetLibrary.Personal, false);
        return () =>
        {
            // Both the file on disk and the in-memory object are restored, so later tests find the
            // library unchanged in either place.
            PresetLibrary.Write(PresetLibrary.ServerFile, server);
            PresetLibrary.Server = PresetJson.FromJson<PresetCatalog>(server);
            PresetLibrary.Write(PresetLibrary.PersonalFile, personal);
            PresetLibrary.Personal = PresetJson.FromJson<PersonalPresets>(personal);
        };
    }

    [Fact]
    public void Job38_F9OpensTheCalibrationPanelWithAnEmptyServerLibraryOnAFreshWorld()
    {
        Start();
        world.Press(KeyCode.F9);
        Assert.Contains("Window: RenteNo 0.1.66 · Presets and calibration", Drawn);
        world.Click("Server");
        // Selecting the Server tab shows its name in brackets in the toolbar.
        Assert.True(Shows("Toolbar: [Server] | My presets | Favorites"));
        // On a fresh world no entry is tagged " · Server", meaning the server catalogue is empty.
        Assert.DoesNotContain(Drawn, line => line.EndsWith(" · Server"));
        Assert.True(Shows("Button: Apply to this animal") && Shows("TextField[model.pos.x]: 0") && Shows("Button: Theme: Wood") && Shows("Toolbar: [Saddle] | Rider | Panniers"));
        // Blocked must be set while the panel is open.
        Assert.True(MountPanel.Blocked);
        world.Click("Variant and lineage ▸");
        Assert.True(Shows("Label: Select a Bjorn to inspect its lineage."));
        world.Press(KeyCode.Escape);
        // One Escape closes the panel without opening the game menu; after 0.3 s of frames Blocked
        // is cleared and input is handed back.
        Assert.DoesNotContain(Drawn, line => line.StartsWith("Window:"));
        world.Run(0.3);
        Assert.False(global::Menu.IsVisible());
        Assert.False(MountPanel.Blocked);
    }

    [Fact]
    public void Job39_ApplyToThisAnimalMovesItsSaddleThroughTheHostGrant()
    {
        Start();
        Character bjorn = TestBjorn();
        ZNetView view = bjorn.GetComponent<ZNetView>();
        // Only a saddled animal has a placed model, so the saddle is added first.
        view.InvokeRPC("AddSaddle");
        world.Run(0.2);
        Transform model = bjorn.GetComponent<MountPlacement>().Model;
        // The model's local x is kept to prove later that the applied value actually moved it.
        float before = model.localPosition.x;
        world.Press(KeyCode.F9);
        world.Click("$enemy_bjorn · 0 ★");
        // The position field is focused by its control name, model.pos.x, before typing.
        world.Click("model.pos.x");
        Type("0.25");
        world.Click("Apply to this animal");
        // A second of frames lets the request travel to the host and the grant come back.
        world.Run(1);
        Assert.True(Shows("This animal's placement synchronized."));
        // The applied placement is read from the animal's ZDO, where the host records it, with
        // style "classic".
        ActivePlacementRecord active = PlacementAuthority.Read(view.GetZDO());
        Assert.Equal(0.25f, active.placement.position[0]);
        Assert.Equal("classic", active.style);
        Assert.NotEqual(before, model.localPosition.x);
        Close();
    }

    [Fact]
    public void Job39_AChangedBjornPlacementSettingReachesTheSaddledAnimal()
    {
        Start();
        Character bjorn = TestBjorn();
        bjorn.GetComponent<ZNetView>().InvokeRPC("AddSaddle");
        world.Run(0.5);
        MountPlacement placement = bjorn.GetComponent<MountPlacement>();
        // The setting is shifted 0.3 along x, and the test first checks that the animal is not
        // already there.
        Vector3 setting = Plugin.ModelPosition.Value, moved = setting + new Vector3(0.3f, 0f, 0f);
        bool enabled = Plugin.PlacementEnabled.Value;
        Assert.NotEqual(moved, placement.Effective.Position);
        try
        {
            // Placement is switched on, in case the configuration had it off, so the changed
            // position can take effect.
            Plugin.PlacementEnabled.Value = true;
            Plugin.ModelPosition.Value = moved;
            world.Run(1);
            // Within one second of frames, the config change alone must reach the saddled animal's
            // effective placement.
            Assert.Equal(moved, placement.Effective.Position);
        }
        finally
        {
            // Both settings are put back in finally, so later tests see the original configuration
            // even if an assertion failed.
            Plugin.ModelPosition.Value = setting;
            Plugin.PlacementEnabled.Value = enabled;
            world.Run(0.5);
        }
    }

    [Fact]
    public void Job40_PersonalPresetsAreSavedFavouredAndDeletedAndAnAdminPublishesAServerDefault()
    {
        Start();
        Action restore = KeepLibraries();
        try
        {
            world.Press(KeyCode.F9);
            // Saving creates the personal library file and one record named "My preset".
            world.Click("Save my personal model");
            Assert.True(File.Exists(PresetLibrary.PersonalFile));
            PresetRecord mine = Assert.Single(PresetLibrary.Personal.presets, r => r.name == "My preset");
            world.Click("My presets");
            Assert.True(Shows("Button: Classic · My preset · Personal"));
            // A favourite is stored as "personal:" followed by the record id.
            world.Click("☆");
            Assert.Contains("personal:" + mine.id, PresetLibrary.Personal.favorites);
            // Deleting needs the Confirm step; the rewrite of the personal file leaves a .bak copy
            // beside it.
            world.Click("×");
            world.Click("Confirm");
            Assert.DoesNotContain(PresetLibrary.Personal.presets, r => r.id == mine.id);
            Assert.NotEmpty(Directory.GetFiles(Path.GetDirectoryName(PresetLibrary.PersonalFile), "*.bak"));

            world.Click("Server administration");
            // Publishing copies the personal preset into the server catalogue. Setting it as
            // default stores its id in bjornDefault, which Default("Bjorn") then returns.
            world.Click("Publish to server catalogue");
            PresetRecord published = Assert.Single(PresetLibrary.Server.presets, r => r.name == "My preset");
            world.Click("Set as the server default setting");
            Assert.Equal(published.id, PresetLibrary.Server.bjornDefault);
            Assert.Equal(published.id, PresetLibrary.Default("Bjorn").id);
            Assert.NotEmpty(Directory.GetFiles(Path.GetDirectoryName(PresetLibrary.ServerFile), "*.bak"));
            Close();
        }
        finally { restore(); }
    }

    [Fact]
    public void Job41_APresetAndAPackAreExportedInspectedAndImported()
    {
        Start();
        Action restore = KeepLibraries();
        try
        {
            world.Press(KeyCode.F9);
            world.Click("Save my personal model");
            world.Click("Share");
            world.Click("Export this preset as JSON");
            // The single-preset export is the only JSON file in the exchange folder whose name
            // does not start with "pack-".
            string exported = Directory.GetFiles(PresetLibrary.Exchange, "*.json").Single(f => !Path.GetFileName(f).StartsWith("pack-"));
            world.Click("Export all my presets of this species");
            string pack = Directory.GetFiles(PresetLibrary.Exchange, "pack-*.json").Single();
            // The import file field has no caption, so it is clicked by its empty label before
            // typing the pack's file name.
            world.Click("");
            Type(Path.GetFileName(pack));
            world.Click("Inspect before import");
            // The pack holds one preset whose name clashes with the existing "My preset", so the
            // import adds it and renames it.
            Assert.True(Shows("Additions: 1; replacements: 0; conflicting names renamed: 1"));
            world.Click("Confirm personal import without activation");
            Assert.Contains(PresetLibrary.Personal.presets, r => r.name == "My preset (import 1)");
            // Importing the single exported preset clashes again, and its number goes up to
            // "(import 2)".
            world.Click(Path.GetFileName(exported));
            world.Click("Inspect the individual preset before import");
            world.Click("Confirm");
            Assert.Contains(PresetLibrary.Personal.presets, r => r.name == "My preset (import 2)");
            Close();
        }
        finally
        {
            restore();
            // The exchange folder is deleted after the libraries are restored, so later exports
            // find it empty.
            if (Directory.Exists(PresetLibrary.Exchange)) Directory.Delete(PresetLibrary.Exchange, true);
        }
    }

    [Fact]
    public void Job42_LeftShiftF9OpensTheAdminPanelThatCreatesATamedTestAnimal()
    {
        Start();
        world.Press(KeyCode.LeftShift, KeyCode.F9);
        Assert.Contains("Window: Administration · creatures and mount placement", Drawn);
        Assert.True(Shows("Button: $enemy_bjorn [Bjorn] · mount"));
        Close();
        Character bjorn = TestBjorn();
        Assert.True(bjorn.IsTamed());
        // The created animal carries the test marker and appears within 10 units of the player.
        Assert.True(MountAdministration.TestMarker(bjorn));
        Assert.True(Vector3.Distance(bjorn.transform.position, world.Player.transform.position) < 10);
    }

    [Fact]
    public void Job43_ATamedAdultMountIsPinnedOnTheMapWithItsNameOnHover()
    {
        Start();
        TestBjorn();
        // Tamed-mount pins use the Icon3 type and show up only after a map update, hence the wait.
        Assert.True(Until(() => Minimap.instance.GetPins().Any(p => p.m_type == Minimap.PinType.Icon3)));
        Minimap.PinData pin = Assert.Single(Minimap.instance.GetPins(), p => p.m_type == Minimap.PinType.Icon3);
        // The pin uses the animal's display name, "Bear", not the prefab name.
        Assert.Equal("Bear", pin.m_name);
        Assert.NotNull(pin.m_icon);
        // The large map is opened so the pin has a UI element to hover; the finally block returns
        // it to the small map.
        Minimap.instance.SetMapMode(Minimap.MapMode.Large);
        try
        {
            world.Run(0.1);
            Vector3[] corners = new Vector3[4];
            pin.m_uiElement.GetWorldCorners(corners);
            // GetWorldCorners gives the corners in order from bottom-left, so averaging corner 0
            // with corner 2 puts the mouse at the pin's centre.
            Input.SetMousePosition((corners[0] + corners[2]) / 2);
            world.Run(0.1);
            // Hovering the pin draws a box holding its name.
            Assert.Contains("Box: Bear", Drawn);
        }
        finally { Minimap.instance.SetMapMode(Minimap.MapMode.Small); }
    }

    [Fact]
    public void Job44_MapPreferencesHideASpeciesAnAnimalOrEveryMarker()
    {
        Start();
        Action restore = KeepLibraries();
        try
        {
            TestBjorn();
            Assert.True(Until(() => Minimap.instance.GetPins().Any(p => p.m_type == Minimap.PinType.Icon3)));
            world.Press(KeyCode.F9);
            world.Click("Map and favorites");
            Assert.True(Shows("Label: Map · Tamed creatures"));
            // With favourites-only on and nothing favoured, the bear's pin disappears.
            world.Click("Show only my favorites on the map");
            Assert.True(PresetLibrary.Personal.animalMap.favoritesOnly);
            Assert.DoesNotContain(Minimap.instance.GetPins(), p => p.m_type == Minimap.PinType.Icon3);
            world.Click("Bear (1)");
            // Starring the bear brings its pin back under favourites-only, with its name prefixed
            // by "★ ".
            world.Click("☆");
            Assert.Contains(Minimap.instance.GetPins(), p => p.m_name == "★ Bear");
            // Favourites-only is turned off again, so the following hide checks do not depend on
            // that filter.
            world.Click("Show only my favorites on the map");
            // The species and the animal are hidden by the bare checkboxes drawn before their names.
            foreach (string name in new[] { "Button: Bear (1)", "Label: Bear · 0 ★" })
            {
                // Each checkbox (first the species, then the single animal) hides the pin, and a
                // second click shows it again.
                world.Click(CheckboxBefore(name));
                Assert.DoesNotContain(Minimap.instance.GetPins(), p => p.m_type == Minimap.PinType.Icon3);
                world.Click(CheckboxBefore(name));
                Assert.Contains(Minimap.instance.GetPins(), p => p.m_name == "★ Bear");
            }
            // The global switch sets animalMap.enabled to false and removes every creature marker.
            world.Click("Show my creature markers");
            Assert.False(PresetLibrary.Personal.animalMap.enabled);
            Assert.DoesNotContain(Minimap.instance.GetPins(), p => p.m_type == Minimap.PinType.Icon3);
            Close();
        }
        finally { restore(); MountMarkers.Refresh(); }
    }

    [Fact]
    public void Job45_ThePanelFollowsTheGameLanguage()
    {
        Start();
        try
        {
            // Changing the game language is enough for the next panel draw to use French texts.
            Localization.instance.SetupLanguage("French");
            world.Press(KeyCode.F9);
            Assert.Contains("Window: RenteNo 0.1.66 · Presets et calibration", Drawn);
            Assert.True(Shows("Button: Appliquer à cet animal"));
            Close();
        }
        finally { Localization.instance.SetupLanguage("English"); }
        world.Press(KeyCode.F9);
        Assert.Contains("Window: RenteNo 0.1.66 · Presets and calibration", Drawn);
        Close();
    }

    [Fact]
    public void FactoryPresetsMustHoldOneValidBjornPresetPerStyle()
    {
        string json;
        // The factory set is read from the embedded resource, the same one the plugin ships.
        using (var reader = new StreamReader(typeof(Plugin).Assembly.GetManifestResourceStream("Ellavex.Factory.Bjorn.json")))
            json = reader.ReadToEnd();
        FactoryPresetSet set = FactoryPresets.Parse(json);
        // The set must hold exactly one preset per style, in the order StyleIds.Makeshift lists
        // them.
        Assert.Equal(StyleIds.Makeshift, set.presets.Select(p => p.style));
        PresetRecord source = set.presets[0];
        // Seeding a style from a factory record gives it a name with species and style and an id
        // different from the factory one.
        PresetRecord seeded = PresetLibrary.SeedStyle(source, "Bjorn", "nordic");
        Assert.Equal("Calibration initiale — Bjorn / nordic", seeded.name);
        Assert.NotEqual(FactoryPresets.Get("Bjorn", "nordic").id, seeded.id);
        // Get returns null for a species with no factory set.
        Assert.Null(FactoryPresets.Get("Lox", "classic"));
        // Each edit starts from a fresh parse of the original JSON, so the edits below do not add
        // up.
        string Edited(Action<FactoryPresetSet> edit) { FactoryPresetSet copy = PresetJson.FromJson<FactoryPresetSet>(json); edit(copy); return PresetJson.ToJson(copy, false); }
        // Removing a preset, repeating a style, using another species, or a zero scale format each
        // make Parse throw.
        Assert.Throws<InvalidDataException>(() => FactoryPresets.Parse(Edited(c => c.presets.RemoveAt(3))));
        Assert.Throws<InvalidDataException>(() => FactoryPresets.Parse(Edited(c => c.presets[3].style = c.presets[2].style)));
        Assert.Throws<InvalidDataException>(() => FactoryPresets.Parse(Edited(c => c.presets[3].species = "Lox")));
        Assert.Throws<InvalidDataException>(() => FactoryPresets.Parse(Edited(c => c.presets[3].scaleFormat = 0)));
    }

    [Fact]
    public void TheServerCatalogueRefusesToDeleteADefaultOrTakeAnInvalidPreset()
    {
        Start();
        Action restore = KeepLibraries();
        try
        {
            var answers = new List<string>();
            // A fresh world's catalogue is empty: an admin first publishes a style default.
            PresetLibrary.Change("upsertDefault", FactoryPresets.Get("Bjorn", "nordic"), "", "Bjorn");
            PresetRecord nordic = PresetLibrary.Default("Bjorn", "nordic");
            int revision = PresetLibrary.Server.revision;
            // Deleting the current default is refused with code "default".
            PresetLibrary.Change("delete", null, nordic.id, "Bjorn", (ok, code) => answers.Add(ok + " " + code));
            PresetRecord stale = nordic.Copy();
            stale.id = Guid.NewGuid().ToString();
            stale.scaleFormat = 0;
            // A copy with a new id and a zero scale format is refused as "invalid", as is a rename
            // sent without a record.
            PresetLibrary.Change("upsert", stale, stale.id, "Bjorn", (ok, code) => answers.Add(ok + " " + code));
            PresetLibrary.Change("rename", null, nordic.id, "Bjorn", (ok, code) => answers.Add(ok + " " + code));
            Assert.Equal(new[] { "False default", "False invalid", "False invalid" }, answers);
            // The unchanged revision shows that none of the refused requests changed the
            // catalogue.
            Assert.Equal(revision, PresetLibrary.Server.revision);
            Assert.Equal(nordic.id, PresetLibrary.Default("Bjorn", "nordic").id);
        }
        finally { restore(); }
    }

    [Fact]
    public void PresetFilesStayInTheExchangeFolderHonourTheLimitAndAreReplacedAtomically()
    {
        Start();
        Action restore = KeepLibraries();
        try
        {
            // Only plain .json names directly inside the exchange folder are accepted: a parent
            // path, another extension, and a subfolder are all refused.
            Assert.Throws<InvalidDataException>(() => PresetLibrary.Import("../personal.json"));
            Assert.Throws<InvalidDataException>(() => PresetLibrary.Import("preset.txt"));
            Assert.Throws<InvalidDataException>(() => PresetLibrary.InspectPack("sub/pack.json"));
            PresetRecord mine = FactoryPresets.Get("Bjorn", "nordic");
            mine.name = "Mine";
            PresetLibrary.Save(mine, false);
            int before = PresetLibrary.Personal.presets.Count;
            var full = new PresetPack();
            // 128 new presets on top of the one just saved would pass the limit of 128, so the
            // whole pack is refused.
            for (int i = 0; i < 128; i++) { PresetRecord r = mine.Copy(); r.id = Guid.NewGuid().ToString(); r.name = "Pack " + i; full.presets.Add(r); }
            var refused = Assert.Throws<InvalidOperationException>(() => PresetLibrary.ImportPack(full));
            Assert.Equal("Preset limit 128; nothing imported", refused.Message);
            // The count is unchanged, so a refused pack imports nothing at all.
            Assert.Equal(before, PresetLibrary.Personal.presets.Count);

            string folder = Path.Combine(world.Root, "atomic");
            string file = Path.Combine(folder, "catalogue.json");
            PresetLibrary.Write(file, "{\"revision\":1}");
            // The second write keeps the first content as a catalogue.json.*.bak file, and no .tmp
            // file is left behind.
            PresetLibrary.Write(file, "{\"revision\":2}");
            Assert.Equal("{\"revision\":2}", File.ReadAllText(file));
            Assert.Equal("{\"revision\":1}", File.ReadAllText(Assert.Single(Directory.GetFiles(folder, "catalogue.json.*.bak"))));
            Assert.Empty(Directory.GetFiles(folder, "*.tmp"));
        }
        finally { restore(); }
    }

    [Fact]
    public void AServerNoticeReadsInEachPlayersLanguage()
    {
        // Wire packs the French and English templates and the argument into one string beginning
        // with the notice prefix.
        string notice = Texts.Wire("Placement refusé : {0}.", "Placement refused: {0}.", "Bjorn");
        Assert.StartsWith(LocalizedNotice.Prefix, notice);
        Assert.Equal("Placement refusé : Bjorn.", LocalizedNotice.Resolve(notice, Texts.Catalog, "French"));
        Assert.Equal("Placement refused: Bjorn.", LocalizedNotice.Resolve(notice, Texts.Catalog, "English"));
        // A language with neither template, here German, falls back to the English text.
        Assert.Equal("Placement refused: Bjorn.", LocalizedNotice.Resolve(notice, Texts.Catalog, "German"));
        // Text without the prefix passes through unchanged, and so does a prefixed payload that
        // cannot be read.
        Assert.Equal("Plain text", LocalizedNotice.Resolve("Plain text", Texts.Catalog, "French"));
        Assert.Equal(LocalizedNotice.Prefix + "{broken", LocalizedNotice.Resolve(LocalizedNotice.Prefix + "{broken", Texts.Catalog, "French"));
    }
}
