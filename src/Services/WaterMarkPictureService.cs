/*
 * Replaces the platform picture service so that product pictures are served from watermarked,
 * optionally resized copies stored in a "wm" subfolder of the thumbs directory, while admin pages,
 * excluded sizes, excluded manufacturers or categories and pictures with no product fall back to
 * the base service's plain URLs. GetPictureUrlAsync builds a per-store thumb file name, returns an
 * existing copy if there is one, and otherwise decodes the source binary, watermarks and resizes
 * it in GenerateImage, and saves it through the thumb service. The watermark bitmap and its
 * enabled flag are static, so every instance shares them after one lock-guarded load that
 * ReInitializeWatermark can reset. Generation is throttled by a static semaphore and a named mutex
 * per file, and DeleteAllPictureThumbsAsync and DeletePictureThumbsSafe remove the generated
 * copies.
 */
using System.Text;
using System.Security.Cryptography;
using MelveVo.Plugin.Misc.WaterMark.Logger;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Seo;
using Nop.Services.Stores;
using SkiaSharp;
using System.Threading;

namespace MelveVo.Plugin.Misc.WaterMark.Services;

/// <summary>
/// WaterMark picture service.
/// </summary>
public partial class WaterMarkPictureService : PictureService, IWaterMarkPictureService
{
    /// <summary>
    /// Link tables used to check whether a picture's product belongs to a manufacturer or category
    /// that is excluded from watermarking.
    /// </summary>
    readonly IRepository<ProductManufacturer> _productManufacturers;
    readonly IRepository<ProductCategory> _productCategories;
    readonly IStoreService _storeService;
    readonly IStoreContext _storeContext;
    readonly IStaticCacheManager _cacheManager;

    /// <summary>
    /// Copied from the settings once in the constructor, so a settings change affects only
    /// instances created afterwards.
    /// </summary>
    private bool _isShowDebugInfo;
    /// <summary>
    /// Null until the first URL request, then holds whether the current page is under the admin
    /// path; it is computed once per instance.
    /// </summary>
    private bool? _isExcludedPage;
    /// <summary>
    /// Parsed lazily from the comma or space separated size list and kept for the instance's
    /// lifetime.
    /// </summary>
    private HashSet<string> _disableWaterMarkForImageWithSize;
    /// <summary>
    /// Cached result of IsLocalThumbStorageAsync: null means not yet checked.
    /// </summary>
    private bool? _isLocalThumbStorage;
    /// <summary>
    /// Static throttle on image decoding and encoding across all requests, sized to half the
    /// processor count but at least one (8 cores give 4 slots, 1 core gives 1).
    /// </summary>
    private static readonly SemaphoreSlim _concurrentLoadingSemaphore = new(Math.Max(1, Environment.ProcessorCount / 2));
    /// <summary>
    /// Format string for the cache key that maps a picture id to its product id, e.g. picture 42
    /// gives "zendatra.watermark.product.42".
    /// </summary>
    public const string PRODUCT_BY_PICTURE_CACHE_KEY = "zendatra.watermark.product.{0}";
    #region Static

    /// <summary>
    /// Static flags shared by every instance: once initialization succeeds, later requests skip the
    /// license and bitmap load until ReInitializeWatermark clears the flag.
    /// </summary>
    private static bool _isWatermarkInitialized;
    /// <summary>
    /// Binary semaphore that serializes the one-time watermark load in GetPictureUrlAsync.
    /// </summary>
    private static readonly SemaphoreSlim _watermarkInitLock = new(1, 1);
    private static readonly SKTypeface _fontFamilyTypeface = SKTypeface.FromFamilyName("DejaVu Sans");
    /// <summary>
    /// Decoded watermark image, read by GetPaintPosition for its dimensions; it is set only when
    /// the watermark type is Image and a picture id is configured.
    /// </summary>
    private static SKBitmap _watermarkBitmap;
    private const string wm_prefix = "wm";
    private const int DeleteBatchSize = 200;
    /// <summary>
    /// Set from the license check during initialization.
    /// </summary>
    private static bool _isWatermarkEnabled;

    /// <summary>
    /// Clears only the initialized flag, so the next GetPictureUrlAsync call reloads the license
    /// status and the watermark bitmap under the init lock.
    /// </summary>
    public static void ReInitializeWatermark()
    {
        _isWatermarkInitialized = false;
    }
    #endregion Static
    /// <summary>
    /// Watermark text colour with the configured transparency already applied as alpha.
    /// </summary>
    private readonly SKColor _text_color;
    private readonly WaterMarkSettings _waterMarkSettings;
    private readonly TestDataPlugin _vsn;
    private ZENDATRALogger _zendatraLogger;

    /// <summary>
    /// Passes the standard media dependencies to the base picture service and keeps the extra
    /// repositories, store services, cache, settings and loggers for the watermark path.
    /// </summary>
    public WaterMarkPictureService(
        INopDataProvider dataProvider,
        IDownloadService downloadService,
        IHttpContextAccessor httpContextAccessor,
        ILogger logger,
        INopFileProvider fileProvider,
        IProductAttributeParser productAttributeParser,
        IProductAttributeService productAttributeService,
        IRepository<Picture> pictureRepository,
        IRepository<PictureBinary> pictureBinaryRepository,
        IRepository<ProductPicture> productPictureRepository,
        ISettingService settingService,
        IThumbService thumbService,
        IUrlRecordService urlRecordService,
        IWebHelper webHelper,
        MediaSettings mediaSettings,
        IRepository<ProductManufacturer> productManufacturers,
        IRepository<ProductCategory> productCategories,
        IStoreService storeService,
        IStoreContext storeContext,
        IStaticCacheManager cacheManager,
        WaterMarkSettings waterMarkSettings,
        TestDataPlugin vsn,
        ZENDATRALogger zendatraLogger)
        : base(
            downloadService,
            httpContextAccessor,
            logger,
            fileProvider,
            productAttributeParser,
            productAttributeService,
            pictureRepository,
            pictureBinaryRepository,
            productPictureRepository,
            settingService,
            thumbService,
            urlRecordService,
            webHelper,
            mediaSettings)
    {
        _productManufacturers = productManufacturers;
        _productCategories = productCategories;
        _storeService = storeService;
        _storeContext = storeContext;
        _cacheManager = cacheManager;
        _waterMarkSettings = waterMarkSettings;
        _isShowDebugInfo = _waterMarkSettings.showDebugInfo;
        _vsn = vsn;
        _zendatraLogger = zendatraLogger;
        try
        {
            // The setting holds the hex value without the leading "#", e.g. "FF0000" parses to
            // red; any value SKColor.Parse rejects falls back to opaque white.
            _text_color = SKColor.Parse("#" + _waterMarkSettings.WaterMarkTextColor);
        }
        catch
        {
            _text_color = new SKColor(255, 255, 255);
        }
        // Transparency is clamped into the byte range before use as alpha, so 300 becomes 255 and
        // -5 becomes 0.
        _text_color = _text_color.WithAlpha((byte)Math.Clamp(_waterMarkSettings.Transparency, 0, 255));
    }

    /// <summary>
    /// Writes to the plugin logger only when debug output is on and a logger was injected;
    /// otherwise the message is dropped.
    /// </summary>
    private async Task WriteLog(string message)
    {
        if (_isShowDebugInfo && _zendatraLogger != null)
            await _zendatraLogger.LogMessageAsync(message);
    }
     
    /// <summary>
    /// Collects the existing "wm" folders that hold generated watermark copies, for bulk deletion.
    /// </summary>
    private IList<string> GetThumbDirectoriesWithNumberedSubDirectoriesIfEnabled()
    {
        var thumbDirectoryPaths = new List<string>();

        var pathToThumbsTripleNestedSubIndexFolder = _fileProvider.Combine(
            Nop.Services.Media.Extensions.GetLocalImagesPath(_fileProvider, _mediaSettings),
            NopMediaDefaults.ImageThumbsPath);

        // With multiple thumb directories, only numerically named subfolders of the thumbs folder
        // are searched; a folder without a "wm" child is skipped.
        if (_mediaSettings.MultipleThumbDirectories)
        {
            //Collection of directories where the numbered sub dirs will be.
            var thumbDirectories = _fileProvider.GetDirectories(pathToThumbsTripleNestedSubIndexFolder, "",
                topDirectoryOnly: true);

            foreach (var iDirectory in thumbDirectories)
            {
                //parent folders needs to be a number to qualify
                var isParsable = int.TryParse(Path.GetFileName(iDirectory), out _);

                if (!isParsable)
                    continue;

                // the target subdirectory with the watermark files
                var watermarkSubDirectory = _fileProvider.Combine(iDirectory, wm_prefix);

                if (_fileProvider.DirectoryExists(watermarkSubDirectory))
                {
                    thumbDirectoryPaths.Add(watermarkSubDirectory);
                }
            }
        }
        else
        {
            // Put the watermark subdirectory directly into the thumbs directory without nested, tripple indexed directories
            var thumbDirectoryPath = _fileProvider.Combine(pathToThumbsTripleNestedSubIndexFolder, wm_prefix);

            // Without multiple thumb directories there is only one candidate, thumbs/wm, and it is
            // returned only if it already exists.
            if (_fileProvider.DirectoryExists(thumbDirectoryPath))
            {
                thumbDirectoryPaths.Add(thumbDirectoryPath);
            }
        }

        return thumbDirectoryPaths;
    }

    /// <summary>
    /// Builds the disk path for a watermarked thumb and creates the needed folders as a side
    /// effect; pictureFileName is only used to pick the numbered subfolder.
    /// </summary>
    private string GetThumbLocalPath(string thumbFileName, string pictureFileName)
    {
        var pathToThumbsTripleNestedSubIndexFolder = _fileProvider.Combine(
            Nop.Services.Media.Extensions.GetLocalImagesPath(_fileProvider, _mediaSettings),
            NopMediaDefaults.ImageThumbsPath);

        if (_mediaSettings.MultipleThumbDirectories)
        {
            //get the first two digits of the file name and create also folder structure
            var fileNameWithQualifier = _fileProvider.GetFileNameWithoutExtension(pictureFileName);

            // Only names longer than MultipleThumbDirectoriesLength get a subfolder, named by that
            // many leading characters of the padded picture id; shorter names go straight into
            // thumbs/wm.
            if (fileNameWithQualifier is { Length: > NopMediaDefaults.MultipleThumbDirectoriesLength })
            {
                var subDirectoryName = fileNameWithQualifier[..NopMediaDefaults.MultipleThumbDirectoriesLength];

                pathToThumbsTripleNestedSubIndexFolder = _fileProvider.Combine(
                    Nop.Services.Media.Extensions.GetLocalImagesPath(_fileProvider, _mediaSettings),
                    NopMediaDefaults.ImageThumbsPath,
                    subDirectoryName);

                _fileProvider.CreateDirectory(pathToThumbsTripleNestedSubIndexFolder);
            }
        }

        // The "wm" folder is always created under the chosen thumbs folder, so callers can write
        // the file without checking for it.
        var thumbsWatermarkSubDirectoryFullPath = _fileProvider.Combine(pathToThumbsTripleNestedSubIndexFolder, wm_prefix);

        _fileProvider.CreateDirectory(thumbsWatermarkSubDirectoryFullPath);

        return _fileProvider.Combine(thumbsWatermarkSubDirectoryFullPath, thumbFileName);
    }

    /// <summary>
    /// Builds the public URL that mirrors the folder layout of GetThumbLocalPath: base,
    /// "images/thumbs/", optional numbered subfolder, "wm/", file name.
    /// </summary>
    private string GetThumbUrl(string thumbFileName, string storeLocation)
    {
        var pathBase = _httpContextAccessor.HttpContext?.Request.PathBase.Value ?? string.Empty;

        // Absolute paths use the given store location, else the request path base plus "/"; an
        // empty result falls back to the store location from the web helper.
        var url = _mediaSettings.UseAbsoluteImagePath ? storeLocation : $"{pathBase}/";

        url = string.IsNullOrEmpty(url) ? _webHelper.GetStoreLocation() : url;
        url = $"{url}images/thumbs/";

        if (_mediaSettings.MultipleThumbDirectories)
        {
            //get the first two digits of the file name and create also folder structure
            var fileNameWithQualifier = thumbFileName.Split('_')[1]; // the picture id, as in GetThumbLocalPath

            // The second "_" segment of a name such as "1_0000042_300.jpeg" is the padded picture
            // id "0000042", the same value GetThumbLocalPath uses, so URL and disk subfolder
            // match.
            if (fileNameWithQualifier is { Length: > NopMediaDefaults.MultipleThumbDirectoriesLength })
            {
                var subFolder = fileNameWithQualifier[..NopMediaDefaults.MultipleThumbDirectoriesLength];
                url = $"{url}{subFolder}/";
            }
        }

        url = $"{url}{wm_prefix}/{thumbFileName}";
        return url;
    }

    /// <summary>
    /// Decides once per instance whether the thumb service stores files on local disk, by asking it
    /// for a path and checking the result.
    /// </summary>
    private async Task<bool> IsLocalThumbStorageAsync(string thumbFileName)
    {
        if (_isLocalThumbStorage != null) return _isLocalThumbStorage.Value;

        var thumbLocalPath = await _thumbService.GetThumbLocalPathByFileNameAsync(thumbFileName);
        // A result that is not an absolute URI, or one whose scheme is neither http nor https,
        // counts as local storage; an http(s) URL means remote storage.
        _isLocalThumbStorage = !Uri.TryCreate(thumbLocalPath, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps);

        return _isLocalThumbStorage.Value;
    }

    /// <summary>
    /// Splits a comma or semicolon separated string into a list of integers.
    /// </summary>
    /// <param name="ids">Comma or semicolon separated list of IDs, e.g. "1,2;3".</param>
    /// <returns>List of parsed integer IDs (invalid values are ignored).</returns>
    private List<int> GetAllIds(string ids)
    {
        // For example "1,2;x;;3" yields [1, 2, 3]: empty entries are removed by the split and "x"
        // fails to parse.
        var result = new List<int>();

        foreach (var item in ids.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (int.TryParse(item, out var idValue))
            {
                result.Add(idValue);
            }
        }

        return result;
    }

    /// <summary>
    /// Computes where and how large to draw the watermark bitmap; the bitmap must already be
    /// loaded, since its width and height are read without a null check.
    /// </summary>
    private SKPoint GetPaintPosition(SKBitmap target, out SKSizeI paintSize)
    {
        // The watermark's longer side is scaled to WaterMarkPictureScale percent of the target's
        // longer side; for an 800x600 target, scale 20 and a 200x100 watermark the factor is
        // 800/100*20/200 = 0.8.
        double aspectRatio = (target.Width > target.Height) ? (target.Width / 100.0 * _waterMarkSettings.WaterMarkPictureScale / Math.Max(_watermarkBitmap.Width, _watermarkBitmap.Height))
            : (target.Height / 100.0 * _waterMarkSettings.WaterMarkPictureScale / Math.Max(_watermarkBitmap.Width, _watermarkBitmap.Height));

        int width = (int)(_watermarkBitmap.Width * aspectRatio);
        int height = (int)(_watermarkBitmap.Height * aspectRatio);

        // With that factor the paint size is 160x80; a dimension that truncates to zero or less
        // falls back to the bitmap's own size.
        if (width <= 0) width = _watermarkBitmap.Width;
        if (height <= 0) height = _watermarkBitmap.Height;

        paintSize = new SKSizeI(width, height);

        var x_start = 0;
        var y_start = 0;

        // Each alignment keeps a 10 pixel margin; for the 800x600 example BottomRight gives (630,
        // 510) and Center gives ((800-160-10)/2, (600-80-10)/2) = (315, 255).
        switch (_waterMarkSettings.WaterMarkPictureAlign)
        {
            case WatermarkPositionAdjustment.TopLeft:
                x_start = 10;
                y_start = 10;
                break;
            case WatermarkPositionAdjustment.TopRight:
                x_start = target.Width - paintSize.Width - 10;
                y_start = 10;
                break;
            case WatermarkPositionAdjustment.TopMiddle:
                x_start = (target.Width - paintSize.Width - 10) / 2;
                y_start = 10;
                break;
            case WatermarkPositionAdjustment.BottomLeft:
                x_start = 10;
                y_start = target.Height - paintSize.Height - 10;
                break;
            case WatermarkPositionAdjustment.BottomRight:
                x_start = target.Width - paintSize.Width - 10;
                y_start = target.Height - paintSize.Height - 10;
                break;
            case WatermarkPositionAdjustment.BottomMiddle:
                x_start = (target.Width - paintSize.Width - 10) / 2;
                y_start = target.Height - paintSize.Height - 10;
                break;
            case WatermarkPositionAdjustment.MiddleLeft:
                x_start = 10;
                y_start = (target.Height - paintSize.Height - 10) / 2;
                break;
            case WatermarkPositionAdjustment.MiddleRight:
                x_start = target.Width - paintSize.Width - 10;
                y_start = (target.Height - paintSize.Height - 10) / 2;
                break;
            case WatermarkPositionAdjustment.Center:
                x_start = (target.Width - paintSize.Width - 10) / 2;
                y_start = (target.Height - paintSize.Height - 10) / 2;
                break;
        }

        // A start that would be zero or negative, as when the watermark is larger than the target,
        // is pushed to 10, and so is an alignment that matches no case.
        x_start = x_start > 0 ? x_start : 10;
        y_start = y_start > 0 ? y_start : 10;

        return new SKPoint(x_start, y_start);
    }

    /// <summary>
    /// Removes locally generated thumbnail files for a specific picture.
    /// </summary>
    private async Task DeletePictureThumbsSafe(Picture picture)
    {
        // The thumb service removes the plain thumbs first; the loop below then removes this
        // picture's watermarked copies for every store.
        await _thumbService.DeletePictureThumbsAsync(picture);

        var thumbsRootPath = _fileProvider.Combine(
            Nop.Services.Media.Extensions.GetLocalImagesPath(_fileProvider, _mediaSettings),
            NopMediaDefaults.ImageThumbsPath);

        if (_mediaSettings.MultipleThumbDirectories)
        {
            // The id padded to seven digits, e.g. 42 becomes "0000042", matches the padded id used
            // in thumb file names and the numbered subfolder chosen in GetThumbLocalPath.
            var subDirName = $"{picture.Id:0000000}";

            if (subDirName is { Length: > NopMediaDefaults.MultipleThumbDirectoriesLength })
            {
                var subDir = subDirName[..NopMediaDefaults.MultipleThumbDirectoriesLength];
                thumbsRootPath = _fileProvider.Combine(
                    Nop.Services.Media.Extensions.GetLocalImagesPath(_fileProvider, _mediaSettings),
                    NopMediaDefaults.ImageThumbsPath,
                    subDir);
            }
        }

        var watermarkThumbDir = _fileProvider.Combine(thumbsRootPath, wm_prefix);
        if (!_fileProvider.DirectoryExists(watermarkThumbDir))
            return;

        var stores = await _storeService.GetAllStoresAsync();

        foreach (var store in stores)
        {
            // The two patterns match names with a suffix after the id (seo name or size) and the
            // bare "{store}_{id}.{ext}" form; a file that fails to delete is logged and the loop
            // continues.
            var filesIEnumerable = _fileProvider.EnumerateFiles(watermarkThumbDir, $"{store.Id}_{picture.Id:0000000}_*", topDirectoryOnly: false)
                .Concat(_fileProvider.EnumerateFiles(watermarkThumbDir, $"{store.Id}_{picture.Id:0000000}.*", topDirectoryOnly: false));
            foreach (string iFile in filesIEnumerable)
            {
                try
                {
                    _fileProvider.DeleteFile(iFile);
                }
                catch (Exception ex)
                {
                    if (_isShowDebugInfo)
                        await WriteLog($"File can't be deleted: {iFile} Message: {ex.Message}");

                    await _logger.ErrorAsync($"Error delete file: {iFile}", ex, null);
                }
            }
        }
    }

    /// <summary>
    /// Watermarks the decoded bitmap and encodes it in the given format; a targetSize of 0 keeps
    /// the original dimensions.
    /// </summary>
    private byte[] GenerateImage(SKBitmap image, SKEncodedImageFormat format, int targetSize)
    {
        if (image == null)
            throw new ArgumentNullException(nameof(image));

        float target_x = 0;
        float target_y = 0;
        // The longer side is scaled to targetSize and the other keeps the ratio, e.g. 600x1200
        // with targetSize 300 becomes 150x300, and 1200x600 becomes 300x150.
        if (targetSize > 0)
        {
            if (image.Height > image.Width)
            {
                // portrait
                target_x = image.Width * ((float)targetSize / image.Height);
                target_y = targetSize;
            }
            else
            {
                // landscape or square
                target_x = targetSize;
                target_y = image.Height * ((float)targetSize / image.Width);
            }

            //never resize more than the original image
            if ((int)target_x == 0 || (int)target_y == 0)
            {
                target_x = image.Width;
                target_y = image.Height;
            }
        }

        // The watermark is drawn on the full-size bitmap before resizing, so it shrinks together
        // with the picture.
        DrawWatermark(image, targetSize);
        if (targetSize > 0)
        {
            // resize

            using var skBitmapResized = image.Resize(new SKImageInfo((int)target_x, (int)target_y), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
            using var skImage = SKImage.FromBitmap(skBitmapResized);

            // A DefaultImageQuality of zero or less is replaced by 80.
            using var encoded = skImage.Encode(format, _mediaSettings.DefaultImageQuality > 0 ? _mediaSettings.DefaultImageQuality : 80); //Quality (0-100, where 0 is high compression and low quality and 100 is low compression and high quality)
            return encoded.ToArray();
        }
        else
        {
            using var encoded = image.Encode(format, _mediaSettings.DefaultImageQuality > 0 ? _mediaSettings.DefaultImageQuality : 80); //Quality (0-100, where 0 is high compression and low quality and 100 is low compression and high quality)
            return encoded.ToArray();
        }
    }

    /// <summary>
    /// Deletes all generated watermark thumbnails.
    /// Can take a while if thumbs folder is huge.
    /// </summary>
    public virtual async Task<IList<string>> DeleteAllPictureThumbsAsync()
    {
        // Only files that failed during the file-by-file fallback are added here; a directory
        // removed whole adds nothing.
        var errors = new List<string>();

        //We need only delete the watermark directory, if not using multiple thumb directories, there is no sub folder
        var thumbsPaths = GetThumbDirectoriesWithNumberedSubDirectoriesIfEnabled();
        foreach (var thumbnailDirectoryToDelete in thumbsPaths)
        {
            if (_isShowDebugInfo)
                await WriteLog($"DeletePicturesThumbs: start deletion {thumbnailDirectoryToDelete}");

            if (_fileProvider.DirectoryExists(thumbnailDirectoryToDelete))
            {
                // delete with rename (fast)
                var deletingPath = thumbnailDirectoryToDelete + "_deleting_" + Guid.NewGuid().ToString("N");
                // The folder is first moved to a unique "_deleting_" name so that the "wm" path is
                // gone at once and new thumbs can be created while the renamed copy is removed.
                var was_deleted = false;
                try
                {
                    if (_fileProvider.DirectoryExists(deletingPath))
                    {
                        _fileProvider.DeleteDirectory(deletingPath);
                    }

                    _fileProvider.DirectoryMove(thumbnailDirectoryToDelete, deletingPath);
                    _fileProvider.DeleteDirectory(deletingPath);

                    if (_isShowDebugInfo)
                        await WriteLog($"Thumbs directory {thumbnailDirectoryToDelete} was deleted");

                    was_deleted = true;
                }
                catch (Exception ex)
                {
                    if (_isShowDebugInfo)
                        await WriteLog($"Can't move folder {thumbnailDirectoryToDelete} to {deletingPath}: {ex.Message}");

                    // If the move or delete fails, both the renamed copy and the original folder
                    // are deleted directly; only when that fails too does the file-by-file path
                    // run.
                    try
                    {
                        if (_fileProvider.DirectoryExists(deletingPath))
                        {
                            _fileProvider.DeleteDirectory(deletingPath);
                        }

                        if (_fileProvider.DirectoryExists(thumbnailDirectoryToDelete))
                        {
                            _fileProvider.DeleteDirectory(thumbnailDirectoryToDelete);
                        }
                        was_deleted = true;
                        if (_isShowDebugInfo)
                            await WriteLog($"Directory {thumbnailDirectoryToDelete} was deleted");
                    }
                    catch (Exception ex1)
                    {
                        if (_isShowDebugInfo)
                            await WriteLog($"Can't remove directory {thumbnailDirectoryToDelete} : {ex1.Message}");
                        // ignore and fall through to file-by-file deletion
                    }
                }
                if (was_deleted)
                {
                    if (_isShowDebugInfo)
                        await WriteLog($"DeletePicturesThumbs: finished deletion {thumbnailDirectoryToDelete}");
                    continue;
                }

                if (_isShowDebugInfo)
                    await WriteLog($"DeletePicturesThumbs: failed deletion of {thumbnailDirectoryToDelete}");

                // The fallback deletes only files directly in the folder, not in subfolders, and
                // records each failing file in the result.
                var files = _fileProvider.EnumerateFiles(thumbnailDirectoryToDelete, "*", topDirectoryOnly: true);
                //Collection of files we will try and delete
                var filesToDeleteCount = 0;
                foreach (var file in files)
                {
                    filesToDeleteCount++;

                    try
                    {
                        //try and delete the file
                        _fileProvider.DeleteFile(file);
                    }
                    catch (Exception ex)
                    {
                        errors.Add(file);
                        if (_isShowDebugInfo)
                            await WriteLog($"Delete file {file} failed: {ex.Message}");
                    }
                    // Every 200 files the method yields so that a long deletion does not hold the
                    // thread.
                    if (filesToDeleteCount % DeleteBatchSize == 0)
                    {
                        if (_isShowDebugInfo && filesToDeleteCount > 0)
                            await WriteLog($"Deleted before filesToDeleteCount {DeleteBatchSize}");

                        await Task.Yield();
                    }
                }
                if (_isShowDebugInfo && filesToDeleteCount > 0)
                    await WriteLog($"Deleted filesToDeleteCount {filesToDeleteCount}");
            }
        }

        // Clears the entire static cache, including the product-by-picture and manufacturer or
        // category filter entries built by GetPictureUrlAsync.
        await _cacheManager.ClearAsync();
        return errors;
    }

    /// <summary>
    /// Gets the picture URL, pointing to a watermarked copy of the picture where the watermark applies
    /// </summary>
    /// <param name="picture">Picture</param>
    /// <returns>Picture URL and the picture</returns>
    public override async Task<(string Url, Picture Picture)> GetPictureUrlAsync(
        Picture picture,
        int targetSize = 0,
        bool showDefaultPicture = true,
        string storeLocation = null,
        PictureType defaultPictureType = PictureType.Entity)
    {

        // Every early return to the base service yields the plain, non-watermarked URL.
        if (picture == null)
        {
            return await base.GetPictureUrlAsync(picture, targetSize, showDefaultPicture, storeLocation, defaultPictureType);
        }

        // When watermarking is off, a failing base call is logged and then retried once; a second
        // failure propagates to the caller.
        if (!_waterMarkSettings.Enable )
        {
            try
            {
                return await base.GetPictureUrlAsync(picture, targetSize, showDefaultPicture, storeLocation, defaultPictureType);
            }
            catch (Exception exc)
            {
                var message = exc.Message;
                if (picture != null)
                    message = $"{message}; Picture Id {picture.Id}";

                await _logger.ErrorAsync(message, exc);

                return await base.GetPictureUrlAsync(picture, targetSize, showDefaultPicture, storeLocation, defaultPictureType);
            }
        }

        // Pages whose URL starts with the store location plus "Admin/" (any case) get plain
        // pictures; the check is cached in the instance after the first call.
        var isExcludedPage = _isExcludedPage ??= _webHelper.GetThisPageUrl(false)
            .StartsWith($"{_webHelper.GetStoreLocation()}Admin/", StringComparison.InvariantCultureIgnoreCase);

        if (isExcludedPage)
        {
            return await base.GetPictureUrlAsync(picture, targetSize, showDefaultPicture, storeLocation, defaultPictureType);
        }

        // With CDN on and a CDN URL set, that URL replaces the store location for both base and
        // watermarked URLs.
        if (_waterMarkSettings.EnableCDN &&
            !string.IsNullOrWhiteSpace(_waterMarkSettings.CDNPictureUrl))
        {
            storeLocation = _waterMarkSettings.CDNPictureUrl;
        }

        if (!string.IsNullOrWhiteSpace(_waterMarkSettings.DisableWaterMarkForImageWithSize))
        {
            if (_disableWaterMarkForImageWithSize == null)
            {
                // For a setting of "100, 300" the set is {"100","300"}, and targetSize is compared
                // as a string, so 0 matches only if "0" is listed.
                _disableWaterMarkForImageWithSize = [.. _waterMarkSettings.DisableWaterMarkForImageWithSize.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)];
            }
            if (_disableWaterMarkForImageWithSize.Contains(targetSize.ToString()))
            {
                try
                {
                    return await base.GetPictureUrlAsync(picture, targetSize, showDefaultPicture, storeLocation, defaultPictureType);
                }
                catch (Exception exc)
                {
                    var message = exc.Message;
                    if (picture != null)
                        message = $"{message}; Picture Id {picture.Id}";

                    await _logger.ErrorAsync(message, exc);

                    return await base.GetPictureUrlAsync(picture, targetSize, showDefaultPicture, storeLocation, defaultPictureType);
                }
            }
        }

        var pictureId = picture.Id;
        // Finds the product that owns the picture, caching the result; when a picture is linked to
        // several products, only the first returned row is used.
        var cacheKey = new CacheKey(string.Format(PRODUCT_BY_PICTURE_CACHE_KEY, pictureId));

        int productId = await _cacheManager.GetAsync(cacheKey, async () =>
        {
            return (await _productPictureRepository.Table
                .Where(pp => pp.PictureId == pictureId)
                .Select(pp => pp.ProductId)
                .ToListAsync()).FirstOrDefault();
        });

        // A picture not linked to any product yields 0 and is never watermarked.
        if (productId == 0)
        {
            try
            {
                return await base.GetPictureUrlAsync(picture, targetSize, showDefaultPicture, storeLocation, defaultPictureType);
            }
            catch (Exception exc)
            {
                var message = exc.Message;
                if (picture != null)
                    message = $"{message}; Picture Id {picture.Id}";

                await _logger.ErrorAsync(message, exc);

                return await base.GetPictureUrlAsync(picture, targetSize, showDefaultPicture, storeLocation, defaultPictureType);
            }
        }

        if (!string.IsNullOrWhiteSpace(_waterMarkSettings.DisableWaterMarkForManufacturerIds))
        {
            // The cache key includes the product id and the hash of the setting string, so
            // changing the excluded id list produces new keys instead of reusing old answers.
            var cacheKeyManufacturerFilter = new CacheKey($"ZENDATRA.WATERMARK.MANUFACTURER.{productId}.{_waterMarkSettings.DisableWaterMarkForManufacturerIds.GetHashCode()}");

            var productDisableWaterMark_ManufacturerFilter = await _cacheManager.GetAsync(cacheKeyManufacturerFilter, async () =>
            {
                var manufacturedIds = GetAllIds(_waterMarkSettings.DisableWaterMarkForManufacturerIds);

                // True when the product has at least one link to an excluded manufacturer; the
                // category filter below works the same way.
                return (await _productManufacturers.Table.Where(p => p.ProductId == productId &&
                            manufacturedIds.Contains(p.ManufacturerId))
                    .Select(p => p.ManufacturerId)
                    .ToListAsync()).FirstOrDefault() != 0;
            });

            if (productDisableWaterMark_ManufacturerFilter)
            {
                return await base.GetPictureUrlAsync(picture, targetSize, showDefaultPicture, storeLocation, defaultPictureType);
            }
        }

        if (!string.IsNullOrWhiteSpace(_waterMarkSettings.DisableWaterMarkForCategoryIds))
        {
            var cacheKeyCategoryFilter = new CacheKey($"ZENDATRA.WATERMARK.CATEGORY.{productId}.{_waterMarkSettings.DisableWaterMarkForCategoryIds.GetHashCode()}");

            var productDisableWaterMark_CategoryFilter = await _cacheManager.GetAsync(cacheKeyCategoryFilter, async () =>
            {
                var categoryIds = GetAllIds(_waterMarkSettings.DisableWaterMarkForCategoryIds);

                return (await _productCategories.Table.Where(p => p.ProductId == productId &&
                            categoryIds.Contains(p.CategoryId))
                    .Select(p => p.CategoryId)
                    .ToListAsync()).FirstOrDefault() != 0;
            });

            if (productDisableWaterMark_CategoryFilter)
            {
                return await base.GetPictureUrlAsync(picture, targetSize, showDefaultPicture, storeLocation, defaultPictureType);
            }
        }

        byte[] pictureBinary = null;

        // For a new picture, old thumbs are deleted and the binary is loaded; an empty binary
        // gives the default picture URL or an empty string.
        if (picture.IsNew)
        {
            await DeletePictureThumbsSafe(picture);
            pictureBinary = await LoadPictureBinaryAsync(picture);
            //we do not validate picture binary here to ensure that no exception ("Parameter is not valid") will be thrown when pictures are really uploaded to a file system
            if ((pictureBinary?.Length ?? 0) == 0)
            {
                return showDefaultPicture
                    ? (await GetDefaultPictureUrlAsync(targetSize: targetSize, defaultPictureType: defaultPictureType, storeLocation: storeLocation), picture)
                    : (string.Empty, picture);
            }

            // The loaded binary is written back through UpdatePictureAsync with both trailing
            // flags false, and the returned picture replaces the local one.
            picture = await UpdatePictureAsync(picture.Id, pictureBinary, picture.MimeType, picture.SeoFilename, picture.AltAttribute, picture.TitleAttribute, false, false);
        }

        var seoFileName = picture.SeoFilename;

        var lastPart = await GetFileExtensionFromMimeTypeAsync(picture.MimeType);

        var store = await _storeContext.GetCurrentStoreAsync();

        string thumbFileName;
        // Names take the form store_paddedId[_seo][_size].ext, e.g. store 1, picture 42, seo
        // "red-shoe", size 300, extension "jpeg" gives "1_0000042_red-shoe_300.jpeg"; the store id
        // keeps copies separate per store, and GetThumbLocalPath then places the name in the
        // matching numbered subfolder.
        if (targetSize == 0)
        {
            if (string.IsNullOrEmpty(seoFileName))
            {
                thumbFileName = $"{store.Id}_{picture.Id:0000000}.{lastPart}";
            }
            else
            {
                thumbFileName = $"{store.Id}_{picture.Id:0000000}_{seoFileName}.{lastPart}";
            }
        }
        else
        {
            if (string.IsNullOrEmpty(seoFileName))
            {
                thumbFileName = $"{store.Id}_{picture.Id:0000000}_{targetSize}.{lastPart}";
            }
            else
            {
                thumbFileName = $"{store.Id}_{picture.Id:0000000}_{seoFileName}_{targetSize}.{lastPart}";
            }
        }

        //The full file path of an image as it would be on disk (watermarked and resized)
        var thumbLocalPath = GetThumbLocalPath(thumbFileName, $"{picture.Id:0000000}.{lastPart}");

        #region CheckFile

        var isLocalThumbStorage = await IsLocalThumbStorageAsync(thumbFileName);
        // On local storage an existing file is served directly with the URL built by GetThumbUrl,
        // without loading any binary.
        if (isLocalThumbStorage && _fileProvider.FileExists(thumbLocalPath))
        {
            return (GetThumbUrl(thumbFileName, storeLocation), picture);
        }

        //the named mutex helps to avoid creating the same files in different threads,
        //and does not decrease performance significantly, because the code is blocked only for the specific file.

        if (await _thumbService.GeneratedThumbExistsAsync(thumbLocalPath, thumbFileName))
        {
            // Otherwise the thumb service is asked whether it already holds this file; a non-empty
            // URL from it is returned, and an empty one falls through to generation.
            var url = await _thumbService.GetThumbUrlAsync(thumbFileName, storeLocation);
            if (!string.IsNullOrEmpty(url))
            {
                return (url, picture);
            }
        }


        // The binary may already be loaded by the new-picture branch; it is only read once.
        if (pictureBinary == null)
        {
            pictureBinary = await LoadPictureBinaryAsync(picture);
        }

        if ((pictureBinary?.Length ?? 0) == 0)
        {
            return showDefaultPicture
                ? (await GetDefaultPictureUrlAsync(targetSize: targetSize, defaultPictureType: defaultPictureType, storeLocation: storeLocation), picture)
                : (string.Empty, picture);
        }

        #endregion CheckFile

        #region BitMapLoad

        // Double-checked load of the shared watermark state: the flag is tested before and after
        // taking the lock so only one caller loads while others wait.
        if (!_isWatermarkInitialized)
        {
            await _watermarkInitLock.WaitAsync();
            try
            {
                if (!_isWatermarkInitialized)
                {
                    bool isWatermarkEnabled;
                    var isWatermarkInitialized = true;
                    try
                    {
                        // Registered and Development statuses enable the watermark; if the lookup
                        // throws, the error is logged, the watermark is enabled and the
                        // initialized flag stays false so the next call tries again.
                        var license = await _vsn.GetLicenseStatusAsync();
                        isWatermarkEnabled = license is LicenseStatus.Registered or LicenseStatus.Development;
                    }
                    catch (Exception exception)
                    {
                        try { await _logger.ErrorAsync(exception.Message, exception); } catch { }
                        isWatermarkEnabled = true;
                        isWatermarkInitialized = false;
                    }

                    // The watermark bitmap is decoded only for the Image type with a picture id
                    // set; a missing picture or binary leaves the previous bitmap in place.
                    if (_waterMarkSettings.WaterMarkType == WaterMarkTypeAdjustment.Image && _waterMarkSettings.WaterMarkPictureId != 0)
                    {
                        var picture_for_watermark = await GetPictureByIdAsync(_waterMarkSettings.WaterMarkPictureId);
                        if (picture_for_watermark != null)
                        {
                            var water_picture_bin = await LoadPictureBinaryAsync(picture_for_watermark);

                            if (water_picture_bin != null)
                            {
                                _watermarkBitmap = SKBitmap.Decode(water_picture_bin);
                            }
                        }
                    }

                    // Both static fields are written inside the lock, after the bitmap is loaded.
                    _isWatermarkEnabled = isWatermarkEnabled;
                    _isWatermarkInitialized = isWatermarkInitialized;
                }
            }
            finally
            {
                _watermarkInitLock.Release();
            }
        }

        var generateNewPictureFile = false;
        byte[] imageData = null;
        // The semaphore is taken before the mutex and released after it, so at most the configured
        // number of requests decode images at once.
        await _concurrentLoadingSemaphore.WaitAsync();
        try
        {
            // Names up to 200 characters are used as the mutex name directly; longer ones are
            // replaced by the 64-character hex SHA-256 of the name, keeping the name short while
            // still distinct per file.
            var watermarkingFileName = thumbFileName.Length <= 200
                ? thumbFileName
                : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(thumbFileName)));
            // Requests for the same thumb file name wait on the same named mutex, while different
            // files proceed in parallel.
            using var exclusive = new Mutex(false, watermarkingFileName);
            exclusive.WaitOne();
            try
            {
                if (pictureBinary != null)
                {
                    try
                    {
                        using var resultBitmap = SKBitmap.Decode(pictureBinary);
                        var imageFormat = GetImageFormatByMimeType(picture.MimeType);
                        imageData = GenerateImage(resultBitmap, imageFormat, targetSize);
                    }
                    catch (Exception ex)
                    {
                        if (_isShowDebugInfo)
                        {
                            var sb = new StringBuilder();
                            sb.AppendLine($"Generate image picture {picture.Id} size {targetSize} failed for thumb file {thumbLocalPath}");
                            var exToLog = ex;
                            while (exToLog != null)
                            {
                                sb.AppendLine($"\t{exToLog.Message}");
                                exToLog = exToLog.InnerException;
                            }
                            await WriteLog(sb.ToString());
                        }
                        // A decode or watermark failure is logged when debug is on and marks the
                        // request for fallback to the base service below.
                        generateNewPictureFile = true;
                    }
                }
            }
            finally
            {
                exclusive.ReleaseMutex();
            }
        }
        finally
        {
            _concurrentLoadingSemaphore.Release();
        }

        // The watermarked bytes are saved only on success, so a failed generation leaves no file
        // behind.
        if (!generateNewPictureFile && imageData != null)
        {
            await _thumbService.SaveThumbAsync(thumbLocalPath, thumbFileName, picture.MimeType, imageData);
        }

        // After a failure the caller gets the base service's plain URL instead of a watermarked
        // one.
        if (generateNewPictureFile)
        {
            return await base.GetPictureUrlAsync(picture: picture, targetSize: targetSize, showDefaultPicture: showDefaultPicture, storeLocation: storeLocation, defaultPictureType: defaultPictureType);
        }

        #endregion BitMapLoad

        //return URL of the existing file
        if (isLocalThumbStorage && _fileProvider.FileExists(thumbLocalPath))
        {
            // After saving to local storage, the URL is built from the local folder layout.
            return (GetThumbUrl(thumbFileName, storeLocation), picture);
        }

        // For remote storage, the thumb service's URL is preferred; if it is empty, the locally
        // built URL is returned as the last resort.
        var thumbUrl = await _thumbService.GetThumbUrlAsync(thumbFileName, storeLocation);
        if (!string.IsNullOrEmpty(thumbUrl))
        {
            return (thumbUrl, picture);
        }

        return (GetThumbUrl(thumbFileName, storeLocation), picture);
    }
}
