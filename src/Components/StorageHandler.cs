/*
 * Stores named settings in the application's isolated storage and reads them back as plain
 * objects. The static strings are the key names used for audio options, first-run state, the
 * instance ID and map unlocks.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.IO.IsolatedStorage;

namespace SuperTowerDefense.Components
{
    public static class StorageHandler
    {
        public static string MusicEnabledName = "MusicEnabled";

        public static string SfxEnabledName = "SfxEnabled";

        public static string FirstPlay = "FirstPlay";

        public static string InstanceIDName = "InstanceID";

        public static string Map6Available = "Map6Available";

        public static string Map7Available = "Map7Available";

        public static string Map8Available = "Map8Available";

        public static string Map9Available = "Map9Available";

        public static string Map10Available = "Map10Available";

        /// <summary>
        /// Updates an existing key or adds a new one, then saves at once, so each call writes the
        /// settings store.
        /// </summary>
        public static void Set(string name, object value)
        {
            if (IsolatedStorageSettings.ApplicationSettings.Contains(name))
                IsolatedStorageSettings.ApplicationSettings[name] = value;
            else
                IsolatedStorageSettings.ApplicationSettings.Add(name, value);

            IsolatedStorageSettings.ApplicationSettings.Save();
        }

        /// <summary>
        /// Returns null for a missing key, so a stored null cannot be told apart from an absent
        /// setting; callers cast the result themselves.
        /// </summary>
        public static object Get(string name)
        {
            if (IsolatedStorageSettings.ApplicationSettings.Contains(name))
                return IsolatedStorageSettings.ApplicationSettings[name];

            return null;
        }
    }
}
