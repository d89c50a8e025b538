/*
 * Adds a persistent controller in player builds that switches between borderless fullscreen and a
 * window on F11 or Alt+Enter. While windowed, it keeps recording the window size so that leaving
 * fullscreen can restore it, clamped to the display's usable area. A 0.35 second cooldown, shared
 * by toggling and size recording, drops repeated presses and skips sizes reported during a switch.
 */
using UnityEngine;

namespace Pritanor
{
    public sealed class ValeguardDisplay : MonoBehaviour
    {
        public static bool IsFullscreen => !Application.isEditor && Screen.fullScreen;

        static ValeguardDisplay instance;
        int windowWidth = 1600;
        int windowHeight = 1000;
        float nextToggle;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetState() { instance = null; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            // Editor and batch-mode runs get no controller, and later calls do nothing once an
            // instance exists.
            if (Application.isEditor || Application.isBatchMode || instance != null) return;
            GameObject host = new GameObject("Valeguard display controls");
            instance = host.AddComponent<ValeguardDisplay>();
            DontDestroyOnLoad(host);
            instance.RememberWindow();
        }

        void Update()
        {
            bool enterPressed = Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter);
            bool altPressed = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            bool shortcut = Input.GetKeyDown(KeyCode.F11) || (enterPressed && altPressed);
            if (shortcut) ToggleFullscreen();
        }

        void LateUpdate()
        {
            // The size is not recorded until the toggle cooldown ends, so a size reported
            // mid-switch cannot overwrite the remembered window.
            if (Time.unscaledTime >= nextToggle) RememberWindow();
        }

        void RememberWindow()
        {
            if (!Screen.fullScreen && Screen.width > 0 && Screen.height > 0)
            {
                windowWidth = Screen.width;
                windowHeight = Screen.height;
            }
        }

        public static void ToggleFullscreen()
        {
            if (Application.isEditor || Application.isBatchMode) return;
            if (instance == null) Install();
            if (instance == null || Time.unscaledTime < instance.nextToggle) return;
            instance.RememberWindow();
            instance.nextToggle = Time.unscaledTime + 0.35f;
            DisplayInfo info = Screen.mainWindowDisplayInfo;
            if (!Screen.fullScreen)
            {
                // Uses the window's display size, falling back to the current resolution when the
                // display reports zero.
                int fullWidth = info.width > 0 ? info.width : Screen.currentResolution.width;
                int fullHeight = info.height > 0 ? info.height : Screen.currentResolution.height;
                Screen.SetResolution(fullWidth, fullHeight, FullScreenMode.FullScreenWindow);
            }
            else
            {
                // The window is kept within the work area less 16 by 48 pixels and at least 320 by
                // 200. A 1920 by 1040 work area allows up to 1904 by 992, so a remembered 1600 by
                // 1000 window reopens at 1600 by 992.
                int availableWidth = Mathf.Max(320, (info.workArea.width > 0 ? info.workArea.width : info.width) - 16);
                int availableHeight = Mathf.Max(200, (info.workArea.height > 0 ? info.workArea.height : info.height) - 48);
                Screen.SetResolution(Mathf.Clamp(instance.windowWidth, 320, availableWidth),
                                     Mathf.Clamp(instance.windowHeight, 200, availableHeight),
                                     FullScreenMode.Windowed);
            }
        }
    }
}
