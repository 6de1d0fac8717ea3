/*
 * Drives the plugins from the command line: Main echoes each non-blank line of standard input and
 * hands it to Host.Run, which splits it on spaces and acts out one command on the game's classes.
 * The Host constructor starts the plugins first and only then creates the phone. LoadStage
 * replaces the scene and refills the player, map and renderers fields that later commands and Show
 * read, so move, boost, tag and boosting need a stage loaded first. Only move, key and wait
 * advance time, by running frames of 1/60 s.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using CustomAppAPI;
using Reptile;
using Reptile.Phone;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Example
{
    /// <summary>
    /// Plays the game's part for the plugins: loads them through the Chainloader, then runs the
    /// commands it is given (see README.md).
    /// </summary>
    public class Host
    {
        /// <summary>
        /// Each simulated frame lasts about 0.0167 s; wait divides its seconds by this.
        /// </summary>
        private const float FrameTime = 1f / 60f;

        public readonly Phone phone;
        public Player player;
        public Mapcontroller map;
        /// <summary>
        /// Holds the renderers of the current stage only: LoadStage clears the list, since the old
        /// scene's objects are destroyed.
        /// </summary>
        public readonly List<Renderer> renderers = new List<Renderer>();

        /// <summary>
        /// Loads the plugins under gameFolder/BepInEx/plugins, or those of the given assembly.
        /// </summary>
        public Host(string gameFolder, Assembly plugins = null)
        {
            // Created before Chainloader.Start, which adds each plugin component at once and so
            // runs its Awake.
            Core.Instance = new Core();
            if (plugins == null) Chainloader.Start(gameFolder);
            else Chainloader.Start(gameFolder, new[] { plugins });
            GameObject phoneObject = new GameObject("Phone");
            UnityEngine.Object.DontDestroyOnLoad(phoneObject);
            phone = phoneObject.AddComponent<Phone>();
        }

        public void Run(string line)
        {
            // Runs of spaces yield no empty entries, so "move  1  2 3" gives move, 1, 2, 3.
            string[] args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            float Number(int i) => float.Parse(args[i], CultureInfo.InvariantCulture);
            switch (args[0])
            {
                case "stage": LoadStage(int.Parse(args[1]), args.Skip(2)); break;
                case "move":
                    player.transform.position = new Vector3(Number(1), Number(2), Number(3));
                    PlayerLoop.RunFrame(FrameTime);
                    break;
                case "key":
                    // Enum.Parse is case-sensitive here, so "F1" works and "f1" throws; GetKeyDown
                    // sees the key only during the frame run just after.
                    Input.PressKey(Enum.Parse<KeyCode>(args[1]));
                    PlayerLoop.RunFrame(FrameTime);
                    break;
                case "wait":
                    // Seconds are rounded to whole frames: 0.5 gives 30, 0.01 gives 1 (0.6 rounds
                    // up), and 0.005 gives 0, running no frame.
                    for (int i = (int)Math.Round(Number(1) / FrameTime); i > 0; i--) PlayerLoop.RunFrame(FrameTime);
                    break;
                case "boost":
                    // Goes through AddBoostCharge rather than the field, so any change made around
                    // that call shows in the printed charge.
                    player.AddBoostCharge(Number(1));
                    Console.WriteLine($"[Host] Boost charge: {player.boostCharge.ToString(CultureInfo.InvariantCulture)}");
                    break;
                case "tag":
                    // Like boosting below, tag runs no frame, so only what happens inside the
                    // called method shows before the next command.
                    player.EndGraffitiMode();
                    Console.WriteLine("[Host] Graffiti mode ended");
                    break;
                case "boosting": player.GetComponent<CharacterVisual>().SetBoostpackEffect(BoostpackEffectMode.On); break;
                case "app": OpenDeliveryApp(); break;
                case "show": Show(); break;
                default: Console.WriteLine($"[Host] Unknown command: {args[0]}"); break;
            }
        }

        /// <summary>
        /// A stage with the player at the origin, one renderer per TEX[/EMISSIONTEX], a skybox
        /// and the map, whose pins are created once the stage is loaded.
        /// </summary>
        private void LoadStage(int stage, IEnumerable<string> textures)
        {
            renderers.Clear();
            // A Single load first destroys every object not kept with DontDestroyOnLoad, including
            // the previous player and map; the callback then builds the new stage.
            SceneManager.LoadScene($"stage {stage}", LoadSceneMode.Single, () =>
            {
                // Set first, so the Awake of every component added below already sees the new
                // stage.
                Core.Instance.BaseModule.CurrentStage = (Stage)stage;
                WorldHandler world = new GameObject("WorldHandler").AddComponent<WorldHandler>();
                GameObject playerObject = new GameObject("Player");
                player = playerObject.AddComponent<Player>();
                playerObject.AddComponent<CharacterVisual>();
                playerObject.AddComponent<Boostpack>();
                playerObject.AddComponent<Rigidbody>();
                world.currentPlayer = player;
                foreach (string spec in textures)
                {
                    // A spec "wall/glow" makes renderer wall with main texture wall and emission
                    // map glow; without a slash there is no emission map, and parts after a second
                    // slash are ignored.
                    string[] names = spec.Split('/');
                    Material material = new Material(names[0]);
                    material.SetTexture("_MainTex", new Texture2D(64, 64) { name = names[0] });
                    if (names.Length > 1)
                    {
                        material.SetTexture("_EmissionMap", new Texture2D(64, 64) { name = names[1] });
                        material.SetColor("_EmissionColor", Color.black);
                    }
                    Renderer renderer = new GameObject(names[0]).AddComponent<Renderer>();
                    renderer.sharedMaterials = new[] { material };
                    renderers.Add(renderer);
                }
                Material skybox = new Material("Skybox");
                skybox.SetTexture("_MainTex", new Texture2D(64, 64) { name = "skybox" });
                RenderSettings.skybox = skybox;
                map = new GameObject("Map").AddComponent<Mapcontroller>();
            });
            // Runs after LoadScene has raised sceneLoaded, so handlers of that event see the map
            // before its pin prefab and pin group exist.
            map.CreatePins();
        }

        private void OpenDeliveryApp()
        {
            // Apps are added only on the first app command; later ones reuse the phone's list.
            if (phone.Apps.Count == 0)
            {
                foreach (CustomApp app in CustomAppLoader.AddAppsToPhone(phone))
                {
                    Texture2D icon = app.Icon;
                    Console.WriteLine($"[Host] App {app.DisplayName}, icon {(icon == null ? "none" : $"{icon.width}x{icon.height}")}");
                }
            }
            phone.OpenApp(phone.Apps.OfType<CustomApp>().First(a => a.DisplayName == "New Delivery"));
        }

        private static string OnOff(bool on) => on ? "on" : "off";

        /// <summary>
        /// Joins "name WxH" for each listed property the material has whose texture is set, e.g.
        /// "wall 64x64, glow 64x64".
        /// </summary>
        private static string Textures(Material material, params string[] properties) =>
            string.Join(", ", properties.Where(material.HasProperty).Select(p => material.GetTexture(p)).Where(t => t != null).Select(t => $"{t.name} {t.width}x{t.height}"));

        private void Show()
        {
            // Each part checks its own state, so show before any stage prints nothing unless a
            // skybox is set.
            if (player != null)
            {
                TrailRenderer trail = player.GetComponent<TrailRenderer>();
                Boostpack pack = player.GetComponent<Boostpack>();
                Console.WriteLine($"[Host] Stage {(int)Core.Instance.BaseModule.CurrentStage}, player at {player.transform.position}, boost charge {player.boostCharge.ToString(CultureInfo.InvariantCulture)}");
                Console.WriteLine($"[Host] Trail {OnOff(trail.enabled)} (time {trail.time}, width {trail.startWidth}); boostpack core {OnOff(pack.BoostCore.gameObject.activeSelf)}, spark {OnOff(pack.Spark.gameObject.activeSelf)}, particles {OnOff(pack.ParticleSpark.activeSelf)}, renderer {OnOff(pack.boostPackRenderer.enabled)}; effect {player.GetComponent<CharacterVisual>().boostpackEffectMode}");
            }
            if (map != null)
            {
                // Includes inactive pins, so hidden ones are listed as well; the ?. covers a pin
                // with no gameplay event.
                foreach (MapPin pin in map.gameObject.GetComponentsInChildren<MapPin>(true))
                    Console.WriteLine($"[Host] Pin {pin.gameplayEvent?.name}: {(pin.gameObject.activeSelf ? "shown" : "hidden")} at {pin.gameplayEvent?.transform.position}");
            }
            foreach (Renderer renderer in renderers)
            {
                foreach (Material material in renderer.sharedMaterials)
                    Console.WriteLine($"[Host] Renderer {renderer.gameObject.name} {(renderer.enabled ? "shown" : "hidden")}: {Textures(material, "_MainTex", "_EmissionMap")}{(material.IsKeywordEnabled("_EMISSION") ? " (_EMISSION)" : "")}");
            }
            if (RenderSettings.skybox != null) Console.WriteLine($"[Host] Skybox: {Textures(RenderSettings.skybox, "_MainTex")}");
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            Host host = new Host(args[0]);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Blank lines are skipped, since Run reads args[0], which an empty split lacks.
                if (line.Trim().Length == 0) continue;
                Console.WriteLine($"> {line}");
                host.Run(line);
            }
        }
    }
}
