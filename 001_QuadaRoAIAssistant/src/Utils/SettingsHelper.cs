/*
 * Saves AppSettings as indented JSON in a fixed folder under local application data and reads it
 * back at startup, falling back to a position from the command line or to defaults.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using QuadaRo.AIAssistant.Models;

namespace QuadaRo.AIAssistant.Utils
{
    internal class SettingsHelper
    {
        private const string SettingsFileName = "AIAssistant.json";

        private static readonly string SettingsFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "QuadaRo Technologies\\QuadaRo\\10.0\\Program"
        );

        private static readonly string SettingsFile = Path.Combine(SettingsFolder, SettingsFileName);

        public static void SaveSettings(AppSettings settings)
        {
            try
            {
                // CreateDirectory does nothing if the folder exists; the file is then overwritten,
                // and any failure is silently dropped.
                Directory.CreateDirectory(SettingsFolder);
                string json = JsonConvert.SerializeObject(settings, Formatting.Indented);
                File.WriteAllText(SettingsFile, json);
            }
            catch
            {
            }
        }

        public static AppSettings Load(string[] args)
        {
            try
            {
                // A saved file takes precedence over any command-line position.
                if (File.Exists(SettingsFile))
                {
                    string json = File.ReadAllText(SettingsFile);
                    return JsonConvert.DeserializeObject<AppSettings>(json);
                }
                else
                {
                    if (args != null && args.Length >= 1)
                    {
                        // The first argument is read as "left,top", so "900,200" becomes
                        // AppSettings(900, 200); a value with no comma ends in the catch and the
                        // default below.
                        args = args[0]
                            .Split(',');

                        if (double.TryParse(args[0], out var left)
                            && double.TryParse(args[1], out var top))
                        {
                            return new AppSettings(left, top);
                        }
                    }
                }
            }
            catch
            {
            }

           // Reached when no file exists and no usable position was given, or when reading or
           // parsing failed.
           return new AppSettings(left: 100, top: 100);
        }
    }
}
