// Stand-in for the Microsoft Entra ID sign-in service, which is not rebuilt and can't be reached
// here. An HTTP proxy on 127.0.0.1: a CONNECT (to login.microsoftonline.com:443) is answered with TLS
// under the given test certificate and served the device code and token endpoints, which approve
// at once and hand out random tokens for the one mailbox user. A plain POST /introspect answers
// Dovecot's oauth2 passdb, active only for access tokens issued here.
// Usage: EntraIdProxy <port> <mailbox user> <cert.pem> <key.pem>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;

/// <summary>
/// The advertised expires_in of 900 seconds is never enforced and the user_code is never checked.
/// Entra ID itself refuses a device code after it expires.
/// </summary>
class EntraIdProxy
{
    static string           g_sUser;
    static X509Certificate2 g_Cert;
    static HashSet<string>  g_DeviceCodes   = new HashSet<string>();
    static HashSet<string>  g_RefreshTokens = new HashSet<string>();
    static HashSet<string>  g_AccessTokens  = new HashSet<string>();
    static string           g_sTenant       = Guid.NewGuid().ToString();
    static string           g_sObject       = Guid.NewGuid().ToString();

    static void Main(string[] args)
    {
        g_sUser = args[1];
        g_Cert  = X509Certificate2.CreateFromPemFile(args[2], args[3]);
        TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine("Entra ID stand-in listening on 127.0.0.1:" + args[0]);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)).Start();
        }
    }

    static void Serve(TcpClient client)
    {
        using (client)
        {
            try
            {
                Stream stream = client.GetStream();
                string[] request = ReadRequest(stream);
                if (request == null)
                    return;
                if (request[0] != "CONNECT")
                {
                    Respond(stream, request, false);
                    return;
                }
                Send(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
                SslStream ssl = new SslStream(stream);
                ssl.AuthenticateAsServer(g_Cert);
                while ((request = ReadRequest(ssl)) != null)
                    Respond(ssl, request, true);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Connection: " + ex.Message);
            }
        }
    }

    /// <summary>Returns method, path and body, or null when the peer has closed.</summary>
    static string[] ReadRequest(Stream stream)
    {
        StringBuilder head = new StringBuilder();
        int b;
        while (!head.ToString().EndsWith("\r\n\r\n"))
        {
            if ((b = stream.ReadByte()) < 0)
                return null;
            head.Append((char)b);
        }
        string[] lines = head.ToString().Split("\r\n");
        string[] first = lines[0].Split(' ');
        string   sLength = lines.Where(l => l.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                                .Select(l => l.Substring(15).Trim()).FirstOrDefault() ?? "0";
        byte[] body = new byte[int.Parse(sLength)];
        int iRead = 0;
        while (iRead < body.Length)
        {
            int n = stream.Read(body, iRead, body.Length - iRead);
            if (n <= 0)
                return null;
            iRead += n;
        }
        Console.WriteLine(first[0] + " " + first[1]);
        return new[] { first[0], first[1], Encoding.UTF8.GetString(body) };
    }

    static void Send(Stream stream, string sText)
    {
        byte[] data = Encoding.UTF8.GetBytes(sText);
        stream.Write(data, 0, data.Length);
        stream.Flush();
    }

    static Dictionary<string, string> ParseForm(string sBody)
    {
        return sBody.Split('&', StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => p.Split('=', 2))
                    .ToDictionary(p => p[0], p => p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "");
    }

    static void Respond(Stream stream, string[] request, bool bTunnel)
    {
        Dictionary<string, string> form = ParseForm(request[2]);
        int    iStatus = 200;
        object result;

        if (bTunnel && request[1].EndsWith("/oauth2/v2.0/devicecode"))
        {
            string sUserCode   = RandomNumberGenerator.GetHexString(8);
            string sDeviceCode = NewToken(g_DeviceCodes);
            result = new Dictionary<string, object> {
                ["user_code"] = sUserCode, ["device_code"] = sDeviceCode,
                ["verification_uri"] = "https://microsoft.com/devicelogin", ["expires_in"] = 900, ["interval"] = 1,
                ["message"] = "To sign in, open https://microsoft.com/devicelogin and enter the code " + sUserCode + "."
            };
        }
        else if (bTunnel && request[1].EndsWith("/oauth2/v2.0/token") && IsGrantValid(form))
        {
            result = IssueTokens(form);
        }
        else if (bTunnel && request[1].EndsWith("/oauth2/v2.0/token"))
        {
            iStatus = 400;
            result  = new Dictionary<string, object> { ["error"] = "invalid_grant", ["error_description"] = "Unknown grant" };
        }
        else if (!bTunnel && request[0] == "POST" && request[1] == "/introspect")
        {
            bool bActive;
            // Tokens issued here stay active for the whole life of the process, even though the
            // response says expires_in 3600. Entra ID access tokens stop working after their
            // lifetime.
            lock (g_AccessTokens)
                bActive = form.TryGetValue("token", out string sToken) && g_AccessTokens.Contains(sToken);
            result = bActive ? new Dictionary<string, object> { ["active"] = true, ["username"] = g_sUser }
                             : new Dictionary<string, object> { ["active"] = false };
        }
        else
        {
            iStatus = 404;
            result  = new Dictionary<string, object> { ["error"] = "not_found" };
        }

        string sBody = JsonSerializer.Serialize(result);
        Send(stream, "HTTP/1.1 " + iStatus + " " + (iStatus == 200 ? "OK" : "Error") + "\r\nContent-Type: application/json\r\n" +
                     "Content-Length: " + Encoding.UTF8.GetByteCount(sBody) + "\r\n\r\n" + sBody);
    }

    static bool IsGrantValid(Dictionary<string, string> form)
    {
        form.TryGetValue("grant_type", out string sGrant);
        if ((sGrant == "device_code" || sGrant == "urn:ietf:params:oauth:grant-type:device_code") && form.TryGetValue("device_code", out string sCode))
            lock (g_DeviceCodes)
                return g_DeviceCodes.Remove(sCode);
        if (sGrant == "refresh_token" && form.TryGetValue("refresh_token", out string sRefresh))
            lock (g_RefreshTokens)
                return g_RefreshTokens.Contains(sRefresh);
        return false;
    }

    static string NewToken(HashSet<string> issued)
    {
        string sToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        lock (issued)
            issued.Add(sToken);
        return sToken;
    }

    static string Base64Url(object value)
    {
        return Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(value)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    static Dictionary<string, object> IssueTokens(Dictionary<string, string> form)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var claims = new Dictionary<string, object> {
            ["aud"] = form.GetValueOrDefault("client_id", ""), ["iss"] = "https://login.microsoftonline.com/" + g_sTenant + "/v2.0",
            ["iat"] = now, ["nbf"] = now, ["exp"] = now + 3600, ["name"] = g_sUser, ["preferred_username"] = g_sUser,
            ["oid"] = g_sObject, ["sub"] = g_sObject, ["tid"] = g_sTenant, ["ver"] = "2.0"
        };
        // The id_token has alg none and an empty signature part, whereas Entra ID signs the ID
        // tokens it issues.
        return new Dictionary<string, object> {
            ["token_type"] = "Bearer", ["scope"] = form.GetValueOrDefault("scope", ""), ["expires_in"] = 3600, ["ext_expires_in"] = 3600,
            ["access_token"] = NewToken(g_AccessTokens), ["refresh_token"] = NewToken(g_RefreshTokens),
            ["id_token"] = Base64Url(new { alg = "none", typ = "JWT" }) + "." + Base64Url(claims) + ".",
            ["client_info"] = Base64Url(new { uid = g_sObject, utid = g_sTenant })
        };
    }
}
