// Example host: does the nopCommerce store's part for the watermark plug-in and no more, on the host stand-in in stubs/.
using System.Reflection;
using System.Text.Json;
using LicenceServer;
using Microsoft.Extensions.FileProviders;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Services.Seo;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Models.Common;

var builder = WebApplication.CreateBuilder(args);
var configuration = builder.Configuration;
var services = builder.Services;

// the store finds the plug-in by its descriptor in Plugins/{SystemName}/
var descriptor = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Plugins"), "plugin.json", SearchOption.AllDirectories).Single();
// The descriptor found just above must be the only plugin.json under Plugins, as Single throws on
// none or several. Assembly.Load takes an assembly name, so only FileName without its extension is
// used, and the assembly is found through the host's own load paths, not the descriptor's folder.
var pluginAssembly = Assembly.Load(Path.GetFileNameWithoutExtension(JsonDocument.Parse(File.ReadAllText(descriptor)).RootElement.GetProperty("FileName").GetString()));
// Only concrete classes are kept; the settings types, event consumers, startups and the plug-in
// class itself are all picked from this list.
var pluginTypes = pluginAssembly.GetTypes().Where(type => type.IsClass && !type.IsAbstract).ToList();

var contentRoot = builder.Environment.ContentRootPath;
var fileProvider = new NopFileProvider(contentRoot, Path.Combine(contentRoot, "wwwroot"));

services.AddHttpContextAccessor();
services.AddSingleton<INopFileProvider>(fileProvider);
// A single store with id 1; its Store:Url is the store URL the licence client sends.
services.AddSingleton<IStoreService>(new StoreService([new Store { Id = 1, Url = configuration["Store:Url"] }]));
// GetValue<int> gives 0 when Store:ActiveStoreScope is missing, which stands for all stores.
services.AddSingleton<IStoreContext>(provider => new StoreContext(provider.GetRequiredService<IStoreService>())
{
    ActiveStoreScopeConfiguration = configuration.GetValue<int>("Store:ActiveStoreScope")
});
services.AddSingleton<IWebHelper, WebHelper>();
services.AddSingleton<IStaticCacheManager, MemoryCacheManager>();
services.AddSingleton<ISettingService, SettingService>();
services.AddSingleton<ILocalizationService, LocalizationService>();
services.AddSingleton<IEventPublisher, EventPublisher>();
// Open-generic singletons: each entity type keeps one list for the whole run, so pictures inserted
// at startup through the root provider are the ones requests later read.
services.AddSingleton(typeof(IRepository<>), typeof(MemoryRepository<>));
services.AddSingleton<INopDataProvider, NopDataProvider>();
services.AddSingleton<Nop.Services.Logging.ILogger, Nop.Services.Logging.Logger>();
services.AddSingleton<ICustomerActivityService, CustomerActivityService>();
services.AddSingleton<INotificationService, NotificationService>();
services.AddSingleton<IDownloadService, DownloadService>();
services.AddSingleton<IProductAttributeParser, ProductAttributeParser>();
services.AddSingleton<IProductAttributeService, ProductAttributeService>();
services.AddSingleton<IUrlRecordService, UrlRecordService>();
services.AddScoped<IThumbService, ThumbService>();
// Scoped like the settings objects registered next: each settings type among the plug-in's
// classes, plus MediaSettings, is loaded once per request scope for the current store, blocking on
// the async calls.
services.AddScoped<IPictureService, PictureService>();

// settings are loaded per request for the current store
foreach (var settingsType in pluginTypes.Append(typeof(MediaSettings)).Where(typeof(ISettings).IsAssignableFrom))
    services.AddScoped(settingsType, provider => provider.GetRequiredService<ISettingService>()
        .LoadSettingAsync(settingsType, provider.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().Result.Id).Result);

// A class is registered once for every IConsumer<T> it implements, so a class handling two event
// types gets two scoped registrations.
foreach (var consumerType in pluginTypes)
    foreach (var consumer in consumerType.GetInterfaces().Where(type => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IConsumer<>)))
        services.AddScoped(consumer, consumerType);

// Startups need a parameterless constructor and run in ascending Order; the same instances are
// used again for Configure after the build.
var startups = pluginTypes.Where(typeof(INopStartup).IsAssignableFrom).Select(type => (INopStartup)Activator.CreateInstance(type)).OrderBy(startup => startup.Order).ToList();
foreach (var startup in startups)
    startup.ConfigureServices(services, configuration);

services.AddControllersWithViews()
    .AddApplicationPart(pluginAssembly)
    .AddRazorRuntimeCompilation(options => options.FileProviders.Add(new PhysicalFileProvider(AppContext.BaseDirectory)));

var app = builder.Build();
// Must be set before the install below, since the plug-in's locale resources and logger resolve
// their services through EngineContext.Current.
EngineContext.Current = new NopEngine(app.Services);

var pluginType = pluginTypes.Single(typeof(BasePlugin).IsAssignableFrom);
// The plug-in class is not registered; each call builds a new instance whose constructor arguments
// come from the given provider.
BasePlugin Plugin(IServiceProvider provider) => (BasePlugin)ActivatorUtilities.CreateInstance(provider, pluginType);
// Installed inside a scope because the plug-in may depend on the scoped services and settings
// registered above.
using (var scope = app.Services.CreateScope())
    await Plugin(scope.ServiceProvider).InstallAsync();

// the product pictures
if (!string.IsNullOrEmpty(configuration["Pictures:Folder"]))
{
    // Files are taken in name order, so with an empty repository the first gets picture id 1, the
    // next id 2. For "Shoe.JPG" the MIME type becomes image/jpeg and the SEO file name Shoe.
    foreach (var file in Directory.GetFiles(configuration["Pictures:Folder"]).Order())
    {
        var picture = new Picture
        {
            MimeType = $"image/{Path.GetExtension(file).TrimStart('.').ToLowerInvariant().Replace("jpg", "jpeg")}",
            SeoFilename = Path.GetFileNameWithoutExtension(file)
        };
        // The picture goes in first so that the Id the repository gives it can be written into the
        // binary's PictureId.
        await app.Services.GetRequiredService<IRepository<Picture>>().InsertAsync(picture);
        await app.Services.GetRequiredService<IRepository<PictureBinary>>().InsertAsync(new PictureBinary { PictureId = picture.Id, BinaryData = File.ReadAllBytes(file) });
    }
}

// Listens at the same WaterMark:LicenceServerUrl the plug-in's licence client posts to.
var licenceServer = await LicenceServerStandIn.StartAsync(configuration["WaterMark:LicenceServerUrl"]);
app.Lifetime.ApplicationStopping.Register(() => licenceServer.StopAsync().Wait());

var thumbsPath = Path.Combine(fileProvider.WebRootPath, "images", "thumbs");
// PhysicalFileProvider needs its root folder to exist, so the thumbs folder is created before it
// is served under /images/thumbs.
Directory.CreateDirectory(thumbsPath);
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(thumbsPath), RequestPath = "/images/thumbs" });

// Startups configure the pipeline after the thumbs files and before the endpoints below; the
// picture URL endpoint treats a missing size as 0 and an unknown picture as 404.
foreach (var startup in startups)
    startup.Configure(app);

// the storefront's picture URL for a picture and target size
app.MapGet("/picture/{pictureId:int}", async (int pictureId, int? size, IPictureService pictureService) =>
    await pictureService.GetPictureByIdAsync(pictureId) is { } picture
        ? Results.Text((await pictureService.GetPictureUrlAsync(picture, size ?? 0)).Url)
        : Results.NotFound());

// puts a picture on a product, with a category and a manufacturer
app.MapPost("/product/{productId:int}/picture/{pictureId:int}", async (int productId, int pictureId, int? categoryId, int? manufacturerId,
    IRepository<ProductPicture> productPictures, IRepository<ProductCategory> productCategories, IRepository<ProductManufacturer> productManufacturers) =>
{
    // The ids are stored as given, without a lookup; category and manufacturer links are added
    // only when those ids are passed.
    await productPictures.InsertAsync(new ProductPicture { ProductId = productId, PictureId = pictureId });
    if (categoryId.HasValue)
        await productCategories.InsertAsync(new ProductCategory { ProductId = productId, CategoryId = categoryId.Value });
    if (manufacturerId.HasValue)
        await productManufacturers.InsertAsync(new ProductManufacturer { ProductId = productId, ManufacturerId = manufacturerId.Value });
});

// A fresh event is published on each call, and whatever warnings its subscribers add are returned.
app.MapGet("/Admin/SystemWarnings", async (IEventPublisher eventPublisher) =>
{
    var systemWarnings = new SystemWarningCreatedEvent();
    await eventPublisher.PublishAsync(systemWarnings);
    return systemWarnings.SystemWarnings;
});

// Each request builds its own plug-in instance from that request's services.
app.MapPost("/Admin/Plugin/Install", (HttpContext context) => Plugin(context.RequestServices).InstallAsync());
app.MapPost("/Admin/Plugin/Uninstall", (HttpContext context) => Plugin(context.RequestServices).UninstallAsync());
app.MapControllerRoute("areas", "{area:exists}/{controller}/{action=Index}/{id?}");

app.Run();
