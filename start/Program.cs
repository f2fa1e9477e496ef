using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Start
{
    /// <summary>
    /// Hosts the gameplay scene and runs the player loop, reading the host's input from standard
    /// input a line at a time until it ends: wait SECONDS, press ACTION, release ACTION,
    /// hold ACTION SECONDS, move X Y SECONDS, look DX DY, join (another player), player N (whose
    /// actions the next lines drive), leave N (that joined player leaves), menu (opens or closes
    /// the pause menu), restart (its button); ACTION may be a control path such as
    /// &lt;Mouse&gt;/leftButton, which drives every action bound to it.
    /// </summary>
    static class Program
    {
        static int Main()
        {
            Gameplay.Start();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || words[0].StartsWith("#")) continue;
                try { Run(words); }
                catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
                {
                    Console.Error.WriteLine($"Cannot read \"{line}\": {e.Message}");
                }
            }
            return 0;
        }

        static float Number(string word) => float.Parse(word, CultureInfo.InvariantCulture);

        static InputAction Action(string name) => Gameplay.Action(name) ?? throw new ArgumentException($"no action named {name}");

        static InputAction[] Actions(string word) => !word.StartsWith("<") ? new[] { Action(word) }
            : InputAction.Bound(word, Gameplay.LocalPlayer) is { Length: > 0 } bound ? bound : throw new ArgumentException($"no action bound to {word}");

        static void Run(string[] words)
        {
            switch (words[0])
            {
                case "wait": PlayerLoop.Run(Number(words[1])); break;
                case "press": foreach (InputAction action in Actions(words[1])) action.Press(); break;
                case "release": foreach (InputAction action in Actions(words[1])) action.Release(); break;
                case "hold":
                    InputAction[] held = Actions(words[1]);
                    foreach (InputAction action in held) action.Press();
                    PlayerLoop.Run(Number(words[2]));
                    foreach (InputAction action in held) action.Release();
                    PlayerLoop.Step(Time.fixedDeltaTime);
                    break;
                case "move":
                    InputAction move = Action("Move");
                    move.Set(new Vector2(Number(words[1]), Number(words[2])));
                    PlayerLoop.Run(Number(words[3]));
                    move.Set(Vector2.zero);
                    break;
                case "look":
                    InputAction look = Action("Look");
                    look.Set(new Vector2(Number(words[1]), Number(words[2])));
                    PlayerLoop.Step(Time.fixedDeltaTime);
                    look.Set(Vector2.zero);
                    break;
                case "join": Gameplay.Join(); break;
                case "player": if (!Gameplay.Choose((int)Number(words[1]))) throw new ArgumentException($"no player {words[1]}"); break;
                case "leave": if (!Gameplay.Leave((int)Number(words[1]))) throw new ArgumentException($"no joined player {words[1]}"); break;
                case "menu": Gameplay.PauseMenu.gameObject.SetActive(!Gameplay.PauseMenu.isActiveAndEnabled); break;
                case "restart":
                    if (!Gameplay.PauseMenu.isActiveAndEnabled) throw new ArgumentException("the pause menu is closed");
                    Gameplay.PauseMenu.Restart();
                    break;
                default: throw new ArgumentException($"unknown command {words[0]}");
            }
        }
    }
}
