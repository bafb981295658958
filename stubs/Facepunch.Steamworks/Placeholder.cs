// Stand-in for Facepunch.Steamworks' own namespace: the code imports it but uses nothing from it.
namespace Facepunch.Steamworks
{
    public static class Placeholder
    {
    }
}
