/*
 * Creates, checks and removes a Start Menu shortcut to the running executable, in a "DraleNex"
 * folder under the user's Programs folder. The shortcut object comes from the WScript.Shell COM
 * class through late-bound reflection calls, so no interop assembly is needed. FixIfMoved uses
 * RegisteredExe and ActualLinkName to decide whether to delete and re-create the link, and it
 * swallows every error.
 */
using System;
using System.IO;
using System.Reflection;

namespace WebImage
{
    // 시작 메뉴 등록은 선택 사항이다.
    internal static class StartMenu
    {
        public const string Group = "DraleNex";
        private static string Dir { get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Group); } }
        public static string LinkPath { get { return System.IO.Path.Combine(Dir, "DorraRia Downloader.lnk"); } }

        /// <summary>
        /// CreateShortcut opens an existing .lnk at that path or prepares a new one. Nothing is
        /// written to disk until Save is invoked on it.
        /// </summary>
        private static object Shortcut(string path)
        {
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            return t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
        }
        private static void Set(object o, string name, object v) { o.GetType().InvokeMember(name, BindingFlags.SetProperty, null, o, new object[] { v }); }
        private static object Get(object o, string name) { return o.GetType().InvokeMember(name, BindingFlags.GetProperty, null, o, null); }

        /// <summary>
        /// Returns null when there is no link, its target is empty, or reading it fails for any
        /// reason.
        /// </summary>
        public static string RegisteredExe()
        {
            try
            {
                if (!File.Exists(LinkPath)) return null;
                string t = Get(Shortcut(LinkPath), "TargetPath") as string;
                return string.IsNullOrEmpty(t) ? null : t;
            }
            catch { return null; }
        }

        public static bool IsRegistered { get { return File.Exists(LinkPath); } }

        public static void Register()
        {
            string exe = AppInfo.ExePath;
            Directory.CreateDirectory(Dir);
            object sc = Shortcut(LinkPath);
            Set(sc, "TargetPath", exe);
            Set(sc, "WorkingDirectory", System.IO.Path.GetDirectoryName(exe));
            // ",0" selects the first icon resource inside the executable.
            Set(sc, "IconLocation", exe + ",0");
            Set(sc, "Description", "웹페이지의 사진을 골라 한 번에 저장");
            sc.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
        }

        public static void Unregister()
        {
            if (File.Exists(LinkPath)) File.Delete(LinkPath);
            // The group folder is deleted only when it is left empty, so other entries in it stay.
            try { if (Directory.Exists(Dir) && Directory.GetFileSystemEntries(Dir).Length == 0) Directory.Delete(Dir); }
            catch { }
        }

        // 옮겨졌으면 새 경로로 다시 건다.
        public static void FixIfMoved()
        {
            try
            {
                if (!IsRegistered) return;
                // The link is kept only when its target matches the current executable path
                // ignoring case, and its on-disk file name has exactly the expected letter case.
                // Any other result leads to a delete and a fresh Register.
                if (string.Equals(RegisteredExe(), AppInfo.ExePath, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(System.IO.Path.GetFileName(ActualLinkName()), "DorraRia Downloader.lnk", StringComparison.Ordinal)) return;
                File.Delete(LinkPath);
                Register();
            }
            catch { }
        }

        /// <summary>
        /// Returns the matching file's path with the casing it has on disk. A case-insensitive
        /// filesystem can report "dorraria downloader.lnk" under a different case, and the ordinal
        /// check in FixIfMoved then catches that.
        /// </summary>
        private static string ActualLinkName()
        {
            foreach (string f in Directory.GetFiles(Dir, "*.lnk"))
                if (string.Equals(f, LinkPath, StringComparison.OrdinalIgnoreCase)) return f;
            return LinkPath;
        }
    }
}
