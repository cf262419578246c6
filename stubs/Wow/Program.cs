// Stands in for the game client Wow.exe: records the locale and realmlist the launcher prepared.
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace BrabeRex.Lite.Stubs
{
    public static class Program
    {
        public static void Main()
        {
            string locale = "none";
            string realmlist = "none";
            string config = Path.Combine("WTF", "Config.wtf");
            if (File.Exists(config))
            {
                Match match = Regex.Match(File.ReadAllText(config), "^[\\t ]*SET[\\t ]+locale[\\t ]+\"?([^\"\\r\\n]*)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                if (match.Success)
                {
                    locale = match.Groups[1].Value.Trim();
                }
            }
            if (Regex.IsMatch(locale, "^[A-Za-z]{4}$"))
            {
                string path = Path.Combine("Data", locale, "realmlist.wtf");
                if (File.Exists(path))
                {
                    realmlist = File.ReadAllText(path).Trim().Replace("\r", "").Replace("\n", "\\n");
                }
            }
            File.AppendAllText("launches.txt", DateTime.Now.ToString("s") + " locale=" + locale + " realmlist=" + realmlist + Environment.NewLine);
        }
    }
}
