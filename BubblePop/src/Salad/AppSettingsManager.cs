using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

using BubblePop.GameModel;

namespace Salad
{
    // Keeps the game's and Salad's settings in one per-user file
    public static class AppSettingsManager
    {

        // Defaults until LoadSettings runs
        public static AppSettings AppSettings = new AppSettings();
        public static SaladSettings SaladSettings = new SaladSettings();

        // What the file holds; Version tells a file of an older settings format
        [DataContract]
        class SettingsFile
        {
            [DataMember]
            public int Version;
            [DataMember]
            public AppSettings AppSettings;
            [DataMember]
            public SaladSettings SaladSettings;
        }

        // BUBBLEPOP_SETTINGS (a file path) gives tests and fresh profiles their own file
        static string SettingsPath
        {
            get
            {
                return Environment.GetEnvironmentVariable("BUBBLEPOP_SETTINGS")
                    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BubblePop", "settings.xml");
            }
        }

        static DataContractSerializer Serializer()
        {
            return new DataContractSerializer(typeof(SettingsFile), AppSettings.SerializationTypes);
        }

        // Defaults when the file is missing, unreadable or of another version
        public static void LoadSettings()
        {
            AppSettings = new AppSettings();
            SaladSettings = new SaladSettings();
            try
            {
                using (FileStream stream = File.OpenRead(SettingsPath))
                {
                    var file = (SettingsFile)Serializer().ReadObject(stream);
                    if (file.Version == AppSettings.CUR_UPDATE && file.AppSettings != null && file.SaladSettings != null)
                    {
                        AppSettings = file.AppSettings;
                        SaladSettings = file.SaladSettings;
                    }
                }
            }
            catch (Exception e)
            {
                if (!(e is FileNotFoundException || e is DirectoryNotFoundException))
                    Console.WriteLine("Settings not loaded: " + e.Message);
            }

            // The serializer skips field initializers
            if (AppSettings.CurrentGameData == null)
                AppSettings.CurrentGameData = new Dictionary<string, object>();
            if (AppSettings.PlayerInfo == null)
                AppSettings.PlayerInfo = new Dictionary<string, PlayerData>();
            if (AppSettings.LocalHighScoreData == null)
                AppSettings.LocalHighScoreData = new Dictionary<string, object>();
        }

        // Called in mid-game, so a failure is reported and not thrown
        public static void SaveSettings()
        {
            try
            {
                string path = SettingsPath;
                // Serialized in full before the file is touched, so a failure leaves the old file whole
                var buffer = new MemoryStream();
                Serializer().WriteObject(buffer, new SettingsFile { Version = AppSettings.CUR_UPDATE, AppSettings = AppSettings, SaladSettings = SaladSettings });
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, buffer.ToArray());
            }
            catch (Exception e)
            {
                Console.WriteLine("Settings not saved: " + e.Message);
            }
        }

    }
}
