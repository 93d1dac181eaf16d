/*
 * Two Unity components connect the mod to the running game. RuntimeHost, each frame, calls the
 * assist toggle key check and keeps the translated text in step with the game's language. It
 * subscribes to the game's language-change event once that loader exists, and it retries the first
 * load once a second until a language code is available. ToggleNotice listens for assist toggles
 * and draws a short banner showing the new state, which then fades out.
 */
using System;
using System.IO;
using PerfectRandom.Sulfur.Core;
using Branedor.Sulfur.DeadeyeInstinct.Game;
using UnityEngine;

namespace Branedor.Sulfur.DeadeyeInstinct.Runtime
{
    internal sealed class RuntimeHost : MonoBehaviour
    {
        private string pluginDirectory;
        private AsyncAssetLoading subscribedTo;
        private float nextLanguageAttempt;
        private bool languageReady;

        /// <summary>
        /// Must receive the plugin folder before the first language load; with a null folder, no
        /// lang file is searched for.
        /// </summary>
        public void Initialize(string directory)
        {
            pluginDirectory = directory;
        }

        private void Update()
        {
            AssistSwitch.PollToggleKey();
            EnsureLanguage();
        }

        private void OnDestroy()
        {
            Unsubscribe();
        }

        private void EnsureLanguage()
        {
            // Retried every frame until the loader instance is non-null; a lookup that throws
            // leaves it unsubscribed for the next try.
            if (subscribedTo == null)
            {
                try
                {
                    AsyncAssetLoading live = StaticInstance<AsyncAssetLoading>.Instance;
                    if (live != null)
                    {
                        live.onLanguageChange += OnLanguageChange;
                        subscribedTo = live;
                    }
                }
                catch (Exception)
                {
                    subscribedTo = null;
                }
            }

            // Unscaled time keeps the once-a-second retry running while the game's time scale is
            // zero.
            if (languageReady || Time.unscaledTime < nextLanguageAttempt) return;
            nextLanguageAttempt = Time.unscaledTime + 1f;
            languageReady = ReloadLanguage();
        }

        private void OnLanguageChange()
        {
            ReloadLanguage();
        }

        private bool ReloadLanguage()
        {
            bool reloaded = LangText.Reload(pluginDirectory);
            // No reload means the code was unknown or unchanged. That counts as ready only if a
            // language has been loaded before, so EnsureLanguage keeps retrying while the game
            // reports no code.
            if (!reloaded) return LangText.GameCode != null;

            if (LangText.LoadedCount > 0 && LangText.LoadedFrom != null)
                DeadeyeInstinctPlugin.Log.LogInfo("Runtime text: " + LangText.GameCode + " - " + LangText.LoadedCount + " strings from " + LangText.LoadedFrom);
            else
                DeadeyeInstinctPlugin.Log.LogWarning("Runtime text: " + LangText.GameCode + " - " + LangText.LoadedCount + " strings; " +
                    (LangText.LastLoadNote ?? "requested language not found") + ". English is used where missing.");
            return true;
        }

        private void Unsubscribe()
        {
            if (subscribedTo == null) return;
            try
            {
                subscribedTo.onLanguageChange -= OnLanguageChange;
            }
            catch (Exception)
            {
            }
            subscribedTo = null;
        }

        public static string DirectoryOf(string pluginLocation)
        {
            try
            {
                return Path.GetDirectoryName(pluginLocation);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    internal sealed class ToggleNotice : MonoBehaviour
    {
        private const float VisibleSeconds = 1.6f;
        private const float FadeSeconds = 0.4f;

        private float hideAt;
        private string text;
        private bool on;
        private GUIStyle style;

        private void Awake()
        {
            // Starts disabled so that Update and OnGUI run only while a notice is showing.
            enabled = false;
            AssistSwitch.Toggled += Show;
        }

        private void OnDestroy()
        {
            AssistSwitch.Toggled -= Show;
        }

        private void Show(bool nowOn)
        {
            on = nowOn;
            text = nowOn ? LangText.Get("notice.assist_on", "Aim assist ON") : LangText.Get("notice.assist_off", "Aim assist OFF");
            hideAt = Time.unscaledTime + VisibleSeconds;
            enabled = true;
        }

        private void Update()
        {
            if (Time.unscaledTime >= hideAt) enabled = false;
        }

        private void OnGUI()
        {
            if (string.IsNullOrEmpty(text)) return;

            if (style == null)
            {
                // Built lazily inside OnGUI because GUI.skin can only be read during a GUI call.
                style = new GUIStyle(GUI.skin.label);
                style.alignment = TextAnchor.MiddleCenter;
                style.fontStyle = FontStyle.Bold;
            }

            // Alpha stays at 1 until the last 0.4 seconds: 1.4 seconds after Show, 0.2 seconds
            // remain and fade is 0.5.
            float fade = Mathf.Clamp01((hideAt - Time.unscaledTime) / FadeSeconds);
            // Scales with screen height but never drops below 14: a 1080-pixel screen gives 28,
            // while a 480-pixel one gives 12.48, rounded to 12 and raised to 14.
            style.fontSize = Mathf.Max(14, Mathf.RoundToInt(Screen.height * 0.026f));
            Vector2 size = style.CalcSize(new GUIContent(text));
            float width = size.x + 32f;
            float height = size.y + 14f;
            Rect rect = new Rect((Screen.width - width) * 0.5f, Screen.height * 0.18f, width, height);

            Color previous = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.55f * fade);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = on ? new Color(0.48f, 0.88f, 0.48f, fade) : new Color(1f, 0.55f, 0.45f, fade);
            GUI.Label(rect, text, style);
            // Restoring the colour keeps the tint from leaking into other OnGUI drawing.
            GUI.color = previous;
        }
    }
}
