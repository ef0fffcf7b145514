using System;
using System.IO;

namespace TalbeRa
{
    /// <summary>
    /// Locations the tray works with: its own folder, the tool's project folder that holds the
    /// status engine, and the per-user data folder.
    /// </summary>
    internal static class Paths
    {
        private const string AgentScriptRelative = "src/status-agent.mjs";

        /// <summary>The folder of the running executable.</summary>
        public static string AppBaseDir
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        /// <summary>
        /// TALBERA_PROJECT_DIR where set; else the nearest folder at or above AppBaseDir that holds
        /// src/status-agent.mjs; else AppBaseDir.
        /// </summary>
        public static string ProjectDir
        {
            get
            {
                string fromEnv = Environment.GetEnvironmentVariable("TALBERA_PROJECT_DIR");
                if (!string.IsNullOrEmpty(fromEnv))
                {
                    return Path.GetFullPath(fromEnv);
                }
                DirectoryInfo dir = new DirectoryInfo(AppBaseDir);
                while (dir != null)
                {
                    if (File.Exists(Path.Combine(dir.FullName, AgentScriptRelative)))
                    {
                        return dir.FullName;
                    }
                    dir = dir.Parent;
                }
                return AppBaseDir;
            }
        }

        /// <summary>LocalApplicationData/TalbeRa, created on use.</summary>
        public static string DataDir
        {
            get
            {
                string dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalbeRa");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>node.exe or node in ProjectDir, else on PATH; null when none is found.</summary>
        public static string FindNodeExe()
        {
            string[] names = new[] { "node.exe", "node" };
            string path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            string[] dirs = (ProjectDir + Path.PathSeparator + path).Split(Path.PathSeparator);
            for (int i = 0; i < dirs.Length; i++)
            {
                string dir = dirs[i].Trim().Trim('"');
                for (int j = 0; j < names.Length && dir.Length > 0; j++)
                {
                    try
                    {
                        string candidate = Path.Combine(dir, names[j]);
                        if (File.Exists(candidate))
                        {
                            return candidate;
                        }
                    }
                    catch (ArgumentException)
                    {
                        // A PATH entry with invalid characters is skipped.
                    }
                }
            }
            return null;
        }

        /// <summary>ProjectDir/src/status-agent.mjs; null when it does not exist.</summary>
        public static string FindAgentScript()
        {
            string script = Path.GetFullPath(Path.Combine(ProjectDir, AgentScriptRelative));
            return File.Exists(script) ? script : null;
        }
    }
}
