// Stand-in for the game's own assembly (namespace Reptile), which no registry serves. It holds
// only the classes and members that the plugin, its patches, the example and the tests call, each
// doing the game's part plainly; what the game shows the player is printed. The methods the plugin
// patches are kept from inlining, so the patches act on every call.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Reptile
{
    public enum Stage { }

    public class Core
    {
        public static Core Instance { get; set; }

        public BaseModule BaseModule { get; } = new BaseModule();
    }

    public class BaseModule
    {
        public Stage CurrentStage { get; set; }
    }

    public class WorldHandler : MonoBehaviour
    {
        public static WorldHandler instance;

        public Player currentPlayer;

        private void Awake()
        {
            instance = this;
        }

        public Player GetCurrentPlayer() => currentPlayer;

        public void AllowRedoGrafspots()
        {
            Console.WriteLine("[Game] Graffiti spots can be tagged again");
        }
    }

    public class Player : MonoBehaviour
    {
        private Animator anim;
        private TrailRenderer boostpackTrail;
        private string lastInformation;

        public float boostCharge;
        public bool inGraffitiMode;
        public bool usingEquippedMovestyle;

        private void Awake()
        {
            anim = gameObject.AddComponent<Animator>();
            boostpackTrail = gameObject.AddComponent<TrailRenderer>();
        }

        private void Update()
        {
            UpdateTrails();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateTrails()
        {
            boostpackTrail.time = 0.5f;
            boostpackTrail.startWidth = 0.4f;
            boostpackTrail.enabled = true;
        }

        /// <summary>
        /// Prints each text that differs from the one already shown.
        /// </summary>
        public void ShowInformation(string text, float duration)
        {
            if (text == lastInformation) return;
            lastInformation = text;
            Console.WriteLine($"[Game] {text}");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddBoostCharge(float amount)
        {
            boostCharge += amount;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EndGraffitiMode()
        {
            inGraffitiMode = false;
        }

        public void SwitchToEquippedMovestyle(bool set, bool doAirTrick, bool showEffect, bool forceSwitch)
        {
            usingEquippedMovestyle = set;
        }
    }

    public enum BoostpackEffectMode
    {
        Off,
        On
    }

    public class CharacterVisual : MonoBehaviour
    {
        public BoostpackEffectMode boostpackEffectMode;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetBoostpackEffect(BoostpackEffectMode set)
        {
            boostpackEffectMode = set;
        }
    }

    public class Boostpack : MonoBehaviour
    {
        public Transform BoostCore;
        public Transform Spark;
        public GameObject ParticleSpark;
        public Renderer boostPackRenderer;

        private void Awake()
        {
            BoostCore = Child("BoostCore").transform;
            Spark = Child("Spark").transform;
            ParticleSpark = Child("ParticleSpark");
            boostPackRenderer = Child("BoostpackRenderer").AddComponent<Renderer>();
        }

        private GameObject Child(string childName)
        {
            GameObject child = new GameObject(childName);
            child.transform.parent = transform;
            return child;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LateUpdate()
        {
            BoostCore.gameObject.SetActive(true);
            Spark.gameObject.SetActive(true);
            ParticleSpark.SetActive(true);
            boostPackRenderer.enabled = true;
        }
    }

    public class Mapcontroller : MonoBehaviour
    {
        private GameObject m_GraffitiPinPrefab;
        private Transform m_PinsGroup;

        /// <summary>
        /// Sets up the map's pin prefab (an inactive object with a MapPin) and the group that
        /// holds the pins.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreatePins()
        {
            m_GraffitiPinPrefab = new GameObject("GraffitiPin");
            m_GraffitiPinPrefab.AddComponent<MapPin>();
            m_GraffitiPinPrefab.SetActive(false);
            m_PinsGroup = new GameObject("Pins").transform;
            m_PinsGroup.parent = transform;
        }
    }

    public class MapPin : MonoBehaviour
    {
        public enum PinType
        {
            StoryObjectivePin
        }

        public Mapcontroller mapController;
        public GameObject gameplayEvent;
        public PinType pinType;

        public void SetMapController(Mapcontroller controller)
        {
            mapController = controller;
        }

        public void AssignGameplayEvent(GameObject gameplayEvent)
        {
            this.gameplayEvent = gameplayEvent;
        }

        public void InitMapPin(PinType type)
        {
            pinType = type;
        }
    }
}

namespace Reptile.Phone
{
    public class App : MonoBehaviour
    {
        public Phone MyPhone { get; internal set; }

        public virtual void OnAppEnable() { }
    }

    public class Phone : MonoBehaviour
    {
        public List<App> Apps { get; } = new List<App>();

        public App CurrentApp { get; private set; }

        public void AddApp(App app)
        {
            app.MyPhone = this;
            Apps.Add(app);
        }

        public void OpenApp(App app)
        {
            CurrentApp = app;
            Console.WriteLine($"[Phone] Opened {app.name}");
            app.OnAppEnable();
        }

        public void CloseCurrentApp()
        {
            Console.WriteLine($"[Phone] Closed {CurrentApp?.name}");
            CurrentApp = null;
        }
    }
}
