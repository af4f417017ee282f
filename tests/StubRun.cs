using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Tests
{
    /// <summary>
    /// Runs CC30Workaround.exe under mono through stubs/run, as a user would, in a fresh STUB_DIR,
    /// and reads back what it wrote. Mono caches registry keys inside a process, so the registry is
    /// written and read here through Mono's values.xml files, never through Microsoft.Win32.
    /// </summary>
    class StubRun
    {
        public static readonly string Root = FindRoot();
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "cc30-" + Guid.NewGuid().ToString("N"));

        public StubRun()
        {
            Directory.CreateDirectory(Dir);
        }

        static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "run")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return dir;
        }

        public int Run(string keyword)
        {
            string exe = Path.Combine(Root, "CC30Workaround", "bin", "Debug", "net48", "CC30Workaround.exe");
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(Root, "stubs", "run"), "mono " + exe + " " + keyword);
            start.UseShellExecute = false;
            start.EnvironmentVariables["STUB_DIR"] = Dir;
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        string KeyDir(string key)
        {
            return Path.Combine(Dir, "registry", "LocalMachine", key.ToLower().Replace('\\', '/'));
        }

        public void AddKey(string key)
        {
            Directory.CreateDirectory(KeyDir(key));
        }

        /// <summary>
        /// Adds a DWORD (int) or REG_SZ (string) value to a key of HKLM, creating the key.
        /// </summary>
        public void SetValue(string key, string name, object value)
        {
            AddKey(key);
            string file = Path.Combine(KeyDir(key), "values.xml");
            XElement values = File.Exists(file) ? XElement.Load(file) : new XElement("values");
            values.Add(new XElement("value", new XAttribute("name", name), new XAttribute("type", value is int ? "int" : "string"), value));
            values.Save(file);
        }

        /// <summary>
        /// A value of a key of HKLM as "type:value", such as "int:1" or "string:0"; null when absent.
        /// </summary>
        public string GetValue(string key, string name)
        {
            string file = Path.Combine(KeyDir(key), "values.xml");
            XElement value = File.Exists(file) ? XElement.Load(file).Elements("value").FirstOrDefault(v => (string)v.Attribute("name") == name) : null;
            return value == null ? null : (string)value.Attribute("type") + ":" + value.Value;
        }

        /// <summary>
        /// The messages of the OutLog event log, oldest first.
        /// </summary>
        public string[] EventLog()
        {
            string dir = Path.Combine(Dir, "eventlog", "OutLog");
            if (!Directory.Exists(dir))
            {
                return new string[0];
            }
            return Directory.GetFiles(dir, "*.log")
                .OrderBy(file => int.Parse(Path.GetFileNameWithoutExtension(file)))
                .Select(file => File.ReadAllText(file))
                .Select(text => text.Substring(text.IndexOf('\n', text.IndexOf("ReplacementStrings:")) + 1).TrimEnd('\0'))
                .ToArray();
        }

        /// <summary>
        /// The lines of a file in STUB_DIR, such as bios.txt or devices.log; none when it is absent.
        /// </summary>
        public string[] ReadLines(string name)
        {
            string file = Path.Combine(Dir, name);
            return File.Exists(file) ? File.ReadAllLines(file) : new string[0];
        }

        public void WriteLines(string name, params string[] lines)
        {
            File.WriteAllLines(Path.Combine(Dir, name), lines);
        }
    }
}
