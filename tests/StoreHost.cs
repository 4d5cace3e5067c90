// Starts the example host, the store's own wiring, on a fresh folder with one picture (hat.png, 400 x 600, id 1),
// and the licence server's stand-in on a free loopback port.
using System.Net;
using System.Net.Sockets;
using MelveVo.Plugin.Misc.WaterMark;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Services.Configuration;
using Nop.Services.Messages;
using SkiaSharp;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WaterMark.Tests;

/// <summary>
/// WebApplicationFactory builds the app lazily: ConfigureWebHost, and with it the plugin install,
/// run on the first use of Services or Client, not in the constructor.
/// </summary>
public sealed class StoreHost : WebApplicationFactory<Program>
{
    private readonly Action<IServiceCollection> _configureServices;
    private HttpClient _client;

    public StoreHost(Action<IServiceCollection> configureServices = null)
    {
        // A null hook becomes a no-op, so ConfigureWebHost can call it without a check.
        _configureServices = configureServices ?? (_ => { });
    }

    /// <summary>
    /// Each instance gets its own temporary folder, used as content root, so thumbs, logs and
    /// pictures of one test never meet another's.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("watermark-").FullName;
    public string ThumbsPath => Path.Combine(Root, "wwwroot", "images", "thumbs");
    public string WatermarkThumbsPath => Path.Combine(ThumbsPath, "wm");
    public string LogPath => Path.Combine(Root, "App_Data", "ZendatraWaterMark", "ZendatraWaterMarkLogAll.log");
    /// <summary>
    /// This same object is registered as the notification service, so tests can read the errors the
    /// app reported.
    /// </summary>
    public RecordedNotifications Notifications { get; } = new();
    /// <summary>
    /// Created once on first use; redirects are not followed, so tests see the redirect response
    /// itself.
    /// </summary>
    public HttpClient Client => _client ??= CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
    public StoreContext StoreContext => (StoreContext)Resolve<IStoreContext>();

    /// <summary>
    /// Port 0 lets the system choose a free port; the listener is stopped before returning, so the
    /// port is only likely still free when used.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        var pictures = Directory.CreateDirectory(Path.Combine(Root, "pictures")).FullName;
        // The picture is a 400 x 600 bitmap filled with one colour and written as PNG.
        using (var bitmap = new SKBitmap(400, 600))
        {
            bitmap.Erase(SKColors.SteelBlue);
            File.WriteAllBytes(Path.Combine(pictures, "hat.png"), bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        }

        builder.UseContentRoot(Root)
            .UseSetting("Store:Url", "http://localhost/")
            .UseSetting("Pictures:Folder", pictures)
            .UseSetting("WaterMark:LicenceServerUrl", $"http://{IPAddress.Loopback}:{FreePort()}/")
            .ConfigureTestServices(services =>
            {
                // Registered after the app's own services, so this one is the one resolved.
                services.AddSingleton<INotificationService>(Notifications);
                // The caller's hook runs last and can replace any registration, the notifications
                // included.
                _configureServices(services);
            });
    }

    /// <summary>Starts a host with the picture on product 1 and the watermark enabled, with the given fields saved too</summary>
    public static async Task<StoreHost> StartWithProductPictureAsync(string product = "", params (string Name, string Value)[] fields)
    {
        var host = new StoreHost();
        await host.PutOnProductAsync(product);
        // Enable=true comes before the given fields, and SaveAsync applies fields in order, so a
        // caller's "Enable" field wins.
        await host.SaveAsync([("Enable", "true"), .. fields]);
        return host;
    }

    public T Resolve<T>() => Services.GetRequiredService<T>();

    /// <summary>
    /// Store id 0 reads the settings saved for all stores rather than one store's overrides.
    /// </summary>
    public Task<WaterMarkSettings> SettingsAsync(int storeId = 0) => Resolve<ISettingService>().LoadSettingAsync<WaterMarkSettings>(storeId);

    public Task<string> PageAsync() => Client.GetStringAsync("/Admin/WaterMarkSettings/Configure");

    public Task<string> PictureUrlAsync(int size = 300) => Client.GetStringAsync($"/picture/1?size={size}");

    /// <summary>
    /// The query is appended as it is, so a non-empty one must start with "?".
    /// </summary>
    public async Task PutOnProductAsync(string query = "") =>
        (await Client.PostAsync($"/product/1/picture/1{query}", null)).EnsureSuccessStatusCode();

    /// <summary>Posts the configuration form: the install's values, with the given fields changed</summary>
    public Task<HttpResponseMessage> SaveAsync(params (string Name, string Value)[] fields)
    {
        // Every field not given is posted with the install's value, so each save rewrites all
        // settings; Enable is false unless given.
        var form = new Dictionary<string, string>
        {
            ["save"] = "save",
            ["Enable"] = "false",
            ["WaterMarkText"] = "Copyright NicoKowii",
            ["Width"] = "100",
            ["Transparency"] = "50",
            ["WaterMarkType"] = "Text",
            ["WaterMarkTextColor"] = "000000",
            ["WaterMarkPictureId"] = "0",
            ["WaterMarkPictureScale"] = "30",
            ["WaterMarkPictureAlign"] = "Center",
        };
        // A name given twice keeps its last value.
        foreach (var (name, value) in fields)
            form[name] = value;

        return Client.PostAsync("/Admin/WaterMarkSettings/Configure", new FormUrlEncodedContent(form));
    }

    public override async ValueTask DisposeAsync()
    {
        // The server is stopped first, so the app is no longer running when its folder, thumbs and
        // logs included, is deleted.
        await base.DisposeAsync();
        Directory.Delete(Root, true);
    }
}

/// <summary>
/// Keeps error messages in order so tests can assert on them.
/// </summary>
public class RecordedNotifications : INotificationService
{
    public List<string> Errors { get; } = new();

    public void ErrorNotification(string message, bool encode = true) => Errors.Add(message);

    /// <summary>
    /// Success messages are dropped, so only errors can be checked.
    /// </summary>
    public void SuccessNotification(string message, bool encode = true)
    {
    }
}
