/*
 * Keeps named presets of a server name and description in a JSON file in the user data folder, and
 * lets the player manage them from a BoneMenu page. Mod loads the file at startup, then builds the
 * menu and hooks server start once the other mods have loaded, and refreshes the "Now" label about
 * once a second. Fusion wraps every read and write of the multiplayer settings, so a failure shows
 * up as null, false or an exception that the caller catches. Ui maps each Preset object to its
 * page and hosting toggle. Every edit changes Mod.Data and then calls Mod.Save, and any change to
 * the list rebuilds the pages. UseWhenHosting stores a preset name rather than a reference, so
 * renames and deletes must update it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using LabFusion.Utilities;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

[assembly: MelonInfo(typeof(ServerPresets.Mod), "Server Presets", ServerPresets.Mod.Version, "Server Presets developers")]

namespace ServerPresets
{
    // One saved combination of a server name and a server description.
    public class Preset
    {
        /// <summary>
        /// Find and UseWhenHosting refer to a preset by this name, and Load replaces a null or
        /// blank one with "Preset".
        /// </summary>
        public string Name { get; set; } = "";
        public string ServerName { get; set; } = "";
        public string Description { get; set; } = "";
    }

    /// <summary>
    /// The whole file content, written and read with the default System.Text.Json options, so JSON
    /// property names must match these property names exactly.
    /// </summary>
    public class SaveFile
    {
        public List<Preset> Presets { get; set; } = new List<Preset>();
        // Name of the preset switched on when a server starts, or "" for none.
        public string UseWhenHosting { get; set; } = "";
    }

    public class Mod : MelonMod
    {
        internal const string Version = "1.0.0";

        /// <summary>
        /// Shared by Mod and Ui. Load can replace the whole object, so code reaches it through
        /// Mod.Data each time instead of keeping its own copy.
        /// </summary>
        internal static SaveFile Data = new SaveFile();
        internal static MelonLogger.Instance Log;

        private static string FilePath =>
            Path.Combine(MelonEnvironment.UserDataDirectory, "ServerPresets.json");

        /// <summary>
        /// The unscaledTime at which the next label refresh is due. It starts at 0, so the first
        /// frame refreshes.
        /// </summary>
        private float _nextRefresh;

        public override void OnInitializeMelon()
        {
            // Set before Load because Load's failure path logs through it.
            Log = LoggerInstance;
            Load();
        }

        public override void OnLateInitializeMelon()
        {
            // Each step has its own try, so a failed menu still leaves the hosting hook
            // registered, and the other way round.
            try { Ui.Build(); }
            catch (Exception e) { Log.Error("menu could not be made: " + e); }

            try
            {
                // Without this registration, Use When I Host never has any effect.
                Fusion.OnServerStarted(OnStartedServer);
            }
            catch (Exception e)
            {
                Log.Warning("cannot tell when a server starts, Use When I Host is off: "
                          + e.Message);
            }

            Log.Msg("Server Presets " + Version + " ready, " + Data.Presets.Count + " presets");
        }

        public override void OnUpdate()
        {
            // Pick up a change to the server name made anywhere else, once a second.
            if (Time.unscaledTime < _nextRefresh) return;
            // unscaledTime ignores the game's time scale, so a paused game still refreshes. For
            // example, a refresh at 3.2 sets the next to 4.2, and frames in between return early.
            _nextRefresh = Time.unscaledTime + 1f;
            // RefreshNow returns at once if the menu was never built, and only rewrites the label
            // when its text changes.
            Ui.RefreshNow();
        }

        private static void OnStartedServer()
        {
            // Find returns null for "", so when no preset is chosen, starting a server changes
            // nothing.
            Preset p = Find(Data.UseWhenHosting);
            if (p == null) return;
            Log.Msg("server started, applying \"" + p.Name + "\"");
            Apply(p);
        }

        // ---------------------------------------------------------------------
        // Actions shared by the menu and the hosting hook
        // ---------------------------------------------------------------------

        internal static Preset Find(string name)
        {
            // The match ignores case and the first match wins: with "Lobby" and "lobby" both
            // saved, "LOBBY" finds whichever comes first in the list.
            if (string.IsNullOrEmpty(name)) return null;
            foreach (Preset p in Data.Presets)
                if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) return p;
            return null;
        }

        // Switches to a preset and tells the player what happened. Returns false when
        // the Fusion settings are not available to change right now.
        internal static bool Apply(Preset p)
        {
            if (p == null) return false;

            // Nulls become "". Set throws when the settings are not loaded, and any failure to
            // reach Fusion also lands in the catch below.
            try { Fusion.Set(p.ServerName ?? "", p.Description ?? ""); }
            catch (Exception e)
            {
                Log.Warning("could not set the server name and description: " + e.Message);
                Ui.Notify("Could not change the server name. The multiplayer settings are not ready.",
                    NotificationType.Error);
                return false;
            }

            // Updates the label at once instead of waiting for the next one-second poll.
            Ui.RefreshNow();
            // IsHosting returns false when Fusion cannot be read, so the message then falls back
            // to the "next server" wording.
            Ui.Notify(Fusion.IsHosting()
                    ? "\"" + p.Name + "\" is on. Your lobby is updated."
                    : "\"" + p.Name + "\" is on. Your next server uses it.",
                NotificationType.Success);
            return true;
        }

        internal static void Save()
        {
            try
            {
                // The whole file is rewritten on every save. A failure is only logged, so the
                // changes stay in memory for the next attempt.
                string json = JsonSerializer.Serialize(Data, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(FilePath, json);
            }
            catch (Exception e) { Log.Warning("presets could not be saved: " + e.Message); }
        }

        private static void Load()
        {
            try
            {
                // With no file, Data stays the default empty SaveFile, and nothing is written
                // until the first Save.
                if (!File.Exists(FilePath)) return;
                // A file holding the JSON literal null deserializes to null, which is replaced by
                // an empty SaveFile.
                Data = JsonSerializer.Deserialize<SaveFile>(File.ReadAllText(FilePath)) ?? new SaveFile();
                if (Data.Presets == null) Data.Presets = new List<Preset>();
                // After this loop every preset and its three strings are non-null, which later
                // code relies on, for example the Length checks in Show Full Text.
                Data.Presets.RemoveAll(p => p == null);
                foreach (Preset p in Data.Presets)
                {
                    if (string.IsNullOrWhiteSpace(p.Name)) p.Name = "Preset";
                    if (p.ServerName == null) p.ServerName = "";
                    if (p.Description == null) p.Description = "";
                }
            }
            catch (Exception e)
            {
                Log.Warning("the presets file could not be read, starting empty: " + e.Message);
                // Copies the unreadable file aside before a later Save overwrites it. The copy
                // overwrites any earlier ".broken" file, and its own errors are ignored.
                try { File.Copy(FilePath, FilePath + ".broken", true); } catch { }
                Data = new SaveFile();
            }
        }
    }

    // ---------------------------------------------------------------------
    // Reads and writes the Fusion server name and description.
    // Every call into Fusion sits in its own method, so a missing member is
    // caught by the caller instead of breaking the menu.
    // ---------------------------------------------------------------------
    internal static class Fusion
    {
        /// <summary>
        /// The result is null when Fusion cannot be read and "" when no name is set. Callers use
        /// null alone to mean "not ready".
        /// </summary>
        internal static string Name()
        {
            try { return NameImpl() ?? ""; }
            catch { return null; }
        }

        internal static string Description()
        {
            try { return DescImpl() ?? ""; }
            catch { return null; }
        }

        internal static bool IsHosting()
        {
            try { return HostImpl(); }
            catch { return false; }
        }

        /// <summary>
        /// NoInlining keeps each Fusion reference in its own method. A missing type or member then
        /// fails when this method is compiled, which happens inside the caller's try, rather than
        /// breaking the caller itself.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string NameImpl()
        {
            return LabFusion.Preferences.Server.SavedServerSettings.ServerName.Value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string DescImpl()
        {
            return LabFusion.Preferences.Server.SavedServerSettings.ServerDescription?.Value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool HostImpl()
        {
            return LabFusion.Network.NetworkInfo.IsHost;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Set(string name, string description)
        {
            LabFusion.Preferences.FusionPref<string> n = LabFusion.Preferences.Server.SavedServerSettings.ServerName;
            LabFusion.Preferences.FusionPref<string> d = LabFusion.Preferences.Server.SavedServerSettings.ServerDescription;
            // Both settings are checked before either is written, so a preset is never half
            // applied.
            if (n == null || d == null) throw new InvalidOperationException("server settings are not loaded yet");
            n.Value = name;
            d.Value = description;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void OnServerStarted(Action a)
        {
            // The wrapper catches errors, so a failing preset never throws back into Fusion's
            // event. Each call adds another handler, and Mod calls it once.
            MultiplayerHooking.OnStartedServer += () =>
            {
                try { a(); }
                catch (Exception e) { Mod.Log.Warning("hosting preset failed: " + e.Message); }
            };
        }
    }

    // ---------------------------------------------------------------------
    // BoneMenu interface. Built once the BoneLib menu exists.
    // ---------------------------------------------------------------------
    internal static class Ui
    {
        /// <summary>
        /// Menu colors as red, green and blue fractions from 0 to 1.
        /// </summary>
        private static readonly Color Blue = new Color(0.45f, 0.80f, 1.00f);
        private static readonly Color Green = new Color(0.45f, 1.00f, 0.55f);
        private static readonly Color Yellow = new Color(1.00f, 0.90f, 0.45f);
        private static readonly Color Grey = new Color(0.70f, 0.70f, 0.70f);
        private static readonly Color Red = new Color(1.00f, 0.45f, 0.45f);

        private static Page _root;
        private static Page _list;
        private static FunctionElement _now;
        private static string _newName = "";
        /// <summary>
        /// The last label text written. RefreshNow compares against it to skip setting ElementName
        /// when nothing changed.
        /// </summary>
        private static string _lastNow;

        /// <summary>
        /// Keys are Preset references, not names, so a renamed preset is still found. RebuildList
        /// clears and refills both maps.
        /// </summary>
        private static readonly Dictionary<Preset, Page> _pages = new Dictionary<Preset, Page>();
        private static readonly Dictionary<Preset, BoolElement> _hostToggles = new Dictionary<Preset, BoolElement>();

        internal static void Build()
        {
            // _list is created before RebuildList, and _now before RefreshNow, so the order of the
            // calls below matters.
            _root = Page.Root.CreatePage("Server Presets", Blue);

            _now = Tip(_root.CreateFunction("Now: ...", Color.white, delegate { ShowCurrent(); }),
                "Your server name right now. Press it to see the full name and description.");

            // The trimmed text is kept after a save, so the next save reuses it, and Unique then
            // adds a number.
            Tip(_root.CreateString("New Preset Name", Yellow, "", delegate (string v) { _newName = (v ?? "").Trim(); }),
                "Type a name for the next preset you save. Leave it empty and it gets a number.");
            Tip(_root.CreateFunction("Save Current As Preset", Green, delegate { SaveCurrent(); }),
                "Saves your current server name and description as a new preset.");
            Tip(_root.CreateFunction("Make Empty Preset", Yellow, delegate { MakeEmpty(); }),
                "Makes a new preset with nothing in it, so you can type its server name and description yourself.");

            _list = _root.CreatePage("My Presets", Yellow);
            Tip(_root.CreateFunction("How Does This Work", Grey, delegate
            {
                Box("Server Presets",
                    "Save server names and descriptions as presets and switch between them with one press.\n\n" +
                    "1. Set your server name and description like you always do, then press Save Current As Preset.\n" +
                    "2. Or press Make Empty Preset and type them in on its page.\n" +
                    "3. Open My Presets, pick one and press Apply Now. If you are hosting, your lobby changes right away.\n" +
                    "4. Turn on Use When I Host on a preset and it is put on every time you start a server.");
            }), "A short guide.");

            RebuildList();
            RefreshNow();
        }

        internal static void RefreshNow()
        {
            if (_now == null) return;

            string s = Fusion.Name();
            // Three cases: null means Fusion is not readable, "" means no name is set, and
            // anything else is shown with its tags stripped.
            string line = s == null ? "Now: not ready"
                        : s.Length == 0 ? "Now: no server name"
                        : "Now: " + Plain(s);
            // Skipping an unchanged label keeps the once-a-second poll from touching the element
            // every time.
            if (line == _lastNow) return;
            _lastNow = line;
            try { _now.ElementName = line; } catch { }
        }

        private static void ShowCurrent()
        {
            string s = Fusion.Name();
            string d = Fusion.Description();
            if (s == null) { Notify("The multiplayer settings are not ready yet.", NotificationType.Warning); return; }
            Box("Your server now",
                "Server name: " + (s.Length == 0 ? "none" : s) +
                "\n\nDescription: " + (string.IsNullOrEmpty(d) ? "none" : d));
        }

        private static void SaveCurrent()
        {
            string s = Fusion.Name();
            string d = Fusion.Description();
            if (s == null) { Notify("The multiplayer settings are not ready yet.", NotificationType.Warning); return; }

            // Default name example: with 3 presets it is "Preset 4", and if that name is taken
            // Unique gives "Preset 4 2".
            Preset p = new Preset
            {
                Name = Unique(_newName.Length > 0 ? _newName : "Preset " + (Mod.Data.Presets.Count + 1), null),
                ServerName = s,
                Description = d ?? ""
            };
            Add(p);
            Notify("Saved \"" + p.Name + "\".", NotificationType.Success);
        }

        private static void MakeEmpty()
        {
            Preset p = new Preset
            {
                Name = Unique(_newName.Length > 0 ? _newName : "Preset " + (Mod.Data.Presets.Count + 1), null)
            };
            Add(p);
            Notify("Made \"" + p.Name + "\". Type its server name and description on its page.", NotificationType.Success);
        }

        private static void Add(Preset p)
        {
            Mod.Data.Presets.Add(p);
            // Saved before the rebuild, so the file is up to date even if building the pages
            // fails.
            Mod.Save();
            RebuildList();
            Page pg;
            // Opens the new preset's page, which exists only if BuildPreset succeeded for it.
            if (_pages.TryGetValue(p, out pg)) Open(pg);
        }

        // A name nobody else has, so presets are not mixed up when two share one.
        private static string Unique(string wanted, Preset self)
        {
            // Example: wanted "Lobby" with "Lobby" and "lobby 2" saved tries "Lobby", then "Lobby
            // 2" (taken, since case is ignored), and returns "Lobby 3".
            string baseName = string.IsNullOrWhiteSpace(wanted) ? "Preset" : wanted.Trim();
            string name = baseName;
            int n = 2;
            while (true)
            {
                Preset p = Mod.Find(name);
                // Passing self lets a rename keep a name that only its own preset matches, such as
                // changing "lobby" to "Lobby".
                if (p == null || p == self) return name;
                name = baseName + " " + n;
                n = n + 1;
            }
        }

        private static void RebuildList()
        {
            // Cleared first so that pages from a deleted preset are never looked up again.
            _pages.Clear();
            _hostToggles.Clear();
            try { _list.RemoveAll(); }
            catch (Exception e) { Mod.Log.Warning("list clear: " + e.Message); }

            if (Mod.Data.Presets.Count == 0)
            {
                Tip(_list.CreateFunction("No presets yet", Grey, delegate { }),
                    "Save one on the main page first.");
                return;
            }
            foreach (Preset p in Mod.Data.Presets)
            {
                // One preset that fails to build is logged and skipped, and the rest are still
                // shown.
                try { BuildPreset(p); }
                catch (Exception e) { Mod.Log.Warning("preset \"" + p.Name + "\" page: " + e.Message); }
            }
        }

        private static void BuildPreset(Preset p)
        {
            // Green marks the hosting preset. This check compares names exactly, while Find
            // ignores case.
            Page pg = _list.CreatePage(p.Name, Mod.Data.UseWhenHosting == p.Name ? Green : Blue);
            _pages[p] = pg;

            Tip(pg.CreateFunction("Apply Now", Green, delegate { Mod.Apply(p); }),
                "Puts this server name and description on. If you are hosting, your lobby changes right away.");

            // The two text values. Pressing one opens the keyboard and saves when
            // typing ends.
            StringElement nameEl = null, descEl = null;
            nameEl = Tip(pg.CreateString("Server Name", Color.white, p.ServerName, delegate (string v)
            {
                p.ServerName = v ?? "";
                Mod.Save();
                Notify("Server name saved in " + p.Name + ".", NotificationType.Information);
            }), "The server name this preset puts on. Press the keyboard button to type it.");

            descEl = Tip(pg.CreateString("Description", Color.white, p.Description, delegate (string v)
            {
                p.Description = v ?? "";
                Mod.Save();
                Notify("Description saved in " + p.Name + ".", NotificationType.Information);
            }), "The server description this preset puts on. Press the keyboard button to type it.");

            Tip(pg.CreateFunction("Copy From Current Server", Yellow, delegate
            {
                string s = Fusion.Name();
                string d = Fusion.Description();
                if (s == null) { Notify("The multiplayer settings are not ready yet.", NotificationType.Warning); return; }
                p.ServerName = s;
                p.Description = d ?? "";
                Mod.Save();
                // Pushes the new values into the two text fields so the open page shows them.
                // Errors here are ignored.
                try { nameEl.Value = p.ServerName; descEl.Value = p.Description; } catch { }
                Notify("\"" + p.Name + "\" now has your current server name and description.", NotificationType.Success);
            }), "Replaces this preset with your current server name and description.");

            // Starts switched on only for the preset named in UseWhenHosting.
            BoolElement t = Tip(pg.CreateBool(
                "Use When I Host", Green,
                Mod.Data.UseWhenHosting == p.Name,
                delegate (bool v) { SetHosting(p, v); }), "When you start a server, this preset is put on by itself. Only one preset can do this.");
            _hostToggles[p] = t;

            Tip(pg.CreateFunction("Show Full Text", Grey, delegate
            {
                Box(p.Name,
                    "Server name: " + (p.ServerName.Length == 0 ? "none" : p.ServerName) +
                    "\n\nDescription: " + (p.Description.Length == 0 ? "none" : p.Description));
            }), "Long names and descriptions are cut short in the menu. This shows all of it.");

            Tip(pg.CreateString("Rename Preset", Yellow, p.Name, delegate (string v) { Rename(p, v); }),
                "Changes the name of this preset in your list. It does not change the server name.");

            FunctionElement del = null;
            // Per-page time of the first press, captured by the delete delegate. Starting at -10
            // means the first press only arms it. Example: a press at 100 arms, a press at 103
            // deletes, and a press more than 4 seconds after arming arms again.
            float armed = -10f;
            del = Tip(pg.CreateFunction("Delete Preset", Red, delegate
            {
                if (Time.unscaledTime - armed > 4f)
                {
                    armed = Time.unscaledTime;
                    try { del.ElementName = "Press Again To Delete"; } catch { }
                    return;
                }
                Delete(p);
            }), "Press twice to delete this preset.");
        }

        private static void SetHosting(Preset p, bool on)
        {
            if (on)
            {
                // The name is recorded before the other toggles are cleared. If their callbacks
                // run, the else-if below leaves the setting alone, because it no longer names
                // them.
                Mod.Data.UseWhenHosting = p.Name;
                // Only one preset can be switched on when hosting, so the rest are turned off.
                foreach (KeyValuePair<Preset, BoolElement> kv in _hostToggles)
                    if (kv.Key != p) try { kv.Value.Value = false; } catch { }
                Notify("\"" + p.Name + "\" goes on every time you start a server.", NotificationType.Success);
            }
            else if (Mod.Data.UseWhenHosting == p.Name)
            {
                Mod.Data.UseWhenHosting = "";
                Notify("No preset goes on by itself now.", NotificationType.Information);
            }
            Mod.Save();
        }

        private static void Rename(Preset p, string wanted)
        {
            wanted = (wanted ?? "").Trim();
            // Empty text or the same name does nothing.
            if (wanted.Length == 0 || wanted == p.Name) return;

            // Read before the name changes, because the hosting setting is matched by the old
            // name.
            bool host = Mod.Data.UseWhenHosting == p.Name;
            p.Name = Unique(wanted, p);
            if (host) Mod.Data.UseWhenHosting = p.Name;
            Mod.Save();
            // The list is rebuilt from scratch, so the preset's new page is looked up
            // again afterwards.
            Open(_list);
            // Open(_list) above first moves the menu off the page that this rebuild removes.
            RebuildList();
            Page pg;
            if (_pages.TryGetValue(p, out pg)) Open(pg);
            Notify("Renamed to \"" + p.Name + "\".", NotificationType.Success);
        }

        private static void Delete(Preset p)
        {
            // Removed by reference. The hosting setting is cleared only on an exact name match.
            Mod.Data.Presets.Remove(p);
            if (Mod.Data.UseWhenHosting == p.Name) Mod.Data.UseWhenHosting = "";
            Mod.Save();
            Open(_list);
            RebuildList();
            Notify("Deleted \"" + p.Name + "\".", NotificationType.Information);
        }

        // Rich text tags such as "<b>" and "<color=...>" are taken out when the
        // name is shown.
        private static string Plain(string s)
        {
            // Anything from a "<" to the next ">" is removed, so "Best <3 lobby >here" becomes
            // "Best here".
            return Regex.Replace(s ?? "", "<[^>]*>", "").Trim();
        }

        internal static void Notify(string message, NotificationType type)
        {
            try
            {
                // Errors are swallowed because Notify is also called from catch blocks, where it
                // must not throw.
                Notifier.Send(new Notification
                {
                    Title = "Server Presets",
                    Message = message,
                    ShowTitleOnPopup = true,
                    PopupLength = 2.5f,
                    Type = type
                });
            }
            catch { }
        }

        // ---- Guarded calls into BoneLib. A missing method loses a tip or a dialog,
        // not the menu. ----

        private static T Tip<T>(T element, string text) where T : Element
        {
            // Returns the element so a call can be wrapped in Tip and still be assigned.
            if (element == null) return element;
            try { SetTip(element, text); }
            catch { }
            return element;
        }

        private static void Box(string title, string message)
        {
            // If the dialog cannot open, the text is shown as a notification instead.
            try { OpenBox(title, message); }
            catch { Notify(message, NotificationType.Information); }
        }

        private static void Open(Page page)
        {
            if (page == null) return;
            // The page is opened through OpenImpl so that a BoneLib failure is logged here instead
            // of stopping the rename or delete that called it.
            try { OpenImpl(page); }
            catch (Exception e) { Mod.Log.Warning("open page: " + e.Message); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SetTip(Element element, string text) { element.SetTooltip(text); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void OpenBox(string title, string message) { Menu.DisplayDialog(title, message); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void OpenImpl(Page page) { Menu.OpenPage(page); }
    }
}
