/*
 * Renders an enrollment result and the local private key as a WireGuard-style text config,
 * combining server-supplied address, DNS, peer and Jc through H4 values with fixed port, MTU,
 * routing and keepalive settings.
 */
using System.Text;

namespace WelneTor.Services;

public static class CaltanoConfig
{
    public static string Build(string privateKeyBase64, CaltanoApi.EnrollResult e)
    {
        var sb = new StringBuilder();
        sb.AppendLine("[Interface]");
        sb.AppendLine($"PrivateKey = {privateKeyBase64}");
        sb.AppendLine("ListenPort = 51820");
        // AssignedIp arrives as a bare address; /32 gives the interface exactly that one address.
        sb.AppendLine($"Address = {e.AssignedIp}/32");
        sb.AppendLine($"DNS = {e.Dns}");
        sb.AppendLine("MTU = 1280");
        sb.AppendLine($"Jc = {e.Jc}");
        sb.AppendLine($"Jmin = {e.Jmin}");
        sb.AppendLine($"Jmax = {e.Jmax}");
        sb.AppendLine($"S1 = {e.S1}");
        sb.AppendLine($"S2 = {e.S2}");
        sb.AppendLine($"H1 = {e.H1}");
        sb.AppendLine($"H2 = {e.H2}");
        sb.AppendLine($"H3 = {e.H3}");
        sb.AppendLine($"H4 = {e.H4}");
        // The blank line separates the Interface section from the Peer section.
        sb.AppendLine();
        sb.AppendLine("[Peer]");
        sb.AppendLine($"PublicKey = {e.ServerPublicKey}");
        sb.AppendLine($"Endpoint = {e.Endpoint}");
        sb.AppendLine("AllowedIPs = 0.0.0.0/0");
        sb.AppendLine("PersistentKeepalive = 10");
        return sb.ToString();
    }
}
