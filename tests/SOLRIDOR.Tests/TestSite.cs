// The site and sign-in service for the tests, answering Service's requests from stubs/ data. Unlike
// the stand-in server, a test may set Active so that membership answers active.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SOLRIDOR.Tests {
/// <summary>
/// As an HttpMessageHandler it receives Service's requests in SendAsync with no network, and it
/// answers synchronously.
/// </summary>
sealed class TestSite : HttpMessageHandler {
    public const string Password = "right-password";
    /// <summary>
    /// Walks up from the test's base folder to the first one that holds stubs, and throws if none
    /// does.
    /// </summary>
    public static readonly string Stubs = FindStubs();
    /// <summary>
    /// The first user is confirmed with a GUID id, the second has no confirmation, and the third is
    /// confirmed but has the id "member-7".
    /// </summary>
    public static readonly User[] Users = {
        new User { id = "3f6b2c1e-8d4a-4b7e-9c2f-5a1d0e6b7c84", email = "member@test.example", email_confirmed_at = "2026-11-02T09:15:00Z" },
        new User { id = "9a2e4d6c-1b3f-4e5a-8c7d-0f2b4a6c8e1d", email = "pending@test.example" },
        new User { id = "member-7", email = "odd@test.example", email_confirmed_at = "2026-11-02T09:15:00Z" },
    };
    /// <summary>
    /// Active decides both the membership answer and whether downloads are allowed; Corrupt adds
    /// one zero byte to each PNG.
    /// </summary>
    public bool Active, Corrupt;
    public int ExpiresIn = 3600, Refreshes, Logouts, Downloads;
    /// <summary>
    /// Tokens map to users. A refresh token is removed on use, so it works once; access tokens stay
    /// valid until logout, even after a refresh.
    /// </summary>
    readonly Dictionary<string, User> access = new Dictionary<string, User>(), refresh = new Dictionary<string, User>();
    readonly JavaScriptSerializer json = new JavaScriptSerializer();

    static string FindStubs() {
        for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
            if (Directory.Exists(Path.Combine(d.FullName, "stubs"))) return Path.Combine(d.FullName, "stubs");
        throw new DirectoryNotFoundException("stubs");
    }
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken cancel) { return Task.FromResult(Answer(r)); }
    HttpResponseMessage Answer(HttpRequestMessage r) {
        // The query is unescaped before comparison, and the asset id is taken from the text after
        // "?id=".
        string path = r.RequestUri.AbsolutePath, query = Uri.UnescapeDataString(r.RequestUri.Query);
        // The catalogue and previews are served before the body is read and before any token
        // check.
        if (path == "/companion-catalogue.json" || path.StartsWith("/previews/")) return File(path.Substring(1), "application/octet-stream");
        var body = r.Content == null ? new Dictionary<string, string>() : json.Deserialize<Dictionary<string, string>>(r.Content.ReadAsStringAsync().Result);
        User user;
        if (path == "/auth/v1/token" && query == "?grant_type=password") {
            // Emails are compared exactly, with no trimming or case folding.
            user = Users.FirstOrDefault(u => u.email == body["email"] && body["password"] == Password);
            return user == null ? Reply(HttpStatusCode.BadRequest, "{\"error\":\"invalid_grant\"}") : Issue(user);
        }
        // Any other token request is a refresh and is counted even when it is rejected. Because of
        // the Remove call, the same refresh token fails a second time.
        if (path == "/auth/v1/token") {
            Refreshes++;
            return refresh.TryGetValue(body["refresh_token"], out user) && refresh.Remove(body["refresh_token"]) ? Issue(user) : Reply(HttpStatusCode.BadRequest, "{}");
        }
        // Every remaining path needs a bearer token that is present in access; otherwise it gets a
        // 401.
        if (r.Headers.Authorization == null || !access.TryGetValue(r.Headers.Authorization.Parameter, out user)) return Reply(HttpStatusCode.Unauthorized, "{}");
        if (path == "/auth/v1/user") return Reply(HttpStatusCode.OK, json.Serialize(user));
        if (path == "/auth/v1/logout") { Logouts++; access.Remove(r.Headers.Authorization.Parameter); return Reply(HttpStatusCode.NoContent, ""); }
        if (path == "/api/member") return Reply(HttpStatusCode.OK, "{\"active\":" + (Active ? "true" : "false") + "}");
        // Any other path counts as a download, including requests later refused for membership,
        // e.g. "?id=palm-fan" reads originals/palm-fan.png.
        Downloads++;
        if (!Active) return Reply(HttpStatusCode.Forbidden, "{\"code\":\"membership_required\"}");
        var png = File(Path.Combine("originals", query.Substring("?id=".Length) + ".png"), "image/png");
        // The replaced content needs its Content-Type added again.
        if (Corrupt) png.Content = new ByteArrayContent(png.Content.ReadAsByteArrayAsync().Result.Concat(new byte[] { 0 }).ToArray()) { Headers = { { "Content-Type", "image/png" } } };
        return png;
    }
    HttpResponseMessage Issue(User user) {
        // Expiry is not tracked here: expires_in is simply ExpiresIn at the time of issue.
        string a = Guid.NewGuid().ToString("N"), b = Guid.NewGuid().ToString("N");
        access[a] = user; refresh[b] = user;
        return Reply(HttpStatusCode.OK, json.Serialize(new { access_token = a, refresh_token = b, expires_in = ExpiresIn }));
    }
    static HttpResponseMessage Reply(HttpStatusCode code, string text) { return new HttpResponseMessage(code) { Content = new StringContent(text) }; }
    static HttpResponseMessage File(string relative, string type) {
        // Reads the file relative to the stubs folder; a missing file throws from ReadAllBytes.
        var content = new ByteArrayContent(System.IO.File.ReadAllBytes(Path.Combine(Stubs, relative)));
        content.Headers.Add("Content-Type", type);
        return new HttpResponseMessage(HttpStatusCode.OK) { Content = content };
    }
}

// Runs a test body the way the program runs Studio: on an STA thread with the Windows Forms
// synchronisation context, pumping messages until the body's task ends. Mono binds that context to
// the first thread that makes one, so every body runs on the same thread.
static class Ui {
    /// <summary>
    /// One thread consumes this queue, and the static constructor starts it once for all tests.
    /// </summary>
    static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
    static Ui() {
        var thread = new Thread(() => {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (Action next in work.GetConsumingEnumerable()) next();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }
    public static void Run(Func<Task> body) {
        Exception failure = null;
        using (var finished = new ManualResetEventSlim()) {
            work.Add(() => {
                try {
                    Task task = body();
                    // The caller's task continues on this context, so awaits only resume while
                    // DoEvents pumps messages. Sleep(1) yields between passes.
                    while (!task.IsCompleted) { Application.DoEvents(); Thread.Sleep(1); }
                    // Only the first inner exception is kept; it is thrown again on the calling
                    // thread inside an AggregateException, and synchronous throws from body are
                    // caught the same way.
                    if (task.IsFaulted) failure = task.Exception.InnerException;
                } catch (Exception error) { failure = error; }
                finished.Set();
            });
            finished.Wait();
        }
        if (failure != null) throw new AggregateException(failure);
    }
    /// <summary>
    /// These read, write and call private instance members of the object's runtime type. Call uses
    /// DeclaredOnly, and an async method's failure arrives in its returned task, so awaiting it
    /// gives the original exception.
    /// </summary>
    public static T Field<T>(object o, string name) { return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }
    public static void Set(object o, string name, object value) { o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, value); }
    public static object Call(object o, string name, params object[] args) { return o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly).Invoke(o, args); }
}
}
