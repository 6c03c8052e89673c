/*
 * Decides whether a host string names the local machine and, if it does not, pings it.
 * CheckHostAsync seeds a set of known names and a set of local address strings, then tries matches
 * in order: by name, then as a literal IP address, then by DNS resolution. ProbeAddressAsync is
 * called with a 2000 ms timeout only when no local match is found. Lookup and ping failures are
 * returned as results, not thrown.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace DataSourceExplorer;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Attempted is false only when an exception other than PingException escapes, and
    /// RoundtripTime is set only on IPStatus.Success.
    /// </summary>
    private static async Task<AddressProbeResult> ProbeAddressAsync(string host, int timeout)
    {
        try
        {
            using var pinger = new Ping();
            PingReply reply = await pinger.SendPingAsync(host, timeout);
            return new AddressProbeResult(
                true,
                reply.Status,
                DescribePingReply(reply),
                reply.Status == IPStatus.Success ? (long?)reply.RoundtripTime : null);
        }
        catch (PingException ex)
        {
            // The inner exception usually holds the underlying cause, so its message is preferred
            // and the outer message is the fallback when it is blank.
            string? detail = ex.InnerException?.Message;
            if (string.IsNullOrWhiteSpace(detail))
            {
                detail = ex.Message;
            }

            return new AddressProbeResult(true, null, detail ?? string.Empty, null);
        }
        catch
        {
            // Any other failure reports the probe as not attempted, with no status and an empty
            // detail.
            return new AddressProbeResult(false, null, string.Empty, null);
        }
    }

    private static async Task<HostCheckResult> CheckHostAsync(string host)
    {
        // The trimmed text is used for every comparison and is returned as the host in each
        // result.
        string trimmedHost = host.Trim();
        var knownNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Localization.ResourceStrings.KI(),
            Localization.ResourceStrings.Lk(),
            Localization.ResourceStrings.nA(),
            Environment.MachineName,
            Dns.GetHostName()
        };
        var localAddresses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Localization.ResourceStrings.Lk(),
            Localization.ResourceStrings.nA()
        };

        // If the local DNS lookup fails, the empty catch leaves both sets with only their seeded
        // entries, and the check goes on.
        try
        {
            IPHostEntry hostEntry = await Dns.GetHostEntryAsync(Dns.GetHostName());
            if (!string.IsNullOrWhiteSpace(hostEntry.HostName))
            {
                knownNames.Add(hostEntry.HostName);
            }

            foreach (IPAddress address in hostEntry.AddressList)
            {
                localAddresses.Add(address.ToString());
            }
        }
        catch
        {
        }

        // A name match returns at once, with no resolution and no ping.
        if (knownNames.Contains(trimmedHost))
        {
            return new HostCheckResult(true, Localize(Localization.ResourceStrings.aly()), Array.Empty<string>(), trimmedHost, false, null, string.Empty, null);
        }

        if (IPAddress.TryParse(trimmedHost, out IPAddress? parsedAddress))
        {
            if (IPAddress.IsLoopback(parsedAddress))
            {
                return new HostCheckResult(true, Localize(Localization.ResourceStrings.alZ()), new[] { parsedAddress.ToString() }, trimmedHost, false, null, string.Empty, null);
            }

            if (localAddresses.Contains(parsedAddress.ToString()))
            {
                return new HostCheckResult(true, Localize(Localization.ResourceStrings.alz()), new[] { parsedAddress.ToString() }, trimmedHost, false, null, string.Empty, null);
            }

            // A literal address that is not local is pinged directly.
            AddressProbeResult addressProbe = await ProbeAddressAsync(trimmedHost, 2000);
            return new HostCheckResult(false, string.Empty, new[] { parsedAddress.ToString() }, trimmedHost, addressProbe.Attempted, addressProbe.Status, addressProbe.Detail, addressProbe.RoundtripTime);
        }

        try
        {
            IPAddress[] addresses = await Dns.GetHostAddressesAsync(trimmedHost);
            // Distinct drops duplicate entries that DNS can return for the same address.
            List<string> resolvedAddresses = addresses
                .Select(address => address.ToString())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // A single local address among the resolved ones is enough to treat the host as local
            // without pinging.
            if (resolvedAddresses.Any(address => localAddresses.Contains(address)))
            {
                return new HostCheckResult(true, Localize(Localization.ResourceStrings.aMA()), resolvedAddresses, trimmedHost, false, null, string.Empty, null);
            }

            // The ping targets the host name, not a resolved address, so Ping resolves the name
            // again.
            AddressProbeResult hostProbe = await ProbeAddressAsync(trimmedHost, 2000);
            return new HostCheckResult(false, string.Empty, resolvedAddresses, trimmedHost, hostProbe.Attempted, hostProbe.Status, hostProbe.Detail, hostProbe.RoundtripTime);
        }
        catch
        {
            // A failed resolution yields a non-local result with no addresses and no probe
            // attempted.
            return new HostCheckResult(false, string.Empty, Array.Empty<string>(), trimmedHost, false, null, string.Empty, null);
        }
    }
}
