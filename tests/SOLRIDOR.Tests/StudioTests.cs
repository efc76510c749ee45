// One test per job of the window, run through Studio as Program joins it, with TestSite for the site.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Jalnorel.NativeDrag;
using Xunit;

namespace SOLRIDOR.Tests {
public class StudioTests {
    /// <summary>
    /// Runs on the shared Ui thread and points the private cache at a new folder per run, so cached
    /// files never carry over between tests. LoadCatalogue is awaited before the body runs, so the
    /// tree and grid are already filled.
    /// </summary>
    static void With(TestSite site, Func<Studio, Task> body) {
        Ui.Run(async () => {
            using (var studio = new Studio(new Service(site), false)) {
                studio.Show();
                Ui.Set(studio, "cache", Path.Combine(Path.GetTempPath(), "solridor-tests", Guid.NewGuid().ToString("N")));
                await (Task)Ui.Call(studio, "LoadCatalogue");
                await body(studio);
            }
        });
    }
    /// <summary>
    /// Fills the private text boxes and invokes the private SignIn through reflection; the caller
    /// awaits the returned task.
    /// </summary>
    static Task SignIn(Studio studio, string email, string password = TestSite.Password) {
        Ui.Field<TextBox>(studio, "email").Text = email;
        Ui.Field<TextBox>(studio, "password").Text = password;
        return (Task)Ui.Call(studio, "SignIn");
    }
    /// <summary>
    /// Select must finish first, because Download takes no asset and acts on the current selection.
    /// </summary>
    static async Task Download(Studio studio, string id) {
        await (Task)Ui.Call(studio, "Select", Ui.Field<Asset[]>(studio, "assets").Single(a => a.id == id));
        await (Task)Ui.Call(studio, "Download");
    }
    static string Text(Studio studio, string label) { return Ui.Field<Label>(studio, label).Text; }
    /// <summary>
    /// Gives the ids of the filtered list in its current order, so assertions also check ordering.
    /// </summary>
    static string[] Filtered(Studio studio) { return Ui.Field<Asset[]>(studio, "filtered").Select(a => a.id).ToArray(); }
    static string Cache(Studio studio) { return Ui.Field<string>(studio, "cache"); }

    [Fact]
    public void CatalogueFillsTreeWithCountsInRootOrder() {
        With(new TestSite(), studio => {
            var tree = Ui.Field<TreeView>(studio, "categories");
            // The roots are expected in the order Studio builds them, not sorted, and each label
            // keeps the case of the path it comes from; Everything counts all 30.
            Assert.Equal(new[] { "Everything (30)", "STREET FURNITURE (2)", "PEOPLE (3)", "OTHER (1)", "Planting (8)", "Outdoors (4)", "Indoors (3)", "Buildings (2)", "Mobility (3)", "SURFACES (4)" },
                tree.Nodes.Cast<TreeNode>().Select(n => n.Text));
            // tree-olive's own category is invalid, so the curated path from Taxonomy.json places it.
            Assert.Equal("Evergreen (1)", tree.Nodes.Find("PLANTING/trees/evergreen", true).Single().Text);
            // With nothing chosen, all 30 assets pass the filter.
            Assert.Equal(30, Filtered(studio).Length);
            Assert.StartsWith("Choose an asset", Text(studio, "status"));
            return Task.CompletedTask;
        });
    }

    [Fact]
    public void CategorySelectionFiltersAndShowsBreadcrumb() {
        With(new TestSite(), studio => {
            var tree = Ui.Field<TreeView>(studio, "categories");
            // Setting SelectedNode filters straight away, since the result is read without
            // awaiting; a parent node also takes in its child categories.
            tree.SelectedNode = tree.Nodes.Find("PLANTING/trees", true).Single();
            Assert.Equal(new[] { "palm-date", "palm-fan", "oak-mature", "tree-birch", "tree-olive" }, Filtered(studio));
            Assert.Equal("Planting › Trees", Text(studio, "browsePath"));
            Assert.Equal("5 assets", Text(studio, "resultCount"));
            return Task.CompletedTask;
        });
    }

    [Fact]
    public void SearchMatchesTagsAndCategoryLabel() {
        With(new TestSite(), studio => {
            var search = Ui.Field<TextBox>(studio, "search");
            // "flow" matches only the tulip, and the count text keeps "assets" even for one.
            search.Text = "flow";
            Assert.Equal(new[] { "flowers-tulip" }, Filtered(studio));
            Assert.Equal("1 assets matching your search", Text(studio, "resultCount"));
            // Surrounding spaces are ignored and the match ignores case, so "evergreen" finds
            // tree-olive through its category label "Evergreen".
            search.Text = " evergreen ";
            Assert.Equal(new[] { "tree-olive" }, Filtered(studio));
            return Task.CompletedTask;
        });
    }

    [Fact]
    public void StarterSetNarrowsGrid() {
        With(new TestSite(), studio => {
            var sets = Ui.Field<ComboBox>(studio, "starterSets");
            Assert.Equal(new[] { "All starter collections", "Garden starter", "Street scene", "Interior basics" }, sets.Items.Cast<StarterSet>().Select(s => s.name));
            // Index 2 is "Street scene" because index 0 is the entry for all collections; the grid
            // then holds all 6 cards on one page.
            sets.SelectedIndex = 2;
            Assert.Equal(new[] { "lamp-street", "bike-city", "car-hatch", "bin-litter", "bollard-steel", "person-walking" }, Filtered(studio));
            Assert.Equal("6 assets · Street scene", Text(studio, "resultCount"));
            Assert.Equal(6, Ui.Field<FlowLayoutPanel>(studio, "grid").Controls.Count);
            return Task.CompletedTask;
        });
    }

    [Fact]
    public void PagesHoldTwentyFourCards() {
        With(new TestSite(), studio => {
            var grid = Ui.Field<FlowLayoutPanel>(studio, "grid");
            Button next = Ui.Field<Button>(studio, "next"), previous = Ui.Field<Button>(studio, "previous");
            // 30 assets at 24 per page give two pages: 24 cards, then 6. Previous is disabled on
            // the first page and next on the last.
            Assert.Equal(24, grid.Controls.Count);
            Assert.Equal("1 / 2", Text(studio, "pageText"));
            Assert.False(previous.Enabled);
            next.PerformClick();
            Assert.Equal(6, grid.Controls.Count);
            Assert.Equal("2 / 2", Text(studio, "pageText"));
            Assert.False(next.Enabled);
            return Task.CompletedTask;
        });
    }

    [Fact]
    public void PreviewsCutTilesAndRefuseBadOnes() {
        With(new TestSite(), async studio => {
            // The first card's first child is its picture, which loads asynchronously, so the test
            // polls up to 500 times 10 ms before checking the 64 by 64 tile.
            var first = (PictureBox)Ui.Field<FlowLayoutPanel>(studio, "grid").Controls[0].Controls[0];
            for (int i = 0; first.Image == null && i < 500; i++) await Task.Delay(10);
            Assert.Equal(new Size(64, 64), first.Image.Size);
            var asset = Ui.Field<Asset[]>(studio, "assets")[0];
            // Without a tile, Preview returns the whole 384 by 320 sheet.
            asset.preview_tile = null;
            using (var sheet = await (Task<Bitmap>)Ui.Call(studio, "Preview", asset)) Assert.Equal(new Size(384, 320), sheet.Size);
            // A 64-pixel tile at x 330 reaches 394, past the 384-pixel width, so it is refused.
            asset.preview_tile = new Tile { x = 330, y = 0, size = 64 };
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => (Task<Bitmap>)Ui.Call(studio, "Preview", asset));
            Assert.Equal("Invalid preview tile.", error.Message);
            // Select catches the preview failure and reports it in the status instead of throwing.
            await (Task)Ui.Call(studio, "Select", asset);
            Assert.Equal("Preview unavailable. You can retry by selecting this asset again.", Text(studio, "status"));
        });
    }

    [Fact]
    public void SignInRefusalsAndSignOut() {
        var site = new TestSite();
        With(site, async studio => {
            var service = Ui.Field<Service>(studio, "service");
            // TestSite answers a wrong password with invalid_grant, and the account label shows
            // the invalid_credentials message, so Service maps one code to the other.
            await SignIn(studio, "member@test.example", "wrong");
            Assert.Equal(new ApiError("invalid_credentials").Message, Text(studio, "account"));
            // The pending user has no confirmation time and the odd user has the id "member-7";
            // both are refused, and the service stays signed out.
            foreach (var refused in new[] { "pending@test.example", "odd@test.example" }) {
                await SignIn(studio, refused);
                Assert.Equal("Sign in again to continue.", Text(studio, "account"));
                Assert.False(service.SignedIn);
            }
            // Surrounding spaces in the email are removed before sending, since TestSite compares
            // emails exactly. The password box is cleared after success.
            await SignIn(studio, " member@test.example ");
            Assert.Equal("member@test.example\n\nSigned in. No active trial or member download access.", Text(studio, "account"));
            Assert.Equal("", Ui.Field<TextBox>(studio, "password").Text);
            Assert.Equal(TestSite.Users[0].id, service.UserId);
            Assert.True(Ui.Field<Button>(studio, "logout").Enabled);
            // Sign-out reaches the logout endpoint exactly once and enables login again.
            await (Task)Ui.Call(studio, "SignOut");
            Assert.Equal("Signed out. The app session has been cleared.", Text(studio, "account"));
            Assert.Equal(1, site.Logouts);
            Assert.False(service.SignedIn);
            Assert.True(Ui.Field<Button>(studio, "login").Enabled);
        });
    }

    [Fact]
    public void TokenNearExpiryIsRefreshedAndRejectedRefreshSignsOut() {
        // A 30-second lifetime counts as near expiry, so sign-in refreshes at once. The refresh
        // then issues another 30-second token, so the next Membership refreshes again; that one
        // gets 3600 seconds, so the call after it does not.
        var site = new TestSite { ExpiresIn = 30 };
        With(site, async studio => {
            var service = Ui.Field<Service>(studio, "service");
            await SignIn(studio, "member@test.example");
            Assert.Equal(1, site.Refreshes);
            Assert.True(service.SignedIn);
            site.ExpiresIn = 3600;
            await service.Membership();
            Assert.Equal(2, site.Refreshes);
            await service.Membership();
            Assert.Equal(2, site.Refreshes);
            // A past expiry forces a refresh, and the unknown refresh token gets a 400, so
            // Membership throws and the session is cleared.
            Ui.Set(service, "expires", DateTime.MinValue);
            Ui.Set(service, "refresh", "unknown-refresh-token");
            await Assert.ThrowsAsync<ApiError>(() => service.Membership());
            Assert.False(service.SignedIn);
        });
    }

    [Fact]
    public void MembershipRefusalStopsDownload() {
        var site = new TestSite();
        With(site, async studio => {
            await SignIn(studio, "member@test.example");
            // Membership is refused before any file request: Downloads stays 0, no cache folder is
            // made, and the thumbnail gets no file.
            await Download(studio, "palm-date");
            Assert.Equal("An active trial or Studio membership is required to download this PNG.", Text(studio, "status"));
            Assert.Equal(0, site.Downloads);
            Assert.False(Directory.Exists(Cache(studio)));
            Assert.Null(Ui.Field<ShellThumbnail>(studio, "original").FilePath);
        });
    }

    [Fact]
    public void VerifiedDownloadLandsInUserCacheAndMismatchIsRefused() {
        var site = new TestSite { Active = true };
        With(site, async studio => {
            await SignIn(studio, "member@test.example");
            Assert.Equal("member@test.example\n\nOriginal download access active.", Text(studio, "account"));
            await Download(studio, "palm-fan");
            string file = Path.Combine(Cache(studio), TestSite.Users[0].id, "01_PNG_Assets", "Originals", "palm-fan.png");
            Assert.StartsWith("Original verified.", Text(studio, "status"));
            Assert.Equal(file, Ui.Field<ShellThumbnail>(studio, "original").FilePath);
            // The saved file's hash is recomputed and compared with the expected value for this
            // asset.
            Assert.Equal("5e642beddda0ca7306ee8a7956702b43a0c02c48943eecb287520b9d2347b3af", Service.HashFile(file));
            using (var image = Image.FromFile(file)) Assert.Equal(new Size(80, 80), image.Size);
            // Corrupt adds one byte to the body, so the hash differs; the refused file is not
            // kept, leaving only the first one in the cache.
            site.Corrupt = true;
            await Download(studio, "oak-mature");
            Assert.Equal("The PNG checksum did not match. Download stopped.", Text(studio, "status"));
            Assert.Equal(new[] { file }, Directory.GetFiles(Cache(studio), "*", SearchOption.AllDirectories));
            Assert.Null(Ui.Field<ShellThumbnail>(studio, "original").FilePath);
        });
    }

    [Fact]
    public void DragRecheckRefusesEndedMembershipOrChangedFile() {
        var site = new TestSite { Active = true };
        With(site, async studio => {
            var original = Ui.Field<ShellThumbnail>(studio, "original");
            await SignIn(studio, "member@test.example");
            await Download(studio, "palm-date");
            // CanBeginDrag asks about membership again at drag time; once it has ended, the drag
            // is refused, the status is set and the path is cleared.
            Assert.True(original.CanBeginDrag());
            site.Active = false;
            Assert.False(original.CanBeginDrag());
            Assert.Equal("An active trial or Studio membership is required to download this PNG.", Text(studio, "status"));
            Assert.Null(original.FilePath);
            site.Active = true;
            // Downloading again gives a verified file, and appending text changes its hash, so the
            // next drag check refuses it.
            await (Task)Ui.Call(studio, "Download");
            File.AppendAllText(original.FilePath, "changed");
            Assert.False(original.CanBeginDrag());
            Assert.Equal("The cached file changed. Download a verified original again.", Text(studio, "status"));
            Assert.Null(original.FilePath);
        });
    }

    [Fact]
    public void DragReportsRefusedPathInResult() {
        // The path climbs out of 01_PNG_Assets into Textures2 through "..", so it is refused; the
        // result still carries the path and the error, and the receiver did not accept it. A blank
        // root gives the missing-folder error.
        string root = Path.Combine(Path.GetTempPath(), "library"), path = Path.Combine(root, "01_PNG_Assets", "..", "Textures2", "a.png");
        var result = ShellFileDrag.Drag(IntPtr.Zero, path, root);
        Assert.Equal(path, result.FilePath);
        Assert.Equal("Choose a PNG from the main library folders.", result.Error);
        Assert.False(result.ReceiverAccepted);
        Assert.Equal("Library folder is missing.", ShellFileDrag.Drag(IntPtr.Zero, path, " ").Error);
    }
}
}
