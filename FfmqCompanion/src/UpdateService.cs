/*
 * Checks a GitHub release feed for a newer Windows build, downloads the build's zip while hashing
 * it against published SHA-256 values, and unpacks it into a staging folder inside the install. It
 * then moves the new files over the old ones, keeping a backup so any failure can be rolled back.
 * CheckAsync reads the feed and PickLatest chooses a release; DownloadAndInstallAsync takes a lock
 * file, runs DownloadAsync into a work folder and then Install, which writes a package manifest
 * and an update marker. On a later start, FinishPending reads that marker and either clears the
 * leftover backup and work folders of an in-place update or handles a previous sibling folder,
 * which it keeps when it holds the player's files. Every outgoing URL, including where a redirect
 * lands, must pass RequireAllowed, and failures surface as UpdateException with a player-facing
 * message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

public static partial class UpdateService
{
    /// <summary>
    /// The default release list, requested 50 entries per page; PickLatest only ever sees what this
    /// single response contains.
    /// </summary>
    public const string DefaultFeed="https://api.github.com/repos/fentevik/FinalFantasyMysticQuestSNESRecomp/releases?per_page=50";
    /// <summary>
    /// When this environment variable is non-blank, CheckAsync uses it instead: a value without
    /// "://" is read as a local file, anything else as a URL, and RelaxedHosts may then loosen
    /// RequireAllowed.
    /// </summary>
    public const string FeedVariable="FFMQ_UPDATE_FEED";

    public const string LauncherName="final-fantasy-mystic-quest.Companion.exe";
    public const string EngineName="FinalFantasyMysticQuestSNESRecomp.exe";
    /// <summary>
    /// Written by Install at the install root; it lists the files the last package put down so the
    /// next install can tell which old files to remove.
    /// </summary>
    public const string ManifestName=".companion-package.json";
    /// <summary>
    /// The update note Install writes last and FinishPending consumes on a later start; its
    /// presence is what HasPendingFinish tests.
    /// </summary>
    public const string MarkerName=".companion-update.json";
    /// <summary>
    /// Folders whose names start with either prefix are treated by FinishInPlace as leftovers of an
    /// update and deleted wholesale.
    /// </summary>
    const string WorkPrefix=".companion-update-";
    const string OldPrefix=".companion-old-";
    /// <summary>
    /// Opened with FileShare.None and DeleteOnClose by DownloadAndInstallAsync, so only one update
    /// can hold it and the file disappears when it is released.
    /// </summary>
    const string LockName=".companion-update.lock";
    public const string ManagedMessage="RecompLauncher keeps this copy up to date.";
    /// <summary>
    /// True when the environment flag is exactly "1" or the running install has a recompdata
    /// folder; installing is then refused and FinishPending does nothing.
    /// </summary>
    public static bool ManagedByRecompLauncher => Environment.GetEnvironmentVariable("RECOMPLAUNCHER")=="1" || IsRecompLauncherInstall(InstallDirectory);
    public static bool IsRecompLauncherInstall(string directory)=>Directory.Exists(Path.Combine(directory,"recompdata"));
    static void RefuseWhenManaged(string directory=null)
    {
        // Checks both the running install and, when given, the target folder, so a managed target
        // is refused even when the running copy is not managed.
        if(ManagedByRecompLauncher||(directory!=null&&IsRecompLauncherInstall(directory))) throw new UpdateException(ManagedMessage);
    }
    const string UserAgent="FFMQCompanion-Updater";
    /// <summary>
    /// 2L&lt;&lt;30 is 2,147,483,648 bytes (2 GiB); the same cap bounds the announced download
    /// size, the bytes actually received and the summed unpacked entry sizes.
    /// </summary>
    const long MaxPackageBytes=2L<<30;
    /// <summary>
    /// Optional hook that Send calls after each response with the requested URL, the URL the
    /// response finally came from after redirects, and the numeric status code.
    /// </summary>
    public static Action<Uri,Uri,int> Trace;

    /// <summary>
    /// Relative paths with forward slashes; IsPlayerPath matches a listed folder itself or anything
    /// below it, and Install refuses a package that contains any such path.
    /// </summary>
    static readonly string[] PlayerFolders={"saves","music","screenshots","diagnostics","logs","build","src/gen"};
    /// <summary>
    /// Matched whole and case-insensitively by IsPlayerPath; these are never overwritten by a
    /// package nor removed as obsolete.
    /// </summary>
    static readonly string[] PlayerFiles={"config.ini","keybinds.ini","widescreen.txt","rom.cfg","mods/preloaded/state.toml","retroachievements.token","last_run_report.json"};
    /// <summary>
    /// Files that SameContent treats as belonging to their own folder whatever their bytes, so a
    /// differing copy in a previous folder does not count as the player's.
    /// </summary>
    static readonly string[] PathFiles={"config.ini","rom.cfg","mods/preloaded/state.toml"};
    static readonly JsonSerializerOptions Json=new(){WriteIndented=true};

    /// <summary>
    /// Serialized to ManifestName; Files holds the package-relative paths, with forward slashes,
    /// that the install put in place.
    /// </summary>
    sealed record PackageManifest(string Version,List<string> Files);
    /// <summary>
    /// Install fills From, the versions, the launcher process and Backup, and always writes Carried
    /// empty; a non-null Backup sends FinishPending to FinishInPlace.
    /// </summary>
    sealed record Marker(string From,string FromVersion,string Version,int LauncherProcess,List<string> Carried,string Backup=null);

    public sealed class InstallOptions
    {
        /// <summary>
        /// Defaults to the calling process, so the next start can wait for this launcher to exit
        /// before it deletes the replaced files.
        /// </summary>
        public int LauncherProcess {get;init;}=Environment.ProcessId;
        /// <summary>
        /// Called with "replace:&lt;path&gt;", "remove:&lt;path&gt;", "manifest" and "marker" just
        /// before each step; an exception it throws fails the install and triggers the full
        /// rollback.
        /// </summary>
        public Action<string> Step {get;init;}
    }

    /// <summary>
    /// A file every package must carry at its top level; IsInstalledRelease looks for it together
    /// with both executables.
    /// </summary>
    public const string SetupMarker="SOURCE_REVISIONS";

    public static ReleaseVersion CurrentVersion(string installDirectory,Assembly launcher=null)
    {
        // Uses the informational version of the given assembly, or of the entry assembly when none
        // is passed; either may be missing, giving null here.
        string stamped=(launcher??Assembly.GetEntryAssembly())?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // A stamp of exactly 1.0.0 counts as unstamped, so the version embedded in the engine
        // executable is used instead; an unparseable stamp falls through the same way.
        if(ReleaseVersion.TryParse(stamped,out ReleaseVersion stampedVersion)&&stampedVersion.ToString()!="1.0.0") return stampedVersion;
        return EngineVersion(Path.Combine(installDirectory,EngineName));
    }

    public static ReleaseVersion EngineVersion(string engine)
    {
        try
        {
            // A missing engine gives null rather than an error, and so do I/O and access failures
            // via the catch below.
            if(!File.Exists(engine)) return null;
            byte[] bytes=File.ReadAllBytes(engine);
            // The version string sits right after this ASCII marker and its terminating NUL inside
            // the engine binary.
            byte[] marker=System.Text.Encoding.ASCII.GetBytes("finalfantasymysticquest-usa\0");
            int start=bytes.AsSpan().IndexOf(marker);
            if(start<0) return null;
            int offset=start+marker.Length;
            // The NUL is looked for in at most 64 bytes after the marker; with no NUL there, or
            // the marker ending the file, IndexOf returns -1 and the check below gives null.
            int end=Array.IndexOf(bytes,(byte)0,offset,Math.Min(64,bytes.Length-offset));
            // end>offset also rejects an empty version, e.g. a NUL directly after the marker;
            // otherwise the bytes between are parsed as ASCII.
            return end>offset&&ReleaseVersion.TryParse(System.Text.Encoding.ASCII.GetString(bytes,offset,end-offset),out ReleaseVersion built)?built:null;
        }
        catch(Exception e) when(e is IOException||e is UnauthorizedAccessException) {return null;}
    }

    /// <summary>
    /// Any non-blank override counts, whether it is a file path or a URL.
    /// </summary>
    public static bool UsingTestFeed=>!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(FeedVariable));
    public static bool RelaxedHosts=>UsingTestFeed&&(!Uri.TryCreate(Environment.GetEnvironmentVariable(FeedVariable),UriKind.Absolute,out Uri test)||test.Scheme!=Uri.UriSchemeHttps||!test.IsDefaultPort||!string.Equals(test.Host,"api.github.com",StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Walks every release in the feed and keeps the highest version that has its Windows zip;
    /// returns null when no release qualifies, including on an empty array.
    /// </summary>
    public static UpdateRelease PickLatest(string feedJson)
    {
        using JsonDocument document=JsonDocument.Parse(feedJson);
        // Any other JSON shape is refused here; malformed JSON throws JsonException, which
        // CheckAsync converts.
        if(document.RootElement.ValueKind!=JsonValueKind.Array) throw new UpdateException("The release list had an unexpected shape.");
        UpdateRelease best=null;
        foreach(JsonElement release in document.RootElement.EnumerateArray())
        {
            // Only the draft flag is checked; every other release competes on version alone.
            if(Bool(release,"draft")) continue;
            string tag=Text(release,"tag_name");
            // Tags that ReleaseVersion cannot parse are skipped rather than failing the whole
            // list.
            if(!ReleaseVersion.TryParse(tag,out ReleaseVersion version)) continue;
            // The zip must carry exactly this name built from the parsed version; for version
            // 1.2.3 it is finalfantasymysticquest-1.2.3-windows-x64.zip, and its checksum asset is
            // that name plus ".sha256".
            string zipName=$"finalfantasymysticquest-{version}-windows-x64.zip";
            UpdateAsset zip=null; UpdateAsset checksum=null;
            if(release.TryGetProperty("assets",out JsonElement assets)&&assets.ValueKind==JsonValueKind.Array)
                foreach(JsonElement asset in assets.EnumerateArray())
                {
                    string name=Text(asset,"name");
                    // Assets without an absolute download URL are ignored, even if their name
                    // would match.
                    if(!Uri.TryCreate(Text(asset,"browser_download_url"),UriKind.Absolute,out Uri url)) continue;
                    // A missing or non-integer size becomes 0, which DownloadAsync then reports as
                    // an unknown total.
                    long size=asset.TryGetProperty("size",out JsonElement s)&&s.TryGetInt64(out long n)?n:0;
                    string digest=Text(asset,"digest");
                    // Only a digest of the form "sha256:" plus exactly 64 hex digits is kept,
                    // lower-cased; any other form leaves Sha256 null, so DownloadAsync must rely
                    // on the .sha256 file.
                    string sha=digest.StartsWith("sha256:",StringComparison.OrdinalIgnoreCase)&&Regex.IsMatch(digest[7..],"^[0-9a-fA-F]{64}$")?digest[7..].ToLowerInvariant():null;
                    if(string.Equals(name,zipName,StringComparison.Ordinal)) zip=new UpdateAsset(name,url,size,sha);
                    else if(string.Equals(name,zipName+".sha256",StringComparison.Ordinal)) checksum=new UpdateAsset(name,url,size,sha);
                }
            // A release without its zip never wins, and because the comparison is <=, an equal
            // version later in the feed does not replace the one found first.
            if(zip==null||(best!=null&&version<=best.Version)) continue;
            // The release page URL stays null when html_url is missing or not absolute.
            Uri.TryCreate(Text(release,"html_url"),UriKind.Absolute,out Uri page);
            string title=Text(release,"name");
            // An empty release name falls back to the tag, and the notes are reduced to plain text
            // for display.
            best=new UpdateRelease(version,tag,title.Length==0?tag:title,PlainText(Text(release,"body")),zip,checksum,page);
        }
        return best;
    }

    /// <summary>
    /// Yields "" for a missing property, a non-string value or a JSON null, so callers never see
    /// null.
    /// </summary>
    static string Text(JsonElement e,string name)=>e.TryGetProperty(name,out JsonElement v)&&v.ValueKind==JsonValueKind.String?v.GetString()??"":"";
    /// <summary>
    /// True only for a JSON true; a missing property or any other value counts as false.
    /// </summary>
    static bool Bool(JsonElement e,string name)=>e.TryGetProperty(name,out JsonElement v)&&v.ValueKind==JsonValueKind.True;

    /// <summary>
    /// Reduces release-note Markdown to readable text with one regex pass per construct, then
    /// returns Windows line endings.
    /// </summary>
    public static string PlainText(string markdown)
    {
        string text=markdown.Replace("\r\n","\n");
        // Images go first because they contain link syntax: "![logo](a.png)" becomes "logo",
        // whereas the link pass alone would leave "!logo".
        text=Regex.Replace(text,@"!\[([^\]]*)\]\([^)]*\)","$1");
        // "[notes](page.html)" becomes "notes"; the link text must be non-empty and the target
        // free of whitespace, or the text is left as it was.
        text=Regex.Replace(text,@"\[([^\]]+)\]\(([^)\s]+)\)","$1");
        // Strips one to six leading hashes plus their following space, so "## Fixes" becomes
        // "Fixes"; a "#tag" without a space is kept.
        text=Regex.Replace(text,@"(?m)^#{1,6}[ \t]+","");
        // The backreference makes the closing marker match the opening one, so "**bold**" and
        // "__bold__" both become "bold" while a mixed pair is left alone.
        text=Regex.Replace(text,@"(\*\*|__)(.+?)\1","$2");
        // "* item" or "+ item" becomes "- item", keeping its indentation so nested lists still
        // read as nested.
        text=Regex.Replace(text,@"(?m)^([ \t]*)[*+][ \t]+","$1- ");
        text=text.Replace("`","");
        // Removes HTML-like tags that fit on one line; a "<" with no ">" before the line ends is
        // kept.
        text=Regex.Replace(text,@"<[^>\n]+>","");
        // Runs of three or more newlines collapse to one blank line, e.g. where removed headings
        // or tags left gaps.
        text=Regex.Replace(text,@"\n{3,}","\n\n");
        // Normalised to "\n" at the start, so converting back here yields consistent CRLF line
        // endings.
        return text.Trim().Replace("\n","\r\n");
    }

    /// <summary>
    /// Builds the client every download shares: redirects are followed up to five times, and Send
    /// checks where they finally land; cookies are not kept.
    /// </summary>
    public static HttpClient CreateClient()
    {
        HttpClient http=new(new HttpClientHandler
        {
            AllowAutoRedirect=true,MaxAutomaticRedirections=5,
            UseCookies=false,
            // A revocation lookup the network blocks must not be able to veto a download whose checksum is verified anyway.
            CheckCertificateRevocationList=false
        });
        // The client-wide timeout is disabled because each request carries its own linked token
        // with a deadline: 20 s for the feed, 30 s for the checksum and 30 min for the zip.
        http.Timeout=System.Threading.Timeout.InfiniteTimeSpan;
        // Sends the product token "FFMQCompanion-Updater/1" as the User-Agent on every request.
        http.DefaultRequestHeaders.UserAgent.Add(new System.Net.Http.Headers.ProductInfoHeaderValue(UserAgent,"1"));
        return http;
    }

    /// <summary>
    /// Throws unless the URL is HTTPS on the default port to api.github.com, github.com or a host
    /// ending in .githubusercontent.com; under RelaxedHosts any HTTPS host and plain HTTP to
    /// loopback are allowed too.
    /// </summary>
    public static void RequireAllowed(Uri url)
    {
        if(url.Scheme==Uri.UriSchemeHttps)
        {
            string host=url.Host.ToLowerInvariant();
            if(RelaxedHosts) return;
            // The leading dot in the suffix matters: "raw.githubusercontent.com" passes, but a
            // host such as "xgithubusercontent.com" does not.
            if(url.IsDefaultPort&&(host=="api.github.com"||host=="github.com"||host.EndsWith(".githubusercontent.com",StringComparison.Ordinal))) return;
        }
        if(RelaxedHosts&&url.Scheme==Uri.UriSchemeHttp&&url.IsLoopback) return;
        throw new UpdateException($"Refused to download from {url.Scheme}://{url.Host}: updates only come over HTTPS from GitHub.");
    }

    public static async System.Threading.Tasks.Task<UpdateCheck> CheckAsync(string installDirectory,HttpClient client=null,CancellationToken cancel=default)
    {
        // Read before the network call, so the result pairs the installed version with the latest
        // release found.
        ReleaseVersion current=CurrentVersion(installDirectory);
        string feed=Environment.GetEnvironmentVariable(FeedVariable);
        string body;
        // A non-blank value without "://" is taken as a file path and read directly, with no host
        // check.
        if(!string.IsNullOrWhiteSpace(feed)&&!feed.Contains("://"))
        {
            // A local file stands in for the GitHub response during tests.
            body=await File.ReadAllTextAsync(feed,cancel).ConfigureAwait(false);
        }
        else
        {
            // new Uri throws UriFormatException on a malformed override; that is not converted to
            // an UpdateException here.
            Uri uri=new(string.IsNullOrWhiteSpace(feed)?DefaultFeed:feed);
            RequireAllowed(uri);
            // A client created here is disposed here; a caller's client is left open for reuse.
            bool owned=client==null;
            client??=CreateClient();
            try
            {
                using CancellationTokenSource timeout=CancellationTokenSource.CreateLinkedTokenSource(cancel);
                // The linked source fires on the caller's cancellation or after 20 seconds,
                // whichever comes first; Send tells the two apart.
                timeout.CancelAfter(TimeSpan.FromSeconds(20));
                using HttpRequestMessage request=new(HttpMethod.Get,uri);
                // Asks for the GitHub JSON media type and pins the REST API version, so the
                // release fields read by PickLatest keep their shape.
                request.Headers.Accept.ParseAdd("application/vnd.github+json");
                request.Headers.Add("X-GitHub-Api-Version","2022-11-28");
                using HttpResponseMessage response=await Send(client,request,timeout.Token,cancel).ConfigureAwait(false);
                await RequireSuccess(response).ConfigureAwait(false);
                body=await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);
            }
            finally {if(owned) client.Dispose();}
        }
        // Only JSON parse errors are reworded; an UpdateException thrown by PickLatest for a
        // non-array root passes through unchanged.
        try {return new UpdateCheck(current,PickLatest(body));}
        catch(JsonException e) {throw new UpdateException("The release list could not be read. Try again later.",e);}
    }

    /// <summary>
    /// token carries the per-request deadline and player the caller's own cancellation;
    /// headers-only completion lets DownloadAsync stream the body rather than buffer it.
    /// </summary>
    static async System.Threading.Tasks.Task<HttpResponseMessage> Send(HttpClient client,HttpRequestMessage request,CancellationToken token,CancellationToken player)
    {
        Uri requested=request.RequestUri;
        try
        {
            HttpResponseMessage response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,token).ConfigureAwait(false);
            // Trace sees every response, including refused redirects, before the host check below
            // can throw.
            Trace?.Invoke(requested,response.RequestMessage?.RequestUri,(int)response.StatusCode);
            // After redirects the final URL is held to the same host rules, so a redirect to a
            // disallowed host fails here before any body is read.
            if(response.RequestMessage?.RequestUri is Uri landed) RequireAllowed(landed);
            return response;
        }
        catch(OperationCanceledException) when(!player.IsCancellationRequested)
        {throw new UpdateException("GitHub did not answer in time. Check your internet connection and try again.");}
        catch(HttpRequestException e) {throw new UpdateException("Could not reach GitHub. Check your internet connection and try again.",e);}
    }

    /// <summary>
    /// Returns quietly on a 2xx status; otherwise it always throws, with a rate-limit message when
    /// that can be detected.
    /// </summary>
    static async System.Threading.Tasks.Task RequireSuccess(HttpResponseMessage response)
    {
        if(response.IsSuccessStatusCode) return;
        // Rate limiting is detected by an X-RateLimit-Remaining header of "0" or by status 429;
        // every other failure gets the generic message below.
        if(response.Headers.TryGetValues("X-RateLimit-Remaining",out IEnumerable<string> left)&&left.FirstOrDefault()=="0"||response.StatusCode==HttpStatusCode.TooManyRequests)
        {
            // X-RateLimit-Reset is read as Unix seconds and shown as a local short time in the
            // current culture; without it the message says "in a little while".
            string when=response.Headers.TryGetValues("X-RateLimit-Reset",out IEnumerable<string> at)&&long.TryParse(at.FirstOrDefault(),out long reset)?" after "+DateTimeOffset.FromUnixTimeSeconds(reset).ToLocalTime().ToString("t"):" in a little while";
            throw new UpdateException($"GitHub is limiting update checks from this network right now. Try again{when}.");
        }
        await System.Threading.Tasks.Task.CompletedTask;
        throw new UpdateException($"GitHub answered {(int)response.StatusCode} {response.ReasonPhrase}. Try again later.");
    }

    // Downloads the archive and its published checksum. Any mismatch deletes the partial file.
    public static async System.Threading.Tasks.Task<string> DownloadAsync(UpdateRelease release,string destination,IProgress<UpdateProgress> progress=null,HttpClient client=null,CancellationToken cancel=default)
    {
        bool owned=client==null;
        client??=CreateClient();
        try
        {
            // Two independent published values (the release asset's digest and the
            // companion .sha256); they must agree and match the bytes received. A
            // release with neither cannot be verified, so it is refused.
            string published=null;
            // The small checksum file is fetched and parsed before the zip, so a missing or
            // conflicting checksum stops everything before the large download starts.
            if(release.ChecksumFile!=null)
            {
                RequireAllowed(release.ChecksumFile.Url);
                using HttpRequestMessage request=new(HttpMethod.Get,release.ChecksumFile.Url);
                using CancellationTokenSource timeout=CancellationTokenSource.CreateLinkedTokenSource(cancel);
                timeout.CancelAfter(TimeSpan.FromSeconds(30));
                using HttpResponseMessage response=await Send(client,request,timeout.Token,cancel).ConfigureAwait(false);
                await RequireSuccess(response).ConfigureAwait(false);
                string text=await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);
                // ParseChecksumFile throws when no line matches, which aborts the download before
                // the zip is requested.
                published=ParseChecksumFile(text,release.Zip.Name);
            }
            if(release.Zip.Sha256==null&&published==null) throw new UpdateException("This release has no published checksum, so the download cannot be verified. It was not installed.");
            if(release.Zip.Sha256!=null&&published!=null&&release.Zip.Sha256!=published)
                throw new UpdateException("The release's two published checksums disagree. Nothing was installed; please report this.");

            RequireAllowed(release.Zip.Url);
            // The body is written beside the destination and renamed only after its hash matches,
            // so destination never holds an unverified file.
            string partial=destination+".partial";
            string actual;
            try
            {
                using HttpRequestMessage request=new(HttpMethod.Get,release.Zip.Url);
                request.Headers.Accept.ParseAdd("application/octet-stream");
                using CancellationTokenSource timeout=CancellationTokenSource.CreateLinkedTokenSource(cancel);
                timeout.CancelAfter(TimeSpan.FromMinutes(30));
                using HttpResponseMessage response=await Send(client,request,timeout.Token,cancel).ConfigureAwait(false);
                await RequireSuccess(response).ConfigureAwait(false);
                // Content-Length is preferred, then the size from the feed; when both are unknown
                // the total is 0 and progress reports carry no meaningful total.
                long total=response.Content.Headers.ContentLength??release.Zip.Size;
                // Refused on the announced size before any byte is written; the loop below
                // enforces the same cap on bytes actually received.
                if(total>MaxPackageBytes) throw new UpdateException("The download is far larger than a Companion build. It was refused.");
                using IncrementalHash hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                using Stream input=await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
                // CreateNew makes an existing .partial file fail the open with IOException, which
                // is reported as an interrupted download.
                using(FileStream output=new(partial,FileMode.CreateNew,FileAccess.Write,FileShare.None,1<<16,FileOptions.Asynchronous))
                {
                    byte[] buffer=new byte[1<<16];
                    long done=0;
                    // The same buffer slice is hashed and written, so the digest covers exactly
                    // the bytes that reach the file.
                    for(int read;(read=await input.ReadAsync(buffer,timeout.Token).ConfigureAwait(false))>0;)
                    {
                        hash.AppendData(buffer,0,read);
                        await output.WriteAsync(buffer.AsMemory(0,read),timeout.Token).ConfigureAwait(false);
                        done+=read;
                        // Needed in addition to the header check because Content-Length may be
                        // absent or smaller than what the server actually sends.
                        if(done>MaxPackageBytes) throw new UpdateException("The download is far larger than a Companion build. It was refused.");
                        progress?.Report(new UpdateProgress("Downloading",done,total));
                    }
                    await output.FlushAsync(timeout.Token).ConfigureAwait(false);
                }
                // Lower-case hex, matching the lower-cased published values so the ordinal
                // comparison below works.
                actual=Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            }
            catch(OperationCanceledException) when(!cancel.IsCancellationRequested) {throw new UpdateException("The download stalled. Check your connection and try again.");}
            catch(IOException e) {throw new UpdateException("The download was interrupted: "+e.Message,e);}
            catch(HttpRequestException e) {throw new UpdateException("The download was interrupted. Check your connection and try again.",e);}

            // The asset digest is preferred; when both values exist they already matched above, so
            // either one would do.
            string expected=release.Zip.Sha256??published;
            if(!string.Equals(actual,expected,StringComparison.Ordinal))
            {
                TryDelete(partial);
                // Both strings are 64 hex characters here, so the first 12 of each can always be
                // shown.
                throw new UpdateException($"The download does not match its published checksum (expected {expected[..12]}…, got {actual[..12]}…). It was deleted and nothing was installed.");
            }
            // File.Move fails if destination already exists; on success the hash is returned to
            // the caller.
            File.Move(partial,destination);
            return actual;
        }
        finally
        {
            if(owned) client.Dispose();
            // On success .partial no longer exists, so this only cleans up after a failure or
            // cancellation.
            TryDelete(destination+".partial");
        }
    }

    // Accepts either a bare hash or the two-column form the release writes.
    public static string ParseChecksumFile(string text,string zipName)
    {
        // Handles LF and CRLF alike because every line is trimmed, and blank lines are skipped.
        foreach(string line in text.Split('\n').Select(x=>x.Trim()).Where(x=>x.Length>0))
        {
            // Matches a bare 64-digit hash, or a hash followed by whitespace, an optional "*"
            // binary-mode mark and a file name, as in "<hash>
            // *finalfantasymysticquest-1.2.3-windows-x64.zip".
            Match m=Regex.Match(line,@"^([0-9a-fA-F]{64})(?:\s+\*?(.+))?$");
            // A bare hash counts on its own; a named line only when its name equals zipName
            // exactly, so a file listing several archives yields the right hash, and the first
            // qualifying line wins.
            if(m.Success&&(!m.Groups[2].Success||m.Groups[2].Value.Trim()==zipName)) return m.Groups[1].Value.ToLowerInvariant();
        }
        throw new UpdateException("The release's .sha256 file could not be read, so the download cannot be verified.");
    }

    // Extracts the archive into a staging folder, refusing anything that would land outside it.
    public static IReadOnlyList<string> ExtractVerified(string zipPath,string staging,string topFolder)
    {
        // Entries are checked against the full staging path with a trailing separator, so a
        // sibling folder such as "extract2" cannot pass the StartsWith test for "extract".
        string root=Path.GetFullPath(staging);
        Directory.CreateDirectory(root);
        string prefix=root.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
        using ZipArchive archive=ZipFile.OpenRead(zipPath);
        var written=new List<string>();
        var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total=0;
        // This first pass only validates; nothing touches the disk until every entry and the
        // required files have passed.
        foreach(ZipArchiveEntry entry in archive.Entries)
        {
            // Backslashes are normalised first so every check below sees one separator style.
            string sourceName=entry.FullName.Replace('\\','/');
            string[] parts=sourceName.Split('/');
            // A leading slash or any colon is refused outright; a colon covers drive letters as
            // well as alternate data stream names.
            bool absolute=sourceName.StartsWith('/')||sourceName.Contains(':');
            if(absolute||parts.Any(p=>p==".."||p=="."||Path.IsPathRooted(sourceName)||sourceName.Contains('\0'))) throw new UpdateException("The package contains an unsafe path ("+entry.FullName+"). It was refused.");
            // Every entry must sit below the single topFolder: with topFolder "ffmq",
            // "ffmq/README.txt" passes, while "README.txt" and a lone "ffmq" are refused.
            if(parts[0]!=topFolder||parts.Length<2) throw new UpdateException("The package is not laid out as expected (found "+entry.FullName+"). It was refused.");
            string rel=string.Join('/',parts.Skip(1));
            // "ffmq/" gives an empty rel, and folder entries end in "/"; both are skipped because
            // folders are created from the files inside them.
            if(rel.Length==0||sourceName.EndsWith('/')) continue; // a folder is created from its files
            // An empty segment, as in "ffmq/a//b", is refused rather than silently collapsed.
            if(parts.Skip(1).Any(p=>p.Length==0)) throw new UpdateException("The package contains an unsafe path ("+entry.FullName+"). It was refused.");
            // Duplicates are found case-insensitively, so "Data.bin" and "data.bin" collide, as
            // they would on a Windows file system.
            if(!seen.Add(rel)) throw new UpdateException("The package lists "+rel+" twice. It was refused.");
            // Uses each entry's declared uncompressed length, summed across all entries, against
            // the 2 GiB cap.
            total+=entry.Length;
            if(total>MaxPackageBytes) throw new UpdateException("The package unpacks to far more than a Companion build. It was refused.");
            // The fully resolved target must still lie under the staging root, whatever the path
            // segments add up to.
            string target=Path.GetFullPath(Path.Combine(root,sourceName));
            if(!target.StartsWith(prefix,StringComparison.OrdinalIgnoreCase)) throw new UpdateException("The package contains an unsafe path ("+entry.FullName+"). It was refused.");
            written.Add(rel);
        }
        // SetupMarker is required here, so an installed update is always recognized by
        // IsInstalledRelease afterwards. The net48 launcher is one .exe, with no separate .dll.
        string[] required={EngineName,LauncherName,SetupMarker};
        // Checked against package-relative paths, so all three must sit directly under the top
        // folder.
        foreach(string r in required) if(!seen.Contains(r)) throw new UpdateException("The package is missing "+r+". It was refused.");
        // Nothing is written until every entry has passed the checks above.
        foreach(ZipArchiveEntry entry in archive.Entries)
        {
            string sourceName=entry.FullName.Replace('\\','/');
            // Folder entries are skipped here as in the first pass; parents are created on demand
            // below.
            if(sourceName.EndsWith('/')) continue;
            string target=Path.GetFullPath(Path.Combine(root,sourceName));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            entry.ExtractToFile(target);
        }
        // Package-relative paths with forward slashes, in archive order; Install moves files in
        // this order and records it in the manifest.
        return written;
    }

    /// <summary>
    /// The launcher's own base folder, fully qualified and without a trailing separator, so it
    /// compares equal to the normalised paths used elsewhere.
    /// </summary>
    public static string InstallDirectory=>Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);

    /// <summary>
    /// All three files must exist; DownloadAndInstallAsync refuses to update any folder that lacks
    /// one of them.
    /// </summary>
    public static bool IsInstalledRelease(string directory)=>
        File.Exists(Path.Combine(directory,EngineName))&&File.Exists(Path.Combine(directory,LauncherName))&&File.Exists(Path.Combine(directory,SetupMarker));

    /// <summary>
    /// Asks RunningImage about the engine both at the install root and under its build folder.
    /// </summary>
    public static bool IsGameRunning(string installDirectory)=>
        RunningImage.IsRunning(Path.Combine(installDirectory,EngineName))||RunningImage.IsRunning(Path.Combine(installDirectory,"build",EngineName));

    /// <summary>
    /// "saves/slot1.sav" matches the folder "saves", and so does "saves" itself, but "saves2/x"
    /// does not, because the prefix test includes the trailing "/".
    /// </summary>
    static bool IsPlayerPath(string rel)=>PlayerFiles.Contains(rel,StringComparer.OrdinalIgnoreCase)
        ||PlayerFolders.Any(f=>rel.Equals(f,StringComparison.OrdinalIgnoreCase)||rel.StartsWith(f+"/",StringComparison.OrdinalIgnoreCase));

    // Extracts the package into <workDir>/extract and installs it.
    // Files are moved, never copied.
    // The whole change is journaled, so a failure or a cancellation leaves the old version in place.
    public static InstallResult Install(string installDir,UpdateRelease release,string zipPath,string workDir,InstallOptions options=null,IProgress<UpdateProgress> progress=null,CancellationToken cancel=default)
    {
        // Refused when either the running install or the target folder is managed.
        RefuseWhenManaged(installDir);
        options??=new InstallOptions();
        string dir=Path.GetFullPath(installDir).TrimEnd(Path.DirectorySeparatorChar);
        if(IsGameRunning(dir)) throw new UpdateException("Close the game first. It must not be running while it is updated.");
        // Files are moved from staging into the install, so the work folder must be inside it; the
        // trailing separator in the test means "C:\Games\FFMQ2\work" does not pass for
        // "C:\Games\FFMQ".
        if(!Path.GetFullPath(workDir).StartsWith(dir+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new UpdateException("Internal error: the update folder must sit inside the install.");

        progress?.Report(new UpdateProgress("Unpacking",0,1));
        string extract=Path.Combine(workDir,"extract");
        // Any unsafe, duplicate, oversized or incomplete package throws here, before anything in
        // the install changes.
        IReadOnlyList<string> files=ExtractVerified(zipPath,extract,release.TopFolder);
        string source=Path.Combine(extract,release.TopFolder);
        HashSet<string> package=new(files,StringComparer.OrdinalIgnoreCase);

        // Every target is checked before the first move, so a refusal leaves the install
        // untouched.
        foreach(string rel in files)
        {
            if(IsPlayerPath(rel)) throw new UpdateException("The package would overwrite your "+rel+". It was refused.");
            FileInfo current=new(Path.Combine(dir,rel));
            // A directory or a reparse point already sitting where a package file would go is
            // refused rather than moved into the backup.
            if(Directory.Exists(current.FullName)||(current.Exists&&(current.Attributes&FileAttributes.ReparsePoint)!=0))
                throw new UpdateException(rel+" in your game folder is not a plain file, so the update cannot replace it. Nothing was changed.");
        }

        // Obsolete files are those listed in the old manifest but absent from the new package,
        // minus player paths, the two bookkeeping files, anything no longer present and reparse
        // points; they are sorted for a stable removal order.
        List<string> removed=ReadManifest(dir).Where(rel=>!package.Contains(rel)&&!IsPlayerPath(rel)&&rel!=ManifestName&&rel!=MarkerName&&File.Exists(Path.Combine(dir,rel))&&(File.GetAttributes(Path.Combine(dir,rel))&FileAttributes.ReparsePoint)==0).OrderBy(rel=>rel,StringComparer.OrdinalIgnoreCase).ToList();

        // The last cancellation check before any change; later checks sit inside the try so the
        // rollback runs.
        cancel.ThrowIfCancellationRequested();
        // The backup takes the OldPrefix name plus eight hex digits, which FinishInPlace later
        // accepts and deletes.
        string backupName=OldPrefix+Guid.NewGuid().ToString("N")[..8];
        string backup=Path.Combine(dir,backupName);
        // Every path handled, with whether something was there before.
        var replaced=new List<(string Path,bool Existed)>();
        var trashed=new List<string>();
        var madeDirs=new List<string>();
        // Each flag marks a step that the rollback must undo, set before the step so a
        // half-finished step is undone too.
        bool manifestTouched=false;
        bool manifestSaved=false; // was there a .companion-package.json to put back?
        bool marked=false;
        // Creates the missing folders above a path and remembers them, so a failed update can remove them again.
        void EnsureDirectory(string path)
        {
            // The missing ancestors are collected deepest first; the Stack then yields them
            // shallowest first, so creation runs top-down, e.g. for a/b/c/f.dll with only "a"
            // present, a/b is created, then a/b/c.
            var missing=new Stack<string>();
            for(string folder=Path.GetDirectoryName(path);folder!=null&&!Directory.Exists(folder);folder=Path.GetDirectoryName(folder)) missing.Push(folder);
            foreach(string folder in missing)
            {
                Directory.CreateDirectory(folder);
                // madeDirs stays in creation order, and the rollback walks it backwards so inner
                // folders are emptied and removed before their parents.
                madeDirs.Add(folder);
            }
        }
        try
        {
            // The backup folder sits inside the install, so moves between the two stay within one
            // folder tree.
            Directory.CreateDirectory(backup);
            int done=0;
            foreach(string rel in files)
            {
                cancel.ThrowIfCancellationRequested();
                options.Step?.Invoke("replace:"+rel);
                string target=Path.Combine(dir,rel);
                EnsureDirectory(target);
                // The existing file moves into the backup under the same relative path, which is
                // where the rollback looks for it.
                bool existed=File.Exists(target);
                if(existed)
                {
                    string keep=Path.Combine(backup,rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(keep));
                    File.Move(target,keep);
                }
                // Recorded after the old file is safely in the backup but before the new file
                // moves in, so a failed move still restores the old file.
                replaced.Add((rel,existed));
                File.Move(Path.Combine(source,rel),target);
                progress?.Report(new UpdateProgress("Updating program files",++done,files.Count));
            }
            // Obsolete files are moved, not deleted, so the rollback can put them back.
            foreach(string rel in removed)
            {
                cancel.ThrowIfCancellationRequested();
                options.Step?.Invoke("remove:"+rel);
                string keep=Path.Combine(backup,rel);
                Directory.CreateDirectory(Path.GetDirectoryName(keep));
                File.Move(Path.Combine(dir,rel),keep);
                trashed.Add(rel);
            }
            options.Step?.Invoke("manifest");
            string manifestPath=Path.Combine(dir,ManifestName);
            manifestTouched=true;
            // The old manifest is backed up only when it exists; manifestSaved tells the rollback
            // whether there is one to restore.
            if(File.Exists(manifestPath)){File.Move(manifestPath,Path.Combine(backup,ManifestName));manifestSaved=true;}
            File.WriteAllText(manifestPath,JsonSerializer.Serialize(new PackageManifest(release.Version.ToString(),files.ToList()),Json),new UTF8Encoding(false));
            options.Step?.Invoke("marker");
            // The marker is written last, so its presence means every earlier step completed; it
            // records this folder and the backup name for FinishInPlace.
            File.WriteAllText(Path.Combine(dir,MarkerName),JsonSerializer.Serialize(new Marker(dir,CurrentVersion(dir)?.ToString()??"",release.Version.ToString(),options.LauncherProcess,[],backupName),Json),new UTF8Encoding(false));
            marked=true;
            // The backup folder is left in place on success; a later start removes it through
            // FinishPending.
            return new InstallResult(dir,files.Count,trashed,[]);
        }
        catch(Exception failure)
        {
            // Anything still holding a file is listed rather than retried.
            var problems=new List<string>();
            // Runs one undo step and records its failure instead of stopping, so later steps still
            // get their chance.
            void undo(string what,Action action){try{action();}catch(Exception e){problems.Add(what+" ("+e.Message+")");}}
            // Undo runs in reverse order of the forward steps: marker, manifest, removed files,
            // replaced files, then created folders.
            if(marked) undo("remove the update note",()=>File.Delete(Path.Combine(dir,MarkerName)));
            if(manifestTouched) undo("restore the package list",()=>{
                string manifestPath=Path.Combine(dir,ManifestName);
                if(File.Exists(manifestPath)) File.Delete(manifestPath);
                if(manifestSaved) File.Move(Path.Combine(backup,ManifestName),manifestPath);
            });
            // Removed files return from the backup to their original paths, last removed first.
            for(int i=trashed.Count-1;i>=0;i--)
            {
                string rel=trashed[i];
                undo("put back "+rel,()=>File.Move(Path.Combine(backup,rel),Path.Combine(dir,rel)));
            }
            // Each handled path first loses whatever sits there now (the new file, if it arrived),
            // then gets its old file back if one existed.
            for(int i=replaced.Count-1;i>=0;i--)
            {
                (string rel,bool had)=replaced[i];
                string target=Path.Combine(dir,rel);
                undo("put back "+rel,()=>{
                    if(File.Exists(target)) File.Delete(target);
                    if(had) File.Move(Path.Combine(backup,rel),target);
                });
            }
            // Whatever the update itself created, including a folder the restore above may have emptied.
            for(int i=madeDirs.Count-1;i>=0;i--)
            {
                string folder=madeDirs[i];
                // Only folders that are now empty are removed; one still holding files is kept,
                // and any error here is ignored.
                try{if(Directory.Exists(folder)&&!Directory.EnumerateFileSystemEntries(folder).Any())Directory.Delete(folder);}catch(Exception){}
            }
            // The backup is deleted only after a full restore; otherwise it still holds files the
            // message below points the player to.
            if(problems.Count==0) try{DeleteTree(backup);}catch(Exception){}
            // A cleanly undone cancellation is rethrown as is, so callers see a normal
            // OperationCanceledException.
            if(failure is OperationCanceledException&&problems.Count==0) throw;
            // An UpdateException's message is kept verbatim; any other message gets exactly one
            // closing period.
            string detail=failure is UpdateException?failure.Message:failure.Message.TrimEnd('.')+".";
            throw new UpdateException(problems.Count==0
                ?"The update could not be installed: "+detail+" Your current install was left exactly as it was."
                :$"The update failed ({detail}) and could not be fully undone: {string.Join("; ",problems)}. The previous files are in {backup}.",failure);
        }
    }

    // Downloads, verifies and installs.
    public static async System.Threading.Tasks.Task<InstallResult> DownloadAndInstallAsync(string installDir,UpdateRelease release,IProgress<UpdateProgress> progress=null,InstallOptions options=null,HttpClient client=null,CancellationToken cancel=default)
    {
        // Checked first, before touching the disk or the network.
        RefuseWhenManaged(installDir);
        string dir=Path.GetFullPath(installDir).TrimEnd(Path.DirectorySeparatorChar);
        // Only a real install may update itself.
        if(!IsInstalledRelease(dir)) throw new UpdateException("This launcher is not running from an installed release folder, so it cannot update itself.");
        if(IsGameRunning(dir)) throw new UpdateException("Close the game first. It must not be running while it is updated.");
        // One update at a time: a second launcher would move the same files while this one is still moving them.
        FileStream gate;
        try
        {gate=new FileStream(Path.Combine(dir,LockName),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None,1,FileOptions.DeleteOnClose);}
        catch(UnauthorizedAccessException) {throw new UpdateException("The launcher cannot write to "+dir+". Move the game folder somewhere you own (for example your Games folder) to use updates. Administrator rights are never needed.");}
        catch(IOException) {throw new UpdateException("Another update is already running.");}
        // A fresh work folder with a random suffix, inside the install as Install requires.
        string work=Path.Combine(dir,WorkPrefix+Guid.NewGuid().ToString("N")[..8]);
        try
        {
            Directory.CreateDirectory(work);
            string zip=Path.Combine(work,release.Zip.Name);
            // The download lands in the work folder under the release's zip name; nothing is
            // installed if it fails verification.
            await DownloadAsync(release,zip,progress,client,cancel).ConfigureAwait(false);
            // Install does only synchronous file work, so it runs on the thread pool, and the
            // token is passed on so cancellation can still roll it back.
            return await System.Threading.Tasks.Task.Run(()=>Install(dir,release,zip,work,options,progress,cancel),cancel).ConfigureAwait(false);
        }
        finally
        {
            // The work folder is deleted whether or not the install succeeded, with errors
            // ignored; the backup sits outside it and survives.
            try {if(Directory.Exists(work)) DeleteTree(work);}catch(Exception){}
            // The lock is released last, after the work folder is gone.
            gate.Dispose();
        }
    }

    // The new copy finishes an update left by an older copy: it files the previous folder away.
    public static bool HasPendingFinish(string newDir)=>File.Exists(Path.Combine(newDir,MarkerName));

    public static string PendingSource(string newDir)
    {
        // Returns the marker's From folder, or null when the marker cannot be read or parsed.
        try {return JsonSerializer.Deserialize<Marker>(File.ReadAllText(Path.Combine(newDir,MarkerName)))?.From;}
        catch(Exception e) when(e is IOException||e is JsonException||e is UnauthorizedAccessException) {return null;}
    }

    /// <summary>
    /// Finishes whatever the marker describes and reports the outcome with a status word: none,
    /// refused, gone, busy, kept, removed or updated.
    /// </summary>
    public static FinishResult FinishPending(string newDir,TimeSpan? wait=null)
    {
        newDir=Path.GetFullPath(newDir).TrimEnd(Path.DirectorySeparatorChar);
        string markerPath=Path.Combine(newDir,MarkerName);
        // Managed installs and folders without a marker do nothing and report "none".
        if(ManagedByRecompLauncher||IsRecompLauncherInstall(newDir)||!File.Exists(markerPath)) return new FinishResult("none",null,[],"");
        Marker marker;
        try {marker=JsonSerializer.Deserialize<Marker>(File.ReadAllText(markerPath));}
        catch(JsonException) {marker=null;}
        // An unparseable marker, or one without From, is deleted so it is not looked at again on
        // later starts.
        if(marker==null||string.IsNullOrWhiteSpace(marker.From)) {TryDelete(markerPath);return new FinishResult("none",null,[],"");}

        // A marker with a backup name describes an in-place update, finished by FinishInPlace with
        // a default 20-second wait.
        if(marker.Backup!=null) return FinishInPlace(newDir,markerPath,marker,wait??TimeSpan.FromSeconds(20));

        // Otherwise the marker names a previous folder, handled from here on.
        string old=Path.GetFullPath(marker.From).TrimEnd(Path.DirectorySeparatorChar);
        // A name carried inside the file only means something beside *this* folder; anywhere else it could point at any folder a replaced install can see.
        if(!string.Equals(Path.GetDirectoryName(old),Path.GetDirectoryName(newDir),StringComparison.OrdinalIgnoreCase)||string.Equals(old,newDir,StringComparison.OrdinalIgnoreCase))
        {
            TryDelete(markerPath);
            return new FinishResult("refused",old,[],"The previous folder is not beside this one, so it was left alone.");
        }
        // A previous folder that is already gone needs nothing more than removing the marker.
        if(!Directory.Exists(old)) {TryDelete(markerPath);return new FinishResult("gone",old,[],"");}

        // Waits up to the timeout for the process the marker names, then checks the game
        // separately.
        WaitForExit(marker.LauncherProcess,Path.Combine(old,LauncherName),wait??TimeSpan.FromSeconds(20));
        // The marker is kept on "busy", so the next start tries again.
        if(IsGameRunning(old))
            return new FinishResult("busy",old,[],"The previous version is still running, so its folder was kept for now. It is removed the next time the launcher starts.");

        // Whatever the old copy holds that belongs to neither package, and that
        // this copy does not hold with the same content, is the player's.
        HashSet<string> package=ReadManifest(newDir);
        HashSet<string> oldPackage=ReadManifest(old);
        List<string> kept=[];
        // Walks the old folder recursively, collecting into kept every file that belongs to the
        // player.
        void visit(string dir,string relative)
        {
            foreach(FileSystemInfo entry in new DirectoryInfo(dir).EnumerateFileSystemInfos())
            {
                string rel=relative.Length==0?entry.Name:relative+"/"+entry.Name;
                // A link inside the old copy may point anywhere, including back at
                // this folder, and must never be followed.
                if((entry.Attributes&FileAttributes.ReparsePoint)!=0) {kept.Add(rel);continue;}
                if(entry is DirectoryInfo child) {visit(child.FullName,rel);continue;}
                // What *this* copy laid down, and that the old copy's own package
                // also carried, are not the player's.
                if(relative.Length==0&&entry.Name is ManifestName or MarkerName) continue;
                // A path named by either manifest belongs to a package.
                if(package.Contains(rel)||oldPackage.Contains(rel)) continue;
                // The same content at the same path in this copy is this copy's data
                // too, not the player's. Path files may have been rewritten.
                string here=Path.Combine(newDir,rel);
                // A file with the same path here counts as this copy's if its bytes match, or at
                // once if it is one of the path files.
                if(File.Exists(here)&&SameContent(entry.FullName,here,PathFiles.Contains(rel,StringComparer.OrdinalIgnoreCase))) continue;
                kept.Add(rel);
            }
        }
        // A folder that cannot be read yet is reported busy and checked again on the next start.
        try{visit(old,"");}
        catch(Exception e) when(e is IOException||e is UnauthorizedAccessException)
        {return new FinishResult("busy",old,[],"The previous folder could not be checked yet; it is checked again next time. "+e.Message);}
        // Anything kept stops the removal: the marker is deleted and the whole old folder is left
        // for the player to sort out.
        if(kept.Count>0)
        {
            TryDelete(markerPath);
            // Names at most five files, e.g. seven kept files show the first five followed by "and
            // 2 more".
            string files=string.Join(", ",kept.Take(5))+(kept.Count>5?$" and {kept.Count-5} more":"");
            return new FinishResult("kept",old,kept,$"The previous folder {old} was kept because it holds files that are not part of the game and were not copied: {files}. Move anything you want, then delete that folder yourself.");
        }

        // Filed beside the folder first; it is removed at once where possible.
        string parked=Path.Combine(Path.GetDirectoryName(old),OldPrefix+Guid.NewGuid().ToString("N")[..8]);
        // Renaming the whole folder first fails with IOException while anything inside it is in
        // use, so nothing is half-deleted in that case.
        try {Directory.Move(old,parked);}
        catch(Exception e) when(e is IOException||e is UnauthorizedAccessException)
        {return new FinishResult("busy",old,[],"The previous folder is still in use, so it was kept for now. It is removed the next time the launcher starts.");}
        // The marker goes once the folder has been renamed away; a failure to delete the parked
        // tree is ignored.
        TryDelete(markerPath);
        try {DeleteTree(parked);}catch(Exception){}
        return new FinishResult("removed",old,[],"The previous folder "+Path.GetFileName(old)+" was removed.");
    }

    // An update applied in place finishes itself: the replaced files and
    // leftover work folders are removed, then the marker.
    static FinishResult FinishInPlace(string dir,string markerPath,Marker marker,TimeSpan wait)
    {
        // Refused unless From names this very folder and Backup is a bare folder name with the
        // backup prefix, so the deletion cannot reach outside this install.
        if(!string.Equals(Path.GetFullPath(marker.From).TrimEnd(Path.DirectorySeparatorChar),dir,StringComparison.OrdinalIgnoreCase)
            ||marker.Backup.Contains('/')||marker.Backup.Contains('\\')||!marker.Backup.StartsWith(OldPrefix,StringComparison.Ordinal))
        {
            TryDelete(markerPath);
            return new FinishResult("refused",dir,[],"The update note did not match this folder, so nothing was removed.");
        }
        // Waits for the launcher that applied the update, since it may still hold replaced files
        // open.
        WaitForLauncherExit(marker.LauncherProcess,wait);
        // Only the update's own backup and work folders.
        List<string> stale=Directory.EnumerateDirectories(dir).Where(d=>{string n=Path.GetFileName(d);return n.StartsWith(OldPrefix,StringComparison.Ordinal)||n.StartsWith(WorkPrefix,StringComparison.Ordinal);}).ToList();
        List<string> busy=[];
        foreach(string folder in stale)
        {
            try {DeleteTree(folder);}
            catch(Exception e) when(e is IOException||e is UnauthorizedAccessException) {busy.Add(Path.GetFileName(folder));}
        }
        // The marker stays on "busy", so the next start retries the folders that could not be
        // deleted.
        if(busy.Count>0)
            return new FinishResult("busy",dir,busy,"Some replaced files were still in use; they are removed the next time the launcher starts.");
        TryDelete(markerPath);
        // Reached only when every leftover folder was deleted; the marker is removed last.
        return new FinishResult("updated",dir,[],"");
    }

    /// <summary>
    /// Waits only when the process named by pid still runs under the launcher's process name.
    /// </summary>
    static void WaitForLauncherExit(int pid,TimeSpan wait)
    {
        // A non-positive pid, or this process's own pid, is never waited on.
        if(pid<=0||pid==Environment.ProcessId) return;
        try
        {
            using Process old=Process.GetProcessById(pid);
            // The name check keeps a reused pid belonging to another program from stalling the
            // start.
            if(string.Equals(old.ProcessName,Path.GetFileNameWithoutExtension(LauncherName),StringComparison.OrdinalIgnoreCase))
                old.WaitForExit((int)wait.TotalMilliseconds);
        }
        catch(ArgumentException) {}
        catch(InvalidOperationException) {}
    }

    /// <summary>
    /// Returns the manifest's files as a case-insensitive set; a missing file, bad JSON or a null
    /// list gives an empty set.
    /// </summary>
    static HashSet<string> ReadManifest(string dir)
    {
        try
        {
            string path=Path.Combine(dir,ManifestName);
            if(File.Exists(path))
                return new HashSet<string>(JsonSerializer.Deserialize<PackageManifest>(File.ReadAllText(path))?.Files??[],StringComparer.OrdinalIgnoreCase);
        }
        catch(Exception e) when(e is IOException||e is JsonException) {}
        return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Decides whether the file at a matches the one at b, or is treated as belonging here when
    /// rewritten is set.
    /// </summary>
    static bool SameContent(string a,string b,bool rewritten)
    {
        // Rewritten path files are tied to their folder, so they are this copy's whether or not the bytes match.
        // Anything else proves itself byte for byte.
        if(rewritten) return true;
        FileInfo fa=new(a),fb=new(b);
        // Differing lengths settle it without reading either file.
        if(fa.Length!=fb.Length) return false;
        using FileStream sa=fa.OpenRead(),sb=fb.OpenRead();
        // Equal lengths are compared by hashing both whole files with SHA-256.
        return SHA256.HashData(sa).AsSpan().SequenceEqual(SHA256.HashData(sb));
    }

    /// <summary>
    /// Like WaitForLauncherExit, but matches the process's full executable path against the old
    /// folder's launcher.
    /// </summary>
    static void WaitForExit(int pid,string launcher,TimeSpan wait)
    {
        if(pid<=0||pid==Environment.ProcessId) return;
        try
        {
            using Process old=Process.GetProcessById(pid);
            // A reused pid names some other program now, and waiting on it stalls the update screen.
            string image=null;try{image=old.MainModule?.FileName;}catch(Exception){}
            // When the image path cannot be read, MainModule's failure leaves image null and the
            // wait still happens, bounded by the timeout.
            if(image==null||string.Equals(image,launcher,StringComparison.OrdinalIgnoreCase)) old.WaitForExit((int)wait.TotalMilliseconds);
        }
        catch(ArgumentException) {} // already exited
        catch(InvalidOperationException) {}
    }

    // ---- shortcut repair -------------------------------

    // A path that points into <oldDir> now belongs to <newDir>; anything that points elsewhere is left alone.
    public static string Retarget(string path,string oldDir,string newDir)
    {
        // Only fully qualified paths can point into oldDir; anything else, including empty or
        // relative input, gives null.
        if(string.IsNullOrEmpty(path)||!Path.IsPathFullyQualified(path)) return null;
        string full=Path.GetFullPath(path);
        // The trailing separator keeps a sibling from matching: with oldDir C:\Games\A,
        // "C:\Games\A\x.exe" becomes newDir\x.exe, while "C:\Games\AB\x.exe" gives null.
        string prefix=oldDir.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
        if(!full.StartsWith(prefix,StringComparison.OrdinalIgnoreCase)) return null;
        return Path.Combine(newDir,full[prefix.Length..]);
    }

    /// <summary>
    /// Kept under UserData\Companion inside the install folder.
    /// </summary>
    static string SettingsPath(string installDir)=>Path.Combine(installDir,"UserData","Companion","updates.json");

    public static bool ReadCheckOnStart(string installDir)
    {
        // Defaults to true when the file is missing, unreadable or malformed, or when its JSON is
        // null.
        try {return JsonSerializer.Deserialize<Settings>(File.ReadAllText(SettingsPath(installDir)))?.CheckOnStart??true;}
        catch(Exception){return true;}
    }

    public static void WriteCheckOnStart(string installDir,bool value)
    {
        string path=SettingsPath(installDir);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Written as UTF-8 without a byte-order mark and with a trailing newline; the folder is
        // created first.
        File.WriteAllText(path,JsonSerializer.Serialize(new Settings(value))+"\n",new UTF8Encoding(false));
    }

    sealed record Settings(bool CheckOnStart);

    /// <summary>
    /// Deletes a file if present and swallows every error.
    /// </summary>
    static void TryDelete(string path){try{if(File.Exists(path)) File.Delete(path);}catch(Exception){}}

    // A reparse-point entry is removed without following it into its target.
    public static void DeleteTree(string path)
    {
        DirectoryInfo dir=new(path);
        if(!dir.Exists) return;
        // When the root itself is a reparse point, only the link is removed and its target is left
        // untouched.
        if((dir.Attributes&FileAttributes.ReparsePoint)!=0) {dir.Delete(false);return;}
        foreach(FileSystemInfo entry in dir.EnumerateFileSystemInfos())
        {
            // Linked folders are unlinked without recursion; files have ReadOnly cleared first
            // because File deletion fails on read-only files.
            if(entry is DirectoryInfo child)
            {
                if((child.Attributes&FileAttributes.ReparsePoint)!=0) child.Delete(false);
                else DeleteTree(child.FullName);
            }
            else {entry.Attributes&=~FileAttributes.ReadOnly;entry.Delete();}
        }
        // Every child is gone by now, so the folder can be deleted without recursion.
        dir.Delete(false);
    }

    [SupportedOSPlatform("windows")]
    internal static partial class Shortcut
    {
        /// <summary>
        /// SLGP_RAWPATH is the flag passed to GetPath below; STGM_READ is the mode passed when
        /// loading the link file.
        /// </summary>
        const int SLGP_RAWPATH=0x04,STGM_READ=0;

        public static void Create(string link,string target,string workingDirectory,string icon)
        {
            // Casting the COM object to the interface queries for IShellLinkW; the object is
            // released in finally even if a call throws.
            IShellLinkW shortcut=(IShellLinkW)new ShellLink();
            try
            {
                // All three fields are set before the link is saved through IPersistFile, with
                // icon index 0.
                shortcut.SetPath(target);
                shortcut.SetWorkingDirectory(workingDirectory);
                shortcut.SetIconLocation(icon,0);
                ((System.Runtime.InteropServices.ComTypes.IPersistFile)shortcut).Save(link,true);
            }
            finally {System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut);}
        }

        /// <summary>
        /// Loads an existing link and returns its target, working folder and icon path; the icon
        /// index is discarded.
        /// </summary>
        public static (string Target,string WorkingDirectory,string Icon) Read(string link)
        {
            IShellLinkW shortcut=(IShellLinkW)new ShellLink();
            try
            {
                ((System.Runtime.InteropServices.ComTypes.IPersistFile)shortcut).Load(link,STGM_READ);
                // Each value is read into a 1024-character buffer whose capacity is passed as the
                // maximum length.
                StringBuilder target=new(1024),dir=new(1024),icon=new(1024);
                // Reads the target with SLGP_RAWPATH and no find-data structure.
                shortcut.GetPath(target,target.Capacity,IntPtr.Zero,SLGP_RAWPATH);
                shortcut.GetWorkingDirectory(dir,dir.Capacity);
                shortcut.GetIconLocation(icon,icon.Capacity,out _);
                return (target.ToString(),dir.ToString(),icon.ToString());
            }
            finally {System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut);}
        }

        /// <summary>
        /// COM calls through this interface go by slot position, so the methods must stay declared
        /// in this exact order, including those this code never calls.
        /// </summary>
        [ComImport,Guid("000214F9-0000-0000-C000-000000000046"),InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IShellLinkW
        {
            void GetPath([Out,MarshalAs(UnmanagedType.LPWStr)] StringBuilder file,int max,IntPtr data,int flags);
            void GetIDList(out IntPtr list);
            void SetIDList(IntPtr list);
            void GetDescription([Out,MarshalAs(UnmanagedType.LPWStr)] StringBuilder name,int max);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetWorkingDirectory([Out,MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir,int max);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
            void GetArguments([Out,MarshalAs(UnmanagedType.LPWStr)] StringBuilder args,int max);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
            void GetHotkey(out short key);
            void SetHotkey(short key);
            void GetShowCmd(out int cmd);
            void SetShowCmd(int cmd);
            void GetIconLocation([Out,MarshalAs(UnmanagedType.LPWStr)] StringBuilder path,int max,out int index);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path,int index);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path,int reserved);
            void Resolve(IntPtr hwnd,int flags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
        }

        // The shell's link object (CLSID_ShellLink), created through COM.
        [ComImport,Guid("00021401-0000-0000-C000-000000000046")]
        class ShellLink {}
    }
}
