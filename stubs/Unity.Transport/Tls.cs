// Stand-in for Unity Transport: DTLS server and client parameters kept as plain values; traffic is not encrypted.
using Unity.Networking.Transport;

namespace Unity.Networking.Transport.TLS
{
    public struct SecureNetworkProtocolParameter
    {
        public string ServerCertificate;
        public string ServerPrivateKey;
        public string CACertificate;
        public string ServerName;
    }

    public static class SecureParameterExtensions
    {
        public static ref NetworkSettings WithSecureServerParameters(ref this NetworkSettings settings, string certificate, string privateKey)
        {
            settings.Set(new SecureNetworkProtocolParameter { ServerCertificate = certificate, ServerPrivateKey = privateKey });
            return ref settings;
        }

        public static ref NetworkSettings WithSecureClientParameters(ref this NetworkSettings settings, string caCertificate, string serverName)
        {
            settings.Set(new SecureNetworkProtocolParameter { CACertificate = caCertificate, ServerName = serverName });
            return ref settings;
        }
    }
}
