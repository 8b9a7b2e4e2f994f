/*
 * Plays the loader's and the game's part so the mod runs here as it does in the game. The loader's
 * part: find the mod by its MelonInfo attribute, start it, update it about 20 times a second on the
 * real clock, and quit it at the end. The game's part: the Main scene that stubs/ builds, driven
 * by typed commands, one a line from standard input (see the README). Arguments: [save] [rank]
 * [tier] [cash], and --lobby DIR with --host or --guest to share a lobby with another example.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using HellishStacks;
using HellishStacks.Core;
using HellishStacks.Stubs;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.UI.Phone;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

internal static class Program
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static MelonMod _mod;
    private static GameScene _scene;
    private static string _lobby;
    private static bool _host = true;
    private static int _rank;
    private static int _tier = 1;
    private static float _cash = 10000f;

    private static void Main(string[] args)
    {
        List<string> plain = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--lobby" && i + 1 < args.Length) _lobby = args[++i];
            else if (args[i] == "--host") _host = true;
            else if (args[i] == "--guest") _host = false;
            else plain.Add(args[i]);
        }
        string save = plain.Count > 0 ? plain[0] : "SaveGame_1";
        if (plain.Count > 1) _rank = int.Parse(plain[1], CultureInfo.InvariantCulture);
        if (plain.Count > 2) _tier = int.Parse(plain[2], CultureInfo.InvariantCulture);
        if (plain.Count > 3) _cash = float.Parse(plain[3], CultureInfo.InvariantCulture);

        _mod = MelonMod.Load(typeof(HellishStacksMod).Assembly);
        _scene = GameScene.Load(save, _rank, _tier, _cash, _lobby, _host);
        _mod.OnInitializeMelon();
        _scene.Home.Start();

        BlockingCollection<string> lines = new BlockingCollection<string>();
        Thread reader = new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true };
        reader.Start();

        while (!lines.IsCompleted)
        {
            Frame();
            string command;
            if (!lines.TryTake(out command)) continue;
            if (command.Trim().Length == 0) continue;
            Console.WriteLine("> " + command);
            if (!Run(command.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries))) break;
            for (int i = 0; i < 5; i++) Frame();
        }
        _mod.OnApplicationQuit();
    }

    private static void Frame()
    {
        _scene.Frame(_mod, (float)Clock.Elapsed.TotalSeconds);
        Thread.Sleep(50);
    }

    private static bool Run(string[] words)
    {
        string arg = words.Length > 1 ? words[1] : "";
        switch (words[0])
        {
            case "status": Status(); break;
            case "rank":
                _scene.Levels.Rank = (ERank)int.Parse(arg, CultureInfo.InvariantCulture);
                _scene.Levels.Tier = int.Parse(words[2], CultureInfo.InvariantCulture);
                break;
            case "cash": _scene.Money.cashBalance = float.Parse(arg, CultureInfo.InvariantCulture); break;
            case "phone": _scene.Phone.SetIsOpen(arg == "open"); break;
            case "tap":
                if (!_scene.TapIcon(string.Join(" ", words.Skip(1)))) Console.WriteLine("nothing to tap there (is the phone out?)");
                break;
            case "buy":
                if (!GameScene.Click(PageButton())) Console.WriteLine("the buy button is not there or cannot be clicked");
                break;
            case "esc": _scene.PressExit(); break;
            case "time": _scene.PassTime(int.Parse(arg, CultureInfo.InvariantCulture)); break;
            case "uncapped": _scene.Oven.OnUncappedMinPass(); break;
            case "set": Set(arg, words.Length > 2 ? words[2] : ""); break;
            case "wait":
                double until = Clock.Elapsed.TotalSeconds + double.Parse(arg, CultureInfo.InvariantCulture);
                while (Clock.Elapsed.TotalSeconds < until) Frame();
                break;
            case "menu": GameScene.LeaveToMenu(); break;
            case "load":
                _scene = GameScene.Load(arg, _rank, _tier, _cash, _lobby, _host);
                _scene.Home.Start();
                break;
            case "quit": return false;
            default: Console.WriteLine("unknown command: " + words[0]); break;
        }
        return true;
    }

    private static void Set(string name, string value)
    {
        var flag = MelonPreferences.GetEntry<bool>("HellishStacks", name);
        var whole = MelonPreferences.GetEntry<int>("HellishStacks", name);
        var real = MelonPreferences.GetEntry<float>("HellishStacks", name);
        if (flag != null) flag.Value = bool.Parse(value);
        else if (whole != null) whole.Value = int.Parse(value, CultureInfo.InvariantCulture);
        else if (real != null) real.Value = float.Parse(value, CultureInfo.InvariantCulture);
        else Console.WriteLine("no such setting: " + name);
    }

    private static Transform Page()
    {
        return _scene.Apps == null ? null : _scene.Apps.transform.Find("HellishSpeedApp");
    }

    private static Button PageButton()
    {
        Transform page = Page();
        return page == null ? null : page.Find("BuyUpgradeButton").GetComponent<Button>();
    }

    private static string PageText(string path)
    {
        return Page().Find(path).GetComponent<Text>().text;
    }

    private static void Status()
    {
        if (_scene.Levels == null)
        {
            Console.WriteLine("main menu: no game loaded");
            return;
        }
        int level = StackRules.LevelFromRankAndTier((int)_scene.Levels.Rank, _scene.Levels.Tier, LevelManager.TIERS_PER_RANK);
        Console.WriteLine("player: " + _scene.Levels.Rank + " tier " + _scene.Levels.Tier + " (level " + level + ")");
        Console.WriteLine("items: " + string.Join(", ", _scene.Items.Select(item => item.Name + " " + item.StackLimit)));
        Console.WriteLine("stations: mixer cap " + _scene.Mixer.MaxMixQuantity + ", mixer mk2 cap " + _scene.MixerMk2.MaxMixQuantity
            + ", drying rack capacity " + _scene.Rack.ItemCapacity + " (" + (_scene.Rack.ItemsDrying + _scene.Rack.InputSlot.Quantity) + " on it)");
        Console.WriteLine("minutes given: " + string.Join(", ", _scene.Stations.Select(station => station.name + " " + station.MinutesPassed)));
        Console.WriteLine("cash: $" + _scene.Money.cashBalance.ToString("0.##", CultureInfo.InvariantCulture));
        Console.WriteLine("phone " + (_scene.Phone.IsOpen ? "out" : "away") + ", home icons: " + string.Join(", ", _scene.IconLabels()));
        if (Page() == null) return;
        Button buy = PageButton();
        Console.WriteLine("SPEED page (" + (Page().gameObject.activeInHierarchy && Phone.ActiveApp == Page().gameObject ? "open" : "closed") + "): "
            + PageText("Multiplier") + " | " + PageText("Level") + " | " + PageText("Price") + " | " + PageText("Status")
            + " | " + PageText("Cash") + " | [" + PageText("BuyUpgradeButton/Label") + "]" + (buy.interactable ? "" : " (disabled)"));
    }
}
