using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Text;
using Example;
using HarmonyLib;
using Reptile;
using TelroVex;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelroVex.Tests
{
    /// <summary>
    /// A game folder of its own for each test, the plugin loaded by the Chainloader through the
    /// example's host, and what the game prints captured.
    /// </summary>
    public abstract class PluginTest : IDisposable
    {
        protected readonly string game = Path.Combine(Path.GetTempPath(), "telrovex-" + Guid.NewGuid().ToString("N"));
        private readonly StringWriter output = new StringWriter();
        private readonly TextWriter console = Console.Out;
        protected Host host;
        protected Plugin plugin;

        protected PluginTest()
        {
            Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config"));
            Console.SetOut(output);
        }

        protected string Output => output.ToString();

        protected string StatsFile => Path.Combine(game, "BepInEx", "config", "BrineVel", "cyber_eats_stats.json");

        /// <summary>
        /// Loads the plugin with the given cfg lines, after undoing the patches of earlier tests.
        /// </summary>
        protected void Load(params string[] cfg)
        {
            new Harmony("tests").UnpatchAll();
            Application.Quit();
            File.WriteAllLines(Path.Combine(game, "BepInEx", "config", "com.gartenia.dravoliotexturemngr.cfg"), cfg);
            host = new Host(game, typeof(Plugin).Assembly);
            plugin = Plugin.Instance;
        }

        protected void Run(params string[] commands)
        {
            foreach (string command in commands) host.Run(command);
        }

        protected string Write(string relativePath, byte[] data)
        {
            string path = Path.Combine(game, "BepInEx", relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
            return path;
        }

        protected void Location(string relativePath, string firstLine) => Write(Path.Combine("config", "Locations", relativePath), Encoding.UTF8.GetBytes(firstLine));

        protected static byte[] Png(int width, int height)
        {
            byte[] png = new byte[33];
            new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }.CopyTo(png, 0);
            BinaryPrimitives.WriteInt32BigEndian(png.AsSpan(16), width);
            BinaryPrimitives.WriteInt32BigEndian(png.AsSpan(20), height);
            return png;
        }

        protected static byte[] Wav() => Encoding.ASCII.GetBytes("RIFF\u0024\0\0\0WAVEfmt ");

        protected string Command(string name, Vector3 v) => FormattableString.Invariant($"{name} {v.x} {v.y} {v.z}");

        protected MapPin Pin(GameObject marker) => host.map.gameObject.GetComponentsInChildren<MapPin>(true).Single(p => p.gameplayEvent == marker);

        /// <summary>
        /// Waits out the start message, then walks to the pickup.
        /// </summary>
        protected void Pickup() => Run("wait 5", Command("move", plugin.pickupMarkerObj.transform.position));

        /// <summary>
        /// Waits out the pickup message and the given time, then walks to the dropoff.
        /// </summary>
        protected void Dropoff(float seconds = 0)
        {
            Vector3 dropoff = plugin.dropoffMarkerObj.transform.position;
            Run(FormattableString.Invariant($"wait {5 + seconds}"), Command("move", dropoff));
        }

        public void Dispose()
        {
            Console.SetOut(console);
            new Harmony("tests").UnpatchAll();
            Application.Quit();
            Directory.Delete(game, true);
        }
    }
}
