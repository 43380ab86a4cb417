using UnityEngine;

namespace Quavolio.Client
{
    // Scene-free launch: runs after the first scene loads.
    public static class Bootstrap
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Launch()
        {
            // If a GameClient or Shell already exists, launching a second one is skipped.
            if (Object.FindAnyObjectByType<GameClient>() != null || Shell.Instance != null) return;
            ClientOptions opt = ClientOptions.FromCommandLine();
            // A test run leaves the player's own settings exactly as they are.
            Settings.Load(keep: !opt.Autopilot && string.IsNullOrEmpty(opt.Showcase));
            GameObject go = new GameObject("Quavolio");
            // A showcase wins over autopilot, and autopilot wins over the normal shell.
            if (!string.IsNullOrEmpty(opt.Showcase))
            {
                go.AddComponent<Showcase>().Options = opt;
            }
            else if (opt.Autopilot)
            {
                go.AddComponent<GameClient>().Options = opt;
            }
            else
            {
                go.AddComponent<Shell>().Begin(opt);
            }
        }
    }
}
