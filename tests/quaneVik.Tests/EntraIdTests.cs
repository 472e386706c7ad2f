/*
 * Checks Entra ID sign-in end to end through the built program run with /sso. A first run in a
 * fresh data folder shows the device code prompt and leaves a cache file. A second run signs in
 * from that cache alone. Two in-process oauthEntraId instances show that a call that throws does
 * not stop a later sign-in from finishing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

public class EntraIdTests
{
    /// <summary>
    /// Standard output is read to its end before waiting, so the child can't block on a full pipe.
    /// The 60 second limit then turns a hung sign-in into a test failure.
    /// </summary>
    static (int, string) SingleSignOn(string sData, string sProxy = null)
    {
        Process program = TestEnv.Start(sData, "/sso", sProxy);
        string sOutput = program.StandardOutput.ReadToEnd();
        Assert.True(program.WaitForExit(60000));
        return (program.ExitCode, sOutput);
    }

    [Fact]
    public void SsoSignsInByDeviceCodeThenFromEncryptedCache()
    {
        string sData = TestEnv.NewDataFolder();
        var (iExitCode, sOutput) = SingleSignOn(sData);
        Assert.Equal(0, iExitCode);
        Assert.Contains("enter the code", sOutput);
        // The cache must not start with '{', so it isn't stored as plain JSON text.
        Assert.NotEqual((byte)'{', File.ReadAllBytes(sData + "entraidMailer.bin")[0]);

        (iExitCode, sOutput) = SingleSignOn(sData);
        Assert.Equal(0, iExitCode);
        Assert.DoesNotContain("enter the code", sOutput);
        Assert.Contains("Entra ID token request complete", sOutput);
    }

    [Fact]
    public void SsoFailsWhenSignInServiceIsDown()
    {
        // HTTPS_PROXY is pointed away from the sign-in service, so the token request can't be
        // answered.
        var (iExitCode, sOutput) = SingleSignOn(TestEnv.NewDataFolder(), "http://127.0.0.1:9");
        Assert.Equal(1, iExitCode);
        Assert.Contains("Entra ID token request failed", sOutput);
    }

    [Fact]
    public void SecondInstanceSignsInWhileFirstFailedRequestReleasedTheLock()
    {
        oauthEntraId[] instances = new oauthEntraId[2];
        for (int i = 0; i < 2; i++)
        {
            instances[i] = new oauthEntraId { LogCallback = (l, m, f) => { }, AppDataPath = TestEnv.NewDataFolder(), CryptKey = new byte[32], CryptSalt = new byte[16] };
            instances[i].Initialize();
        }
        // No user name: the mechanism can't be made, and the shared lock must be left free.
        Assert.Throws<ArgumentNullException>(() => instances[0].GetAccessToken(null));

        // Runs on the pool with a 60 second wait. If the failed call above still held the shared
        // lock, this wait would fail instead of hanging the run.
        Task<bool> signOn = Task.Run(instances[1].DoSingleSignOn);
        Assert.True(signOn.Wait(60000));
        Assert.True(signOn.Result);
    }
}
