/*
 * Signs a member in against an authentication service, keeps their bearer token fresh, checks
 * membership, and fetches the catalogue, previews and original PNGs from the site. Session state
 * (tokens, expiry, user id and email) is held in fields; sign-in and refresh take a one-slot
 * semaphore while they change it. Clear wipes that state on any 401 or failed session step. Every
 * request is built by Request, which limits scheme and host, and most JSON replies go through
 * ReadJson. Download checks token and membership before and after the transfer, writes to a
 * uniquely named partial file, verifies it, then moves it into the per-user cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
namespace SOLRIDOR {
public sealed class Service:IDisposable {
    public const string Site="https://solridor.example";
    const string Auth="https://your-project-ref.supabase.co/auth/v1";
    const string PublicKey="YOUR_SUPABASE_PUBLISHABLE_KEY";
    readonly HttpClient http;
    /// <summary>
    /// Allows JSON replies up to 16,000,000 characters; longer text makes Deserialize throw.
    /// </summary>
    readonly JavaScriptSerializer json=new JavaScriptSerializer(){MaxJsonLength=16*1000*1000};
    /// <summary>
    /// One slot, so only one SignIn or EnsureToken runs at a time; SignOut and Clear do not wait on
    /// it.
    /// </summary>
    readonly SemaphoreSlim sessionLock=new SemaphoreSlim(1,1);
    /// <summary>
    /// expires starts at MinValue, so a token without a recorded expiry always counts as due for
    /// refresh.
    /// </summary>
    string access,refresh;DateTime expires=DateTime.MinValue;
    public string UserId{get;private set;}
    public string Email{get;private set;}
    /// <summary>
    /// Needs both a token and a user id, so during SignIn, after Set but before the /user check
    /// passes, this is still false.
    /// </summary>
    public bool SignedIn{get{return !string.IsNullOrEmpty(access)&&!string.IsNullOrEmpty(UserId);}}
    /// <summary>
    /// Redirects are off, so a 3xx reply reaches the caller as a non-success status instead of
    /// being followed elsewhere.
    /// </summary>
    public Service():this(new HttpClientHandler{AllowAutoRedirect=false}){}
    /// <summary>
    /// OR keeps any protocol flags already enabled while adding TLS 1.2.
    /// </summary>
    internal Service(HttpMessageHandler handler){ServicePointManager.SecurityProtocol|=SecurityProtocolType.Tls12;http=new HttpClient(handler);http.Timeout=TimeSpan.FromSeconds(12);}
    static bool ValidId(string id){Guid ignored;return Guid.TryParse(id,out ignored);} // Paths use the identity returned by the authentication service.
    /// <summary>
    /// Accepts 20 to 8192 URL-safe characters; a null, short or cleared token surfaces as
    /// sign_in_required.
    /// </summary>
    static string Token(string value){if(!Regex.IsMatch(value??"","^[A-Za-z0-9._~-]{20,8192}$"))throw new ApiError("sign_in_required");return value;} // Headers never accept untrusted bytes.
    /// <summary>
    /// The host check runs before any header is attached, so the bearer token and key go only to
    /// the two listed hosts.
    /// </summary>
    HttpRequestMessage Request(string url,HttpMethod method,bool auth,bool apiKey,string body){var u=new Uri(url);if(u.Scheme!="https"||(u.Host!="solridor.example"&&u.Host!="your-project-ref.supabase.co"))throw new InvalidDataException("Unexpected service address.");var r=new HttpRequestMessage(method,u);if(auth)r.Headers.Authorization=new AuthenticationHeaderValue("Bearer",Token(access));if(apiKey)r.Headers.Add("apikey",PublicKey);if(body!=null)r.Content=new StringContent(body,System.Text.Encoding.UTF8,"application/json");return r;} // Public key only.
    /// <summary>
    /// A failed login always becomes invalid_credentials whatever the body says. A 401 clears the
    /// session. Other failures use the body's "code" field, or service_unavailable if there is
    /// none: a 500 with an empty body throws service_unavailable.
    /// </summary>
    async Task<T> ReadJson<T>(HttpRequestMessage r,bool login=false){using(r){using(var response=await http.SendAsync(r).ConfigureAwait(false)){string text=await response.Content.ReadAsStringAsync().ConfigureAwait(false);if(!response.IsSuccessStatusCode){if(login)throw new ApiError("invalid_credentials");if(response.StatusCode==System.Net.HttpStatusCode.Unauthorized){Clear();throw new ApiError("sign_in_required");}string code="service_unavailable";try{var e=json.Deserialize<Dictionary<string,object>>(text);if(e.ContainsKey("code"))code=Convert.ToString(e["code"]);}catch{}throw new ApiError(code);} return json.Deserialize<T>(text);}}} // Closes the response.
    /// <summary>
    /// Clearing first means a failed attempt never leaves an earlier user's session behind. Set
    /// must run before /user because that call needs the new token. The user is kept only with a
    /// GUID id, a confirmed email and a non-anonymous account, and any exception clears everything.
    /// </summary>
    public async Task SignIn(string email,string password){await sessionLock.WaitAsync().ConfigureAwait(false);try{Clear();var s=await ReadJson<Session>(Request(Auth+"/token?grant_type=password",HttpMethod.Post,false,true,json.Serialize(new{email=email.Trim(),password})),true).ConfigureAwait(false);Set(s);var u=await ReadJson<User>(Request(Auth+"/user",HttpMethod.Get,true,true,null)).ConfigureAwait(false);if(!ValidId(u.id)||string.IsNullOrEmpty(u.email_confirmed_at)||u.is_anonymous)throw new ApiError("sign_in_required");UserId=u.id;Email=u.email;}catch{Clear();throw;}finally{sessionLock.Release();}}
    /// <summary>
    /// expires_in is in seconds: 3600 sets expiry one hour from now.
    /// </summary>
    void Set(Session s){access=Token(s.access_token);if(string.IsNullOrEmpty(s.refresh_token)||s.expires_in<1)throw new ApiError("sign_in_required");refresh=s.refresh_token;expires=DateTime.UtcNow.AddSeconds(s.expires_in);}
    /// <summary>
    /// Refreshes inside a 60-second margin: a token with 50 seconds left is refreshed, one with 90
    /// is not. A rejected refresh clears the session.
    /// </summary>
    async Task EnsureToken(){await sessionLock.WaitAsync().ConfigureAwait(false);try{if(!SignedIn)throw new ApiError("sign_in_required");if(expires<=DateTime.UtcNow.AddSeconds(60)){var s=await ReadJson<Session>(Request(Auth+"/token?grant_type=refresh_token",HttpMethod.Post,false,true,json.Serialize(new{refresh_token=refresh}))).ConfigureAwait(false);Set(s);}}catch{Clear();throw;}finally{sessionLock.Release();}}
    /// <summary>
    /// EnsureToken runs first so the bearer sent here is current.
    /// </summary>
    public async Task<bool> Membership(){await EnsureToken().ConfigureAwait(false);var m=await ReadJson<Member>(Request(Site+"/api/member",HttpMethod.Get,true,false,null)).ConfigureAwait(false);return m.active;}
    /// <summary>
    /// The logout call is sent only while signed in; its errors are swallowed.
    /// </summary>
    public async Task SignOut(){try{if(SignedIn)using(var r=Request(Auth+"/logout?scope=local",HttpMethod.Post,true,true,null))using(await http.SendAsync(r).ConfigureAwait(false)){}}catch{}finally{Clear();}} // Local cleanup is intentional.
    public void Clear(){access=null;refresh=null;expires=DateTime.MinValue;UserId=null;Email=null;}
    /// <summary>
    /// Fetched without authentication; between 1 and 20,000 entries are accepted.
    /// </summary>
    public async Task<Catalogue> GetCatalogue(){var c=await ReadJson<Catalogue>(Request(Site+"/companion-catalogue.json",HttpMethod.Get,false,false,null)).ConfigureAwait(false);if(c==null||c.assets==null||c.assets.Length<1||c.assets.Length>20000)throw new InvalidDataException("Catalogue unavailable.");foreach(var a in c.assets)ValidateAsset(a);return c;} // Entire array validated before file work.
    public static void ValidateAsset(Asset a){if(a==null||!Regex.IsMatch(a.id??"","^[A-Za-z0-9_-]{1,100}$")||a.width<1||a.height<1||a.width>20000||a.height>20000||!Regex.IsMatch(a.sha256??"","^[a-f0-9]{64}$")||!Regex.IsMatch(a.preview??"","^previews/[A-Za-z0-9_.-]+\\.jpg$"))throw new InvalidDataException("Invalid catalogue entry.");}
    /// <summary>
    /// Content-Length is checked first to refuse large previews before reading. The real length is
    /// checked again because the header can be absent. The limit is 5,000,000 bytes.
    /// </summary>
    public async Task<byte[]> PreviewBytes(string relative){if(!Regex.IsMatch(relative??"","^previews/[A-Za-z0-9_.-]+\\.jpg$"))throw new InvalidDataException("Invalid preview path.");using(var r=Request(Site+"/"+relative,HttpMethod.Get,false,false,null))using(var response=await http.SendAsync(r).ConfigureAwait(false)){if(!response.IsSuccessStatusCode)throw new ApiError("service_unavailable");var n=response.Content.Headers.ContentLength;if(n>5000000&&n.HasValue)throw new InvalidDataException("Preview too large.");var b=await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);if(b.Length>5000000)throw new InvalidDataException("Preview too large.");return b;}} // No retention.
    /// <summary>
    /// Lowercase hex without dashes, so it compares directly with the 64-character sha256 that
    /// ValidateAsset requires.
    /// </summary>
    public static string HashFile(string p){using(SHA256 s=SHA256.Create())using(FileStream f=File.OpenRead(p))return BitConverter.ToString(s.ComputeHash(f)).Replace("-","").ToLowerInvariant();}
    /// <summary>
    /// Builds root/user/01_PNG_Assets/Originals/id.png. The prefix test includes a trailing
    /// separator, so the file must sit inside that user's folder and not in a sibling folder whose
    /// name starts the same.
    /// </summary>
    public static string CachePath(string root,string user,Asset a){ValidateAsset(a);if(!ValidId(user))throw new ApiError("sign_in_required");string userFolder=Path.GetFullPath(Path.Combine(root,user));string p=Path.GetFullPath(Path.Combine(userFolder,"01_PNG_Assets","Originals",a.id+".png"));if(!p.StartsWith(userFolder+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Cache path invalid.");return p;}
    /// <summary>
    /// A cached file with a matching hash is returned without downloading. The GUID in the partial
    /// name plus CreateNew keep two concurrent downloads of the same asset from sharing a file.
    /// Size is capped at 100,000,000 bytes by header and by running total, and the whole transfer
    /// by a two-minute cancellation.
    /// </summary>
    public async Task<string> Download(Asset a,string root){await EnsureToken().ConfigureAwait(false);string user=UserId,final=CachePath(root,user,a),partial=final+"."+Guid.NewGuid().ToString("N")+".partial";if(!await Membership().ConfigureAwait(false))throw new ApiError("membership_required");if(File.Exists(final)&&HashFile(final)==a.sha256)return final;Directory.CreateDirectory(Path.GetDirectoryName(final));try{using(CancellationTokenSource cancel=new CancellationTokenSource(TimeSpan.FromMinutes(2)))using(var r=Request(Site+"/api/download?id="+Uri.EscapeDataString(a.id),HttpMethod.Get,true,false,null))using(var response=await http.SendAsync(r,HttpCompletionOption.ResponseHeadersRead,cancel.Token).ConfigureAwait(false)){if(!response.IsSuccessStatusCode){if(response.StatusCode==System.Net.HttpStatusCode.Unauthorized)Clear();string code=response.StatusCode==System.Net.HttpStatusCode.Unauthorized?"sign_in_required":"service_unavailable";try{var e=json.Deserialize<Dictionary<string,object>>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));if(e.ContainsKey("code"))code=Convert.ToString(e["code"]);}catch{}throw new ApiError(code);}if(response.Content.Headers.ContentType==null||response.Content.Headers.ContentType.MediaType!="image/png"||response.Content.Headers.ContentLength>100000000L)throw new InvalidDataException("The server did not return an original PNG.");using(var body=await response.Content.ReadAsStreamAsync().ConfigureAwait(false))using(var output=new FileStream(partial,FileMode.CreateNew,FileAccess.Write,FileShare.None)){byte[] buffer=new byte[81920];long total=0;int read;while((read=await body.ReadAsync(buffer,0,buffer.Length,cancel.Token).ConfigureAwait(false))>0){total+=read;if(total>100000000L)throw new InvalidDataException("PNG exceeds the download limit.");await output.WriteAsync(buffer,0,read,cancel.Token).ConfigureAwait(false);}}}
// The file is hashed, then decoded to confirm PNG format and listed dimensions. The user and
// membership are checked again because a sign-out or different sign-in may have happened during
// the transfer. If another download already placed a matching file, it is returned. The finally
// removes the partial on any failure; after a successful Move it no longer exists.
if(HashFile(partial)!=a.sha256)throw new InvalidDataException("The PNG checksum did not match. Download stopped.");using(var image=System.Drawing.Image.FromFile(partial)){if(image.RawFormat.Guid!=System.Drawing.Imaging.ImageFormat.Png.Guid||image.Width!=a.width||image.Height!=a.height)throw new InvalidDataException("The original PNG dimensions did not match.");}if(UserId!=user||!await Membership().ConfigureAwait(false))throw new ApiError("membership_required");if(File.Exists(final)){if(HashFile(final)==a.sha256)return final;throw new InvalidDataException("A different file already exists in the cache. Clear this file before retrying.");}File.Move(partial,final);return final;}finally{if(File.Exists(partial))File.Delete(partial);}}
    /// <summary>
    /// Clears the session before releasing the client and semaphore.
    /// </summary>
    public void Dispose(){Clear();http.Dispose();sessionLock.Dispose();}
}
}
