// Stand-in for Facepunch.Steamworks' SteamId: a Steam account id held as a 64-bit value.
namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;

        public bool IsValid => Value != 0;

        public override string ToString() => Value.ToString();
    }
}
