using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Pritanor;
using UnityEngine;
using Xunit;

namespace Valeguard.Tests
{
    // Plays the booted game as the player does: clicks on drawn texts or points, keys, and frames in real time.
    public sealed class GameDriver : IDisposable
    {
        public readonly ValeguardGame Game;

        public GameDriver()
        {
            // A fresh prefs folder keeps saved settings from one run out of the next.
            Environment.SetEnvironmentVariable("UNITY_PREFS_DIR", Directory.CreateTempSubdirectory("valeguard-prefs").FullName);
            ValeguardGame game = null;
            // Boot creates the game through the callback. The local captures it for Game.
            PlayerLoop.Boot(typeof(ValeguardGame).Assembly, () => game = new GameObject("Valeguard").AddComponent<ValeguardGame>());
            Game = game;
            Frames(3);
        }

        public void Dispose() => PlayerLoop.Shutdown();

        public void Frames(int count)
        {
            // This is a fixed 60 Hz step. The 1 ms sleep gives other threads time between frames.
            for (int i = 0; i < count; i++) { PlayerLoop.Frame(1f / 60); Thread.Sleep(1); }
        }

        public void Until(Func<bool> done, string what, double seconds = 30)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                // On timeout, the failure lists every text on screen.
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out waiting for " + what + "; the screen shows: " + string.Join(" | ", Texts));
                Frames(1);
            }
        }

        public string[] Texts => GUI.LastFrameTexts.Select(t => t.Text.Trim()).ToArray();
        public bool Shows(string text) => Texts.Contains(text);
        public bool ShowsPart(string part) => Texts.Any(t => t.Contains(part));

        public Vector2 Where(string text)
        {
            // If a text is drawn more than once, the last one drawn is used.
            GUI.DrawnText match = GUI.LastFrameTexts.LastOrDefault(t => t.Text.Trim() == text);
            // No match yields the default entry, whose Text is null.
            Assert.True(match.Text != null, "no text " + text + " on the screen: " + string.Join(" | ", Texts));
            return match.Rect.center;
        }

        // A gesture, then frames until the game has seen all of it and drawn once more.
        void Settle() { Frames(1); while (!Input.Idle) Frames(1); Frames(2); }

        public void Click(string text, int button = 0, KeyCode modifier = KeyCode.None) { Vector2 p = Where(text); Click(p.x, p.y, button, modifier); }
        public void Click(float x, float y, int button = 0, KeyCode modifier = KeyCode.None) { Input.QueueClick(x, y, button, modifier); Settle(); }
        public void Drag(float x, float y, float toX, float toY) { Input.QueueDrag(x, y, toX, toY); Settle(); }
        public void Mouse(float x, float y) { Input.QueueMouseMove(x, y); Settle(); }
        public void Scroll(float x, float y, float notches) { Input.QueueScroll(x, y, notches); Settle(); }
        public void Key(KeyCode key) { Input.QueueKey(key); Settle(); }
        public void Type(string text) { Input.QueueText(text); Settle(); }

        // Where a world point is drawn, in the player's screen pixels (y down).
        public static Vector2 OnScreen(Vector3 world) { Vector3 s = Camera.main.WorldToScreenPoint(world); return new Vector2(s.x, Screen.height - s.y); }

        // The host's PLAYTEST WORKSHOP: five clicks on the crest within two seconds.
        public void OpenWorkshop() { for (int i = 0; i < 5; i++) Click(31, 27); }

        // Hosts a council of one from the lobby and opens it.
        public void HostSolo(string name = "Solo")
        {
            Click("Commander name");
            Type(name);
            Click("HOST WAR COUNCIL");
            // The host's Relay allocation takes real time.
            Until(() => Shows("OPEN THE WAR COUNCIL →"), "the Relay allocation");
            Click("OPEN THE WAR COUNCIL →");
            Until(() => Game.Online.Started && Shows("READY UP →"), "the council");
        }
    }
}
