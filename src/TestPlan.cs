using System.Text;

namespace WebImage
{
    /// <summary>--test 로 켰을 때 할 일과 그 기록.</summary>
    class TestPlan
    {
        public string Url, SaveDir;
        public readonly StringBuilder Log = new StringBuilder();
        public int Bad;
        public bool ShotAfterLoad = Shot.On;
        public int PreviewIndex = -1;
    }
}
