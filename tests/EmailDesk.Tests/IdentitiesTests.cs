/*
 * Keeps tests that switch Settings.Identity from running alongside others, and checks identities.
 * Each identity has its own settings folder under the base folder; the default identity is the
 * empty string. The tests switch identity, save and load settings, and always switch back in
 * finally so later tests see the default. The dialog test uses the startup IdentitiesDialog and
 * reads which identity was chosen.
 */
namespace EmailDesk.Tests;

/// <summary>Tests that change Settings.Identity, and with it every data folder, run on their own.</summary>
[CollectionDefinition("Identity", DisableParallelization = true)]
public class IdentityCollection { }

[Collection("Identity")]
public class IdentitiesTests
{
    [Fact]
    public void EachIdentityHasItsOwnSettingsAndTheCurrentOneIsKept()
    {
        var work = "work" + Guid.NewGuid().ToString("N")[..6];
        Identities.Add(work);
        // The default identity, the empty string, is listed first.
        Assert.Equal("", Identities.All()[0]);
        Assert.Contains(work, Identities.All());
        // finally restores both the identity in use and the remembered current one, even when an
        // assertion fails.
        try
        {
            Identities.SetCurrent(work);
            Settings.Identity = Identities.Current();
            // An identity's settings live in Identities under the base folder, in a folder named
            // after it.
            Assert.Equal(Path.Combine(Settings.BaseDir, "Identities", work), Settings.Dir);
            var s = Settings.Load();
            Assert.Empty(s.Addresses);
            s.Addresses.Add("me@example.test");
            s.Save();
            Settings.Identity = "";
            // Addresses saved under the new identity are absent from the default's settings and
            // present again on switching back.
            Assert.DoesNotContain("me@example.test", Settings.Load().Addresses);
            Settings.Identity = work;
            Assert.Contains("me@example.test", Settings.Load().Addresses);
        }
        finally { Settings.Identity = ""; Identities.SetCurrent(""); }
    }

    [Fact]
    public void AtStartTheChosenOneIsGivenAndCancellingGivesNone()
    {
        var home = "home" + Guid.NewGuid().ToString("N")[..6];
        Identities.Add(home);
        using (var d = new IdentitiesDialog(startup: true))
        {
            // OK with an identity selected sets SwitchTo to it; Cancel leaves it null.
            Dialogs.Run(d, () => Dialogs.Find<ListBox>(d).SelectedItem = home);
            Assert.Equal(home, d.SwitchTo);
        }
        using (var d = new IdentitiesDialog(startup: true))
        {
            Dialogs.Run(d, () => Dialogs.Find<ListBox>(d).SelectedItem = home, ok: false);
            Assert.Null(d.SwitchTo);
        }
        // AskAtStart reads back as set, and is reset to false so other runs do not ask.
        Identities.AskAtStart = true;
        Assert.True(Identities.AskAtStart);
        Identities.AskAtStart = false;
    }
}
