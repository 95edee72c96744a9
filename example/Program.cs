/*
 * The start: does the host's part for the mod. It starts the stand-in game, loads the mod through
 * the loader, and runs one command a line from standard input at 60 frames a second (see README).
 */
using System;
using System.Globalization;
using System.Linq;
using BoneLib.BoneMenu;
using StandIn;
using UnityEngine;

public static class Host
{
    public static void Start()
    {
        World.Start();
        World.Loader = new MelonLoader.Loader(typeof(QuavaFen.PosesTestMod).Assembly);
        World.Frame();
    }

    /// <summary>Runs one command; false once the mod is unloaded by quit.</summary>
    public static bool Run(string line)
    {
        var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return true;
        float F(int i) => float.Parse(words[i], CultureInfo.InvariantCulture);
        switch (words[0])
        {
            case "menu": Menu(line.Trim()[4..].Split('>').Select(s => s.Trim()).ToArray()); break;
            case "aim": World.Aim(new Vector3(F(1), F(2), F(3))); break;
            case "trigger":
                World.RightHand.IndexButton = true; World.Frames(.05f);
                World.RightHand.IndexButton = false; break;
            case "x": World.LeftController.AButtonDown = true; break;
            case "y": World.LeftController.BButtonDown = true; break;
            case "wait": World.Frames(F(1)); return true;
            case "walk": World.Walk(F(1), F(2)); break;
            case "grab": World.Grab(); break;
            case "drop": World.Drop(); break;
            case "die": World.Die(); break;
            case "respawn": World.Respawn(); break;
            case "level": World.LoadLevel(); break;
            case "lobby": Fusion.StartLobby(); break;
            case "leave-lobby": Fusion.LeaveLobby(); break;
            case "peer": Fusion.AddPeer(words[1], F(2), F(3), words.Length > 4 ? words[4] : null); break;
            case "account": Fusion.SetAccount(words[1]); break;
            case "look": foreach (var text in World.Look()) Log.Line("[look] " + text); return true;
            case "quit": World.Loader.Unload(); World.Loader = null; Log.Line("[game] quit"); return false;
            default: Log.Line("[host] unknown command: " + words[0]); return true;
        }
        World.Frame();
        return true;
    }

    /// <summary>Opens the menu, opens each page named, presses the last entry, closes the menu.</summary>
    private static void Menu(string[] path)
    {
        World.MenuPanel.gameObject.SetActive(true);
        BoneLib.BoneMenu.Menu.OpenPage(Page.Root);
        foreach (var name in path)
        {
            var element = BoneLib.BoneMenu.Menu.CurrentPage.Elements.FirstOrDefault(e => e.ElementName == name);
            if (element is PageLinkElement link) BoneLib.BoneMenu.Menu.OpenPage(link.Page);
            else if (element is FunctionElement function) function.Press();
            else { Log.Line("[host] no menu entry: " + name); break; }
        }
        World.MenuPanel.gameObject.SetActive(false);
    }

    public static void Main()
    {
        Start();
        string line;
        while ((line = Console.ReadLine()) != null && Run(line)) { }
    }
}
