// Stand-in for MenuLib's Padding struct (the inset of a popup page's scroll mask).
namespace MenuLib.Structs
{
    public struct Padding
    {
        public float top;
    }
}
