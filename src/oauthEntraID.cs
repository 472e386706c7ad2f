/*
 * Obtains Microsoft Entra ID access tokens for mail protocols and wraps them in MailKit's
 * SaslMechanismOAuth2. Initialize builds an MSAL public client and hooks its user token cache to a
 * file under AppDataPath, which is AES-encrypted with CryptKey and CryptSalt. getAccessTokenAsync
 * tries silent acquisition first, falls back to the device code flow, and remembers the account it
 * got. GetAccessToken and DoSingleSignOn run it synchronously under a static lock, so only one
 * token request touches the cache at a time.
 */
using MailKit.Security;
using Microsoft.Identity.Client;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

public class oauthEntraId
{
    private static string            EntraIdClientId   = "YOUR_ENTRA_CLIENT_ID";
    private bool                     m_bInitialized    = false;
    private string                   m_TokenCacheFile  = string.Empty;
    /// <summary>
    /// Static, so the lock is shared by all instances, including those that point at the same cache
    /// file.
    /// </summary>
    private static object            m_TokenCacheLock  = new object();
    private IPublicClientApplication EntraIdApp        = null;
    /// <summary>
    /// Holds the account from the last successful acquisition; once set, later silent requests
    /// reuse it and ignore the username.
    /// </summary>
    private IAccount                 EntraIdAccount    = null;

    // public properties
    public Action<string,string,string> LogCallback { get; set; }
    /// <summary>
    /// Used as the AES key, so its length must suit AES (16, 24 or 32 bytes) or setting it throws.
    /// </summary>
    public byte[] CryptKey { get; set; } = new byte[0];
    /// <summary>
    /// Used as the AES IV, so it must be 16 bytes or setting it throws.
    /// </summary>
    public byte[] CryptSalt { get; set; } = new byte[0];
    public string AppDataPath { get; set; } = string.Empty;

    /*
     * CTOR
     */
    public oauthEntraId()
    {
    }

    /// <summary>
    /// Runs once: after a success, m_bInitialized blocks rebuilding, and with an empty AppDataPath
    /// nothing happens and EntraIdApp stays null. Failures are only logged, so callers cannot tell
    /// from a return value.
    /// </summary>
    public void Initialize()
    {
        if (!string.IsNullOrEmpty(AppDataPath) && !m_bInitialized)
        {
            m_TokenCacheFile = AppDataPath + "entraidMailer.bin";

            try
            {
                var authority = "https://login.microsoftonline.com/common/oauth2/v2.0/authorize?";
                EntraIdApp    = PublicClientApplicationBuilder.Create(EntraIdClientId).WithAuthority(authority)
                                                              .WithDefaultRedirectUri().Build();
                // MSAL calls these hooks around cache use, so the encrypted file is loaded before
                // each access and saved after it.
                EntraIdApp.UserTokenCache.SetBeforeAccess(BeforeAccessNotification);
                EntraIdApp.UserTokenCache.SetAfterAccess(AfterAccessNotification);
                m_bInitialized = true;
            }
            catch (Exception ex)
            {
                LogCallback("Err", "oauthEntraId.Initialize: " + ex.Message, null);
            }
        }
    }

    /// <summary>
    /// Replaces the in-memory cache with the decrypted file content; if no file exists yet, the
    /// cache is left as it is.
    /// </summary>
    private void BeforeAccessNotification(TokenCacheNotificationArgs args)
    {
        if (File.Exists(m_TokenCacheFile))
        {
            byte[] encryptedData = File.ReadAllBytes(m_TokenCacheFile);
            byte[] data          = DecryptData(encryptedData);
            args.TokenCache.DeserializeMsalV3(data);
        }
    }

    /// <summary>
    /// Writes only when MSAL reports a change, overwriting the whole file with a fresh encryption
    /// of the serialized cache.
    /// </summary>
    private void AfterAccessNotification(TokenCacheNotificationArgs args)
    {
        if (args.HasStateChanged)
        {
            byte[] data      = args.TokenCache.SerializeMsalV3();
            byte[] encrypted = EncryptData(data);
            File.WriteAllBytes(m_TokenCacheFile, encrypted);
        }
    }

    /// <summary>
    /// Uses AES with the defaults of Aes.Create (CBC with PKCS7 padding) and the same key and IV
    /// for every write; DecryptData reverses it.
    /// </summary>
    private byte[] EncryptData(byte[] plainData)
    {
        using (Aes aes = Aes.Create())
        {
            aes.Key = CryptKey;
            aes.IV  = CryptSalt;
            using (var ms = new MemoryStream())
            using (var cs = new CryptoStream(ms, aes.CreateEncryptor(aes.Key, aes.IV), CryptoStreamMode.Write))                
            {
                cs.Write(plainData, 0, plainData.Length);
                cs.FlushFinalBlock();
                return ms.ToArray();
            }
        }
    }

    /// <summary>
    /// Writes the ciphertext through a decrypting stream; FlushFinalBlock strips the padding and
    /// throws a CryptographicException when key, IV or data do not match.
    /// </summary>
    private byte[] DecryptData(byte[] cipherData)
    {
        using (Aes aes = Aes.Create())
        {
            aes.Key = CryptKey;
            aes.IV  = CryptSalt;
            using (var ms = new MemoryStream())
            using (var cs = new CryptoStream(ms, aes.CreateDecryptor(aes.Key, aes.IV), CryptoStreamMode.Write))
            {
                cs.Write(cipherData, 0, cipherData.Length);
                cs.FlushFinalBlock();
                return ms.ToArray();
            }
        }
    }

    /// <summary>
    /// Returns the access token, or an empty string on any failure. Silent acquisition uses, in
    /// order, the remembered account, the first cached account when no username is given, or the
    /// username as a login hint. An MsalUiRequiredException from it starts the device code flow,
    /// whose prompt message is logged and printed to the console.
    /// </summary>
    private async Task<string> getAccessTokenAsync(string sUsername)
    {
        string Token = string.Empty;

        try
        {
            // offline_access asks for a refresh token so later silent calls can renew without the
            // user; the Outlook scopes cover IMAP, POP and SMTP.
            var scopes = new[] {
                "User.Read",
                "offline_access",
                "openid",
                "https://outlook.office.com/IMAP.AccessAsUser.All",
                "https://outlook.office.com/POP.AccessAsUser.All",
                "https://outlook.office.com/SMTP.Send"
            };

            AuthenticationResult AuthResult;
            try
            {
                if (EntraIdAccount != null)
                    AuthResult = await EntraIdApp.AcquireTokenSilent(scopes, EntraIdAccount)
                                                 .ExecuteAsync();
                else if (string.IsNullOrEmpty(sUsername))
                {
                    var Accounts = await EntraIdApp.GetAccountsAsync();
                    AuthResult   = await EntraIdApp.AcquireTokenSilent(scopes, Accounts.FirstOrDefault())
                                                   .ExecuteAsync();
                }
                else
                    AuthResult = await EntraIdApp.AcquireTokenSilent(scopes, sUsername)
                                                 .ExecuteAsync();

                Token = AuthResult.AccessToken;
                EntraIdAccount = AuthResult.Account;
            }
            catch (MsalUiRequiredException)
            {
                try
                {
                    // Blocks until the user completes the code entry elsewhere, or until the flow
                    // ends with an MsalException, which is logged.
                    AuthResult = await EntraIdApp.AcquireTokenWithDeviceCode(scopes,
                                                                             deviceCodeResult =>
                                                                             {
                                                                                 LogCallback("Inf", deviceCodeResult.Message, null);
                                                                                 Console.WriteLine();
                                                                                 Console.WriteLine(deviceCodeResult.Message);
                                                                                 Console.WriteLine();
                                                                                 return Task.CompletedTask;
                                                                             }).ExecuteAsync();

                    Token          = AuthResult.AccessToken;
                    EntraIdAccount = AuthResult.Account;
                }
                catch (MsalException ex)
                {
                    LogCallback("Err", "oauthEntraId.getdAccessTokenAsync: " + ex.Message, null);
                }
            }
        }
        catch (Exception ex)
        {
            LogCallback("Err", "oauthEntraId.getdAccessTokenAsync: " + ex.Message, null);
        }

        return Token;
    }


    /// <summary>
    /// Runs the async request synchronously under the lock; on failure the returned mechanism still
    /// carries sUsername but with an empty token string.
    /// </summary>
    public SaslMechanismOAuth2 GetAccessToken(string sUsername)
    {
        SaslMechanismOAuth2 oauth = null;

        Monitor.Enter(m_TokenCacheLock);
        try
        {
            string accessToken = getAccessTokenAsync(sUsername).GetAwaiter().GetResult();

            oauth = new SaslMechanismOAuth2(sUsername, accessToken);
        }
        finally
        {
            Monitor.Exit(m_TokenCacheLock);
        }

        return oauth;
    }

    /// <summary>
    /// Returns true when a token was obtained without a username, through the remembered account,
    /// the first cached account or the device code flow. Only the first 8 characters of the token
    /// are logged, so "abcdefghij" becomes "abcdefgh...".
    /// </summary>
    public bool DoSingleSignOn()
    {
        bool bStatus = false;

        Monitor.Enter(m_TokenCacheLock);

        string token = getAccessTokenAsync(null).GetAwaiter().GetResult();
        bStatus = !string.IsNullOrEmpty(token);
        if (bStatus)
            LogCallback("Inf", "Received token '" + token.Substring(0, Math.Min(8, token.Length)) + "...'", null);

        LogCallback("Inf", "Entra ID token request " + (bStatus ? "complete" : "failed"), null);

        Monitor.Exit(m_TokenCacheLock);

        return bStatus;
    }
}
