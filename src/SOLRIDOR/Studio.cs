/*
 * Builds the main window of a catalogue browser and runs its whole flow: a catalogue fetched from
 * Service fills a category tree, and the search text, tree selection and starter-set list all feed
 * Filter, which narrows assets into filtered and calls Render to draw one 24-card page. Each card
 * loads its preview through a small shared task cache with at most three fetches running at once.
 * A generation counter discards previews that finish after the page has changed. Selecting a card
 * shows a large preview, and Download fetches the original into a per-user cache and records its
 * hash. When a drag begins, CanDrag rechecks sign-in, membership, cache folder and file hash, and
 * any failure clears the ready state so the file must be downloaded again.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Jalnorel.NativeDrag;

namespace SOLRIDOR
{
    /// <summary>
    /// A single window whose async handlers resume on the UI thread after each await, so the fields
    /// below are read and written from that thread only.
    /// </summary>
    public sealed class Studio : Form
    {
        /// <summary>
        /// Client for sign-in, membership, catalogue, previews and downloads; it is disposed when
        /// the form closes.
        /// </summary>
        private readonly Service service;
        /// <summary>
        /// Root passed to service.Download. The ready state records this path combined with the
        /// user id as the library root, and CanDrag requires that path to still match the signed-in
        /// user.
        /// </summary>
        private readonly string cache = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SOLRIDOR", "Companion");

        private readonly TextBox email = new TextBox(), password = new TextBox(), search = new TextBox();
        private readonly Button login = new Button(), logout = new Button(), download = new Button();
        private readonly Button previous = new Button(), next = new Button();
        private readonly TreeView categories = new TreeView();
        private readonly ComboBox starterSets = new ComboBox();
        private readonly Label browsePath = new Label(), resultCount = new Label();
        private readonly LinkLabel folder = new LinkLabel();
        private readonly Label account = new Label(), status = new Label(), title = new Label(), details = new Label(), pageText = new Label();
        private readonly FlowLayoutPanel grid = new FlowLayoutPanel();
        /// <summary>
        /// Large preview of the selected asset. Its FilePath and LibraryRoot hold the downloaded
        /// original once Download succeeds, and CanBeginDrag lets CanDrag refuse each drag.
        /// </summary>
        private readonly ShellThumbnail original = new ShellThumbnail();
        /// <summary>
        /// Limits preview downloads to three at once; later requests wait in FetchPreview until a
        /// slot frees.
        /// </summary>
        private readonly SemaphoreSlim previewSlots = new SemaphoreSlim(3, 3);
        /// <summary>
        /// Preview fetch tasks keyed by preview path, so a card and the large view reuse one
        /// download. previewOrder records insertion order for eviction.
        /// </summary>
        private readonly Dictionary<string, Task<byte[]>> previews = new Dictionary<string, Task<byte[]>>();
        private readonly Queue<string> previewOrder = new Queue<string>();
        /// <summary>
        /// The full catalogue and the subset that passes the current search, category and starter
        /// set. Both start empty so Filter and Render work before loading.
        /// </summary>
        private Asset[] assets = new Asset[0];
        private Asset[] filtered = new Asset[0];
        /// <summary>
        /// True while BuildCategories rebuilds the tree, so the AfterSelect handler skips filtering
        /// on intermediate selections.
        /// </summary>
        private bool buildingCategories;
        private Asset selected;
        /// <summary>
        /// Zero-based page index into filtered; Render clamps it to the valid range.
        /// </summary>
        private int page;
        /// <summary>
        /// Bumped by each Render and on close. A preview load compares its captured value and
        /// disposes its bitmap if the number has moved on.
        /// </summary>
        private int generation;
        /// <summary>
        /// Set through SetBusy around sign-in, sign-out and download. Select, Download, SignIn,
        /// SignOut and CanDrag refuse to act while it is true.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Taken from the asset's sha256 field after a successful download. CanDrag requires
        /// Service.HashFile of the cached file to equal it, and null means nothing is ready.
        /// </summary>
        private string readyHash;
        private static readonly Color Brown = Color.FromArgb(68, 55, 42);
        private static readonly Color Cream = Color.FromArgb(244, 239, 231);

        /// <summary>
        /// The public constructor creates its own Service and loads on show. The internal overloads
        /// let a caller supply a client or skip the automatic catalogue load.
        /// </summary>
        public Studio() : this(new Service(), true) { }
        internal Studio(bool autoLoad) : this(new Service(), autoLoad) { }
        internal Studio(Service client, bool autoLoad)
        {
            service = client;
            Text = "SOLRIDOR Studio Companion v0.7 — Illustrator & Photoshop";
            Size = new Size(1240, 830); MinimumSize = new Size(1000, 700);
            StartPosition = FormStartPosition.CenterScreen; Font = new Font("Segoe UI", 10F);
            BackColor = Cream;

            // Three columns: fixed 250 px navigation, a flexible browsing area and a fixed 300 px
            // detail pane.
            var main = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Padding = new Padding(18) };
            main.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 250));
            main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            main.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 300));
            Controls.Add(main);

            var left = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(5) };
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 300));
            main.Controls.Add(left, 0, 0);
            left.Controls.Add(new Label { Text = "SOLRIDOR / STUDIO", Font = new Font("Segoe UI Semibold", 23F), ForeColor = Brown, Dock = DockStyle.Fill }, 0, 0);
            categories.Dock = DockStyle.Fill; categories.Font = new Font("Segoe UI", 9F);
            categories.BackColor = Cream; categories.ForeColor = Brown;
            categories.BorderStyle = BorderStyle.None; categories.HideSelection = false;
            categories.FullRowSelect = true; categories.ItemHeight = 30;
            categories.LineColor = Color.FromArgb(211, 198, 180);
            categories.AccessibleName = "Asset categories";
            // Selecting a tree node refilters, except while the tree is being rebuilt.
            categories.AfterSelect += delegate { if (!buildingCategories) Filter(); };
            left.Controls.Add(categories, 0, 1);
            var accountBox = new GroupBox { Text = "Your SOLRIDOR account", Dock = DockStyle.Fill, Padding = new Padding(8) };
            left.Controls.Add(accountBox, 0, 2);
            var fields = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 8, Margin = new Padding(0) };
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Row heights for, in order: label, email, label, password, buttons, account status
            // and the two links.
            int[] h = { 20, 29, 20, 29, 50, 54, 28, 28 }; foreach (int r in h) fields.RowStyles.Add(new RowStyle(SizeType.Absolute, r));
            accountBox.Controls.Add(fields);
            fields.Controls.Add(new Label { Text = "Email address", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9F) }, 0, 0);
            email.Dock = DockStyle.Fill; email.AccessibleName = "SOLRIDOR email address"; fields.Controls.Add(email, 0, 1);
            fields.Controls.Add(new Label { Text = "Password", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9F) }, 0, 2);
            password.Dock = DockStyle.Fill; password.UseSystemPasswordChar = true; password.AccessibleName = "SOLRIDOR password"; fields.Controls.Add(password, 0, 3);
            var buttons = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0) };
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            Style(login, "Sign in", 100); login.Dock = DockStyle.Fill; login.Margin = new Padding(2, 5, 2, 5);
            // The busy check inside SignIn and SignOut stops a second click from starting an
            // overlapping request.
            login.Click += async delegate { await SignIn(); };
            Style(logout, "Sign out", 100); logout.Dock = DockStyle.Fill; logout.Margin = new Padding(2, 5, 2, 5); logout.Enabled = false;
            logout.Click += async delegate { await SignOut(); };
            buttons.Controls.Add(login, 0, 0); buttons.Controls.Add(logout, 1, 0); fields.Controls.Add(buttons, 0, 4);
            account.Dock = DockStyle.Fill; account.Font = new Font("Segoe UI", 9F);
            account.Text = "Browse freely. Sign in to download with an active trial or membership.";
            fields.Controls.Add(account, 0, 5);
            var forgot = new LinkLabel { Text = "Create account / reset password", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9F), TextAlign = ContentAlignment.MiddleLeft };
            forgot.LinkClicked += delegate { Open("https://studio.example/account"); };
            fields.Controls.Add(forgot, 0, 6);
            var manage = new LinkLabel { Text = "Manage membership on website", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9F), TextAlign = ContentAlignment.MiddleLeft };
            manage.LinkClicked += delegate { Open("https://studio.example/membership"); };
            fields.Controls.Add(manage, 0, 7);

            var middle = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, Padding = new Padding(12, 0, 12, 0) };
            middle.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            middle.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            middle.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            middle.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            middle.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            middle.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            main.Controls.Add(middle, 1, 0);
            var searchRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1
            };
            searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 63));
            searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            searchRow.Controls.Add(new Label { Text = "Search", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            search.Dock = DockStyle.Fill; search.AccessibleName = "Search the collection";
            // Every keystroke refilters the whole catalogue and returns to the first page.
            search.TextChanged += delegate { Filter(); };
            searchRow.Controls.Add(search, 1, 0);
            middle.Controls.Add(searchRow, 0, 0);
            starterSets.Dock = DockStyle.Fill; starterSets.DropDownStyle = ComboBoxStyle.DropDownList;
            starterSets.AccessibleName = "Starter collection"; starterSets.DisplayMember = "name";
            // The first entry has no ids, which Filter treats as no starter-set restriction.
            starterSets.Items.Add(new StarterSet { name = "All starter collections" });
            // Starter sets come from an embedded JSON resource. If the resource is absent, the
            // list keeps only the catch-all entry.
            using (Stream set = Assembly.GetExecutingAssembly().GetManifestResourceStream("SOLRIDOR.StarterSets.json"))
            if (set != null)
            using (StreamReader reader = new StreamReader(set))
            foreach (StarterSet item in new JavaScriptSerializer().Deserialize<StarterSet[]>(reader.ReadToEnd()))
                starterSets.Items.Add(item);
            // The handler is subscribed after index 0 is chosen, so the initial selection does not
            // trigger a Filter.
            starterSets.SelectedIndex = 0; starterSets.SelectedIndexChanged += delegate { Filter(); };
            middle.Controls.Add(starterSets, 0, 1);
            browsePath.Dock = DockStyle.Fill; browsePath.Font = new Font("Segoe UI", 10F);
            browsePath.ForeColor = Brown; browsePath.AccessibleName = "Selected category path";
            // Mnemonics are off so an ampersand in a category name shows literally instead of
            // becoming an access-key underline.
            browsePath.TextAlign = ContentAlignment.MiddleLeft; browsePath.UseMnemonic = false;
            browsePath.AutoEllipsis = true; browsePath.Text = "Everything";
            middle.Controls.Add(browsePath, 0, 2);
            resultCount.Dock = DockStyle.Fill; resultCount.Font = new Font("Segoe UI", 9F);
            resultCount.ForeColor = Color.FromArgb(105, 94, 80); resultCount.AccessibleName = "Library result count";
            middle.Controls.Add(resultCount, 0, 3);
            grid.Dock = DockStyle.Fill; grid.AutoScroll = true; grid.BackColor = Color.FromArgb(239, 233, 223); grid.Padding = new Padding(3);
            middle.Controls.Add(grid, 0, 4);
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Fill };
            Style(previous, "Previous", 95); Style(next, "Next", 85);
            // Render clamps page, so stepping past either end causes no error; the buttons are
            // also disabled at the ends.
            previous.Click += delegate { page--; Render(); }; next.Click += delegate { page++; Render(); };
            pageText.AutoSize = true; pageText.Margin = new Padding(10, 12, 10, 0);
            bottom.Controls.Add(previous); bottom.Controls.Add(pageText); bottom.Controls.Add(next);
            middle.Controls.Add(bottom, 0, 5);

            var right = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(8) };
            main.Controls.Add(right, 2, 0);
            title.Width = 275; title.Height = 72; title.Font = new Font("Segoe UI Semibold", 18F); title.Text = "Choose an asset"; right.Controls.Add(title);
            original.Width = 275; original.Height = 275; original.SizeMode = PictureBoxSizeMode.Zoom;
            original.BackColor = Color.White; original.BorderStyle = BorderStyle.FixedSingle;
            // A drag starts only if CanDrag returns true at the moment it begins.
            original.CanBeginDrag = CanDrag;
            original.DragFinished += delegate { status.Text = "Drag ended. Check the placement in Illustrator or Photoshop."; };
            right.Controls.Add(original); details.Width = 275; details.Height = 70; right.Controls.Add(details);
            Style(download, "Download PNG", 275); download.Enabled = false; download.Click += async delegate { await Download(); }; right.Controls.Add(download);
            folder.Text = "Open downloaded PNG folder"; folder.Width = 275; folder.Height = 35; folder.Enabled = false;
            folder.LinkClicked += delegate {
                // Opens the folder that holds the downloaded original; a failure to launch only
                // changes the status text.
                try { if (!string.IsNullOrEmpty(original.FilePath)) Process.Start(new ProcessStartInfo(Path.GetDirectoryName(original.FilePath)) { UseShellExecute = true }); }
                catch { status.Text = "The folder could not be opened. See the cache location in the README."; }
            }; right.Controls.Add(folder);
            status.Width = 275; status.Height = 170; status.Text = "PNGs for Illustrator & Photoshop. Download first, then drag this large image or open the download folder to place the PNG.";
            right.Controls.Add(status);
            var help = new LinkLabel { Text = "Companion updates & help", Width = 275, Height = 44, LinkColor = Brown };
            help.LinkClicked += delegate { Open("https://studio.example/companion"); };
            right.Controls.Add(help);
            // The catalogue loads after the window first appears, so the form is visible while the
            // request runs.
            if (autoLoad) Shown += async delegate { await LoadCatalogue(); };
            // Advancing generation makes in-flight preview loads dispose their bitmaps instead of
            // assigning them to closed controls.
            FormClosed += delegate { generation++; service.Dispose(); };
        }

        /// <summary>
        /// Opens the link through the shell. If that fails, the URL is shown so it can be opened by
        /// hand.
        /// </summary>
        private static void Open(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { MessageBox.Show("Open " + url + " in your browser."); }
        }
        /// <summary>
        /// Applies the shared button look. The EnabledChanged hook swaps the back and fore colours
        /// whenever Enabled changes.
        /// </summary>
        private static void Style(Button b, string text, int width)
        {
            b.Text = text; b.Width = width; b.Height = 42; b.BackColor = Brown; b.ForeColor = Color.White;
            b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 0; b.Margin = new Padding(0, 7, 0, 7);
            b.EnabledChanged += delegate {
                b.BackColor = b.Enabled ? Brown : Color.FromArgb(228, 221, 210);
                b.ForeColor = b.Enabled ? Color.White : Color.FromArgb(110, 99, 86);
            };
        }
        /// <summary>
        /// Label height is picked from the text: over 120 characters gives 105 px, over 70 gives
        /// 78, otherwise 115 if the text has a line break, else 32. For example, a 90-character
        /// line gets 78.
        /// </summary>
        private static void AddText(Control parent, string text, bool bold)
        {
            parent.Controls.Add(new Label { Text = text, Width = 210, AutoSize = false, Height = text.Length > 120 ? 105 : text.Length > 70 ? 78 : text.Contains("\n") ? 115 : 32, Font = new Font("Segoe UI", bold ? 11 : 9, bold ? FontStyle.Bold : FontStyle.Regular) });
        }
        /// <summary>
        /// Derives all three buttons from busy and sign-in state, so after any operation a single
        /// SetBusy(false) restores the right set.
        /// </summary>
        private void SetBusy(bool value) {
            busy = value; login.Enabled = !value && !service.SignedIn;
            logout.Enabled = !value && service.SignedIn;
            download.Enabled = !value && selected != null && service.SignedIn;
        }
        /// <summary>
        /// Forgets the downloaded original and its hash so no drag can start until Download
        /// succeeds again. It runs whenever the account, the selection or a download starts to
        /// change.
        /// </summary>
        private void ClearReady() {
            original.FilePath = null;
            original.LibraryRoot = null;
            readyHash = null;
            folder.Enabled = false;
        }
        private async Task SignIn() {
            if (busy) return;
            SetBusy(true);
            ClearReady();
            account.Text = "Signing in securely…";
            // The password is copied and the box emptied before the first await, so it does not
            // stay on screen during or after the request.
            string password = this.password.Text;
            this.password.Clear();
            try {
                await service.SignIn(email.Text, password);
                bool hasAccess = await service.Membership();
                // The membership result is only displayed here; CanDrag asks again on every drag.
                account.Text = service.Email + "\n\n" + (hasAccess ? "Original download access active." : "Signed in. No active trial or member download access.");
            } catch (Exception error) {
                // Any failure in either call clears the client session before the message is
                // shown.
                service.Clear();
                account.Text = error.Message;
            } finally {
                password = null;
                SetBusy(false);
            }
        }
        private async Task SignOut() {
            if (busy) return;
            // The ready state is cleared before the session ends, so a file downloaded by this
            // account cannot be dragged afterwards.
            SetBusy(true); ClearReady(); await service.SignOut();
            account.Text = "Signed out. The app session has been cleared.";
            SetBusy(false);
        }

        private async Task LoadCatalogue() {
            status.Text = "Loading collection…";
            // The IsDisposed check stops work on controls if the form closed while the request was
            // pending. The tree is built before Filter so the selected node's key is in place.
            try { Catalogue result = await service.GetCatalogue(); if (IsDisposed) return; assets = result.assets; BuildCategories(); Filter(); status.Text = "Choose an asset, download the original, then place it in Illustrator or Photoshop."; }
            catch (Exception error) { if (!IsDisposed) status.Text = "Collection unavailable. " + error.Message; }
        }
        /// <summary>
        /// Builds one node per distinct category prefix. For key "a/b/c" the loop visits ids "a",
        /// "a/b" and "a/b/c", creates any missing node under the previous one with label path[i],
        /// and adds one to each count, so a parent's count covers every asset beneath it.
        /// </summary>
        private void BuildCategories() {
            buildingCategories = true;
            categories.BeginUpdate(); categories.Nodes.Clear();
            TreeNode all = new TreeNode("Everything (" + assets.Length.ToString("N0") + ")") { Name = "all", Tag = "" };
            categories.Nodes.Add(all);
            Dictionary<string, TreeNode> nodes = new Dictionary<string, TreeNode>();
            Dictionary<string, int> counts = new Dictionary<string, int>();
            foreach (Asset asset in assets) {
                CategoryInfo c = Taxonomy.Get(asset);
                string[] ids = c.key.Split('/'); string id = ""; TreeNode parent = null;
                for (int i = 0; i < ids.Length; i++) {
                    id = i == 0 ? ids[i] : id + "/" + ids[i];
                    if (!nodes.TryGetValue(id, out TreeNode node)) {
                        node = new TreeNode(c.path[i]) { Name = id, Tag = id };
                        nodes.Add(id, node);
                        if (parent == null) categories.Nodes.Add(node); else parent.Nodes.Add(node);
                    }
                    counts[id] = counts.ContainsKey(id) ? counts[id] + 1 : 1; parent = node;
                }
            }
            // Counts are appended only after all assets are seen, giving labels such as "Name
            // (1,234)" with the N0 group separator.
            foreach (var item in nodes) item.Value.Text += " (" + counts[item.Key].ToString("N0") + ")";
            // Removing and re-adding each listed root moves it to the end in RootOrder sequence.
            // Unlisted roots stay ahead of them, after Everything.
            foreach (string id in Taxonomy.RootOrder) if (nodes.TryGetValue(id, out TreeNode node)) { categories.Nodes.Remove(node); categories.Nodes.Add(node); }
            // Selecting Everything while the flag is still set avoids a Filter here; the caller
            // filters afterwards.
            categories.SelectedNode = all; categories.EndUpdate(); buildingCategories = false;
        }
        /// <summary>
        /// Applies all three filters together and resets to the first page. It does nothing until
        /// the catalogue has arrived.
        /// </summary>
        private void Filter() {
            if (assets.Length == 0) return;
            string query = search.Text.Trim();
            string key = categories.SelectedNode == null ? "" : Convert.ToString(categories.SelectedNode.Tag);
            StarterSet selection = starterSets.SelectedItem as StarterSet;
            // An asset passes when three things hold: the starter set is the catch-all or lists
            // its id, its category falls under the selected key, and the query appears
            // case-insensitively in its name, tags, group, id or final category label joined by
            // spaces. So "flow" matches a tag "Flowers".
            filtered = assets.Where(a => (selection == null || selection.ids == null || selection.ids.Contains(a.id)) && Taxonomy.Matches(a, key) && (query.Length == 0 || (a.name + " " + string.Join(" ", a.tags ?? new string[0]) + " " + a.group + " " + a.id + " " + Taxonomy.Get(a).path.Last()).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)).ToArray();
            var current = assets.FirstOrDefault(a => Taxonomy.Matches(a, key));
            // The breadcrumb takes labels from the first asset in the selected category, as many
            // as the key has segments. Key "a/b" shows that asset's first two labels, joined by "
            // › ".
            browsePath.Text = string.IsNullOrEmpty(key) ? "Everything" : current == null ? "Everything" : string.Join(" › ", Taxonomy.Get(current).path.Take(key.Split('/').Length));
            resultCount.Text = filtered.Length.ToString("N0") + " assets" + (selection != null && selection.ids != null ? " · " + selection.name : "") + (query.Length > 0 ? " matching your search" : "");
            page = 0; Render();
        }
        /// <summary>
        /// Disposes images recursively so removing cards frees bitmap memory at once instead of
        /// waiting for finalisation.
        /// </summary>
        private void DisposeImages(Control c) { var p = c as PictureBox; if (p != null && p.Image != null) { p.Image.Dispose(); p.Image = null; } foreach (Control child in c.Controls) DisposeImages(child); }
        private void Render() {
            // A new generation marks every preview still loading for the previous page as stale.
            int version = ++generation;
            grid.SuspendLayout();
            foreach (Control old in grid.Controls.Cast<Control>().ToArray()) { DisposeImages(old); old.Dispose(); }
            grid.Controls.Clear();
            // Ceiling division into 24-item pages with at least one page. For example, 50 results
            // give (50+23)/24 = 3 pages, and page index 2 shows items 48 and 49; no results give
            // one empty page.
            int pages = Math.Max(1, (filtered.Length + 23) / 24); page = Math.Max(0, Math.Min(page, pages - 1));
            foreach (Asset asset in filtered.Skip(page * 24).Take(24)) {
                Panel card = new Panel { Width = 152, Height = 202, BackColor = Color.FromArgb(255, 253, 248), Margin = new Padding(7), Cursor = Cursors.Hand };
                PictureBox preview = new PictureBox { Width = 144, Height = 144, Left = 4, Top = 4, SizeMode = PictureBoxSizeMode.Zoom };
                Label label = new Label { Text = asset.name, Left = 5, Top = 151, Width = 142, Height = 46, Font = new Font("Segoe UI", 9F) };
                // All three parts of a card handle clicks, because a click on a child control does
                // not reach the panel.
                card.Controls.Add(preview); card.Controls.Add(label); card.Click += async delegate { await Select(asset); }; preview.Click += async delegate { await Select(asset); }; label.Click += async delegate { await Select(asset); };
                // The preview starts without being awaited, so the page appears at once and images
                // fill in as they arrive.
                grid.Controls.Add(card); LoadPreview(preview, asset, version);
            }
            previous.Enabled = page > 0; next.Enabled = page < pages - 1; pageText.Text = (page + 1) + " / " + pages; grid.ResumeLayout();
        }
        /// <summary>
        /// Async void because Render fires it and moves on. The version check disposes the bitmap
        /// if the page was redrawn, the form closed or the card was removed in the meantime.
        /// </summary>
        private async void LoadPreview(PictureBox target, Asset asset, int version) {
            try {
                Bitmap bitmap = await Preview(asset);
                if (IsDisposed || target.IsDisposed || version != generation) bitmap.Dispose(); else target.Image = bitmap;
            } catch { /* Placeholder remains if the preview cannot be loaded. */ }
        }
        /// <summary>
        /// Returns the cached task for a path unless it failed or was cancelled, so a failed
        /// preview is retried next time. Before adding an entry, the oldest queued paths are
        /// removed until fewer than eight entries remain or the queue is empty.
        /// </summary>
        private Task<byte[]> PreviewData(string path) {
            Task<byte[]> task;
            if (previews.TryGetValue(path, out task) && !task.IsFaulted && !task.IsCanceled) return task;
            if (previews.ContainsKey(path)) previews.Remove(path);
            while (previews.Count >= 8 && previewOrder.Count > 0) previews.Remove(previewOrder.Dequeue());
            task = FetchPreview(path);
            previews[path] = task; previewOrder.Enqueue(path); return task;
        }
        /// <summary>
        /// Waits for one of three slots. The finally block releases the slot on success or failure,
        /// so a failed fetch never leaves a slot taken.
        /// </summary>
        private async Task<byte[]> FetchPreview(string path) {
            await previewSlots.WaitAsync();
            try { return await service.PreviewBytes(path); }
            finally { previewSlots.Release(); }
        }
        private async Task<Bitmap> Preview(Asset asset) {
            // Each call decodes its own Bitmap from the shared bytes, so callers can dispose what
            // they get without affecting other callers.
            byte[] bytes = await PreviewData(asset.preview);
            using (MemoryStream stream = new MemoryStream(bytes))
            using (Image image = Image.FromStream(stream)) {
                Tile tile = asset.preview_tile;
                // Without a tile, the whole image is copied into a new Bitmap, which stays valid
                // after the stream and source image are disposed.
                if (tile == null) return new Bitmap(image);
                // The tile must lie inside the image. In a 256 px wide sheet, x 200 with size 64
                // reaches 264 and is rejected.
                if (tile.x < 0 || tile.y < 0 || tile.size < 1 || tile.x + tile.size > image.Width || tile.y + tile.size > image.Height)
                    throw new InvalidDataException("Invalid preview tile.");
                Bitmap result = new Bitmap(tile.size, tile.size);
                using (Graphics g = Graphics.FromImage(result))
                    g.DrawImage(image, new Rectangle(0, 0, tile.size, tile.size), new Rectangle(tile.x, tile.y, tile.size, tile.size), GraphicsUnit.Pixel);
                return result;
            }
        }
        private async Task Select(Asset asset) {
            // Ignored while busy, so the selection cannot change under a running download or
            // sign-in.
            if (busy) return; selected = asset; ClearReady();
            title.Text = asset.name; details.Text = asset.width + " × " + asset.height + " px PNG\n" + Taxonomy.Display(asset);
            status.Text = "Download this original for Illustrator or Photoshop."; download.Enabled = service.SignedIn;
            // If another asset was selected during the load, the late bitmap is dropped; otherwise
            // the previous large image is disposed before it is replaced.
            try { Bitmap bitmap = await Preview(asset); if (IsDisposed || selected != asset) bitmap.Dispose(); else { if (original.Image != null) original.Image.Dispose(); original.Image = bitmap; } }
            catch { status.Text = "Preview unavailable. You can retry by selecting this asset again."; }
        }
        private async Task Download() {
            if (busy || selected == null) return;
            // The asset is captured before awaiting, so a later selection change is detected
            // rather than recorded against the wrong asset.
            Asset asset = selected; SetBusy(true); ClearReady();
            status.Text = "Checking membership and downloading the original PNG…";
            // The ready state is set only if the same asset is still selected. The library root
            // ties the file to the current user id.
            try { string file = await service.Download(asset, cache); if (IsDisposed || selected != asset) return; original.FilePath = file; original.LibraryRoot = Path.Combine(cache, service.UserId); readyHash = asset.sha256; folder.Enabled = true; status.Text = "Original verified. Drag into Illustrator or Photoshop. If needed, open the download folder and use File > Place (Illustrator) or File > Place Embedded (Photoshop). Access is checked before each drag."; }
            catch (Exception error) { status.Text = error.Message; }
            finally { SetBusy(false); }
        }
        /// <summary>
        /// Runs each time a drag begins, so access is checked at every drag, not only at download.
        /// </summary>
        private bool CanDrag()
        {
            if (busy || selected == null || string.IsNullOrEmpty(original.FilePath))
            {
                status.Text = "Download the original first, then drag the large preview.";
                return false;
            }
            try
            {
                Cursor = Cursors.WaitCursor;
                // A drag needs a live session and a positive membership answer obtained at this
                // moment.
                if (!service.SignedIn || !service.Membership().GetAwaiter().GetResult())
                    throw new ApiError("membership_required");
                // Rejects a file whose library root belongs to another user id, or whose contents
                // no longer hash to the recorded value.
                if (original.LibraryRoot != Path.Combine(cache, service.UserId) ||
                    Service.HashFile(original.FilePath) != readyHash)
                    throw new InvalidDataException("The cached file changed. Download a verified original again.");
                status.Text = "Drag the PNG into Illustrator or Photoshop…";
                return true;
            }
            catch (Exception error)
            {
                // Any failure clears the ready state, so the original must be downloaded again
                // before the next drag.
                ClearReady();
                status.Text = error.Message;
                return false;
            }
            finally
            {
                // The cursor is restored on every path through the try block, including failures.
                Cursor = Cursors.Default;
            }
        }
    }
}
