// Stand-in for Facepunch Steamworks and its Netcode transport: the client's valid flag, the fake
// send lag setting and the mapping from Netcode deliveries to Steam send types. No Steam client
// runs here.
using System.Runtime.CompilerServices;
using Steamworks.Data;
using Unity.Netcode;

namespace Steamworks
{
    public static class SteamClient
    {
        /// <summary>True once a Steam client is running; set by the host, as Steam's own start would.</summary>
        public static bool IsValid { get; set; }
    }

    public static class SteamNetworkingUtils
    {
        /// <summary>Milliseconds by which every sent packet is held back.</summary>
        public static int FakeSendPacketLag { get; set; }
    }
}

namespace Steamworks.Data
{
    [System.Flags]
    public enum SendType { Unreliable = 0, NoNagle = 1, NoDelay = 4, Reliable = 8 }
}

namespace Netcode.Transports.Facepunch
{
    public class FacepunchTransport
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public SendType NetworkDeliveryToSendType(NetworkDelivery delivery)
        {
            switch (delivery)
            {
                case NetworkDelivery.Reliable:
                case NetworkDelivery.ReliableSequenced:
                case NetworkDelivery.ReliableFragmentedSequenced:
                    return SendType.Reliable;
                default:
                    return SendType.Unreliable;
            }
        }
    }
}
