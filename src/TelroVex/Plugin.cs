/*
 * Runs as a BepInEx plugin with three jobs: on every scene load it swaps textures and the skybox
 * for PNGs from a chosen pack folder; it applies optional Harmony patches that rescale boost gain
 * and drain, allow re-tagging and hide boost effects; and it runs a key-driven delivery mission.
 * Awake binds config, hooks scene loads, applies patches and loads stats, sounds and locations.
 * Update moves the mission through idle, pickup and carrying states, paying boost and saving stats
 * on completion, while LateUpdate keeps two map pins tied to persistent markers in step.
 * messageOverrideTime is the shared gate that keeps per-frame prompts from covering announcements.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Reptile;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using System.Reflection;

namespace TelroVex
{
    /// <summary>
    /// BepInEx loads this plugin only after the listed dependency has loaded, and names the config
    /// file after the GUID given in BepInPlugin.
    /// </summary>
    [BepInPlugin("com.gartenia.dravoliotexturemngr", "Texture and Play Manager TelroVex", "2.1.0")]
    [BepInDependency("dance.tari.bombrushcyberfunk.customappapi", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake; the static Harmony patch classes below reach config and methods through it
        /// and do nothing while it is null.
        /// </summary>
        public static Plugin Instance { get; private set; }

        // --- JSON STATS ---
        [System.Serializable]
        private class BombrushDeliveryStats
        {
            /// <summary>
            /// JsonUtility writes and reads the public fields of a Serializable class, so these
            /// three fields are the whole saved file; renaming one means an existing file's value
            /// for it is no longer read.
            /// </summary>
            public int DeliveriesDone = 0;
            /// <summary>
            /// Adds each reward passed to AddBoostCharge on delivery and subtracts fee-mode cancel
            /// penalties, so it can go negative.
            /// </summary>
            public float TotalBoost = 0f;
            /// <summary>
            /// Raised only when a finished time trial strictly beats it.
            /// </summary>
            public int BestTimeTrialStreak = 0;
        }

        /// <summary>
        /// One parsed location file: the world position from its first line, the file name (tag
        /// included) as display name, and the stage number read from that name's tag.
        /// </summary>
        private class DeliveryPoint
        {
            public Vector3 Position;
            public string LocationName;
            /// <summary>
            /// Compared with the current Stage enum cast to int; -1 never occurs here because files
            /// without a known tag are skipped at load.
            /// </summary>
            public int StageID;
        }

        /// <summary>
        /// Set only when deliveries are enabled at startup; LoadStats and SaveStats both rely on
        /// it.
        /// </summary>
        private string statsFilePath;
        /// <summary>
        /// Replaced wholesale by LoadStats; each change below is followed by SaveStats writing the
        /// whole object.
        /// </summary>
        private BombrushDeliveryStats currentStats = new BombrushDeliveryStats();

        // --- CONFIG ---
        public ConfigEntry<bool> ModEnabled;
        /// <summary>
        /// Folder name under Packs; an empty value turns off texture replacement in OnSceneLoaded.
        /// </summary>
        public ConfigEntry<string> ActivePackName;
        /// <summary>
        /// Checked per renderer during each scan, so a change applies only to renderers scanned
        /// after it.
        /// </summary>
        public ConfigEntry<bool> HideCypherSpot;
        public ConfigEntry<bool> HarderChargeEnabled;
        /// <summary>
        /// Used by HarderChargePatch for positive amounts only; for example 0.1 turns a +300 gain
        /// into +30.
        /// </summary>
        public ConfigEntry<float> HarderChargeRatio;
        /// <summary>
        /// Applied to negative amounts only; 1.0 leaves drain unchanged.
        /// </summary>
        public ConfigEntry<float> BoostDrainRatio;
        public ConfigEntry<bool> DirtyTaggingEnabled;
        public ConfigEntry<bool> BombrushDeliveryEnabled;
        /// <summary>
        /// Read at decision time in Update, CancelDelivery and CompleteDelivery, so toggling it
        /// mid-mission changes which fees apply.
        /// </summary>
        public ConfigEntry<bool> FeeModeEnabled;
        /// <summary>
        /// Gates only pin visibility in UpdateMapPinVisibility; the marker objects still move.
        /// </summary>
        public ConfigEntry<bool> Enable3DPins;
        /// <summary>
        /// These keys are tested in Update's else-if chain in the order start, cancel, stats, time
        /// trial, and only the first pressed one is handled in a frame.
        /// </summary>
        public ConfigEntry<KeyCode> StartMissionKey;
        public ConfigEntry<KeyCode> CancelDeliveryKey;
        public ConfigEntry<KeyCode> StatsDisplayKey;
        public ConfigEntry<KeyCode> TimeTrialKey;
        /// <summary>
        /// Passed as a state name to Animator.Play on the player's animator.
        /// </summary>
        public ConfigEntry<string> VictoryDanceName;
        /// <summary>
        /// Seconds the Player component stays disabled and held in place; zero or less skips the
        /// wait loop entirely.
        /// </summary>
        public ConfigEntry<float> VictoryDanceDuration;
        /// <summary>
        /// Read by all three boost-effect patches on every call, so it can be toggled without
        /// reapplying them.
        /// </summary>
        public ConfigEntry<bool> NoBoostTrailEnabled;

        // --- DELIVERY FEATURE FIELDS ---
        private AudioClip customCompletionClip;
        /// <summary>
        /// Each clip stays null until its file loads; every playback site checks for null, so a
        /// missing file means silence.
        /// </summary>
        private AudioClip customPickupClip;
        private AudioClip customIncomingClip;
        private AudioClip customCancelClip;
        private AudioClip customHyperfunkClip;
        /// <summary>
        /// Uses the same case-insensitive comparer as packageSoundFileMap and gets an entry only
        /// for files that loaded.
        /// </summary>
        private Dictionary<string, AudioClip> customItemClips = new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Until this Time.time value, Update skips distance prompts, the hurry-up warning and
        /// arrival checks; each announcement pushes it forward by its own display time so the
        /// per-frame prompt does not replace it.
        /// </summary>
        public float messageOverrideTime = 0f; // Prevents message closure and sound spam

        /// <summary>
        /// Added to the plugin's own GameObject in Awake; all sounds go through PlayOneShot, so
        /// they can overlap.
        /// </summary>
        private AudioSource audioSource;
        /// <summary>
        /// Full paths are built in Awake; the directory of completionAudioPath is also where item
        /// sounds are looked up.
        /// </summary>
        private string completionAudioPath;
        private string pickupAudioPath;
        private string incomingAudioPath;
        private string cancelAudioPath;
        private string hyperfunkAudioPath;

        // Path of the texture "Packs" folder inside the plugin folder
        private string PacksFolderPath;

        // List of items with specific sounds. 
        // If an item isn't in this list, it will NOT play any sound.
        private readonly Dictionary<string, string> packageSoundFileMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Cat Pet Supplies",       "item1.wav" },
            { "Jumbo Meal For Two",      "item2.wav" },
            { "Chopu Chopu Chop Suey",   "item3.wav" },
            { "2x Cold Brew Coffee Can", "item4.wav" },
            { "Plant Based Boxed Meal",  "item5.wav" },
            { "Cyberhead Maintance Kit", "item6.wav" },
            { "Neon Spray Paint Box Set","item7.wav" },
            { "Sealed Vinyl Records",    "item8.wav" },
            { "Bag of Tools",            "item9.wav" },
            { "Forgotten Cellphone",     "item10.wav" }
        };

        /// <summary>
        /// Directory of the plugin assembly, taken from BepInEx's PluginInfo.Location.
        /// </summary>
        public string ModFolderPath => Path.GetDirectoryName(Info.Location);

        /// <summary>
        /// Binds every config entry first, because patches and Update read them; everything after
        /// is skipped when General.Enabled is false at startup, so turning it on later installs no
        /// hook or patch, while turning it off later only stops Update and LateUpdate work.
        /// </summary>
        void Awake()
        {
            // Set before the rest of setup so patches triggered during it already see the
            // instance.
            Instance = this;

            // --- BINDING CONFIG ---
            ModEnabled = Config.Bind("General",       "Enabled",                  true,   "If set to False, this will disable the entire mod's functionality, including BombrushDelivery and all patches.");
            ActivePackName = Config.Bind("Texture Pack", "ActivePack",            "Untitled", "The name of the folder inside 'Packs' to use.");
            HarderChargeEnabled = Config.Bind("HarderCharge",   "Enabled",        false,  "If True, boost mechanics will be altered.");
            HarderChargeRatio = Config.Bind("HarderCharge",    "GainRatio",       0.1f,   "Multiplier for GAINING boost. How much your boostpack gets filled up from any source. 0.1 = 10% gain rate, means a slower charge in-game. 1.0 is vanilla.");
            BoostDrainRatio = Config.Bind("HarderCharge",     "DrainRatio",       1.0f,   "Multiplier for SPENDING boost. How fast your Boost wastes when using. 1.0 = Normal drain.");
            DirtyTaggingEnabled = Config.Bind("DirtyTagging",   "Enabled",        false,  "If True, allows rapid re-tagging of the same graffiti spot.");

            BombrushDeliveryEnabled = Config.Bind("BombrushDelivery", "Enabled",        true,   "Enable the Delivery Sidequest mode.");
            FeeModeEnabled = Config.Bind("BombrushDelivery", "FeeModeEnabled",          true,   "If True, enables time limits, late fees, cancellation fees, and speed bonuses.");
            Enable3DPins = Config.Bind("BombrushDelivery", "Enable3DPins",              true,   "If True, map pins (UI) for pickup/dropoff will be shown on the minimap/phone.");
            StartMissionKey = Config.Bind("BombrushDelivery", "StartKey",              KeyCode.Keypad1,  "Key to start a new delivery mission.");
            CancelDeliveryKey = Config.Bind("BombrushDelivery", "CancelKey",          KeyCode.Keypad3,  "Key to cancel the current delivery mission.");
            StatsDisplayKey = Config.Bind("BombrushDelivery", "StatsDisplayKey",      KeyCode.Keypad2,  "Key to display BombrushDelivery lifetime stats (Deliveries/Boost).");
            TimeTrialKey = Config.Bind("BombrushDelivery", "TimeTrialKey",           KeyCode.Keypad4, "Key to start a 30-minute Time Trial.");
            VictoryDanceName = Config.Bind("BombrushDelivery", "VictoryDance",        "dance3", "The name of the animation clip to play on delivery completion. Only base emotes compatible. Check Default Bunch Of Emotes for the base list. (softobunce3, dance4, etc.).");
            VictoryDanceDuration = Config.Bind("BombrushDelivery", "VictoryDanceDuration", 6.0f, "The duration (in seconds) the player control is disabled while the victory dance plays.");
            NoBoostTrailEnabled = Config.Bind("Visuals", "NoBoostTrail", false, "If True, completely removes the boost trail and boost particles. *Has to be paired with transparent boost textures in UABEAvalonia for full effect. Check The Thunderstore/Gamebanana release page of the plugin for extra downloadable content.*");
            HideCypherSpot = Config.Bind("Visuals", "HideCypherSpot",             false,  "Hide the character selection spot texture.");

            // Packs resolve under the plugin path, sounds under config/../plugins/BrineVel, and
            // locations under config/Locations.
            PacksFolderPath = Path.Combine(Paths.PluginPath, "BrineVel", "Packs");
            // Sounds resolve relative to the parent of the config path, not through
            // Paths.PluginPath as the pack folder does.
            string pluginBasePath = Path.Combine(Paths.ConfigPath, "..", "plugins", "BrineVel");
            string soundsPath = Path.Combine(pluginBasePath, "Sounds");

            completionAudioPath = Path.Combine(soundsPath, "delivery_complete.wav");
            pickupAudioPath = Path.Combine(soundsPath, "pickup_complete.wav");
            incomingAudioPath = Path.Combine(soundsPath, "incoming_notification.wav");
            cancelAudioPath = Path.Combine(soundsPath, "cancel_delivery.wav");
            hyperfunkAudioPath = Path.Combine(soundsPath, "delivery_complete2.wav");

            if (ModEnabled.Value)
            {
                // The two 1x1 textures are built once here and kept in fields.
                transparentTexture = CreateTransparentTexture();
                blackTexture = CreateBlackTexture();
                // Texture replacement runs for every scene loaded from now on; scenes loaded
                // before this hook are not scanned.
                SceneManager.sceneLoaded += OnSceneLoaded;

                try
                {
                    // CreateAndPatchAll with a type applies that class's HarmonyPatch attributes;
                    // because all calls share one try, an exception leaves every later call in
                    // this list unapplied.
                    Harmony.CreateAndPatchAll(typeof(HarderChargePatch));
                    Harmony.CreateAndPatchAll(typeof(DirtyTaggingPatch));
                    Harmony.CreateAndPatchAll(typeof(MapControllerPatch));
                    Harmony.CreateAndPatchAll(typeof(NoBoostTrailPatch));
                    Harmony.CreateAndPatchAll(typeof(NoBoostParticlesPatch));
                    Harmony.CreateAndPatchAll(typeof(NoBoostCharacterVisualPatch));
                    Logger.LogInfo("All patches applied successfully.");
                }
                catch (Exception ex)
                {
                    Logger.LogError($"[Harmony Error] A patch failed to apply! Some features may be broken, but mod will continue loading. Error: {ex.Message}");
                }

                // Delivery setup happens only when the side mission is on at startup; otherwise
                // markers, stats path, audio source and locations stay unset.
                if (BombrushDeliveryEnabled.Value)
                {
                    string configFolder = Path.Combine(Paths.ConfigPath, "BrineVel");
                    // CreateDirectory does nothing when the folder already exists.
                    Directory.CreateDirectory(configFolder); // Ensure directory exists
                    statsFilePath = Path.Combine(configFolder, "cyber_eats_stats.json");
                    LoadStats(); // Load existing stats on startup

                    // The markers use DontDestroyOnLoad so map pins built in each new scene can be
                    // linked to the same objects; they wait at HiddenMarkerPosition until a
                    // mission moves them.
                    if (pickupMarkerObj == null)
                    {
                        pickupMarkerObj = new GameObject("BombrushDeliveryPickupMarker");
                        UnityEngine.Object.DontDestroyOnLoad(pickupMarkerObj);
                        pickupMarkerObj.transform.position = HiddenMarkerPosition;
                    }
                    if (dropoffMarkerObj == null)
                    {
                        dropoffMarkerObj = new GameObject("BombrushDeliveryDropoffMarker");
                        UnityEngine.Object.DontDestroyOnLoad(dropoffMarkerObj);
                        dropoffMarkerObj.transform.position = HiddenMarkerPosition;
                    }

                    // Clips load asynchronously, so sounds requested in the first moments may
                    // still be null and are skipped.
                    audioSource = gameObject.AddComponent<AudioSource>();
                    StartCoroutine(LoadAudioClips());
                    LoadDeliveryLocations();

                    // Look up the reflection field once to avoid runtime exceptions
                    // The field is looked up once here. A null result only disables the victory
                    // dance.
                    animField = typeof(Reptile.Player).GetField("anim", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (animField == null)
                    {
                        Logger.LogError("Reflection failed: Could not find private field 'anim' on Reptile.Player.");
                    }
                }
                Logger.LogInfo("TelroVex 2.1.0 loaded! Features: Time Trial & Fee Mode.");
            }
            else
            {
                Logger.LogInfo("TelroVex Texture Manager is currently DISABLED by the 'General > Enabled' setting.");
            }
        }

        // --- STATS FILE H&L ---
        private void LoadStats()
        {
            // A missing file is created with defaults; an unreadable file or one that parses to
            // null falls back to defaults in memory, and the file is only overwritten on the next
            // save.
            if (File.Exists(statsFilePath))
            {
                try
                {
                    string json = File.ReadAllText(statsFilePath);
                    // A null result is replaced so later code can use currentStats without checks.
                    currentStats = JsonUtility.FromJson<BombrushDeliveryStats>(json);
                    if (currentStats == null) currentStats = new BombrushDeliveryStats();
                }
                catch (Exception ex)
                {
                    Logger.LogError($"Failed to load BombrushDelivery stats: {ex.Message}. Using default values.");
                    currentStats = new BombrushDeliveryStats();
                }
            }
            else
            {
                SaveStats(); // Create default file
            }
        }

        /// <summary>
        /// Writes the whole object as indented JSON, replacing the file; failures are only logged,
        /// and the in-memory stats carry on.
        /// </summary>
        private void SaveStats()
        {
            try
            {
                string json = JsonUtility.ToJson(currentStats, true);
                File.WriteAllText(statsFilePath, json);
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to save BombrushDelivery stats: {ex.Message}");
            }
        }

        // --- ASYNC AUDIO CLIP LOADER ---
        private IEnumerator LoadAudioClips()
        {
            // Each yield waits for the previous load to finish, so the clips load one at a time in
            // this order.
            yield return StartCoroutine(LoadSingleAudioClip(completionAudioPath, clip => customCompletionClip = clip, "completion"));
            yield return StartCoroutine(LoadSingleAudioClip(pickupAudioPath, clip => customPickupClip = clip, "pickup"));
            yield return StartCoroutine(LoadSingleAudioClip(incomingAudioPath, clip => customIncomingClip = clip, "incoming notification"));
            yield return StartCoroutine(LoadSingleAudioClip(cancelAudioPath, clip => customCancelClip = clip, "cancel delivery"));
            yield return StartCoroutine(LoadSingleAudioClip(hyperfunkAudioPath, clip => customHyperfunkClip = clip, "hyperfunk bonus"));

            // Load item-specific audio clips from our DICTIONARY (Case Insensitive)
            foreach (var kvp in packageSoundFileMap)
            {
                string soundFileName = kvp.Value;
                // Item sounds are looked up next to delivery_complete.wav, in the same Sounds
                // folder.
                string soundPath = Path.Combine(Path.GetDirectoryName(completionAudioPath), soundFileName);
                yield return StartCoroutine(LoadSingleAudioClip(soundPath, clip => {
                    // A clip is stored only when it loaded; packages whose file is missing get no
                    // entry and play no item sound.
                    if (clip != null) customItemClips[kvp.Key] = clip;
                }, soundFileName));
            }
        }

        // Using UnityWebRequestMultimedia requires a standard .wav header to be valid.
        private IEnumerator LoadSingleAudioClip(string path, Action<AudioClip> setter, string clipName)
        {
            // A missing file logs a warning and leaves the setter uncalled, so the target field
            // stays null.
            if (!File.Exists(path))
            {
                Logger.LogWarning($"Custom {clipName} audio file not found at: {path}.");
                yield break;
            }

            // Uri.AbsoluteUri turns the local path into a file URI, the form UnityWebRequest takes
            // for local files.
            string uri = new Uri(path).AbsoluteUri;
            // The using block disposes the request once the clip has been taken out of it.
            using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip(uri, AudioType.WAV))
            {
                yield return www.SendWebRequest();
                if (www.result == UnityWebRequest.Result.Success)
                {
                    // GetContent extracts the decoded clip; the setter writes it into whichever
                    // field the caller chose.
                    setter(DownloadHandlerAudioClip.GetContent(www));
                    Logger.LogInfo($"Custom {clipName} sound loaded successfully.");
                }
                else
                {
                    Logger.LogError($"Failed to load custom {clipName} audio clip from {uri}. Error: {www.error}");
                }
            }
        }

        /// <summary>
        /// Called by MapControllerPatch after the map builds its pins. Reads two private fields by
        /// reflection and clones the graffiti pin prefab into the same pins group, once for pickup
        /// and once for dropoff, linking each to its persistent marker. A pin field compares equal
        /// to null again once Unity destroys the old pin, so each rebuilt map gets fresh pins while
        /// live ones are reused.
        /// </summary>
        public void CreateBombrushDeliveryMapPins(Mapcontroller mapController)
        {
            try
            {
                FieldInfo pinPrefabField = typeof(Mapcontroller).GetField("m_GraffitiPinPrefab", BindingFlags.Instance | BindingFlags.NonPublic);
                FieldInfo pinsGroupField = typeof(Mapcontroller).GetField("m_PinsGroup", BindingFlags.Instance | BindingFlags.NonPublic);

                if (pinPrefabField == null || pinsGroupField == null)
                {
                    Logger.LogError("[MapPatch] Could not find m_GraffitiPinPrefab or m_PinsGroup fields.");
                    return;
                }

                // The casts throw if a field holds another type; the catch below logs that and
                // leaves the pins unset.
                GameObject graffitiPinPrefab = (GameObject)pinPrefabField.GetValue(mapController);
                Transform pinsGroup = (Transform)pinsGroupField.GetValue(mapController);

                if (graffitiPinPrefab != null && pinsGroup != null)
                {
                    if (pickupMapPin == null)
                    {
                        GameObject pickupPinObj = UnityEngine.Object.Instantiate(graffitiPinPrefab, pinsGroup);
                        pickupMapPin = pickupPinObj.GetComponent<MapPin>();
                        if (pickupMapPin != null)
                        {
                            pickupMapPin.SetMapController(mapController);
                            pickupMapPin.AssignGameplayEvent(pickupMarkerObj);
                            pickupMapPin.InitMapPin(MapPin.PinType.StoryObjectivePin);
                            // Pins start hidden; UpdateMapPinVisibility turns them on only during
                            // their phase and on the target's stage.
                            pickupPinObj.SetActive(false);
                        }
                    }

                    if (dropoffMapPin == null)
                    {
                        GameObject dropoffPinObj = UnityEngine.Object.Instantiate(graffitiPinPrefab, pinsGroup);
                        dropoffMapPin = dropoffPinObj.GetComponent<MapPin>();
                        if (dropoffMapPin != null)
                        {
                            dropoffMapPin.SetMapController(mapController);
                            dropoffMapPin.AssignGameplayEvent(dropoffMarkerObj);
                            dropoffMapPin.InitMapPin(MapPin.PinType.StoryObjectivePin);
                            dropoffPinObj.SetActive(false);
                        }
                    }
                    Logger.LogInfo("[MapPatch] BombrushDelivery pins created and linked as StoryObjectivePins.");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"[MapPatch] Error creating custom pins: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs the delivery loop each frame. Keys are tested in one else-if chain, so one key is
        /// handled per frame and the tracking branch runs only on frames where none of them was
        /// pressed.
        /// </summary>
        void Update()
        {
            if (!ModEnabled.Value || !BombrushDeliveryEnabled.Value) return;

            // Null in menus or while loading; key actions then only log, and the tracking branch
            // returns.
            Player currentPlayer = WorldHandler.instance?.GetCurrentPlayer();

            if (Input.GetKeyDown(StartMissionKey.Value))
            {
                if (currentPlayer != null)
                    StartDeliveryMission();
                else
                    Logger.LogWarning("Cannot start mission: Player is null (e.g., in menu/loading).");
            }
            else if (isDelivering && Input.GetKeyDown(CancelDeliveryKey.Value))
            {
                // The cancel key is only considered during a mission; otherwise a press falls
                // through to the stats and trial checks.
                if (currentPlayer != null)
                    CancelDelivery(currentPlayer);
                else
                    Logger.LogWarning("Cannot cancel mission: Player is null (e.g., in menu/loading).");
            }
            else if (Input.GetKeyDown(StatsDisplayKey.Value))
            {
                if (currentPlayer != null)
                    ShowStats(currentPlayer);
                else
                    Logger.LogWarning("Cannot show stats: Player is null (e.g., in menu/loading).");
            }
            else if (Input.GetKeyDown(TimeTrialKey.Value))
            {
                if (currentPlayer != null)
                {
                    if (!isTimeTrialActive)
                    {
                        // Starting a trial does not start a delivery; completions before
                        // timeTrialEndTime are counted in CompleteDelivery.
                        isTimeTrialActive = true;
                        timeTrialEndTime = Time.time + TimeTrialDuration;
                        timeTrialDeliveriesCount = 0;

                        if (customIncomingClip != null && audioSource != null) audioSource.PlayOneShot(customIncomingClip);
                        ShowMessage("<color=#FFEE00>30 MIN TIME TRIAL STARTED!</color> Go Fast!", 3.0f);
                        messageOverrideTime = Time.time + 3.0f;
                    }
                    else
                    {
                        // Minutes are floored; for example 1234 s remaining shows 20 minutes.
                        float remaining = timeTrialEndTime - Time.time;
                        int mins = Mathf.FloorToInt(remaining / 60.0f);

                        if (customIncomingClip != null && audioSource != null) audioSource.PlayOneShot(customIncomingClip);
                        ShowMessage($"Time Trial Active: {mins} minutes remaining. Current Score: {timeTrialDeliveriesCount}", 3.0f);
                        messageOverrideTime = Time.time + 3.0f;
                    }
                }
            }
            else
            {
                if (currentPlayer == null) return;

                // The end is checked before the message gate and before the isDelivering check, so
                // it fires even with no mission running, on the first frame with no key pressed.
                if (isTimeTrialActive && Time.time >= timeTrialEndTime)
                {
                    isTimeTrialActive = false;
                    string results = $"<color=#FFEE00>TIME TRIAL FINISHED!</color> Result: <color=#76EE00>{timeTrialDeliveriesCount}</color> Deliveries in 30 Minutes!";
                    // A tie with the saved best is not a record, and the file is written only when
                    // the best is beaten.
                    if (timeTrialDeliveriesCount > currentStats.BestTimeTrialStreak)
                    {
                        currentStats.BestTimeTrialStreak = timeTrialDeliveriesCount;
                        SaveStats();
                        results += " <color=#FFD700>NEW PERSONAL BEST!</color>";
                    }
                    if (customIncomingClip != null && audioSource != null) audioSource.PlayOneShot(customIncomingClip);
                    ShowMessage(results, 10.0f);
                    messageOverrideTime = Time.time + 10.0f;
                    return;
                }

                // While an announcement is up nothing below runs, arrival detection included.
                if (Time.time < messageOverrideTime) return;
                if (!isDelivering) return;
                // The warning fires once per mission, only in the carrying phase, 900 s after
                // pickup.
                if (FeeModeEnabled.Value && !isPickingUp && !hurryUpWarningShown)
                {
                    if (Time.time - packageAcquiredTime >= LateQuarterHourThreshold)
                    {
                        hurryUpWarningShown = true;
                        if (customIncomingClip != null && audioSource != null) audioSource.PlayOneShot(customIncomingClip);
                        DisplayDistance("<color=#FFA500>HURRY UP! 15 MINS ELAPSED! LATE FEE IMMINENT!</color>", 4.0f);
                        messageOverrideTime = Time.time + 4.0f;
                        return;
                    }
                }

                // When Core or its module is missing the stage is -1, which matches no loaded
                // point, so only the other-stage prompt shows.
                Stage currentStage = Core.Instance?.BaseModule?.CurrentStage ?? (Stage)(-1);
                int currentStageID = (int)currentStage;

                DeliveryPoint target = isPickingUp ? pickupTargetPoint : deliveryTargetPoint;
                if (target == null) return;
                // Distance and arrival are only evaluated when the player is on the target's
                // stage.
                bool isSameStage = (currentStageID == target.StageID);

                if (isSameStage)
                {
                    float dist = Vector3.Distance(currentPlayer.transform.position, target.Position);

                    if (isPickingUp)
                    {
                        // The 0.1 s duration, renewed every frame, keeps the prompt live while the
                        // distance changes.
                        DisplayDistance($"<color=#33CCFF>PICKUP:</color> <color=#AAFFDD>{target.LocationName}</color>. Distance: {Mathf.RoundToInt(dist)}m", 0.1f);
                    }
                    else
                    {
                        DisplayDistance($"<color=#33CCFF>DELIVERING</color> <color=#FFFFAD>{deliveryPackageName}</color>! <color=#33CCFF>Dropoff:</color> <color=#AAFFDD>{target.LocationName}</color>. Distance: {Mathf.RoundToInt(dist)}m", 0.1f);
                    }

                    // Coming within 2.5 units advances the phase; standing 2.4 units away in the
                    // pickup phase calls CompletePickup.
                    if (dist < 2.5f)
                    {
                        if (isPickingUp) CompletePickup(currentPlayer);
                        else CompleteDelivery(currentPlayer);
                    }
                }
                else
                {
                    string actionType = isPickingUp ? "<color=#33CCFF>PICKUP</color>" : "<color=#33CCFF>DROPOFF</color>";

                    if (!isPickingUp)
                        actionType = $"<color=#33CCFF>DROPOFF</color> (<color=#FFFFAD>{deliveryPackageName}</color>)";

                    // On another stage only a text prompt is shown, renewed each frame with a one
                    // second duration.
                    DisplayDistance($"{actionType}: Go to <color=#AAFFDD>{target.LocationName}</color>", 1.0f);
                }
            }
        }

        /// <summary>
        /// Builds a one-line summary from currentStats: boost of 1000 or more is shown in thousands
        /// with one decimal, so 12345 becomes 12.3K, smaller values are rounded, so 999.4 becomes
        /// 999, and more than 999 deliveries show as 999+.
        /// </summary>
        public void ShowStats(Player player)
        {
            if (player == null) return;

            float totalBoost = currentStats.TotalBoost;
            string tbShort;
            if (totalBoost >= 1000f)
            {
                tbShort = (totalBoost / 1000f).ToString("F1", CultureInfo.InvariantCulture) + "K";
            }
            else
            {
                tbShort = Mathf.RoundToInt(totalBoost).ToString();
            }

            string dd;
            if (currentStats.DeliveriesDone > 999)
                dd = "999+";
            else
                dd = currentStats.DeliveriesDone.ToString();

            // During a trial the running count replaces the saved best.
            string trialInfo = isTimeTrialActive ? $" | <color=#FFEE00>Current Time Trial: {timeTrialDeliveriesCount}</color>" : $" | Best 30m Streak: <color=#FFD700>{currentStats.BestTimeTrialStreak}</color>";

            string stats = $"<color=#5555FF>Stats:</color> Done: <color=#AAFFDD>{dd}</color>, Boost: <color=#AAFFDD>{tbShort}</color>" + trialInfo;

            if (customIncomingClip != null && audioSource != null)
            {
                audioSource.PlayOneShot(customIncomingClip);
            }

            // Set message override to prevent closure right after starting
            messageOverrideTime = Time.time + 3.0f;

            player.ShowInformation(stats, 3f);
        }

        // --- On-Demand Mission Cancellation ---
        public void CancelDelivery(Player player)
        {
            // Guard for callers other than Update, which already requires an active mission.
            if (!isDelivering)
            {
                player.ShowInformation("No active delivery to cancel.", 2f);
                return;
            }

            // Clearing both targets and resetting markers returns to the idle state that Update
            // and UpdateMapPinVisibility expect.
            isDelivering = false;
            isPickingUp = false;
            pickupTargetPoint = null;
            deliveryTargetPoint = null;
            ResetMapMarkers();

            string cancelMsg = "<color=#FF4444>DELIVERY CANCELLED.</color>";

            if (FeeModeEnabled.Value)
            {
                // The penalty goes through AddBoostCharge, so with HarderCharge on it is scaled by
                // DrainRatio, while the stats record the full -2000.
                float cancelPenalty = -2000f;
                player.AddBoostCharge(cancelPenalty);
                currentStats.TotalBoost += cancelPenalty;
                SaveStats();

                cancelMsg += " | <color=#FF0000>—2000 Boost Units Discounted</color>";

                if (customIncomingClip != null && audioSource != null) audioSource.PlayOneShot(customIncomingClip);
            }
            else
            {
                // Without fee mode there is no penalty and no stats change, and the cancel clip
                // plays instead.
                if (customCancelClip != null && audioSource != null) audioSource.PlayOneShot(customCancelClip);
            }

            // Set message override to prevent closure right after cancellation
            messageOverrideTime = Time.time + 4.0f;

            player.ShowInformation(cancelMsg, 4f);
            Logger.LogInfo("BombrushDelivery mission cancelled by user.");
        }

        // --- Late Update ---
        // Hides minimap pins when they are not in use.
        void LateUpdate()
        {
            // Running after Update means pin visibility reflects state changes made earlier in the
            // same frame.
            if (!ModEnabled.Value || !BombrushDeliveryEnabled.Value) return;
            UpdateMapPinVisibility();
        }

        /// <summary>
        /// A pin is shown only when pins are enabled, a mission runs, it is that pin's phase and
        /// its target lies on the current stage; SetActive is called only when the wanted state
        /// differs from the current one.
        /// </summary>
        private void UpdateMapPinVisibility()
        {
            Stage currentStage = Core.Instance?.BaseModule?.CurrentStage ?? (Stage)(-1);
            int currentStageID = (int)currentStage;
            bool visibilityEnabled = Enable3DPins.Value;

            if (pickupMapPin != null && pickupMapPin.gameObject != null)
            {
                bool show = visibilityEnabled && isDelivering && isPickingUp && pickupTargetPoint != null && pickupTargetPoint.StageID == currentStageID;
                if (pickupMapPin.gameObject.activeSelf != show)
                    pickupMapPin.gameObject.SetActive(show);
            }

            if (dropoffMapPin != null && dropoffMapPin.gameObject != null)
            {
                bool show = visibilityEnabled && isDelivering && !isPickingUp && deliveryTargetPoint != null && deliveryTargetPoint.StageID == currentStageID;
                if (dropoffMapPin.gameObject.activeSelf != show)
                    dropoffMapPin.gameObject.SetActive(show);
            }
        }

        /// <summary>
        /// Parks both markers far below the origin and hides both pins; used on cancel, on
        /// completion and when a new mission replaces a running one.
        /// </summary>
        private void ResetMapMarkers()
        {
            if (pickupMarkerObj != null)
            {
                pickupMarkerObj.transform.position = HiddenMarkerPosition;
            }
            if (dropoffMarkerObj != null)
            {
                dropoffMarkerObj.transform.position = HiddenMarkerPosition;
            }

            if (pickupMapPin != null && pickupMapPin.gameObject != null) pickupMapPin.gameObject.SetActive(false);
            if (dropoffMapPin != null && dropoffMapPin.gameObject != null) dropoffMapPin.gameObject.SetActive(false);
        }

        /// <summary>
        /// Maps a bracketed tag in the file name, compared in upper case, to a stage number; the
        /// first matching test wins and named tags come before [IDn] tags, so "Roof [Mall] [ID4]"
        /// yields 6. A name with no known tag returns -1 and the file is skipped.
        /// </summary>
        private int GetStageIDFromFilename(string filename)
        {
            string upper = filename.ToUpper();
            if (upper.Contains("[MILLENNIUMSQUARE]") || upper.Contains("[MILLENIUMSQUARE]") || upper.Contains("[SQUARE]")) return 11;
            if (upper.Contains("[VERSUMHILL]") || upper.Contains("[VERSUM]") || upper.Contains("[DOWNHILL]")) return 4;
            if (upper.Contains("[HIDEOUT]")) return 5;
            if (upper.Contains("[MILLENIUMMALL]") || upper.Contains("[MALL]")) return 6;
            if (upper.Contains("[MATAAN]") || upper.Contains("[BASE]")) return 7;
            if (upper.Contains("[PRELUDE]")) return 8;
            if (upper.Contains("[PYRAMIDISLAND]") || upper.Contains("[PYRAMIDS]")) return 9;
            if (upper.Contains("[BRINKTERMINAL]") || upper.Contains("[BRINK]") || upper.Contains("[TOWER]")) return 12;
            if (upper.Contains("[ID4]")) return 4;
            if (upper.Contains("[ID3]")) return 3;
            if (upper.Contains("[ID5]")) return 5;
            if (upper.Contains("[ID6]")) return 6;
            if (upper.Contains("[ID7]")) return 7;
            if (upper.Contains("[ID8]")) return 8;
            if (upper.Contains("[ID9]")) return 9;
            if (upper.Contains("[ID11]")) return 11;
            if (upper.Contains("[ID12]")) return 12;
            return -1;
        }

        /// <summary>
        /// Rebuilds the point list from every .txt file under config/Locations, subfolders
        /// included. Only the first line is read: the text before its first '|' must be three
        /// comma-separated invariant-culture floats. "12.5, 3, -40|note" gives (12.5, 3, -40),
        /// since NumberStyles.Float allows surrounding spaces; "12,5,3,-40" splits into four parts
        /// and the file is skipped.
        /// </summary>
        void LoadDeliveryLocations()
        {
            loadedDeliveryPoints.Clear();
            string locPath = Path.Combine(Paths.ConfigPath, "Locations");
            Logger.LogInfo($"[BombrushDelivery] Looking for locations in: {locPath}");

            int loadedCount = 0;

            if (Directory.Exists(locPath))
            {
                var files = Directory.GetFiles(locPath, "*.txt", SearchOption.AllDirectories);
                Logger.LogInfo($"BombrushDelivery: Found {files.Length} total .txt files to parse.");

                foreach (var file in files)
                {
                    try
                    {
                        string filename = Path.GetFileNameWithoutExtension(file);
                        int stageID = GetStageIDFromFilename(filename);
                        if (stageID == -1)
                        {
                            continue;
                        }

                        string[] allLines = File.ReadAllLines(file);
                        if (allLines.Length == 0) continue;

                        string firstLine = allLines[0].Split('|')[0];
                        string[] parts = firstLine.Split(',');

                        if (parts.Length == 3 &&
                            float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) &&
                            float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y) &&
                            float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                        {
                            loadedDeliveryPoints.Add(new DeliveryPoint
                            {
                                Position = new Vector3(x, y, z),
                                LocationName = filename,
                                StageID = stageID
                            });
                            loadedCount++;
                        }
                        else
                        {
                            Logger.LogWarning($"Skipping file {file}: Could not parse position coordinates from the first line.");
                        }
                    }
                    catch (Exception ex) { Logger.LogError($"Failed to parse location file {file}: {ex.Message}"); }
                }
                Logger.LogInfo($"BombrushDelivery: Successfully loaded {loadedCount} valid delivery points.");
            }
            else
            {
                Logger.LogWarning($"BombrushDelivery: 'Locations' folder not found at expected path: {locPath}");
            }
        }

        /// <summary>
        /// Picks a random pickup from all points, then a random dropoff among points that differ
        /// from it in position or stage, and a random package name. Calling it mid-mission replaces
        /// the mission after resetting the old markers. Fee timers start at pickup, not here.
        /// </summary>
        public void StartDeliveryMission()
        {
            if (loadedDeliveryPoints.Count < 2)
            {
                ShowMessage("Need at least 2 locations to start a two-path mission!", 3f);
                return;
            }

            Player player = WorldHandler.instance?.GetCurrentPlayer();
            if (player == null) return;

            if (isDelivering)
            {
                ResetMapMarkers();
            }

            Stage currentStage = Core.Instance?.BaseModule?.CurrentStage ?? (Stage)(-1);
            var availableForPickup = loadedDeliveryPoints.ToList();
            if (availableForPickup.Count == 0)
            {
                ShowMessage("No valid pickup targets found!", 3f);
                return;
            }

            // The int overload of Random.Range excludes its max, so the index stays inside the
            // list.
            int pickupIndex = UnityEngine.Random.Range(0, availableForPickup.Count);
            pickupTargetPoint = availableForPickup[pickupIndex];

            // Points with the pickup's position and stage are excluded, so duplicate location
            // files never become the dropoff; if every point is such a duplicate no mission
            // starts.
            var availableForDropoff = loadedDeliveryPoints.Where(p => p.Position != pickupTargetPoint.Position || p.StageID != pickupTargetPoint.StageID).ToList();
            if (availableForDropoff.Count == 0)
            {
                ShowMessage("Cannot find a distinct Dropoff location!", 3f);
                return;
            }

            int dropoffIndex = UnityEngine.Random.Range(0, availableForDropoff.Count);
            deliveryTargetPoint = availableForDropoff[dropoffIndex];

            // Names come from the full list; only those also in packageSoundFileMap have an item
            // sound.
            deliveryPackageName = packageNames[UnityEngine.Random.Range(0, packageNames.Count)];

            isDelivering = true;
            isPickingUp = true;
            deliveryStartTime = Time.time;
            // Resetting the flag lets the 15-minute warning fire again for this mission.
            hurryUpWarningShown = false;

            // The reward base is straight-line distance from player to pickup plus pickup to
            // dropoff, taken now; 150 + 350 = 500 units, later paid as 1000 boost. Points on
            // different stages are still subtracted as plain vectors.
            float distToPickup = Vector3.Distance(player.transform.position, pickupTargetPoint.Position);
            float distToDropoff = Vector3.Distance(pickupTargetPoint.Position, deliveryTargetPoint.Position);
            deliveryDistanceTotal = distToPickup + distToDropoff;

            if (pickupMarkerObj != null && pickupMapPin != null)
            {
                // Moving the marker is what places the pin; the pin is reinitialised and relinked,
                // and cycling enabled makes Unity call its OnDisable and OnEnable if it defines
                // them.
                pickupMarkerObj.transform.position = pickupTargetPoint.Position;
                pickupMapPin.InitMapPin(MapPin.PinType.StoryObjectivePin);
                pickupMapPin.AssignGameplayEvent(pickupMarkerObj);
                pickupMapPin.enabled = false;
                pickupMapPin.enabled = true;
            }

            string dispMsg;
            if ((int)currentStage == pickupTargetPoint.StageID)
            {
                dispMsg = $"<color=#33CCFF>NEW ORDER (Local Pickup):</color> Go to <color=#33CCFF>PICKUP:</color> <color=#AAFFDD>{pickupTargetPoint.LocationName}</color>";
            }
            else
            {
                dispMsg = $"<color=#33CCFF>NEW ORDER (Remote Pickup):</color> Go to <color=#33CCFF>PICKUP:</color> <color=#AAFFDD>{pickupTargetPoint.LocationName}</color>";
            }

            if (customIncomingClip != null && audioSource != null)
            {
                audioSource.PlayOneShot(customIncomingClip);
            }

            // Set message override to prevent closure right after starting
            messageOverrideTime = Time.time + 5.0f;
            player.ShowInformation(dispMsg, 5f);
        }

        /// <summary>
        /// Switches to the carrying phase and stamps packageAcquiredTime, which every fee-mode
        /// threshold is measured from; the pickup marker is parked and the dropoff marker moved to
        /// the target.
        /// </summary>
        private void CompletePickup(Player player)
        {
            isPickingUp = false;
            packageAcquiredTime = Time.time;

            if (customPickupClip != null && audioSource != null)
            {
                audioSource.PlayOneShot(customPickupClip);
            }

            if (pickupMarkerObj != null)
            {
                pickupMarkerObj.transform.position = HiddenMarkerPosition;
            }
            if (pickupMapPin != null && pickupMapPin.gameObject != null)
            {
                pickupMapPin.gameObject.SetActive(false);
            }

            if (dropoffMarkerObj != null && dropoffMapPin != null)
            {
                dropoffMarkerObj.transform.position = deliveryTargetPoint.Position;
                dropoffMapPin.InitMapPin(MapPin.PinType.StoryObjectivePin);
                dropoffMapPin.AssignGameplayEvent(dropoffMarkerObj);
                dropoffMapPin.enabled = false;
                dropoffMapPin.enabled = true;
            }

            string msg;
            Stage currentStage = Core.Instance?.BaseModule?.CurrentStage ?? (Stage)(-1);
            if ((int)currentStage == deliveryTargetPoint.StageID)
            {
                msg = $"PACKAGE <color=#FFFFAD>{deliveryPackageName}</color> <color=#76EE00>ACQUIRED!</color> Local Dropoff: <color=#AAFFDD>{deliveryTargetPoint.LocationName}</color>";
            }
            else
            {
                msg = $"PACKAGE <color=#FFFFAD>{deliveryPackageName}</color> <color=#76EE00>ACQUIRED!</color> Go to <color=#33CCFF>DROPOFF:</color> <color=#AAFFDD>{deliveryTargetPoint.LocationName}</color>";
            }

            // Set message override to prevent closure right after pickup confirmation
            messageOverrideTime = Time.time + 5.0f;
            ShowMessage(msg, 5f);
        }

        /// <summary>
        /// Clears the mission before paying, so Update stops tracking at once. The reward is twice
        /// deliveryDistanceTotal; with fee mode, time since pickup picks one adjustment in this
        /// order: over 1200 s costs 900, under 240 s adds 1000, under 480 s adds 500, otherwise
        /// none. For 500 units of distance: 1000 base, 2000 if delivered in 200 s, 100 if delivered
        /// in 1300 s.
        /// </summary>
        private void CompleteDelivery(Player player)
        {
            isDelivering = false;
            isPickingUp = false;
            pickupTargetPoint = null;
            deliveryTargetPoint = null;
            ResetMapMarkers();

            float finalReward = deliveryDistanceTotal * 2.0f;
            string extraMsg = "";
            AudioClip selectedExtraSound = null;

            if (FeeModeEnabled.Value)
            {
                float elapsedSincePickup = Time.time - packageAcquiredTime;
                if (elapsedSincePickup > LateFeeThreshold)
                {
                    float penalty = -900f;
                    finalReward += penalty;
                    extraMsg = "<color=#FF0000>Too slow! Late Delivery! | -900 Boost Units</color>";
                    selectedExtraSound = customIncomingClip;
                }
                else if (elapsedSincePickup < HyperfunkDeliveryThreshold)
                {
                    finalReward += 1000f;
                    extraMsg = $"{RainbowString("Hyperfunk Delivery! Delivery Under 4 minutes?!")} | <color=#FFEE00>+ 1000 Extra Boost Units Received</color>";
                    selectedExtraSound = customHyperfunkClip;
                }
                else if (elapsedSincePickup < BombrushDeliveryThreshold)
                {
                    finalReward += 500f;
                    extraMsg = "<color=#4DE94C>Bombrush Delivery! Delivery under 8 minutes</color> | <color=#FFEE00>+ 500 Boost Extra Units Received!</color>";
                    selectedExtraSound = customIncomingClip;
                }
            }

            // The reward passes through HarderChargePatch like any other change, so with it on the
            // boost given is scaled while the stats keep the unscaled value; a late short trip can
            // go negative, 2 × 100 - 900 = -700, and then counts as a drain.
            player.AddBoostCharge(finalReward);
            currentStats.DeliveriesDone++;
            currentStats.TotalBoost += finalReward;

            if (isTimeTrialActive)
            {
                // Counted only while the trial is still active; a trial past its end time has
                // already been closed by Update.
                timeTrialDeliveriesCount++;
            }

            SaveStats();
            // The package name is passed as an argument because the field is cleared right after.
            StartCoroutine(PlayAnimationAndResume(player, finalReward, deliveryPackageName, extraMsg, selectedExtraSound));

            deliveryPackageName = "";
        }

        /// <summary>
        /// Wraps each character in its own color tag, stepping hue evenly from 0 at the first
        /// character to 1 at the last; a 5-character text gets hues 0, 0.25, 0.5, 0.75 and 1. A
        /// single character uses divisor 1, and an empty text returns an empty string.
        /// </summary>
        private string RainbowString(string text)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            int len = text.Length;
            for (int i = 0; i < len; i++)
            {
                float hue = (float)i / (len > 1 ? len - 1 : 1);
                Color color = Color.HSVToRGB(hue, 0.55f, 1.0f);
                string hex = ColorUtility.ToHtmlStringRGB(color);
                sb.Append($"<color=#{hex}>{text[i]}</color>");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Plays the victory sequence after a delivery. It builds the message from stats already
        /// updated for this delivery; if the private animator and a Rigidbody are found, it
        /// disables the Player component, holds it in place each frame and plays the dance for
        /// VictoryDanceDuration seconds, with the item sound one second in. Otherwise it only shows
        /// the message. A non-empty bonus or penalty message follows 0.2 s later.
        /// </summary>
        private IEnumerator PlayAnimationAndResume(Player player, float reward, string packageName, string extraMsg, AudioClip extraSound)
        {
            string danceClipName = VictoryDanceName.Value;
            float waitDuration = VictoryDanceDuration.Value;

            bool animationPlayed = false;
            Animator anim = null;
            Rigidbody rb = player.GetComponent<Rigidbody>();
            Vector3 storedPosition = player.transform.position;

            // Same shortening rules as ShowStats.
            float totalBoost = currentStats.TotalBoost;
            string tbShort;
            if (totalBoost >= 1000f)
            {
                // CultureInfo.InvariantCulture keeps 'F1' printing a literal decimal point (.) on every system locale.
                tbShort = (totalBoost / 1000f).ToString("F1", CultureInfo.InvariantCulture) + "K";
            }
            else
            {
                tbShort = Mathf.RoundToInt(totalBoost).ToString();
            }

            string dd;
            if (currentStats.DeliveriesDone > 999)
                dd = "999+";
            else
                dd = currentStats.DeliveriesDone.ToString();

            string statsSuffix = $" | <color=#5555FF>DONE: {dd} EARN: {tbShort}</color>";
            string completeMsg = $"<color=#76EE00>DELIVERY COMPLETE!</color> Delivered <color=#FFFFAD>{packageName}</color>! Reward: <color=#76EE00>{Mathf.RoundToInt(reward)}</color> Boost Units. (Added to Boostpack) {statsSuffix}";
            Logger.LogMessage($"[Delivery Complete] {completeMsg}");

            // Item-specific sound, played during the victory dance
            AudioClip itemSoundToPlay = null;
            // The lookup ignores case, matching the map's comparer; names outside the map play
            // nothing.
            if (customItemClips.TryGetValue(packageName, out AudioClip itemClip))
            {
                itemSoundToPlay = itemClip;
            }

            if (animField != null && rb != null)
            {
                try
                {
                    anim = (Animator)animField.GetValue(player);

                    if (anim != null)
                    {
                        player.SwitchToEquippedMovestyle(false, false, true, true);
                        // A disabled Player behaviour gets no Update calls from Unity, which is
                        // what takes control away during the dance.
                        player.enabled = false;

                        rb.velocity = Vector3.zero;
                        rb.angularVelocity = Vector3.zero;

                        // Play the completion sound together with the victory dance
                        if (customCompletionClip != null && audioSource != null)
                        {
                            audioSource.PlayOneShot(customCompletionClip);
                        }

                        // Layer -1 with normalized time 0 restarts the named state from its
                        // beginning on the first layer that has it.
                        anim.Play(danceClipName, -1, 0f);

                        ShowMessage(completeMsg, waitDuration);
                        animationPlayed = true;
                    }
                }
                catch (Exception ex) { Logger.LogError($"[BombrushDelivery] Error setting up animation: {ex.Message}."); }
            }

            if (animationPlayed)
            {
                float elapsedTime = 0f;

                while (elapsedTime < waitDuration)
                {
                    // Rewriting position and velocity every frame holds the character where the
                    // delivery ended even while physics keeps acting.
                    player.transform.position = storedPosition;
                    rb.velocity = Vector3.zero;

                    // Play the item sound once, one second into the dance
                    if (itemSoundToPlay != null && audioSource != null && elapsedTime >= 1.0f)
                    {
                        audioSource.PlayOneShot(itemSoundToPlay);
                        // Clearing the local makes the item sound play once.
                        itemSoundToPlay = null;
                    }

                    elapsedTime += Time.deltaTime;
                    yield return null;
                }
                // Control returns only after the full duration.
                player.enabled = true;
            }
            else
            {
                // Re-enables the player in case an exception struck after it was disabled.
                if (player != null && !player.enabled) player.enabled = true;
                ShowMessage(completeMsg, 5f);
            }

            if (!string.IsNullOrEmpty(extraMsg))
            {
                // The short wait separates the bonus message from the completion message.
                yield return new WaitForSeconds(0.2f);
                if (extraSound != null && audioSource != null)
                {
                    audioSource.PlayOneShot(extraSound);
                }
                // Block chat closure to let long bonus announcements display correctly
                messageOverrideTime = Time.time + 4.0f;
                ShowMessage(extraMsg, 4f);
            }
        }

        /// <summary>
        /// Shows text on whoever is the current player at call time, not on a stored reference;
        /// with no player it does nothing.
        /// </summary>
        private void ShowMessage(string text, float duration = 3f)
        {
            Player current = WorldHandler.instance?.GetCurrentPlayer();
            if (current != null) current.ShowInformation(text, duration);
        }

        /// <summary>
        /// Same behaviour as ShowMessage with a required duration; used for the per-frame mission
        /// prompts.
        /// </summary>
        private void DisplayDistance(string text, float duration)
        {
            Player current = WorldHandler.instance?.GetCurrentPlayer();
            if (current != null) current.ShowInformation(text, duration);
        }

        /// <summary>
        /// Runs for each scene load: resolves Packs/&lt;ActivePack&gt;, and if missing creates it
        /// and stops, so a new pack folder takes effect from the next load. A Single load forgets
        /// processed renderers, so the whole new scene is scanned; an additive load keeps the set,
        /// so renderers already handled are skipped. Skybox replacement then retries on a
        /// coroutine.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (!ModEnabled.Value) return;

            string selectedPackName = ActivePackName.Value;
            if (string.IsNullOrEmpty(selectedPackName)) return;

            string packPath = Path.Combine(PacksFolderPath, selectedPackName);

            // Ensure the pack directory exists so users can drop files in later without restarting
            if (!Directory.Exists(packPath))
            {
                Directory.CreateDirectory(packPath);
                return;
            }

            if (mode == LoadSceneMode.Single)
            {
                processedRenderers.Clear();
                replacedTextures.Clear();
            }

            // We pass the scene object so we can scan it immediately 
            // (because the scene is valid right now in this event)
            ScanAndApplyRenderers(packPath, scene);
            StartCoroutine(DelayedSkyboxReplacement(packPath));
        }

        /// <summary>
        /// Tries up to 10 times, 0.05 s apart, about half a second in all, to swap one skybox
        /// texture. It checks _MainTex, _Tex and _Cubemap in that order and stops at the first
        /// whose texture has a matching PNG. Exceptions are swallowed and the attempt repeats; when
        /// no matching PNG exists it simply runs out of attempts.
        /// </summary>
        private IEnumerator DelayedSkyboxReplacement(string packPath)
        {
            const int maxAttempts = 10;
            float waitDuration = 0.05f;

            for (int i = 1; i <= maxAttempts; ++i)
            {
                bool foundSkybox = false;

                try
                {
                    // 1. Locate the Skybox Material
                    if (RenderSettings.skybox != null)
                    {
                        Material skyboxMaterial = RenderSettings.skybox;

                        // A list of common texture property names found in Unity Shaders
                        string[] propertyNames = { "_MainTex", "_Tex", "_Cubemap" }; // Add more if your mod requires

                        foreach (string prop in propertyNames)
                        {
                            if (skyboxMaterial.HasProperty(prop))
                            {
                                Texture currentTexture = skyboxMaterial.GetTexture(prop);
                                if (currentTexture == null) continue;

                                // Name Processing: First strip Unity's internal (Instance) suffix, then sanitize 
                                // any character that actively breaks .NET path validation (like question marks).
                                string rawName = currentTexture.name.Replace(" (Instance)", "").Trim();
                                // Characters invalid in file names are dropped, so "sky?night"
                                // becomes "skynight" and the name is usable as a file name.
                                string baseTextureFileName = new string(rawName.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray());

                                if (string.IsNullOrEmpty(baseTextureFileName)) continue;

                                // 2. Construct Paths
                                string pngPath = Path.Combine(packPath, baseTextureFileName + ".png");

                                // 3. Check & Apply Logic
                                if (File.Exists(pngPath))
                                {
                                    Texture2D newTexture = LoadTexture(pngPath);

                                    if (newTexture != null)
                                    {
                                        // SAFETY: Clone the skybox material so we don't permanently edit the global game asset.
                                        // If we didn't, your replacement skybox would persist into the Main Menu or other stages 
                                        // even if those stages didn't have your replacement textures, creating visual mismatches.
                                        Material skyboxClone = new Material(skyboxMaterial);
                                        skyboxClone.SetTexture(prop, newTexture);

                                        RenderSettings.skybox = skyboxClone;
                                        foundSkybox = true;
                                        break; // Stop checking other properties for this material
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception) { }

                if (foundSkybox) break;
                yield return new WaitForSeconds(waitDuration);
            }
        }

        /// <summary>
        /// Returns the cached texture for a path already decoded; otherwise decodes the file with
        /// LoadImage, which resizes the 2x2 placeholder to the image size, names it after the file
        /// and caches it. A failed decode returns null and is not cached, so the path is tried
        /// again next time. The cache is never cleared, so each file is decoded once per session.
        /// </summary>
        public Texture2D LoadTexture(string filePath)
        {
            if (textureCache.ContainsKey(filePath)) return textureCache[filePath];
            if (!File.Exists(filePath)) return null;

            try
            {
                byte[] imageData = File.ReadAllBytes(filePath);
                Texture2D tex = new Texture2D(2, 2);

                if (tex.LoadImage(imageData))
                {
                    tex.name = Path.GetFileNameWithoutExtension(filePath); // Ensure the new texture has the proper name
                    textureCache[filePath] = tex;
                    return tex;
                }
            }
            catch (Exception ex) { Logger.LogError($"Error loading texture from {filePath}: {ex.Message}"); }
            return null;
        }

        /// <summary>
        /// Walks every renderer under the scene's root objects, inactive ones included, once each
        /// as tracked by processedRenderers. In each material a texture named N is replaced by
        /// &lt;pack&gt;/N.png when that file exists: first the main texture, then the first
        /// emission property with a match.
        /// </summary>
        private void ScanAndApplyRenderers(string packPath, Scene scene)
        {
            GameObject[] rootObjects = scene.GetRootGameObjects();

            foreach (GameObject root in rootObjects)
            {
                Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);

                foreach (Renderer rend in renderers)
                {
                    if (processedRenderers.Contains(rend)) continue;
                    processedRenderers.Add(rend);

                    // STEP A: READ-ONLY SCAN - Check materials without triggering 'materials' instancing
                    Material[] sharedMats = rend.sharedMaterials;
                    // Set on the first successful replacement; from then on sharedMats holds this
                    // renderer's own copies, so later edits in the loop go to them.
                    bool needsInstance = false;

                    for (int j = 0; j < sharedMats.Length; j++)
                    {
                        Material mat = sharedMats[j];
                        if (mat == null) continue;

                        // 1. MAIN TEX SCAN
                        if (mat.HasProperty("_MainTex"))
                        {
                            Texture origTex = mat.mainTexture;
                            if (origTex != null)
                            {
                                string texName = origTex.name.Replace(" (Instance)", "").Trim();
                                // Falls back to the material's name when the texture name is
                                // empty.
                                if (string.IsNullOrEmpty(texName)) texName = mat.name.Replace(" (Instance)", "").Trim();
                                // Disabling the renderer and breaking out skips its remaining
                                // materials; copies made before this point are still assigned in
                                // step B.
                                if (HideCypherSpot.Value && texName == "characterSelectSpotTex")
                                {
                                    rend.enabled = false;
                                    break;
                                }

                                string pngPath = Path.Combine(packPath, texName + ".png");
                                if (File.Exists(pngPath))
                                {
                                    Texture2D customTex = LoadTexture(pngPath);
                                    if (customTex != null)
                                    {
                                        // LAZILY INSTANTIATE IF SUCCESSFUL
                                        if (!needsInstance)
                                        {
                                            // Reading materials gives the renderer its own copies,
                                            // so shared assets used by other renderers stay
                                            // untouched; index j is re-read so the copy is edited.
                                            sharedMats = rend.materials;
                                            mat = sharedMats[j];
                                            needsInstance = true;
                                        }

                                        mat.mainTexture = customTex;
                                        // Only records names; the set is cleared on Single loads.
                                        replacedTextures.Add(texName);
                                    }
                                }
                            }
                        }

                        // 2. EMISSION TEX SCAN
                        string[] emissionProps = { "_EmissionMap", "_EmissionTex", "_Emission", "_Emissive" };
                        foreach (string prop in emissionProps)
                        {
                            if (mat.HasProperty(prop))
                            {
                                Texture emTex = mat.GetTexture(prop);
                                if (emTex != null)
                                {
                                    string texName = emTex.name.Replace(" (Instance)", "").Trim();
                                    string pngPath = Path.Combine(packPath, texName + ".png");
                                    if (File.Exists(pngPath))
                                    {
                                        Texture2D customTex = LoadTexture(pngPath);
                                        if (customTex != null)
                                        {
                                            // LAZILY INSTANTIATE IF SUCCESSFUL
                                            if (!needsInstance)
                                            {
                                                sharedMats = rend.materials;
                                                mat = sharedMats[j];
                                                needsInstance = true;
                                            }

                                            mat.SetTexture(prop, customTex);
                                            // The keyword and a white emission color make the new
                                            // emission map show at full strength on shaders that
                                            // use them.
                                            mat.EnableKeyword("_EMISSION");
                                            if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Color.white);
                                            replacedTextures.Add(texName);
                                            // Only the first emission property with a matching
                                            // file is replaced.
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // STEP B: ONLY INSTANTIATE IF NEEDED
                    if (needsInstance) rend.materials = sharedMats;
                }
            }
        }

        /// <summary>
        /// A 1x1 RGBA32 texture without mipmaps whose only pixel is fully transparent; Apply
        /// uploads the pixel to the GPU.
        /// </summary>
        private Texture2D CreateTransparentTexture()
        {
            Texture2D tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            tex.SetPixel(0, 0, new Color(0, 0, 0, 0));
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Same as the transparent texture but with one opaque black pixel.
        /// </summary>
        private Texture2D CreateBlackTexture()
        {
            Texture2D tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            tex.SetPixel(0, 0, Color.black);
            tex.Apply();
            return tex;
        }

        // --- VARIABLE INITIALIZATION ---
        private Texture2D transparentTexture;
        public Texture2D blackTexture;
        /// <summary>
        /// Keyed by full file path.
        /// </summary>
        private Dictionary<string, Texture2D> textureCache = new Dictionary<string, Texture2D>();
        private HashSet<string> replacedTextures = new HashSet<string>();
        /// <summary>
        /// Keeps renderer references across additive loads; cleared on each Single load.
        /// </summary>
        private HashSet<Renderer> processedRenderers = new HashSet<Renderer>();
        private List<DeliveryPoint> loadedDeliveryPoints = new List<DeliveryPoint>();

        /// <summary>
        /// With isPickingUp this encodes three states: idle (false, false), heading to pickup
        /// (true, true) and carrying (true, false).
        /// </summary>
        public bool isDelivering = false;
        private bool isPickingUp = false;
        /// <summary>
        /// Cleared after each completion; the victory coroutine receives its own copy.
        /// </summary>
        private string deliveryPackageName = "";
        private bool hurryUpWarningShown = false;

        private DeliveryPoint deliveryTargetPoint;
        private DeliveryPoint pickupTargetPoint;
        /// <summary>
        /// Set at mission start; the base reward is twice this value.
        /// </summary>
        private float deliveryDistanceTotal;
        private float deliveryStartTime;
        /// <summary>
        /// Fee thresholds are measured from this, not from the mission start.
        /// </summary>
        private float packageAcquiredTime;

        /// <summary>
        /// Parking place for idle markers, 100000 units below the origin.
        /// </summary>
        private readonly Vector3 HiddenMarkerPosition = new Vector3(0, -100000, 0);

        // Fee Mode thresholds (seconds since pickup)
        private const float LateQuarterHourThreshold = 900f; // 15 minutes
        private const float LateFeeThreshold = 1200f; // 20 minutes
        private const float HyperfunkDeliveryThreshold = 240f; // 4 minutes
        private const float BombrushDeliveryThreshold = 480f; // 8 minutes

        // Time Trial Mode state
        private bool isTimeTrialActive = false;
        /// <summary>
        /// An absolute Time.time value; the trial ends on the first key-free frame at or after it.
        /// </summary>
        private float timeTrialEndTime = 0f;
        private int timeTrialDeliveriesCount = 0;
        private const float TimeTrialDuration = 1800f; // 30 minutes

        /// <summary>
        /// Created in Awake and kept across scenes; the map pins are linked to them.
        /// </summary>
        public GameObject pickupMarkerObj;
        public GameObject dropoffMarkerObj;
        private MapPin pickupMapPin;
        private MapPin dropoffMapPin;
        /// <summary>
        /// FieldInfo for Player's private anim field, looked up once; null disables the dance.
        /// </summary>
        private FieldInfo animField;
        /// <summary>
        /// Missions draw their package name from this list; matching with packageSoundFileMap is by
        /// name, ignoring case.
        /// </summary>
        private List<string> packageNames = new List<string>
        {
            "Cat Pet Supplies", "Jumbo Meal For Two", "Chopu Chopu Chop Suey", "2x Cold Brew Coffee Can", "Plant Based Boxed Meal",
            "Cyberhead Maintance Kit", "Neon Spray Paint Box Set", "Sealed Vinyl Records", "Bag of Tools", "Forgotten Cellphone",
            "Urgent Documents", "Tulp Tech Floral Gift", "Pack of Holographic Stickers", "Box of Buggers Shoes", "Forgotten Backpack",
            "Handmade Pottery Mug", "Destronator Comic Magazine", "Oversized Coat", "two (2) Tasty Treats", "Pack of batteries",
            "Grand Bazaar Bag", "Replacement Light Bulb", "Bullseye Dollar Store Bag", "Sport Equipment Duffle Bag", "ESTA Audio Plugs",
            "Collector Action Figure", "Pair of reading glasses", "Sealed box of cereal", "Simple USB Drive", "Chilled Energy Drink 4-Pack",
            "Forgotten Keychains", "Cyber Limbs Oil 24oz", "New FLIF CD Album", "3Foot Delivery Package", "Dash Rabbit Delivery Package",
            "Green Bubble Shop Bag", "Super Market Grocery Bag", "Future Fashion Shop Bag", "Barado Mini-Synth in its Box",
            "Flux Store Shop Bag", "Shrimpy Champ Spicy-Hot Big Meal", "Portable Videogame Console", "Taco Parade 'Parrillada' Meal",
            "NNILOS Records Encrypted Invoice", "ESTA Hi-Fi Headphones", "Chopu Chopu Noodle Mega Bowl", "Turntable Part"
        };

        // --- NO-BOOST TRAIL OPTION (OR ANY BOOST EFFECTS AS A MATTER OF FACT) ---
        // Hides the boost trail after every trail update when enabled in config
        [HarmonyPatch(typeof(Reptile.Player), "UpdateTrails")]
        public static class NoBoostTrailPatch
        {
            /// <summary>
            /// Runs after each UpdateTrails, so whatever the game set this frame is overwritten
            /// with zero lifetime and width and a disabled renderer. Any exception is swallowed so
            /// a failure here cannot interrupt the game's update.
            /// </summary>
            public static void Postfix(Reptile.Player __instance)
            {
                if (Plugin.Instance != null && Plugin.Instance.NoBoostTrailEnabled.Value)
                {
                    try
                    {
                        // Fetch the private boostpackTrail field via Traverse
                        TrailRenderer boostpackTrail = Traverse.Create(__instance).Field("boostpackTrail").GetValue<TrailRenderer>();
                        if (boostpackTrail != null)
                        {
                            boostpackTrail.time = 0f;
                            boostpackTrail.startWidth = 0f;
                            boostpackTrail.enabled = false;
                        }
                    }
                    catch { }
                }
            }
        }

        // Fallback patch for BoostCore, Spark, ParticleSpark, and boostPackRenderer visual particle features
        [HarmonyPatch(typeof(Boostpack), "LateUpdate")]
        public static class NoBoostParticlesPatch
        {
            /// <summary>
            /// Runs after every Boostpack.LateUpdate and switches off the core, spark, particle and
            /// renderer objects found by private field name. The patch only switches them off;
            /// nothing here turns them back on when the option is cleared.
            /// </summary>
            public static void Postfix(Boostpack __instance)
            {
                if (Plugin.Instance != null && Plugin.Instance.NoBoostTrailEnabled.Value)
                {
                    try
                    {
                        // BoostCore
                        Transform boostCore = Traverse.Create(__instance).Field("BoostCore").GetValue<Transform>();
                        if (boostCore != null) boostCore.gameObject.SetActive(false);

                        // Spark
                        Transform spark = Traverse.Create(__instance).Field("Spark").GetValue<Transform>();
                        if (spark != null) spark.gameObject.SetActive(false);

                        // ParticleSpark
                        GameObject particleSpark = Traverse.Create(__instance).Field("ParticleSpark").GetValue<GameObject>();
                        if (particleSpark != null) particleSpark.SetActive(false);

                        // boostpackRenderer
                        Renderer boostpackRenderer = Traverse.Create(__instance).Field("boostPackRenderer").GetValue<Renderer>();
                        if (boostpackRenderer != null) boostpackRenderer.enabled = false;
                    }
                    catch { }
                }
            }
        }

        [HarmonyPatch(typeof(Reptile.CharacterVisual), "SetBoostpackEffect")]
        public static class NoBoostCharacterVisualPatch
        {
            /// <summary>
            /// Harmony matches the ref parameter to the original by name, so it must stay named
            /// set; forcing Off before the original runs means the original only sees Off while the
            /// option is on.
            /// </summary>
            public static void Prefix(ref Reptile.BoostpackEffectMode @set)
            {
                if (Plugin.Instance != null && Plugin.Instance.NoBoostTrailEnabled.Value)
                {
                    @set = Reptile.BoostpackEffectMode.Off;
                }
            }
        }

        [HarmonyPatch(typeof(Mapcontroller), "CreatePins")]
        public static class MapControllerPatch
        {
            /// <summary>
            /// Runs after the map creates its own pins, so the prefab and pins group read by
            /// CreateBombrushDeliveryMapPins exist. ModEnabled is not tested because Awake applies
            /// this patch only when it is true.
            /// </summary>
            public static void Postfix(Mapcontroller __instance)
            {
                if (Plugin.Instance != null && Plugin.Instance.BombrushDeliveryEnabled.Value)
                {
                    Plugin.Instance.CreateBombrushDeliveryMapPins(__instance);
                }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.AddBoostCharge))]
        private class HarderChargePatch
        {
            /// <summary>
            /// Scales every AddBoostCharge call, delivery rewards and cancel penalty included:
            /// positive amounts by GainRatio, negative ones by DrainRatio, zero untouched. +300 at
            /// 0.1 becomes +30; -50 at 1.0 stays -50.
            /// </summary>
            static void Prefix(ref float amount)
            {
                if (Plugin.Instance != null && Plugin.Instance.ModEnabled.Value && Plugin.Instance.HarderChargeEnabled.Value)
                {
                    if (amount > 0f) amount *= Plugin.Instance.HarderChargeRatio.Value;
                    else if (amount < 0f) amount *= Plugin.Instance.BoostDrainRatio.Value;
                }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.EndGraffitiMode))]
        private class DirtyTaggingPatch
        {
            /// <summary>
            /// After every exit from graffiti mode, calls AllowRedoGrafspots on the current world
            /// handler when DirtyTagging is on.
            /// </summary>
            static void Postfix()
            {
                if (Plugin.Instance != null && Plugin.Instance.ModEnabled.Value && Plugin.Instance.DirtyTaggingEnabled.Value)
                {
                    WorldHandler.instance.AllowRedoGrafspots();
                }
            }
        }
    }
}
