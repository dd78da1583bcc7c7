/*
 * Each test joins the mod as the host does: a fresh user data folder, then OnInitializeMelon and
 * OnLateInitializeMelon, then presses on the menu that the mod built and Fusion's stand-in. The mod
 * keeps static state, so all tests sit in this one class and run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using BoneLib.BoneMenu;
using LabFusion.Network;
using LabFusion.Preferences;
using LabFusion.Preferences.Server;
using LabFusion.Utilities;
using MelonLoader.Utils;
using ServerPresets;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so the constructor resets the shared static state
    /// before it and Dispose deletes that test's folder after it.
    /// </summary>
    public class ModTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
        private readonly StringWriter _out = new StringWriter();
        private Mod _mod;

        public ModTests()
        {
            // The mod reads and writes its file in this folder, so each test starts on its own
            // fresh folder.
            MelonEnvironment.UserDataDirectory = _dir;
            // New pref objects, not just new values, since some tests set ServerName itself to
            // null.
            SavedServerSettings.ServerName = new FusionPref<string> { Value = "" };
            SavedServerSettings.ServerDescription = new FusionPref<string> { Value = "" };
            NetworkInfo.IsHost = false;
            Console.SetOut(_out);
        }

        public void Dispose() { Directory.Delete(_dir, true); }

        private string FilePath => Path.Combine(_dir, "ServerPresets.json");

        /// <summary>
        /// Reads the file again on each use, so the asserts check what the mod wrote to disk.
        /// </summary>
        private SaveFile Saved => JsonSerializer.Deserialize<SaveFile>(File.ReadAllText(FilePath));

        // Starts the mod on the given file content and returns its main page. Without a file the mod
        // would keep the presets of the test before, as it loads only once in the game.
        private Page Start(string json)
        {
            File.WriteAllText(FilePath, json);
            _mod = new Mod();
            _mod.OnInitializeMelon();
            _mod.OnLateInitializeMelon();
            return Open(Page.Root, "Server Presets");
        }

        private Page PresetPage(Page main, string name) { return Open(Open(main, "My Presets"), name); }

        private static Page Open(Page page, string name)
        {
            // Page.Root is static and each Start adds another Server Presets link to it, so Last
            // picks the page of this test's mod.
            return page.Elements.OfType<PageLinkElement>().Last(l => l.ElementName == name).Page;
        }

        private static T Get<T>(Page page, string name) where T : Element
        {
            // Single fails the test when the name is missing or appears twice.
            return page.Elements.OfType<T>().Single(e => e.ElementName == name);
        }

        private static void Press(Page page, string name) { Get<FunctionElement>(page, name).Callback(); }

        /// <summary>
        /// Sets the value, then calls back with it, as the host does for a typed text.
        /// </summary>
        private static void Type(Page page, string name, string text)
        {
            StringElement s = Get<StringElement>(page, name);
            s.Value = text;
            s.Callback(text);
        }

        private static void Toggle(Page page, string name)
        {
            BoolElement b = Get<BoolElement>(page, name);
            b.Value = !b.Value;
            b.Callback(b.Value);
        }

        /// <summary>
        /// Two presets, A and B, and no preset chosen for hosting.
        /// </summary>
        private const string Two =
            "{\"Presets\":[{\"Name\":\"A\",\"ServerName\":\"Name A\",\"Description\":\"Desc A\"}," +
            "{\"Name\":\"B\",\"ServerName\":\"Name B\",\"Description\":\"Desc B\"}],\"UseWhenHosting\":\"\"}";

        /// <summary>
        /// A file of null and one whose Presets is null both load as zero presets, and the list
        /// page holds only its placeholder.
        /// </summary>
        [Theory]
        [InlineData("null")]
        [InlineData("{\"Presets\":null}")]
        public void LoadWithoutPresetsStartsEmpty(string json)
        {
            Page main = Start(json);
            Assert.Contains("Server Presets 1.0.0 ready, 0 presets", _out.ToString());
            Assert.Equal(new[] { "No presets yet" }, Open(main, "My Presets").Elements.Select(e => e.ElementName));
        }

        [Fact]
        public void LoadRepairsEntries()
        {
            // The null entry is dropped, the blank name becomes Preset and the null texts become
            // "", so two entries load as one preset.
            Page main = Start("{\"Presets\":[null,{\"Name\":\" \",\"ServerName\":null,\"Description\":null}]}");
            Assert.Contains("ready, 1 presets", _out.ToString());
            Page p = PresetPage(main, "Preset");
            Assert.Equal("", Get<StringElement>(p, "Server Name").Value);
            Assert.Equal("", Get<StringElement>(p, "Description").Value);
            // An empty server name shows as none in the full text.
            Press(p, "Show Full Text");
            Assert.Contains("Server name: none", _out.ToString());
        }

        [Fact]
        public void LoadCopiesAnUnreadableFileAside()
        {
            // The unreadable text is kept unchanged in a .broken copy, and the mod goes on with no
            // presets.
            Start("{bad");
            Assert.Equal("{bad", File.ReadAllText(FilePath + ".broken"));
            Assert.Contains("ready, 0 presets", _out.ToString());
        }

        [Fact]
        public void MenuShowsTheMainPageAndOnePagePerPreset()
        {
            Page main = Start(Two);
            // Skip(1) passes over the Now label at the top, which the next test checks.
            Assert.Equal(new[] { "New Preset Name", "Save Current As Preset", "Make Empty Preset", "My Presets", "How Does This Work" },
                main.Elements.Skip(1).Select(e => e.ElementName));
            Assert.Equal(new[] { "A", "B" }, Open(main, "My Presets").Elements.Select(e => e.ElementName));
        }

        [Fact]
        public void NowLabelShowsTheServerName()
        {
            // The label drops the tags, "<b>Best</b> lobby" becoming Now: Best lobby, while
            // pressing it shows the raw text.
            SavedServerSettings.ServerName.Value = "<b>Best</b> lobby";
            Page main = Start("{}");
            _mod.OnUpdate();
            FunctionElement now = (FunctionElement)main.Elements[0];
            Assert.Equal("Now: Best lobby", now.ElementName);
            Press(main, now.ElementName);
            Assert.Contains("Server name: <b>Best</b> lobby", _out.ToString());

            SavedServerSettings.ServerName.Value = "";
            // Each change is followed by a wait of over a second before OnUpdate, so the label can
            // take the new value.
            Thread.Sleep(1100);
            _mod.OnUpdate();
            Assert.Equal("Now: no server name", now.ElementName);

            // A null pref stands for settings not loaded: the label reads not ready and pressing
            // it only warns.
            SavedServerSettings.ServerName = null;
            Thread.Sleep(1100);
            _mod.OnUpdate();
            Assert.Equal("Now: not ready", now.ElementName);
            Press(main, now.ElementName);
            Assert.Contains("[Warning] Server Presets: The multiplayer settings are not ready yet.", _out.ToString());
        }

        [Fact]
        public void SaveCurrentStoresFusionsTextsUnderTheTypedName()
        {
            SavedServerSettings.ServerName.Value = "Lobby";
            SavedServerSettings.ServerDescription.Value = "Come in";
            Page main = Start("{}");
            // The typed name is trimmed to Night; the second save finds Night taken and gets Night
            // 2, and the menu ends on the page of the newest preset.
            Type(main, "New Preset Name", " Night ");
            Press(main, "Save Current As Preset");
            Press(main, "Save Current As Preset");
            Assert.Equal(new[] { "Night", "Night 2" }, Saved.Presets.Select(p => p.Name));
            Assert.Equal("Lobby", Saved.Presets[0].ServerName);
            Assert.Equal("Come in", Saved.Presets[0].Description);
            Assert.Equal("Night 2", Menu.CurrentPage.Name);
        }

        [Fact]
        public void DefaultNamesAreNumberedAndUniqueRegardlessOfCase()
        {
            // The empty name falls back to a numbered default; preset 2 counts as taken whatever
            // its case, so the new name ends as Preset 2 2.
            Page main = Start("{\"Presets\":[{\"Name\":\"preset 2\"}]}");
            Type(main, "New Preset Name", "");
            Press(main, "Make Empty Preset");
            Assert.Equal(new[] { "preset 2", "Preset 2 2" }, Saved.Presets.Select(p => p.Name));
            Assert.Equal("", Saved.Presets[1].ServerName);
        }

        [Fact]
        public void ApplyNowSetsFusionsTexts()
        {
            Page a = PresetPage(Start(Two), "A");
            // The message depends on NetworkInfo.IsHost: it names the next server when not hosting
            // and the lobby when hosting.
            Press(a, "Apply Now");
            Assert.Equal("Name A", SavedServerSettings.ServerName.Value);
            Assert.Equal("Desc A", SavedServerSettings.ServerDescription.Value);
            Assert.Contains("\"A\" is on. Your next server uses it.", _out.ToString());
            NetworkInfo.IsHost = true;
            Press(a, "Apply Now");
            Assert.Contains("\"A\" is on. Your lobby is updated.", _out.ToString());
        }

        [Fact]
        public void ApplyNowChangesNothingWhenSettingsAreNotLoaded()
        {
            Page a = PresetPage(Start(Two), "A");
            // With the name pref null the preset is not applied, and the description also stays
            // "", so no half of it lands.
            SavedServerSettings.ServerName = null;
            Press(a, "Apply Now");
            Assert.Equal("", SavedServerSettings.ServerDescription.Value);
            Assert.Contains("[Error] Server Presets: Could not change the server name.", _out.ToString());
        }

        [Fact]
        public void EditedFieldsAreSaved()
        {
            Page a = PresetPage(Start(Two), "A");
            // Each typed field is written to the file at once, without a save press.
            Type(a, "Server Name", "New name");
            Type(a, "Description", "New desc");
            Assert.Equal("New name", Saved.Presets[0].ServerName);
            Assert.Equal("New desc", Saved.Presets[0].Description);
        }

        [Fact]
        public void CopyFromCurrentServerTakesFusionsTexts()
        {
            Page a = PresetPage(Start(Two), "A");
            SavedServerSettings.ServerName.Value = "Live";
            // Both texts are copied, so the description becomes the "" that Fusion holds, and the
            // result is saved.
            Press(a, "Copy From Current Server");
            Assert.Equal("Live", Get<StringElement>(a, "Server Name").Value);
            Assert.Equal("", Get<StringElement>(a, "Description").Value);
            Assert.Equal("Live", Saved.Presets[0].ServerName);
        }

        [Fact]
        public void UseWhenIHostAppliesOnePresetWhenAServerStarts()
        {
            Page main = Start(Two);
            Page a = PresetPage(main, "A"), b = PresetPage(main, "B");
            // Choosing B turns A off, as one preset at most is used; the choice is saved by name
            // and applied when the server-started event fires.
            Toggle(a, "Use When I Host");
            Toggle(b, "Use When I Host");
            Assert.False(Get<BoolElement>(a, "Use When I Host").Value);
            Assert.Equal("B", Saved.UseWhenHosting);
            MultiplayerHooking.StartServer();
            Assert.Equal("Name B", SavedServerSettings.ServerName.Value);
        }

        [Fact]
        public void StartingAServerWithNoPresetChosenChangesNothing()
        {
            Start(Two);
            // With no preset chosen, starting a server leaves Fusion's name as it was.
            MultiplayerHooking.StartServer();
            Assert.Equal("", SavedServerSettings.ServerName.Value);
        }

        [Fact]
        public void ShowFullTextAndTheGuideOpenDialogs()
        {
            Page main = Start(Two);
            Press(PresetPage(main, "B"), "Show Full Text");
            // The dialog title is the preset name, with the two texts separated by a blank line.
            Assert.Contains("[Dialog] B\nServer name: Name B\n\nDescription: Desc B", _out.ToString());
            Press(main, "How Does This Work");
            Assert.Contains("[Dialog] Server Presets\nSave server names", _out.ToString());
        }

        [Fact]
        public void RenameKeepsTheHostingChoiceAndStaysUnique()
        {
            // Renaming to b clashes with B when case is ignored, so the preset becomes b 2, and
            // the hosting choice and the open page follow the new name.
            Page main = Start(Two.Replace("\"UseWhenHosting\":\"\"", "\"UseWhenHosting\":\"A\""));
            Page a = PresetPage(main, "A");
            Type(a, "Rename Preset", "");
            Type(a, "Rename Preset", "b");
            Assert.Equal(new[] { "b 2", "B" }, Saved.Presets.Select(p => p.Name));
            Assert.Equal("b 2", Saved.UseWhenHosting);
            Assert.Equal("b 2", Menu.CurrentPage.Name);
        }

        [Fact]
        public void DeleteNeedsASecondPressAndClearsTheHostingChoice()
        {
            Page main = Start(Two.Replace("\"UseWhenHosting\":\"\"", "\"UseWhenHosting\":\"A\""));
            Page a = PresetPage(main, "A");
            // The first press only arms the delete, turning the button into Press Again To Delete;
            // the second removes A and clears the hosting choice that named it.
            Press(a, "Delete Preset");
            Assert.Equal(2, Saved.Presets.Count);
            Press(a, "Press Again To Delete");
            Assert.Equal(new[] { "B" }, Saved.Presets.Select(p => p.Name));
            Assert.Equal("", Saved.UseWhenHosting);
        }
    }
}
