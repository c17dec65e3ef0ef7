/*
 * Runs one message through the shared LocalStore singleton: append to a fresh folder, list,
 * search, copy, delete to Deleted Items, then delete for good. Random folder and subject names
 * keep this test apart from others that use the same store.
 */
namespace EmailDesk.Tests;

public class LocalStoreTests
{
    [Fact]
    public void AppendListMoveDeleteAndSearch()
    {
        var store = LocalStore.Instance;
        var folder = "Store " + Guid.NewGuid().ToString("N")[..6];
        var subject = "Budget " + Guid.NewGuid();
        var uid = store.Append(folder, TestData.Message("friend@example.test", subject), 0);
        var (page, total, unread) = store.List(folder, 10);
        Assert.Equal((1, 1), (total, unread));
        Assert.Equal(subject, page[0].Subject);

        Assert.Single(store.Search(subject, [folder]));
        Assert.Empty(store.Search("nothing like it " + Guid.NewGuid(), [folder]));

        // Passing copy: true leaves the original in place, so the folder still has a message for
        // the Delete below.
        store.Move(folder, [uid], folder + " kept", copy: true);
        Assert.Single(store.List(folder + " kept", 10).Page);
        // A null list deletes every message in the folder, as the empty listing shows. The
        // returned pair names where they went, and its second item is handed back to Delete as the
        // messages to remove from there.
        var (trash, gone) = store.Delete(folder, null);
        Assert.Equal(LocalStore.Deleted, trash);
        Assert.Empty(store.List(folder, 10).Page);
        // Deleting from Deleted Items is for good.
        Assert.Equal("", store.Delete(LocalStore.Deleted, gone).Item1);
        // After the second delete the message can no longer be found by its Message-ID.
        Assert.Null(store.FindById(LocalStore.Deleted, page[0].MessageId));
    }
}
