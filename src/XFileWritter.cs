/*
 * Writes a message body to a uniquely named .eml file in the output directory and returns its id,
 * or null on failure.
 */
using System;
using System.IO;

namespace EmulatorLib
{
    public class XFileWritter
    {
        public static Random rand = new Random();

		public static string saveEmailToFile(AppConfig config, string emailData)		
		{
			string uniqueId;
			lock (rand)
			{
				// A 14-digit timestamp plus 1000 to 9998; the lock serialises Random across client
				// threads.
				uniqueId = DateTime.Now.ToString("yyyyMMddHHmmss") + rand.Next(1000, 9999).ToString();
			}
			var emlFileName = Path.Combine(config.outputDirectory, uniqueId + ".eml");

			try
			{
				using (var wt = new StreamWriter(emlFileName))
				{
					wt.Write(emailData);
				}
			}
			catch (Exception ignore)
			{
				return null;
			}

			return uniqueId;
		}

    }
}
