using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace WebImage
{
    static class Program
    {
        /// <summary>
        /// 보통은 처음 사용 안내에 동의한 뒤 메인 창을 연다.
        /// 시험: WebImage.exe --test URL [--save DIR] [--log FILE] [--preview N] [key=value ...]
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            int t = Array.IndexOf(args, "--test");
            if (t < 0)
            {
                var cfg = Config.Load();
                if (cfg.Agreed < AppInfo.TermsVersion)
                {
                    using (var a = new AgreeForm(true))
                        if (a.ShowDialog() != DialogResult.OK) return 0;
                    cfg.Agreed = AppInfo.TermsVersion;
                    cfg.AgreedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    cfg.Save();
                }
                Application.Run(new MainForm());
                return 0;
            }

            var plan = new TestPlan { Url = args[t + 1] };
            string log = null;
            var opts = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (i == t || i == t + 1) continue;
                if (args[i] == "--save") plan.SaveDir = args[++i];
                else if (args[i] == "--log") log = args[++i];
                else if (args[i] == "--preview") plan.PreviewIndex = int.Parse(args[++i]);
                else if (args[i].IndexOf('=') > 0) opts[args[i].Substring(0, args[i].IndexOf('='))] = args[i].Substring(args[i].IndexOf('=') + 1);
            }
            var form = new MainForm(plan);
            form.ApplyTestOptions(opts);
            Application.Run(form);
            if (log != null) File.WriteAllText(log, plan.Log.ToString());
            else Console.Write(plan.Log.ToString());
            return plan.Bad;
        }
    }
}
