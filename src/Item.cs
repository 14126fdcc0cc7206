using System.Drawing;

namespace WebImage
{
    /// <summary>페이지에서 찾은 그림 하나 — 찾기·받기·보기·저장이 함께 쓴다.</summary>
    class Item
    {
        public string Url, Kind = "img", Fmt, Cache, Hash, Error, State;
        public int W, H, Order;
        public bool SizeKnown, Downloaded, Checked = true;
        public long Bytes;
        public Image Thumb;
    }
}
