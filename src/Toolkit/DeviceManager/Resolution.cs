/*
 * Holds a width and a height as two plain integers.
 */
namespace Toolkit.DeviceManager
{
    public struct Resolution
    {
        public int Width;
        public int Height;
    }
}
