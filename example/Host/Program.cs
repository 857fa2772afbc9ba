// The example host: it plays BepInEx's loader and Unity's frame loop and mouse, boots the game
// stand-in and takes a user's commands from standard input, one a line:
//   click TEXT   the first IMGUI button, else Unity UI button, whose label contains TEXT
//   hover X Y    the mouse, window-local
//   wait SECONDS frames go on
//   screen       print what the last OnGUI pass drew
//   quit         (end of input quits too)
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: Host <game folder> [<game servers file>]");
            return 2;
        }

        Start(args[0], args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "game_servers.txt"));

        var commands = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
                commands.Add(line);
            commands.Add("quit");
        }) { IsBackground = true }.Start();

        DateTime waitUntil = DateTime.MinValue;
        while (true)
        {
            string command;
            if (DateTime.UtcNow >= waitUntil && commands.TryTake(out command))
            {
                string[] parts = command.Trim().Split(new[] { ' ' }, 2);
                string rest = parts.Length > 1 ? parts[1].Trim() : string.Empty;
                switch (parts[0])
                {
                    case "quit":
                        return 0;
                    case "click":
                        Click(rest);
                        break;
                    case "hover":
                        string[] xy = rest.Split(' ');
                        Event.current.mousePosition = new Vector2(float.Parse(xy[0], CultureInfo.InvariantCulture), float.Parse(xy[1], CultureInfo.InvariantCulture));
                        break;
                    case "wait":
                        waitUntil = DateTime.UtcNow.AddSeconds(double.Parse(rest, CultureInfo.InvariantCulture));
                        break;
                    case "screen":
                        PrintScreen();
                        break;
                    case "":
                        break;
                    default:
                        Console.WriteLine("unknown command: " + command);
                        break;
                }
            }
            EngineLoop.RunFrame();
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// BepInEx's paths under the game folder, the game's Photon set up, every [BepInPlugin] class of
    /// the plugin assembly added to a kept GameObject as the chainloader does, then the game's boot.
    /// </summary>
    public static void Start(string gameFolder, string gameServersFile)
    {
        Paths.PluginPath = Path.Combine(gameFolder, "BepInEx", "plugins");
        Paths.ConfigPath = Path.Combine(gameFolder, "BepInEx", "config");
        Directory.CreateDirectory(Paths.PluginPath);
        Directory.CreateDirectory(Paths.ConfigPath);
        GameStandIn.GameBoot.Prepare(gameServersFile);

        foreach (Type type in Assembly.Load("PeakPathfinder").GetTypes())
        {
            BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
            if (info == null)
                continue;
            Console.WriteLine("[Info   :   BepInEx] Loading [" + info.Name + " " + info.Version + "]");
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            manager.AddComponent(type);
        }

        GameStandIn.GameBoot.Boot();
    }

    /// <summary>
    /// An enabled IMGUI button of the last pass takes the click on the next frame; else the first
    /// active, interactable UI button whose label holds the text is clicked at once.
    /// </summary>
    public static void Click(string text)
    {
        foreach (DrawnControl control in GUI.LastPass)
        {
            if (control.Kind == "button" && control.Enabled && control.Text.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                GUI.PendingClick = text;
                return;
            }
        }
        foreach (Button button in Resources.FindObjectsOfTypeAll(typeof(Button)))
        {
            foreach (TMPro.TMP_Text label in button.gameObject.GetComponentsInChildren(typeof(TMPro.TMP_Text), false))
            {
                if (button.gameObject.activeInHierarchy && button.interactable && label.text.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    button.onClick.Invoke();
                    return;
                }
            }
        }
        Console.WriteLine("click: no enabled button labelled '" + text + "'");
    }

    public static void PrintScreen()
    {
        foreach (DrawnControl control in GUI.LastPass)
        {
            if (control.Kind == "window")
                Console.WriteLine("== " + control.Text + " ==");
            else if (control.Text.Length > 0)
                Console.WriteLine("  " + control.Kind + (control.Enabled ? "" : " (disabled)") + " " + control.Rect + ": " + control.Text);
        }
        Console.WriteLine("== end of screen ==");
    }
}
