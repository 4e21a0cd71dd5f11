/*
 * Reads and writes AppConfig under a per-user registry key, storing every setting as a string
 * value. LoadConfig always passes its result through ValidateConfig, so callers get usable values
 * even when the key is empty or unreadable.
 */
using System;
using Microsoft.Win32;

namespace EmulatorLib
{
    public class ConfigLoader
    {
        private const string MasterKey = @"SOFTWARE\evvania\smtp.emulator\Preferences";

        public static AppConfig LoadConfig()
        {
            AppConfig config = new AppConfig();

            try
            {
                // CreateSubKey opens the key, or creates it when it is absent, so a first run
                // yields an empty key rather than null.
                var myKey = Registry.CurrentUser.CreateSubKey(ConfigLoader.MasterKey);
                if (myKey != null)
                {
                    try
                    {
                        // A missing value makes GetValue return null and ToString throw; the outer
                        // catch then leaves this field and later ones at their defaults, which
                        // ValidateConfig replaces. Fields read before the failure are kept.
                        config.outputDirectory = myKey.GetValue("outputDirectory").ToString();
                        config.listenInterface = myKey.GetValue("listenInterface").ToString();
                        config.port = int.Parse(myKey.GetValue("listenPort").ToString());
                    }
                    finally
                    {
                        myKey.Close();
                    }
                }
            }
            catch (Exception caught) { }

            config.ValidateConfig();
            return config;
        }

        public static void SaveConfig(AppConfig config)
        {    
            try
            {
                var myKey = Registry.CurrentUser.CreateSubKey(ConfigLoader.MasterKey);
                if (myKey != null)
                {
                    try
                    {
                        myKey.SetValue("outputDirectory", config.outputDirectory);
                        myKey.SetValue("listenInterface", config.listenInterface);
                        // The port is stored as text to match the int.Parse in LoadConfig.
                        myKey.SetValue("listenPort", config.port.ToString ());                    
                    }
                    finally
                    {
                        myKey.Close();
                    }
                }
            }
            catch (Exception caught) { }
        }
    }


}
