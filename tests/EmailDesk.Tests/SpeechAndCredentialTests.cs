/*
 * Round-trips a password through CredentialStore under a unique target name, and checks that text
 * given to ScreenReader.Speak reaches the log file named by SPEECH_LOG.
 */
namespace EmailDesk.Tests;

public class SpeechAndCredentialTests
{
    [Fact]
    public void SavedPasswordReadsBackAndIsGoneAfterDelete()
    {
        string target = MailService.CredentialName("cred-" + Guid.NewGuid().ToString("N") + "@example.test");
        Assert.Null(CredentialStore.Read(target));
        CredentialStore.Save(target, "me@example.test", "sécret pass");
        // Saving again under the same target replaces the password.
        CredentialStore.Save(target, "me@example.test", "sécret pass 2");
        Assert.Equal("sécret pass 2", CredentialStore.Read(target));
        CredentialStore.Delete(target);
        Assert.Null(CredentialStore.Read(target));
        // Deleting an entry that is already gone must not throw.
        CredentialStore.Delete(target);
    }

    [Fact]
    public void SpokenTextReachesTheVoice()
    {
        string log = Path.Combine(TestData.Home, "speech.log");
        Directory.CreateDirectory(TestData.Home);
        // The variable is set only for this test and is cleared in the finally block.
        Environment.SetEnvironmentVariable("SPEECH_LOG", log);
        try
        {
            using var form = new Form();
            ScreenReader.Speak(form, "Checking with the mail servers.", interrupt: true);
            Assert.Contains("Checking with the mail servers.", File.ReadAllLines(log));
        }
        finally { Environment.SetEnvironmentVariable("SPEECH_LOG", null); }
    }
}
