// Stand-in for the nopCommerce host (Nop.Services.Media): picture binaries in the picture-binary repository,
// plain thumbs on the local disk under images/thumbs.
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Media;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using Nop.Services.Seo;
using SkiaSharp;

namespace Nop.Services.Media
{
    /// <summary>
    /// Only one constant is defined here. A file path and a URL are both built from
    /// ImageThumbsPath, so the two stay in step.
    /// </summary>
    public static class NopMediaDefaults
    {
        public static string ImageThumbsPath => "thumbs";

        public const int MultipleThumbDirectoriesLength = 3;
    }

    public static class Extensions
    {
        public static string GetLocalImagesPath(this INopFileProvider fileProvider, MediaSettings mediaSettings) =>
            fileProvider.Combine(fileProvider.WebRootPath, "images");
    }

    public interface IDownloadService
    {
    }

    public class DownloadService : IDownloadService
    {
    }

    public interface IThumbService
    {
        Task<string> GetThumbLocalPathByFileNameAsync(string thumbFileName);
        Task<bool> GeneratedThumbExistsAsync(string thumbFilePath, string thumbFileName);
        Task<string> GetThumbUrlAsync(string thumbFileName, string storeLocation = null);
        Task SaveThumbAsync(string thumbFilePath, string thumbFileName, string mimeType, byte[] binary);
        Task DeletePictureThumbsAsync(Picture picture);
    }

    /// <summary>Plain thumbs in images/thumbs on the local disk</summary>
    public class ThumbService : IThumbService
    {
        private readonly INopFileProvider _fileProvider;
        private readonly MediaSettings _mediaSettings;
        private readonly IWebHelper _webHelper;

        public ThumbService(INopFileProvider fileProvider, MediaSettings mediaSettings, IWebHelper webHelper)
        {
            _fileProvider = fileProvider;
            _mediaSettings = mediaSettings;
            _webHelper = webHelper;
        }

        private string ThumbsPath => _fileProvider.Combine(_fileProvider.GetLocalImagesPath(_mediaSettings), NopMediaDefaults.ImageThumbsPath);

        /// <summary>
        /// The stub ignores MultipleThumbDirectories, so thumbs always sit directly in
        /// images/thumbs and the URL below has no subfolder. nopCommerce, with that setting on,
        /// puts each thumb in a subfolder named by the first three characters of its file name.
        /// </summary>
        public Task<string> GetThumbLocalPathByFileNameAsync(string thumbFileName) => Task.FromResult(_fileProvider.Combine(ThumbsPath, thumbFileName));

        public Task<bool> GeneratedThumbExistsAsync(string thumbFilePath, string thumbFileName) => Task.FromResult(_fileProvider.FileExists(thumbFilePath));

        public Task<string> GetThumbUrlAsync(string thumbFileName, string storeLocation = null) =>
            Task.FromResult($"{storeLocation ?? _webHelper.GetStoreLocation()}images/thumbs/{thumbFileName}");

        public async Task SaveThumbAsync(string thumbFilePath, string thumbFileName, string mimeType, byte[] binary)
        {
            _fileProvider.CreateDirectory(Path.GetDirectoryName(thumbFilePath));
            await File.WriteAllBytesAsync(thumbFilePath, binary);
        }

        public Task DeletePictureThumbsAsync(Picture picture)
        {
            if (_fileProvider.DirectoryExists(ThumbsPath))
                foreach (var file in _fileProvider.EnumerateFiles(ThumbsPath, $"{picture.Id:0000000}*.*"))
                    _fileProvider.DeleteFile(file);

            return Task.CompletedTask;
        }
    }

    public interface IPictureService
    {
        Task<Picture> GetPictureByIdAsync(int pictureId);
        Task<(string Url, Picture Picture)> GetPictureUrlAsync(Picture picture, int targetSize = 0, bool showDefaultPicture = true,
            string storeLocation = null, PictureType defaultPictureType = PictureType.Entity);
    }

    /// <summary>The host's own picture service: plain (not watermarked) thumbs</summary>
    public class PictureService : IPictureService
    {
        protected readonly IHttpContextAccessor _httpContextAccessor;
        protected readonly ILogger _logger;
        protected readonly INopFileProvider _fileProvider;
        protected readonly IRepository<Picture> _pictureRepository;
        protected readonly IRepository<PictureBinary> _pictureBinaryRepository;
        protected readonly IRepository<ProductPicture> _productPictureRepository;
        protected readonly IThumbService _thumbService;
        protected readonly IWebHelper _webHelper;
        protected readonly MediaSettings _mediaSettings;

        public PictureService(IDownloadService downloadService,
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
            MediaSettings mediaSettings)
        {
            _httpContextAccessor = httpContextAccessor;
            _logger = logger;
            _fileProvider = fileProvider;
            _pictureRepository = pictureRepository;
            _pictureBinaryRepository = pictureBinaryRepository;
            _productPictureRepository = productPictureRepository;
            _thumbService = thumbService;
            _webHelper = webHelper;
            _mediaSettings = mediaSettings;
        }

        public virtual Task<Picture> GetPictureByIdAsync(int pictureId) =>
            Task.FromResult(_pictureRepository.Table.FirstOrDefault(p => p.Id == pictureId));

        /// <summary>
        /// Always reads the binary from the database table. nopCommerce reads it from the file
        /// system when pictures are not stored in the database.
        /// </summary>
        public virtual Task<byte[]> LoadPictureBinaryAsync(Picture picture) =>
            Task.FromResult(_pictureBinaryRepository.Table.FirstOrDefault(b => b.PictureId == picture.Id)?.BinaryData);

        public virtual async Task<Picture> UpdatePictureAsync(int pictureId, byte[] pictureBinary, string mimeType, string seoFilename,
            string altAttribute = null, string titleAttribute = null, bool isNew = true, bool validateBinary = true)
        {
            var picture = await GetPictureByIdAsync(pictureId);
            if (picture == null)
                return null;

            picture.MimeType = mimeType;
            picture.SeoFilename = seoFilename;
            picture.AltAttribute = altAttribute;
            picture.TitleAttribute = titleAttribute;
            picture.IsNew = isNew;
            await _pictureRepository.UpdateAsync(picture);

            var binary = _pictureBinaryRepository.Table.FirstOrDefault(b => b.PictureId == pictureId);
            if (binary == null)
                await _pictureBinaryRepository.InsertAsync(new PictureBinary { PictureId = pictureId, BinaryData = pictureBinary });
            else
            {
                binary.BinaryData = pictureBinary;
                await _pictureBinaryRepository.UpdateAsync(binary);
            }

            return picture;
        }

        /// <summary>
        /// Ignores the target size and picture type and returns one fixed URL. nopCommerce instead
        /// serves a thumb of its default image resized to the target size.
        /// </summary>
        public virtual Task<string> GetDefaultPictureUrlAsync(int targetSize = 0, PictureType defaultPictureType = PictureType.Entity, string storeLocation = null) =>
            Task.FromResult($"{storeLocation ?? _webHelper.GetStoreLocation()}images/default-image.png");

        public virtual Task<string> GetFileExtensionFromMimeTypeAsync(string mimeType) =>
            Task.FromResult(mimeType?.Split('/').Last() switch { "pjpeg" => "jpg", var extension => extension });

        public virtual SKEncodedImageFormat GetImageFormatByMimeType(string mimeType) => mimeType switch
        {
            "image/png" => SKEncodedImageFormat.Png,
            "image/gif" => SKEncodedImageFormat.Gif,
            "image/webp" => SKEncodedImageFormat.Webp,
            _ => SKEncodedImageFormat.Jpeg
        };

        /// <summary>
        /// This stub never reads or clears IsNew. nopCommerce, before building the URL, deletes the
        /// thumbs of a picture marked IsNew and saves it with IsNew false.
        /// </summary>
        public virtual async Task<(string Url, Picture Picture)> GetPictureUrlAsync(Picture picture, int targetSize = 0, bool showDefaultPicture = true,
            string storeLocation = null, PictureType defaultPictureType = PictureType.Entity)
        {
            var binary = picture == null ? null : await LoadPictureBinaryAsync(picture);
            if ((binary?.Length ?? 0) == 0)
                return (showDefaultPicture ? await GetDefaultPictureUrlAsync(targetSize, defaultPictureType, storeLocation) : string.Empty, picture);

            var extension = await GetFileExtensionFromMimeTypeAsync(picture.MimeType);
            var thumbFileName = targetSize == 0
                ? $"{picture.Id:0000000}_{picture.SeoFilename}.{extension}"
                : $"{picture.Id:0000000}_{picture.SeoFilename}_{targetSize}.{extension}";
            var thumbFilePath = await _thumbService.GetThumbLocalPathByFileNameAsync(thumbFileName);

            if (!await _thumbService.GeneratedThumbExistsAsync(thumbFilePath, thumbFileName))
            {
                if (targetSize > 0)
                {
                    using var bitmap = SKBitmap.Decode(binary);
                    var scale = Math.Min(1f, (float)targetSize / Math.Max(bitmap.Width, bitmap.Height));
                    using var resized = bitmap.Resize(new SKImageInfo(Math.Max(1, (int)(bitmap.Width * scale)), Math.Max(1, (int)(bitmap.Height * scale))), SKSamplingOptions.Default);
                    using var encoded = resized.Encode(GetImageFormatByMimeType(picture.MimeType), _mediaSettings.DefaultImageQuality);
                    binary = encoded.ToArray();
                }

                await _thumbService.SaveThumbAsync(thumbFilePath, thumbFileName, picture.MimeType, binary);
            }

            return (await _thumbService.GetThumbUrlAsync(thumbFileName, storeLocation), picture);
        }
    }
}
