 
namespace PixelFix
{
    static class Database
    {
        public static void SavePixelFixDone(string serial)
        {
        }
    }
}
