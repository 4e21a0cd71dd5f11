/*
 * Holds the SMTP emulator's settings, and ValidateConfig replaces unusable values with defaults:
 * the temp folder, all IPv4 interfaces, and port 25.
 */
using System.IO;

namespace EmulatorLib
{
    public class AppConfig
    {
        public string outputDirectory { get; set; }
        public string listenInterface { get; set; }
        public int port { get; set; }

        public void ValidateConfig()
        {
            if (!Directory.Exists(this.outputDirectory))
            {
                this.outputDirectory = Path.GetTempPath();
            }

            if (string.IsNullOrEmpty(this.listenInterface))
            {
                this.listenInterface = "0.0.0.0";
            }
            // Only 1 to 65535 is kept, so a port of 0 or 70000 becomes 25.
            if (this.port < 1 || this.port > 65535)
            {
                this.port = 25;
            }
        }
    }
}
