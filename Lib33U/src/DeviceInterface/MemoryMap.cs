/*
 * Base addresses of the camera's GenCP memory regions. All share the same upper 32 bits, and
 * callers add offsets in the lower bits, as FlashAccess does with offsets up to 0x800020.
 */
namespace Lib33U.DeviceInterface
{
    public static class MemoryMap
    {
        public const ulong CAMERA_BASE          = 0x4C52544300000000;
        public const ulong CAMERA_INFO          = 0x4C52544300000000;
        public const ulong CAMERA_DIAGNOSTICS   = 0x4C52544311000000;
        public const ulong CAMERA_PIXELFIX      = 0x4C525443AA000000;
        public const ulong CAMERA_EEFS          = 0x4C525443BB000000;
        public const ulong CAMERA_CONTROL       = 0x4C525443CC000000;
        public const ulong CAMERA_DEBUG         = 0x4C525443DD000000;
        public const ulong CAMERA_FLASH         = 0x4C525443EE000000;
        public const ulong CAMERA_STREAM        = 0x4C525443F0F00000;
    }
}
