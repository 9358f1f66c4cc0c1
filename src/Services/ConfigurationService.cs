/*
 * Stores user settings in a key/value dictionary that is loaded lazily from the XAML file
 * "user.settings" on first access. Every write saves the whole dictionary back to that file.
 * GroupSettingsWriter batches several writes into one save, made when it is disposed. All access
 * to the dictionary is serialized by locking on the dictionary itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NLog;
using System.Xaml;
using System.Xml;

namespace BulletTime.Services
{
    public class ConfigurationService
    {
        /// <summary>
        /// Obtained from WriteGroup, which loads the file first. Write changes memory only, and
        /// Dispose saves once for the whole group.
        /// </summary>
        public class GroupSettingsWriter : IDisposable
        {

            private readonly ConfigurationService _configurationService;

            public GroupSettingsWriter(ConfigurationService configurationService)
            {
                _configurationService = configurationService;
            }

            public GroupSettingsWriter Write(string key, object value)
            {
                lock (_configurationService._settings)
                {
                    _configurationService._settings[key] = value;
                }
                // Returns itself so calls can be chained: writer.Write("a", 1).Write("b", 2).
                return this;
            }
            public void Dispose()
            {
                lock (_configurationService._settings)
                {
                    _configurationService.StoreConfigurationFile();
                }
            }
        }
        private readonly Dictionary<string, object> _settings = new Dictionary<string, object>();

        private bool _isLoaded;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns false both for a missing key and for a value of another type. For example, a
        /// stored boxed int read as long fails the `is T` test and yields default(long).
        /// </summary>
        public bool TryReadSetting<T>(string key, out T result)
        {
            lock (_settings)
            {
                LoadConfigurationFile();

                object ret;
                if (!_settings.TryGetValue(key, out ret) || !(ret is T))
                {
                    result = default(T);
                    return false;
                }

                result = (T)ret;
                return true;
            }
        }

        public GroupSettingsWriter WriteGroup()
        {
            lock (_settings)
            {
                // Loading here means the save on Dispose writes the existing settings plus the new
                // ones, not only the group's keys.
                LoadConfigurationFile();
            }

            return new GroupSettingsWriter(this);
        }
        public void WriteSetting(string key, object value)
        {
            lock (_settings)
            {
                LoadConfigurationFile();
                _settings[key] = value;
                StoreConfigurationFile();
            }
        }


        private void LoadConfigurationFile()
        {
            if (_isLoaded)
                return;

            _settings.Clear();
            // Set before reading so a missing or broken file is not retried on every access. After
            // a load error the dictionary stays as far as it was filled.
            _isLoaded = true;


            if (!File.Exists("user.settings"))
                return;

            try
            {
                object o;
                using (XmlReader reader = XmlReader.Create("user.settings"))
                {

                    o = XamlServices.Load(new XamlXmlReader(reader));
                }

                if (o is SettingsV1 settingsV1)
                {
                    LoadConfigurationFileV1(settingsV1);
                }
                else
                {
                    // Goes to the catch below, so an unknown root type is logged like any read
                    // error and leaves the settings empty.
                    throw new Exception($"Unsupported configuration file format: {o?.GetType().ToString() ?? "<null>"}");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to read saved settings");
            }
        }

        private void StoreConfigurationFile()
        {
            // Wraps the live dictionary without copying it and serializes the whole set. Save
            // errors are not caught and reach the caller.
            var settings = new SettingsV1(_settings);
            XamlServices.Save("user.settings", settings);
        }


        private void LoadConfigurationFileV1(SettingsV1 settings)
        {
            foreach (var setting in settings.Values)
            {
                // Later entries with the same key overwrite earlier ones.
                _settings[setting.Key] = setting.Value;
            }
        }
    }

    public class SettingsV1
    {

        public Dictionary<string, object> Values { get; set; }
        
        public SettingsV1(Dictionary<string, object> values)
        {
            Values = values;
        }

        /// <summary>
        /// The parameterless constructor lets XamlServices.Load create the object before filling
        /// Values.
        /// </summary>
        public SettingsV1()
        {
            Values = new Dictionary<string, object>();
        }
    }
}
