using System.Collections.Generic;
using System.Linq;
using Physical;
using Pirateers;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Game.Tests
{
    public class VoyageTests : System.IDisposable
    {
        readonly List<string> lines = new();

        public void Dispose() => Debug.Logged -= lines.Add;

        static InputAction Action(string name) => Start.Gameplay.Action(name);
        static void Hold(string action, float seconds)
        {
            Action(action).Press();
            PlayerLoop.Run(seconds);
            Action(action).Release();
            PlayerLoop.Step(Time.fixedDeltaTime);
        }
        static void Set(string action, float x, float y, float seconds)
        {
            Action(action).Set(new Vector2(x, y));
            PlayerLoop.Run(seconds);
            Action(action).Set(Vector2.zero);
        }

        void Play()
        {
            Debug.Logged += lines.Add;
            Start.Gameplay.Start();
            PlayerLoop.Run(3);
        }

        [Fact]
        public void TheNassauDockOffersTheStarterInstrumentsAndEachWorksAsItsCodeSays()
        {
            Play();
            Set("Move", 0, 1, .45f);
            Set("Look", 900, 0, .02f);
            Set("Move", 0, 1, 3.35f);
            PlayerLoop.Run(.3f);
            Set("Look", 900, -376, .02f);
            PlayerLoop.Run(.2f);
            Camera view = Start.Gameplay.LocalPlayer.transform.GetComponentInChildren<Camera>();
            GameObject hud = Start.Gameplay.LocalPlayer.transform.Find("Navigation HUD").gameObject;
            foreach (string tool in new[] { "Spyglass", "Map", "Compass" })
            {
                Hold("PirateersLeftHand", .1f);
                PlayerLoop.Run(.3f);
                Assert.Equal(tool + "(Clone)", Start.Gameplay.LocalPlayer.GetComponent<Interaction.InteractionController>().ItemInHand(1).name);
                Hold("PirateersLeftHand", .1f);
                PlayerLoop.Run(.3f);
                Assert.Equal(tool == "Spyglass" ? 22 : 60, view.fieldOfView);
                Assert.Equal(tool == "Map", hud.transform.Find("Route chart(Clone)").gameObject.activeSelf);
                Hold("PirateersDrop", .1f);
                PlayerLoop.Run(.5f);
                Set("Move", 1, 0, .2f);
                PlayerLoop.Run(.2f);
            }
            Assert.Contains("[screen] DELIVERY · Read the ship chart", lines);
            Assert.Contains("[screen] TREASURE ISLAND · 270 m\n335° · Starboard 155°", lines);
        }
    }
}
