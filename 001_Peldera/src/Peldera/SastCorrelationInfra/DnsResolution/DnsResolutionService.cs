/*
 * Expands a URL into one URL per IP address its host resolves to. DnsResolutionService parses the
 * URL, asks DnsWrapper for the host's addresses, and rebuilds the URL with each address as the
 * host. DnsWrapper's method is virtual so the lookup can be replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Peldera.SastCorrelationInfra.DnsResolution
{
    public interface IDnsResolutionService
    {
        /// <summary>
        /// One base URL per address of the host, keeping the scheme, port and path of hostUrl.
        /// </summary>
        Task<List<string>> ResolveAddressAsync(string hostUrl);
    }

    public class DnsWrapper
    {
        public virtual Task<IPAddress[]> GetHostAddressesAsync(string host) => Dns.GetHostAddressesAsync(host);
    }

    public class DnsResolutionService : IDnsResolutionService
    {
        private readonly DnsWrapper _dns;

        public DnsResolutionService(DnsWrapper dns)
        {
            _dns = dns;
        }

        public async Task<List<string>> ResolveAddressAsync(string hostUrl)
        {
            // new Uri throws UriFormatException for a relative or malformed URL.
            var uri = new Uri(hostUrl);
            var addresses = await _dns.GetHostAddressesAsync(uri.Host).ConfigureAwait(false);
            // An IPv6 address must be wrapped in square brackets to be a URI host. The list has as
            // many entries as DNS returns, so it can be empty.
            return addresses
                .Select(address => new UriBuilder(uri)
                {
                    Host = address.AddressFamily == AddressFamily.InterNetworkV6 ? $"[{address}]" : address.ToString()
                }.Uri.ToString())
                .ToList();
        }
    }
}
