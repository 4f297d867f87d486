/*
 * Reads the polling period from an INI file, returning false when the file cannot be read or its
 * [Main] section holds no UpdatePeriod that parses.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace MCAdapter
{
    internal class ConfigurationIniReader
    {
        private const string SEGMENT_NAME = "[Main]";
        private const string FREQUENCY_VARIABLE = "UpdatePeriod";

        /// <summary>
        /// Lines starting with ; are skipped as comments. Any line containing [Main] opens the
        /// section, and any other line starting with [ closes it. The first value that parses wins;
        /// e.g. UpdatePeriod=250 ;ms yields 250, because the value stops at the first semicolon. On
        /// false, readPeriod is 0.
        /// </summary>
        public static bool ReadConfigurationIni(string path, out int readPeriod)
        {
            readPeriod = 0;
            var lines = new string[0];
            try
            {
                lines = File.ReadAllLines(path);
            }
            catch (Exception)
            {
                return false;
            }

            var inMainSection = false;
            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i].Trim();
                if (line.StartsWith(";"))
                {
                    continue;
                }
                if (line.Contains(SEGMENT_NAME))
                {
                    inMainSection = true;
                }
                else if (line.StartsWith("["))
                {
                    inMainSection = false;
                }
                else if (inMainSection)
                {
                    var rx = new Regex($@"{FREQUENCY_VARIABLE}=([^;]*)");
                    var mc = rx.Match(line);
                    if (mc.Success && int.TryParse(mc.Groups[1].Value.Trim(), out int rp))
                    {
                        readPeriod = rp;
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
