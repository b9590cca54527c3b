// Stand-in for the Unity player: boots the game, runs its frames at 60 a second and hands it a player's input.
// The console program in stubs/Player and the tests both drive the game through this class.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public sealed class PlayerHost : IDisposable
    {
        /// Boots a new world: a desktop 1280×720, or with phone a 1080×1920 portrait phone with touch.
        /// PlayerPrefs live in prefsFile (by default in the user's local data folder, under the game's name).
        public PlayerHost(Assembly game, bool phone = false, string prefsFile = null)
        {
            Engine.Reset();
            Time.Reset();
            GUI.Reset();
            AudioSource.played.Clear();
            AudioListener.volume = 1f;
            AudioListener.pause = false;
            Screen.width = phone ? 1080 : 1280;
            Screen.height = phone ? 1920 : 720;
            Application.isMobilePlatform = phone;
            Keyboard.current = new Keyboard();
            Mouse.current = phone ? null : new Mouse();
            Touchscreen.current = phone ? new Touchscreen() : null;
            PlayerPrefs.Open(prefsFile ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), game.GetName().Name, "PlayerPrefs.json"));

            foreach (var type in game.GetTypes())
                foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    if (m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute))) m.Invoke(null, null);
        }

        /// What OnGUI drew in the last frame, in order.
        public IReadOnlyList<GuiCall> Drawn => GUI.drawn;
        /// The clips played since the last ScreenText().
        public IReadOnlyList<string> Sounds => AudioSource.played;

        public void Frame() => Engine.Frame();

        public void Wait(int frames)
        {
            for (var i = 0; i < frames; i++) Engine.Frame();
        }

        /// Presses the key in the next frame and releases it after: a d w s p space escape left right up down.
        public void Key(string name)
        {
            var key = Keyboard.current[name] ?? throw new ArgumentException("no such key: " + name);
            key.Press();
            Frame();
            key.Release();
        }

        /// Clicks the middle of the button drawn in the last frame whose text is this.
        public void Click(string text)
        {
            var button = Drawn.LastOrDefault(c => c.Kind == "button" && c.Text == text)
                ?? throw new ArgumentException("no button drawn with the text: " + text);
            ClickAt(button.Rect.center.x, button.Rect.center.y);
        }

        /// Clicks (or taps) the pixel x, y counted from the top-left.
        public void ClickAt(float x, float y)
        {
            Point(new Vector2(x, Screen.height - y), true);
            Frame();
            Point(new Vector2(x, Screen.height - y), false);
        }

        /// Presses in the middle of the screen, drags a tenth of its height that way and releases, over three frames.
        public void Swipe(string direction)
        {
            var d = direction switch
            {
                "up" => new Vector2(0f, 1f), "down" => new Vector2(0f, -1f), "left" => new Vector2(-1f, 0f), "right" => new Vector2(1f, 0f),
                _ => throw new ArgumentException("no such direction: " + direction),
            };
            var from = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            Point(from, true);
            Frame();
            Point(from + d * (Screen.height * 0.1f), true);
            Frame();
            Point(from + d * (Screen.height * 0.1f), false);
            Frame();
        }

        /// The window loses or gets the focus.
        public void Focus(bool on) => Engine.Broadcast("OnApplicationFocus", on);

        /// The page's Yandex SDK pauses or resumes the game, as YandexBridge.jslib passes it on.
        public void Sdk(bool pause) => GameObject.Find("YandexBridge")?.SendMessage(pause ? "OnSdkPause" : "OnSdkResume");

        static void Point(Vector2 at, bool down)
        {
            var button = Touchscreen.current != null ? Touchscreen.current.primaryTouch.press : Mouse.current.leftButton;
            var position = Touchscreen.current != null ? Touchscreen.current.primaryTouch.position : Mouse.current.position;
            position.value = at;
            if (down) button.Press(); else button.Release();
        }

        /// The labels, boxes with text and buttons of the last frame, then the sounds played since the last look.
        public string ScreenText()
        {
            var sb = new StringBuilder();
            GuiCall last = null;
            foreach (var c in Drawn)
            {
                // A label drawn again at once with its text and size is the same label over its shadow.
                var shadow = last != null && last.Kind == "label" && last.Text == c.Text
                    && Mathf.Abs(last.Rect.width - c.Rect.width) < 0.01f && Mathf.Abs(last.Rect.height - c.Rect.height) < 0.01f;
                if (c.Kind == "label" && !shadow) sb.AppendLine("  " + c.Text.Replace("\n", " / "));
                else if (c.Kind == "box" && c.Text != "") sb.AppendLine("  [" + c.Text + "]");
                else if (c.Kind == "button")
                    sb.AppendLine($"  button \"{c.Text}\" at {c.Rect.x:0},{c.Rect.y:0} {c.Rect.width:0}x{c.Rect.height:0}");
                last = shadow ? null : c;
            }
            if (Sounds.Count > 0)
            {
                var heard = AudioListener.volume >= 0.5f && !AudioListener.pause
                    && Engine.objects.Any(go => go.activeInHierarchy && go.GetComponent<AudioListener>() is AudioListener l && l.enabled);
                sb.AppendLine("  sounds: " + string.Join(", ", Sounds) + (heard ? "" : " (muted)"));
            }
            AudioSource.played.Clear();
            return sb.ToString();
        }

        /// Runs one typed command of the player; returns what it prints.
        public string Run(string line)
        {
            var w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || w[0].StartsWith("#")) return "";
            switch (w[0])
            {
                case "wait": Wait(int.Parse(w[1])); break;
                case "key": Key(w[1]); break;
                case "click" when w.Length == 3 && float.TryParse(w[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                    && float.TryParse(w[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var y): ClickAt(x, y); break;
                case "click": Click(line.Trim().Substring(5).Trim()); break;
                case "swipe": Swipe(w[1]); break;
                case "focus": Focus(w[1] == "on"); break;
                case "sdk": Sdk(w[1] == "pause"); break;
                case "screen": return ScreenText();
                default: throw new ArgumentException("unknown command: " + w[0]);
            }
            return "";
        }

        /// Shuts the world down: OnDestroy for every live behaviour.
        public void Dispose() => Engine.Shutdown();
    }
}
