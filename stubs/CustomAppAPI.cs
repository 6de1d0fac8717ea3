// Stand-in for the CustomAppAPI mod, which no registry serves: the base class of the apps that
// plugins add to the game's phone, and the mod's part for the host, which finds those app classes
// in the loaded plugins' assemblies and puts one of each on the phone.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using Reptile.Phone;
using UnityEngine;

namespace CustomAppAPI
{
    public abstract class CustomApp : App
    {
        public abstract string DisplayName { get; }

        public abstract Texture2D Icon { get; }
    }

    public static class CustomAppLoader
    {
        public static List<CustomApp> AddAppsToPhone(Phone phone)
        {
            List<CustomApp> added = new List<CustomApp>();
            IEnumerable<Type> appTypes = Chainloader.PluginInfos.Values.Select(p => p.Instance.GetType().Assembly).Distinct()
                .SelectMany(a => a.GetTypes()).Where(t => typeof(CustomApp).IsAssignableFrom(t) && !t.IsAbstract);
            foreach (Type type in appTypes)
            {
                GameObject holder = new GameObject(type.Name);
                holder.transform.parent = phone.transform;
                CustomApp app = (CustomApp)holder.AddComponent(type);
                app.name = app.DisplayName;
                phone.AddApp(app);
                added.Add(app);
            }
            return added;
        }
    }
}
