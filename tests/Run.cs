/*
 * One test's run: a fresh stand-in world with its own config folder and the console captured as
 * the log. Dispose unloads what was loaded and puts the console back. Harmony patches and the
 * stand-ins' state are process-wide, so the tests run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RahFreeGhostCompat.Tests
{
    internal sealed class Run : IDisposable
    {
        private readonly StringWriter _log = new StringWriter();
        private readonly TextWriter _console = Console.Out;
        private readonly string _configPath = Path.Combine(Path.GetTempPath(), "rahfg-" + Guid.NewGuid().ToString("N"));

        internal Run()
        {
            Console.SetOut(_log);
            BepInEx.Paths.ConfigPath = _configPath;
            Directory.CreateDirectory(_configPath);
            World = new World();
        }

        internal World World { get; }
        internal string Log => _log.ToString();
        internal FreeGhost.FreeGhostController Controller => FreeGhost.Plugin.Instance.Controller;

        /// <summary>
        /// Saves one value in a plugin's config file, as a user would before starting the game.
        /// </summary>
        internal void Save(string guid, string section, string key, bool value)
        {
            File.AppendAllText(Path.Combine(_configPath, guid + ".cfg"), $"[{section}]\n{key} = {value}\n");
        }

        internal void Frames(int count)
        {
            for (var i = 0; i < count; i++) World.Frame();
        }

        internal int Count(string text) => Log.Split('\n').Count(line => line.Contains(text));

        /// <summary>
        /// Turns on RAH spectating and presses FreeGhost's crouch toggle in the same frame.
        /// </summary>
        internal void StartFlight()
        {
            RemoteAliveHelper.Plugin.IsManualSpectating = true;
            CharacterInput.action_crouchToggle.Press();
            World.Frame();
            CharacterInput.action_crouchToggle.Release();
        }

        internal static void Near(Vector3 expected, Vector3 actual)
        {
            Assert.True(Math.Abs(expected.x - actual.x) + Math.Abs(expected.y - actual.y) + Math.Abs(expected.z - actual.z) < 1e-3f,
                $"expected {expected}, got {actual}");
        }

        public void Dispose()
        {
            if (World.Manager != null) World.Unload();
            Console.SetOut(_console);
            Directory.Delete(_configPath, true);
        }
    }
}
