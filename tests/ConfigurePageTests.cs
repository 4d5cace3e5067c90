/*
 * Exercises the watermark plug-in's admin configure page over HTTP. Each test starts its own
 * StoreHost, posts form fields with SaveAsync, then checks the rendered page, the settings read
 * back per store, the notifications, the watermark thumbs folder or the log file. Endpoints that
 * do not render the page answer with a redirect whose Location is ConfigureUrl. Tests that need a
 * thumb first create one through StartWithProductPictureAsync and PictureUrlAsync, so there is a
 * folder to delete.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Media;

namespace WaterMark.Tests;

public class ConfigurePageTests
{
    private const string ConfigureUrl = "/Admin/WaterMarkSettings/Configure";

    [Fact]
    public async Task The_page_shows_the_saved_values_the_lists_and_the_licence()
    {
        await using var host = new StoreHost();

        var page = await host.PageAsync();

        // With nothing saved yet, the page shows the default text, offers Image, preselects Center
        // and omits the Avto and Absolute values. With no store scope chosen, it renders no
        // per-store override boxes.
        Assert.Contains("value=\"Copyright NicoKowii\"", page);
        Assert.Contains("<option value=\"Image\">Image</option>", page);
        Assert.Contains("<option selected=\"selected\" value=\"Center\">Center</option>", page);
        Assert.DoesNotContain("value=\"Avto\"", page);
        Assert.DoesNotContain("value=\"Absolute\"", page);
        Assert.DoesNotContain("_OverrideForStore", page);
        // The licence status is shown with the store URL and is also raised as an error
        // notification.
        Assert.Contains("<strong id=\"license-status\">Unregistered</strong>", page);
        Assert.Contains("<span id=\"store-url\">http://localhost/</span>", page);
        Assert.Contains("Watermark licence status: Unregistered for the store http://localhost/", host.Notifications.Errors);
    }

    [Fact]
    public async Task The_page_warns_when_another_picture_service_replaced_the_watermark_one()
    {
        // Overrides the IPictureService registration with the host's plain service. The page must
        // then name that type in its warning.
        await using var host = new StoreHost(services => services.AddScoped<IPictureService, PictureService>());
        await host.SaveAsync(("Enable", "true"));

        await host.PageAsync();

        Assert.Contains("The watermark is not drawn: the picture service in use is Nop.Services.Media.PictureService", host.Notifications.Errors);
    }

    [Fact]
    public async Task Saving_clamps_the_values_and_a_new_serial_number_rechecks_the_licence()
    {
        await using var host = new StoreHost();

        // Out-of-range and padded entries are corrected rather than refused: Transparency 300 is
        // stored as 255, a scale of -5 as 0, and " Shop " as Shop. The changed serial number makes
        // the returned page show BadSerialNumber.
        var response = await host.SaveAsync(("Transparency", "300"), ("WaterMarkPictureScale", "-5"), ("WaterMarkText", " Shop "), ("SerialNumber", "ABC-123"));

        var settings = await host.SettingsAsync();
        Assert.Equal((255, 0, "Shop", "ABC-123"), (settings.Transparency, settings.WaterMarkPictureScale, settings.WaterMarkText, settings.SerialNumber));
        Assert.Contains("<strong id=\"license-status\">BadSerialNumber</strong>", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task An_entry_that_is_not_a_number_reshows_the_page_and_saves_nothing()
    {
        await using var host = new StoreHost();

        // A Transparency that cannot be bound as a number returns the form with status 200 and the
        // raw entry. The valid WaterMarkText posted with it is not stored either.
        var response = await host.SaveAsync(("Transparency", "abc"), ("WaterMarkText", "Changed"));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("value=\"abc\"", await response.Content.ReadAsStringAsync());
        Assert.Equal("Copyright NicoKowii", (await host.SettingsAsync()).WaterMarkText);
    }

    [Fact]
    public async Task With_a_store_scope_the_override_boxes_decide_what_the_store_keeps()
    {
        await using var host = new StoreHost();
        host.StoreContext.ActiveStoreScopeConfiguration = 1;

        // Posting with store 1 as scope and the override box ticked writes the value for store 1
        // only. The all-stores value is left as it was, and the box renders checked.
        await host.SaveAsync(("ActiveStoreScopeConfiguration", "1"), ("WaterMarkText", "Store text"), ("WaterMarkText_OverrideForStore", "true"));
        Assert.Equal("Store text", (await host.SettingsAsync(1)).WaterMarkText);
        Assert.Equal("Copyright NicoKowii", (await host.SettingsAsync()).WaterMarkText);
        Assert.Contains("checked=\"checked\" data-val=\"true\" data-val-required=\"The WaterMarkText_OverrideForStore field is required.\" id=\"WaterMarkText_OverrideForStore\"", await host.PageAsync());

        // The same post without the override box removes store 1's own value, so loading store 1
        // falls back to the all-stores text.
        await host.SaveAsync(("ActiveStoreScopeConfiguration", "1"), ("WaterMarkText", "Store text"));
        Assert.Equal("Copyright NicoKowii", (await host.SettingsAsync(1)).WaterMarkText);
    }

    [Theory]
    [InlineData("Width", "50")]
    [InlineData("WaterMarkText", "My Shop")]
    public async Task Changing_a_drawing_setting_deletes_the_watermark_thumbs(string setting, string value)
    {
        // every field filled in, as an empty one is read back as "" and posted as null, which counts as a change
        (string, string)[] filled = [("Enable", "true"), ("SerialNumber", "ABC-123"), ("DisableWaterMarkForImageWithSize", "100"),
            ("DisableWaterMarkForManufacturerIds", "7"), ("DisableWaterMarkForCategoryIds", "9"), ("CDNPictureUrl", "https://cdn.example.com/")];
        await using var host = await StoreHost.StartWithProductPictureAsync("", filled);
        await host.PictureUrlAsync();
        await host.SaveAsync(filled);
        // Saving the same values again leaves the thumbs folder in place; only a real change to a
        // drawing setting deletes it.
        Assert.True(Directory.Exists(host.WatermarkThumbsPath));

        await host.SaveAsync([.. filled, (setting, value)]);

        Assert.False(Directory.Exists(host.WatermarkThumbsPath));
    }

    [Fact]
    public async Task Delete_files_removes_the_watermark_thumbs()
    {
        await using var host = await StoreHost.StartWithProductPictureAsync();
        await host.PictureUrlAsync();

        var response = await host.Client.GetAsync("/Admin/WaterMarkSettings/DeleteWatermarkFiles");

        Assert.Equal(ConfigureUrl, response.Headers.Location?.OriginalString);
        Assert.False(Directory.Exists(host.WatermarkThumbsPath));
    }

    [Fact]
    public async Task With_debug_on_Delete_files_writes_the_log_that_GetLogFile_downloads()
    {
        await using var host = await StoreHost.StartWithProductPictureAsync("", ("showDebugInfo", "true"));
        // Before anything has been logged, GetLogFile redirects back to the page instead of
        // sending a file.
        Assert.Equal(ConfigureUrl, (await host.Client.GetAsync("/Admin/WaterMarkSettings/GetLogFile")).Headers.Location?.OriginalString);
        await host.PictureUrlAsync();
        await host.Client.GetAsync("/Admin/WaterMarkSettings/DeleteWatermarkFiles");

        var log = await host.Client.GetAsync("/Admin/WaterMarkSettings/GetLogFile");

        Assert.Equal("text/plain", log.Content.Headers.ContentType?.MediaType);
        Assert.Equal("ZendatraWaterMarkLogAll.log", log.Content.Headers.ContentDisposition?.FileName);
        Assert.Contains("DeletePicturesThumbs: finished deletion", await log.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task ClearLogFile_empties_the_log()
    {
        await using var host = new StoreHost();
        await host.SaveAsync(("showDebugInfo", "true"));
        // ExtendTrial is called here only to get an entry written to the log.
        await host.Client.GetAsync("/Admin/WaterMarkSettings/ExtendTrial");
        Assert.NotEmpty(File.ReadAllText(host.LogPath));

        var response = await host.Client.GetAsync("/Admin/WaterMarkSettings/ClearLogFile");

        Assert.Equal(ConfigureUrl, response.Headers.Location?.OriginalString);
        Assert.Empty(File.ReadAllText(host.LogPath));
    }

    [Fact]
    public async Task ExtendTrial_shows_the_licence_servers_refusal_and_logs_the_exchange()
    {
        await using var host = new StoreHost();
        await host.SaveAsync(("showDebugInfo", "true"), ("SerialNumber", "ABC-123"));

        // The action still redirects when the licence server refuses. The refusal appears as an
        // error naming the serial number and the store, and the raw answer is logged.
        var response = await host.Client.GetAsync("/Admin/WaterMarkSettings/ExtendTrial");

        Assert.Equal(ConfigureUrl, response.Headers.Location?.OriginalString);
        Assert.Contains("The serial number ABC-123 is not valid for http://localhost/", host.Notifications.Errors);
        Assert.Contains("trial answer: 200 {\"extended\":false", File.ReadAllText(host.LogPath));
    }
}
