/*
 * Checks which thumb URL the picture service returns for the test product picture, and what the
 * watermark thumb holds. The URL is either the plain one from the host's thumb service or a
 * watermark one under a wm folder. Exclusions by size, manufacturer and category, admin requests,
 * a CDN base, a picture marked IsNew, multiple thumb directories, and a picture put on a product
 * only later are each tried against a fresh StoreHost.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Media;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Media;
using SkiaSharp;

namespace WaterMark.Tests;

public class PictureTests
{
    /// <summary>
    /// Plain thumb names are the picture id padded to seven digits, the SEO name and the target
    /// size. Watermark ones sit in thumbs/wm and add a 1_ prefix.
    /// </summary>
    private const string PlainUrl = "http://localhost/images/thumbs/0000001_hat_300.png";
    private const string WatermarkUrl = "http://localhost/images/thumbs/wm/1_0000001_hat_300.png";

    [Fact]
    public async Task A_product_picture_gets_a_watermark_thumb_at_the_target_size_undrawn_while_unlicensed()
    {
        await using var host = await StoreHost.StartWithProductPictureAsync();

        Assert.Equal(WatermarkUrl, await host.PictureUrlAsync());

        using var thumb = SKBitmap.Decode(await host.Client.GetByteArrayAsync(WatermarkUrl));
        // The longest side becomes the target of 300, giving 200 by 300. The centre pixel is still
        // SteelBlue, so nothing was drawn without a licence.
        Assert.Equal((200, 300), (thumb.Width, thumb.Height));
        Assert.Equal(SKColors.SteelBlue, thumb.GetPixel(100, 150));
    }

    [Theory]
    [InlineData("", "DisableWaterMarkForImageWithSize", "100, 300")]
    [InlineData("?manufacturerId=4", "DisableWaterMarkForManufacturerIds", "7;4")]
    [InlineData("?categoryId=3", "DisableWaterMarkForCategoryIds", "3")]
    public async Task Excluded_sizes_manufacturers_and_categories_get_the_plain_url(string product, string setting, string value)
    {
        await using var host = await StoreHost.StartWithProductPictureAsync(product, (setting, value));

        Assert.Equal(PlainUrl, await host.PictureUrlAsync());
    }

    [Fact]
    public async Task A_manufacturer_that_is_not_excluded_keeps_the_watermark()
    {
        await using var host = await StoreHost.StartWithProductPictureAsync("?manufacturerId=5", ("DisableWaterMarkForManufacturerIds", "4"));

        Assert.Equal(WatermarkUrl, await host.PictureUrlAsync());
    }

    [Fact]
    public async Task Admin_pages_get_the_plain_url()
    {
        await using var host = await StoreHost.StartWithProductPictureAsync();
        // A request to an /Admin path is put into the accessor, with the scope's provider as its
        // services. The service therefore sees an admin page and must return the plain URL.
        using var scope = host.Services.CreateScope();
        var context = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        context.Request.Scheme = "http";
        context.Request.Host = new HostString("localhost");
        context.Request.Path = "/Admin/Product/Edit/1";
        host.Resolve<IHttpContextAccessor>().HttpContext = context;
        var pictureService = scope.ServiceProvider.GetRequiredService<IPictureService>();

        var (url, _) = await pictureService.GetPictureUrlAsync(await pictureService.GetPictureByIdAsync(1), 300);

        Assert.Equal(PlainUrl, url);
    }

    [Fact]
    public async Task With_a_CDN_the_watermark_url_has_its_base()
    {
        await using var host = await StoreHost.StartWithProductPictureAsync("", ("EnableCDN", "true"), ("CDNPictureUrl", "https://cdn.example.com/"));

        Assert.Equal("https://cdn.example.com/images/thumbs/wm/1_0000001_hat_300.png", await host.PictureUrlAsync());
    }

    [Fact]
    public async Task A_new_picture_is_saved_and_its_old_watermark_thumbs_dropped()
    {
        await using var host = await StoreHost.StartWithProductPictureAsync();
        // Marking the picture IsNew after a 300 thumb exists makes the next request save it with
        // IsNew false and delete its old watermark thumbs, leaving only the 200 one.
        await host.PictureUrlAsync(300);
        var picture = host.Resolve<IRepository<Picture>>().Table.Single();
        picture.IsNew = true;

        await host.PictureUrlAsync(200);

        Assert.False(picture.IsNew);
        Assert.Equal(["1_0000001_hat_200.png"], Directory.GetFiles(host.WatermarkThumbsPath).Select(Path.GetFileName));
    }

    [Fact]
    public async Task With_multiple_thumb_directories_the_thumbs_their_url_and_both_delete_paths_agree()
    {
        await using var host = new StoreHost();
        await host.Resolve<ISettingService>().SaveSettingAsync(new MediaSettings { MultipleThumbDirectories = true });
        await host.PutOnProductAsync();
        await host.SaveAsync(("Enable", "true"));
        // 000 is the first three characters of the plain name 0000001_hat_300.png. The thumbs,
        // their URL, the IsNew cleanup and DeleteWatermarkFiles must all use that folder.
        var watermarkThumbsPath = Path.Combine(host.ThumbsPath, "000", "wm");

        var url = await host.PictureUrlAsync(300);
        Assert.Equal("http://localhost/images/thumbs/000/wm/1_0000001_hat_300.png", url);
        (await host.Client.GetAsync(url)).EnsureSuccessStatusCode();

        host.Resolve<IRepository<Picture>>().Table.Single().IsNew = true;
        await host.PictureUrlAsync(200);
        Assert.Equal(["1_0000001_hat_200.png"], Directory.GetFiles(watermarkThumbsPath).Select(Path.GetFileName));

        await host.Client.GetAsync("/Admin/WaterMarkSettings/DeleteWatermarkFiles");
        Assert.False(Directory.Exists(watermarkThumbsPath));
    }

    [Fact]
    public async Task A_picture_put_on_a_product_gets_the_watermark_url_on_the_next_request()
    {
        await using var host = new StoreHost();
        await host.SaveAsync(("Enable", "true"));
        // Before the picture is on a product the URL is plain; after PutOnProductAsync the next
        // call must not reuse that answer.
        Assert.Equal(PlainUrl, await host.PictureUrlAsync());

        await host.PutOnProductAsync();

        Assert.Equal(WatermarkUrl, await host.PictureUrlAsync());
    }
}
