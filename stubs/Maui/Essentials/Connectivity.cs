// Stand-in for Microsoft.Maui.Networking.Connectivity (MAUI Essentials): the device's network kind is a setting of
// the host (Android.StandIn.AndroidHost.Network: Wi-Fi unless a test or the Device example says otherwise).
using Android.StandIn;

namespace Microsoft.Maui.Networking;

public enum ConnectionProfile { Unknown, Bluetooth, Cellular, Ethernet, WiFi }

public static class Connectivity
{
    public static IEnumerable<ConnectionProfile> ConnectionProfiles => AndroidHost.Network switch
    {
        NetworkKind.Wifi => [ConnectionProfile.WiFi],
        NetworkKind.Mobile => [ConnectionProfile.Cellular],
        _ => [],
    };
}
