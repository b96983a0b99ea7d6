// The caller's part, against the stand-ins in stubs/: hub sign-in, the subscription check,
// OneDrive upload, an update manifest and the support bundle.
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Quarario.Core.Auth;
using Quarario.Core.Billing;
using Quarario.Core.Cloud;
using Quarario.Core.Desktop;
using Quarario.Core.Diagnostics;
using Quarario.Core.Support;
using Quarario.Stubs;

// Runs a console walk-through: sign in to the hub, check the subscription through the relay,
// connect a Microsoft account, upload the file named by the first argument to OneDrive, optionally
// parse an update manifest, then write a support bundle. The hub session and the OneDrive
// connection are used across these steps, and both are signed out in the finally block. It returns
// 2 without a file argument, 1 when one of the caught exception types is thrown, and 0 otherwise.
if (args.Length < 1)
{
    Console.Error.WriteLine("usage: Quarario.Example <file> [<manifest.json>]");
    return 2;
}

var hub = new HttpClient(new HubStandIn());
var microsoft = new HttpClient(new MicrosoftStandIn());
var session = new QuararioSession(new TokenStore(), new PrivedorAccounts(hub));
// The OneDrive tokens get their own TokenStore at CloudSession.DefaultPath, separate from the hub
// session's store.
var cloud = new CloudSession(new TokenStore(CloudSession.DefaultPath), new MicrosoftAccount(microsoft), new OneDriveClient(microsoft));

try
{
    // 1. Hub sign-in: show the code and address, the browser approves, poll until signed in.
    var login = await session.BeginLoginAsync();
    // The GET that follows acts as the browser approving the code, so the poll loop ends once the
    // server reports approval.
    Console.WriteLine($"1. Code {login.FormattedCode} at {login.BestUri} (QR data URI: {LoginQrCode.DataUri(login.BestUri).Length} chars)");
    (await hub.GetAsync(login.BestUri)).EnsureSuccessStatusCode();
    while (!await session.PollAsync()) await Task.Delay(TimeSpan.FromSeconds(session.PollIntervalSeconds));
    Console.WriteLine($"   Signed in: {session.Status()}");

    // 2. The subscription check through the relay.
    var entitlement = await new EntitlementChecker(new RelayClient(session, hub)).CurrentAsync();
    Console.WriteLine($"2. Subscription active: {entitlement.Active}, status: {entitlement.Status}");

    // 3. OneDrive: connect, open an upload session, upload the file.
    var pending = await cloud.BeginAsync();
    // The GET below adds the user code to the verification address, because the approval handler
    // looks up the pending code by that query value.
    Console.WriteLine($"3. OneDrive code {pending.UserCode} at {pending.VerificationUri}");
    (await microsoft.GetAsync(pending.VerificationUri + "?user_code=" + pending.UserCode)).EnsureSuccessStatusCode();
    while (!await cloud.PollAsync()) await Task.Delay(TimeSpan.FromSeconds(cloud.PollIntervalSeconds));
    Console.WriteLine($"   Connected: {cloud.Status()}");

    using var source = new FileRecoverySource(args[0]);
    var token = await cloud.AccessTokenAsync();
    // The file name is escaped for the path, so "my file.bin" becomes "my%20file.bin" under the
    // Quarario folder.
    using var open = new HttpRequestMessage(HttpMethod.Post,
        $"https://graph.microsoft.com/v1.0/me/drive/root:/Quarario/{Uri.EscapeDataString(Path.GetFileName(args[0]))}:/createUploadSession");
    open.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Value);
    var uploadSession = await (await microsoft.SendAsync(open)).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
    var outcome = await new OneDriveUploader(microsoft).UploadAsync(source, uploadSession.GetProperty("uploadUrl").GetString()!);
    Console.WriteLine($"   Uploaded: {outcome}");

    // 4. An update manifest, when one is given.
    if (args.Length > 1)
    {
        // A refused manifest is caught here, so the support bundle is still written.
        try
        {
            var manifest = UpdateManifest.Parse(File.ReadAllText(args[1]), "Quarario");
            Console.WriteLine($"4. Update {manifest.Version} on {manifest.Channel}, floor {manifest.MinSupported ?? "none"}");
        }
        catch (ManifestException refused)
        {
            Console.WriteLine($"4. Manifest refused: {refused.Message}");
        }
    }

    // 5. The support bundle, then sign out of both.
    Console.WriteLine($"5. Support bundle: {SupportBundle.Write()}");
    return 0;
}
catch (Exception error) when (error is IOException or UnauthorizedAccessException or CloudException or AuthorizationFailedException)
{
    // Only the four filtered exception types end up here; any other exception propagates after the
    // finally block runs.
    Console.Error.WriteLine(error.Message);
    return 1;
}
finally
{
    // The finally block runs on every exit, including both returns, so both sign-outs happen even
    // after a failure.
    session.Logout();
    cloud.Disconnect();
}
