/*
 * Board coordinate as a value type; ToString shows X as a letter and Y as a digit, so (3, 4) is
 * "D5".
 */
namespace ReversiLib
{
    public struct Position
    {
        public int X;
        public int Y;

        public Position(int x, int y)
        {
            X = x;
            Y = y;
        }

        public override string ToString()
        {
            return ((char)('A' + X)).ToString() + ((char)('1' + Y)).ToString();
        }
    }
}
