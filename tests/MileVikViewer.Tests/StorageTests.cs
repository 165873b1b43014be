/*
 * Checks that CertificatePinStore and HubStore write to their JSON files and that a new instance
 * on the same path reads them back. It also checks that unreadable files load as empty stores, and
 * that HubStore.Protect and Unprotect round-trip text and return null on anything they cannot
 * read.
 */
using MileVik.Viewer.Core.Security;
using MileVik.Viewer.Core.Storage;

namespace MileVik.Viewer.Tests;

public class StorageTests
{
    [Fact]
    public void Pins_survive_a_new_store_and_can_be_forgotten()
    {
        using var dir = new TempFolder();
        var path = dir.File("pins.json");
        // Pin writes at once, with no separate save, so a fresh store on the same path sees it.
        new CertificatePinStore(path).Pin("hub:8443", "AB12");

        var reopened = new CertificatePinStore(path);
        Assert.Equal("AB12", reopened.PinFor("hub:8443"));

        // Forget is persisted the same way.
        reopened.Forget("hub:8443");
        Assert.Null(new CertificatePinStore(path).PinFor("hub:8443"));
    }

    [Fact]
    public void Saved_hubs_survive_a_new_store()
    {
        using var dir = new TempFolder();
        var path = dir.File("hubs.json");
        var store = new HubStore(path);
        var hub = new SavedHub { Label = "Yard", Host = "hub.local", Port = 9000, Username = "admin", ProtectedToken = "t" };
        store.Hubs.Add(hub);
        // HubStore needs an explicit Save before another store can read the list.
        store.Save();

        var saved = Assert.Single(new HubStore(path).Hubs);
        Assert.Equal((hub.Id, "Yard", "hub.local", 9000, "admin"), (saved.Id, saved.Label, saved.Host, saved.Port, saved.Username));
        Assert.True(saved.HasSession);
        // A stored token alone gives HasSession but not CanSignInSilently.
        Assert.False(saved.CanSignInSilently);
    }

    [Fact]
    public void Corrupt_files_start_empty()
    {
        using var dir = new TempFolder();
        File.WriteAllText(dir.File("pins.json"), "{ not json");
        File.WriteAllText(dir.File("hubs.json"), "[ {");

        Assert.Null(new CertificatePinStore(dir.File("pins.json")).PinFor("hub:8443"));
        // Corrupt JSON loads as empty rather than throwing.
        Assert.Empty(new HubStore(dir.File("hubs.json")).Hubs);
    }

    [Fact]
    public void Protect_round_trips_and_garbage_unprotects_to_null()
    {
        // A non-ASCII secret shows the text survives the encoding round trip.
        var secret = HubStore.Protect("pässword");
        Assert.NotEqual("pässword", secret);
        Assert.Equal("pässword", HubStore.Unprotect(secret));

        var altered = Convert.FromBase64String(secret);
        // Flips the lowest bit of the last protected byte; the altered blob must fail to
        // unprotect.
        altered[^1] ^= 1;
        Assert.Null(HubStore.Unprotect(Convert.ToBase64String(altered)));
        Assert.Null(HubStore.Unprotect("not base64!"));
        // Non-base64 text, a five-byte blob and null all give null as well.
        Assert.Null(HubStore.Unprotect(Convert.ToBase64String(new byte[5])));
        Assert.Null(HubStore.Unprotect(null));
    }
}
