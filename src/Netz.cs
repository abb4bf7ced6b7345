using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace BriveTia;

/// <summary>Ports, Nachweis und Suche im lokalen Netz.</summary>
internal static class Netz
{
    public const int TcpPort  = 47810;   // TCP, die eigentliche Verbindung
    public const int SuchPort = 47811;   // UDP, wer ist hier online

    /// <summary>HMAC-SHA256 ueber den Zufallswert, bei Angabe ergaenzt um die beiden Schluessel. Als
    /// Schluessel dient das Passwort, getrimmt und klein geschrieben.</summary>
    public static byte[] Nachweis(string passwort, byte[] zufall, byte[]? schluesselG = null, byte[]? schluesselH = null)
    {
        // Case and surrounding spaces of the password do not change the proof.
        using var h = new HMACSHA256(Encoding.UTF8.GetBytes(passwort.Trim().ToLowerInvariant()));
        // With keys given, the MAC covers zufall, then G, then H. Both ends must concatenate in
        // this order.
        return h.ComputeHash(schluesselG == null ? zufall : zufall.Concat(schluesselG!).Concat(schluesselH!).ToArray());
    }

    /// <summary>Sucht per UDP-Broadcast an 255.255.255.255 und an die Broadcast-Adressen aller aktiven
    /// IPv4-Netze nach dem Geraet mit der Kennung <paramref name="id"/>.</summary>
    public static async Task<(IPAddress Ip, string Name, string Art)?> Suchen(string id, int wartezeitMs = 1800)
    {
        // Port 0 lets the system choose a local port, and replies arrive on it.
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)) { EnableBroadcast = true };
        var anfrage = Encoding.UTF8.GetBytes("GLXR-SUCHE|" + id);
        // The limited broadcast stays in the list even if interface enumeration fails.
        var ziele = new List<IPEndPoint> { new(IPAddress.Broadcast, SuchPort) };   // Fallback
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork || ua.IPv4Mask == null) continue;
                    var adr = ua.Address.GetAddressBytes();
                    var maske = ua.IPv4Mask.GetAddressBytes();
                    var bc = adr.Zip(maske, (a, m) => (byte)(a | ~m)).ToArray();
                    ziele.Add(new IPEndPoint(new IPAddress(bc), SuchPort));
                }
            }
        }
        catch { }

        var ende = DateTime.UtcNow.AddMilliseconds(wartezeitMs);
        var naechsterRuf = DateTime.MinValue;
        while (DateTime.UtcNow < ende)
        {
            if (DateTime.UtcNow >= naechsterRuf)
            {
                foreach (var z in ziele) { try { await udp.SendAsync(anfrage, anfrage.Length, z); } catch { } }
                // With the default 1800 ms, requests go out at about 0, 500, 1000 and 1500 ms.
                naechsterRuf = DateTime.UtcNow.AddMilliseconds(500);   // erneut senden, falls das erste Paket unterging
            }
            var rest = ende - DateTime.UtcNow;
            if (rest <= TimeSpan.Zero) break;
            // Each receive waits at most 500 ms or the remaining time, whichever is shorter, so
            // resends stay on schedule and the deadline holds.
            using var abbruch = new CancellationTokenSource(rest < TimeSpan.FromMilliseconds(500) ? rest : TimeSpan.FromMilliseconds(500));
            try
            {
                var treffer = await udp.ReceiveAsync(abbruch.Token);
                var teile = Encoding.UTF8.GetString(treffer.Buffer).Split('|');
                //  Antwort: GLXR-HIER|Kennung|Name|Art
                if (teile.Length >= 4 && teile[0] == "GLXR-HIER" && teile[1] == id) return (treffer.RemoteEndPoint.Address, teile[2], teile[3]);
            }
            catch (OperationCanceledException) { }
            catch {}
        }
        // Null means no matching reply arrived before the deadline.
        return null;
    }
}
