/*
 * Does the host's part: loads the mod as MelonLoader does, then reads one command a line, as a
 * player pressing the menu or changing Fusion's settings, and runs one frame after each.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using BoneLib.BoneMenu;
using LabFusion.Preferences.Server;
using LabFusion.Utilities;
using MelonLoader;
using MelonLoader.Utils;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            // Set before the mod is created, since the mod reads its presets file from this folder
            // while it initializes.
            MelonEnvironment.UserDataDirectory = Path.Combine(Directory.GetCurrentDirectory(), "UserData");
            Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);

            // The assembly is found by the name ServerPresets, and its MelonInfo attribute names
            // the mod type to create.
            MelonInfoAttribute info = Assembly.Load("ServerPresets").GetCustomAttribute<MelonInfoAttribute>();
            MelonMod mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            // Both steps run in this order before the first command, as the tests also do.
            mod.OnInitializeMelon();
            mod.OnLateInitializeMelon();
            Console.WriteLine("Type a command (menu, open, back, press, type, toggle, fusion, wait, quit).");

            string line;
            // The loop ends when input runs out, where ReadLine gives null, or on a line that
            // trims to quit.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                Run(line.Trim(), mod);
                mod.OnUpdate();
            }
        }

        private static void Run(string line, MelonMod mod)
        {
            // Splits at the first space: "open My Presets" gives the command open and the rest My
            // Presets.
            int space = line.IndexOf(' ');
            string command = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            // Read once, so every command works on the page shown before it.
            Page page = Menu.CurrentPage;

            if (command == "menu")
            {
                Console.WriteLine("== " + page.Name);
                foreach (Element e in page.Elements)
                    Console.WriteLine("  " + Describe(e) + (e.Tooltip.Length > 0 ? "  (" + e.Tooltip + ")" : ""));
            }
            else if (command == "open" && Find(page, rest) is PageLinkElement link) Menu.OpenPage(link.Page);
            else if (command == "back" && page.Parent != null) Menu.OpenPage(page.Parent);
            else if (command == "press" && Find(page, rest) is FunctionElement f) f.Callback();
            else if (command == "toggle" && Find(page, rest) is BoolElement b)
            {
                // Flips the value first, so the callback gets the new state.
                b.Value = !b.Value;
                b.Callback(b.Value);
            }
            else if (command == "type" && rest.Contains('=')
                     && Find(page, rest.Substring(0, rest.IndexOf('=')).Trim()) is StringElement s)
            {
                // Only the first = splits: "type Server Name = a=b" sets Server Name to a=b.
                s.Value = rest.Substring(rest.IndexOf('=') + 1).Trim();
                s.Callback(s.Value);
            }
            else if (line.StartsWith("fusion name ") || line == "fusion name")
                SavedServerSettings.ServerName.Value = line.Substring("fusion name".Length).Trim();
            else if (line.StartsWith("fusion description ") || line == "fusion description")
                SavedServerSettings.ServerDescription.Value = line.Substring("fusion description".Length).Trim();
            else if (line == "fusion host") MultiplayerHooking.StartServer();
            else if (command == "wait" && double.TryParse(rest, out double seconds))
            {
                // Keeps calling OnUpdate about every 50 ms until the time passes, so time-based
                // work in the mod gets frames; wait 1 gives roughly 20.
                Stopwatch clock = Stopwatch.StartNew();
                while (clock.Elapsed.TotalSeconds < seconds)
                {
                    Thread.Sleep(50);
                    mod.OnUpdate();
                }
            }
            else Console.WriteLine("no such command or name here: " + line);
        }

        /// <summary>
        /// Gives the first element whose name matches exactly, case included; null makes the type
        /// test in Run fail, so the line ends in the no-such-command message.
        /// </summary>
        private static Element Find(Page page, string name)
        {
            foreach (Element e in page.Elements)
                if (e.ElementName == name) return e;
            return null;
        }

        /// <summary>
        /// Tested in this order; every other element, FunctionElement included, prints as a button.
        /// </summary>
        private static string Describe(Element e)
        {
            if (e is PageLinkElement) return "[page] " + e.ElementName;
            if (e is StringElement s) return "[text] " + e.ElementName + " = \"" + s.Value + "\"";
            if (e is BoolElement b) return "[toggle] " + e.ElementName + " = " + (b.Value ? "on" : "off");
            return "[button] " + e.ElementName;
        }
    }
}
