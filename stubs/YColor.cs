// Stand-in for the maker's tools library (YColor): a colour of four bytes.
namespace Obdetra
{
    public struct YColor
    {
        public byte A;
        public byte R;
        public byte G;
        public byte B;
    }
}
