// Stand-in for Microsoft.Maui.Networking.Connectivity (MAUI Essentials): the device's network kind is a setting of
// the host (a test or the Device example), Wi-Fi by default.
namespace Microsoft.Maui.Networking;

public enum ConnectionProfile { Unknown, Bluetooth, Cellular, Ethernet, WiFi }

public static class Connectivity
{
    public static IEnumerable<ConnectionProfile> ConnectionProfiles { get; set; } = [ConnectionProfile.WiFi];
}
