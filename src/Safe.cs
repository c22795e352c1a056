/*
 * Runs an action and logs any exception instead of letting it propagate, except ExitGUIException.
 * Errors are counted per name: the first gets a full stack trace, later ones a short line at most
 * every 10 s of real time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorteRix
{
    // Erreurs enveloppees : jamais de crash en boucle ; trace complete une
    // fois, puis rappel au plus toutes les 10 s.
    internal static class Safe
    {
        private static readonly Dictionary<string, float> lastAt = new Dictionary<string, float>();
        private static readonly Dictionary<string, int> count = new Dictionary<string, int>();

        internal static void Run(string name, CreatureManager m, Action<CreatureManager> a)
        {
            try { a(m); }
            catch (ExitGUIException) { throw; }   // flux de controle IMGUI, pas une erreur
            catch (Exception e) { Report(name, e); }
        }

        internal static void Report(string name, Exception e)
        {
            // An unseen name leaves n at 0, so its first error counts as 1.
            count.TryGetValue(name, out int n);
            count[name] = n = n + 1;
            float now = Time.realtimeSinceStartup;
            if (n == 1)
            {
                Plugin.Log.LogError($"Creature : erreur dans [{name}] (le reste du mod continue)\n{e}");
                lastAt[name] = now;
                return;
            }
            // Errors at 0 s, 4 s and 12 s: the 4 s one is muted (4 < 10) and the 12 s one logs as
            // x3.
            if (lastAt.TryGetValue(name, out float t) && now - t < 10f) return;
            lastAt[name] = now;
            Plugin.Log.LogError($"Creature : erreur dans [{name}] (x{n}) : {e.GetType().Name}: {e.Message}");
        }
    }
}
