/*
 * Holds the program's fixed values: display name, version, web addresses, agreement and banner
 * texts, and a colour palette. It also has a few values computed on each read from the running
 * assembly and the environment. UpdateUrl and DataDir let an environment variable replace the
 * built-in default. DataDir also creates its folder, so the settings and recent-address files can
 * be written into it without a separate check. The icon and logo are loaded from embedded
 * resources again on every access.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace WebImage
{
    /// <summary>프로그램 이름·주소·안내 문구·색.</summary>
    static class AppInfo
    {
        public const string Name = "Contoso Web Image Downloader";
        public const string Version = "1.0.0.0";
        public const bool Store = false;
        public const string HomeUrl = "https://contoso.example";
        public const string VersionUrl = "https://contoso.example/webimage/version.json";
        public const string PageUrl = "https://contoso.example/apps/webimage/";
        public const string HowtoUrl = "https://contoso.example/apps/webimage/#howto";
        public const string QnaUrl = "https://contoso.example/qna/?cat=webimage";
        public const string WebView2Url = "https://developer.microsoft.com/microsoft-edge/webview2/";
        public const int TermsVersion = 1;
        public const string TermsCopyright = "받은 이미지의 저작권은 원래 만든 사람에게 있습니다.";
        public const string TermsPersonal = "개인 보관용으로만 쓰고, 다른 곳에 올리거나 고쳐 쓰거나 판매하려면 저작권자의 허락을 받으세요.";
        public const string TermsSite = "사이트 이용약관을 확인하고 쓰세요.";
        public const string TermsResponsibility = "이 프로그램으로 받은 이미지를 쓰는 데 따른 모든 책임은 사용자에게 있습니다.";
        public const string TermsNoLiability = "Contoso는 사용자가 받은 이미지의 사용에 대해 책임지지 않습니다.";
        public const string Banner = "다운로드한 이미지의 저작권 확인과 사용에 따른 모든 책임은 사용자에게 있습니다. 개인 보관용으로만 쓰세요.";

        public static string VersionText => "V" + Version;

        /// <summary>
        /// A set IZ_UPDATE_URL variable replaces the built-in version address; when it is unset,
        /// VersionUrl is used.
        /// </summary>
        public static string UpdateUrl => Environment.GetEnvironmentVariable("IZ_UPDATE_URL") ?? VersionUrl;

        public static string ExePath => Assembly.GetExecutingAssembly().Location;

        public static Icon AppIcon
        {
            get
            {
                // Each read opens the embedded resource again and returns a new Icon, so every
                // caller gets its own instance.
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("WebImage.app.ico"))
                    return new Icon(s);
            }
        }

        public static Image Logo
        {
            get
            {
                // The decoded image is copied into a new Bitmap because an image from
                // Image.FromStream needs its stream to stay open, and both the stream and the
                // source image are disposed here.
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("WebImage.logo.png"))
                using (var img = Image.FromStream(s))
                    return new Bitmap(img);
            }
        }

        /// <summary>설정·최근 주소를 두는 폴더. 없으면 만든다.</summary>
        public static string DataDir
        {
            get
            {
                // IZ_DATA_DIR, when set, replaces the default folder under the user's local
                // application data.
                string dir = Environment.GetEnvironmentVariable("IZ_DATA_DIR")
                    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Contoso", "webimage");
                // CreateDirectory does nothing when the folder already exists, so it is safe to
                // call on every read.
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// RGB palette shared by the windows. Ok and Bad colour the result icon in DoneForm, and
        /// Accent marks emphasised buttons and notices.
        /// </summary>
        public static readonly Color Accent = Color.FromArgb(196, 86, 18);
        public static readonly Color AccentDark = Color.FromArgb(156, 68, 14);
        public static readonly Color Navy = Color.FromArgb(31, 58, 104);
        public static readonly Color Ok = Color.FromArgb(29, 122, 51);
        public static readonly Color Bad = Color.FromArgb(179, 38, 30);
        public static readonly Color Dim = Color.FromArgb(120, 120, 120);
        public static readonly Color Gray = Color.FromArgb(160, 160, 160);
        public static readonly Color Back = Color.FromArgb(243, 243, 243);
        public static readonly Color Peach = Color.FromArgb(251, 227, 212);
        public static readonly Color PeachText = Color.FromArgb(122, 50, 8);
    }
}
