// Stand-in for the nopCommerce host (Nop.Core): the types the plug-in calls, doing plain work in memory and on the local disk.
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Builder;
using Nop.Core.Domain.Stores;
using Nop.Services.Stores;

namespace Nop.Core
{
    public abstract class BaseEntity
    {
        public int Id { get; set; }
    }

    public static class MimeTypes
    {
        public const string TextPlain = "text/plain";
    }

    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();
        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    public class StoreContext : IStoreContext
    {
        private readonly IStoreService _storeService;

        public StoreContext(IStoreService storeService)
        {
            _storeService = storeService;
        }

        /// <summary>The store whose settings the admin edits; 0 for all stores</summary>
        public int ActiveStoreScopeConfiguration { get; set; }

        /// <summary>
        /// Always the first store, unlike nopCommerce, which picks the store whose host matches the
        /// current request.
        /// </summary>
        public async Task<Store> GetCurrentStoreAsync() => (await _storeService.GetAllStoresAsync())[0];

        /// <summary>
        /// Returns the value set at startup, unlike nopCommerce, which reads the current admin's
        /// saved store choice.
        /// </summary>
        public Task<int> GetActiveStoreScopeConfigurationAsync() => Task.FromResult(ActiveStoreScopeConfiguration);
    }

    public interface IWebHelper
    {
        string GetStoreLocation();
        string GetThisPageUrl(bool includeQueryString);
    }

    public class WebHelper : IWebHelper
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public WebHelper(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        public string GetStoreLocation()
        {
            var request = _httpContextAccessor.HttpContext?.Request;
            return request == null ? "/" : $"{request.Scheme}://{request.Host}{request.PathBase}/";
        }

        public string GetThisPageUrl(bool includeQueryString)
        {
            var request = _httpContextAccessor.HttpContext?.Request;
            if (request == null)
                return string.Empty;

            return $"{request.Scheme}://{request.Host}{request.PathBase}{request.Path}{(includeQueryString ? request.QueryString.Value : "")}";
        }
    }
}

namespace Nop.Core.Caching
{
    public class CacheKey
    {
        public CacheKey(string key)
        {
            Key = key;
        }

        public string Key { get; }
    }

    public interface IStaticCacheManager
    {
        Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire);
        Task RemoveAsync(CacheKey key);
        Task ClearAsync();
    }

    public class MemoryCacheManager : IStaticCacheManager
    {
        private readonly ConcurrentDictionary<string, object> _items = new();

        /// <summary>
        /// Entries never expire here, unlike nopCommerce, where a cache key carries a cache time
        /// after which its entry is dropped.
        /// </summary>
        public async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire)
        {
            if (_items.TryGetValue(key.Key, out var value))
                return (T)value;

            var result = await acquire();
            _items[key.Key] = result;
            return result;
        }

        public Task RemoveAsync(CacheKey key)
        {
            _items.TryRemove(key.Key, out _);
            return Task.CompletedTask;
        }

        public Task ClearAsync()
        {
            _items.Clear();
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Core.Configuration
{
    public interface ISettings
    {
    }
}

namespace Nop.Core.Domain.Catalog
{
    public class ProductPicture : BaseEntity
    {
        public int ProductId { get; set; }
        public int PictureId { get; set; }
    }

    public class ProductManufacturer : BaseEntity
    {
        public int ProductId { get; set; }
        public int ManufacturerId { get; set; }
    }

    public class ProductCategory : BaseEntity
    {
        public int ProductId { get; set; }
        public int CategoryId { get; set; }
    }
}

namespace Nop.Core.Domain.Media
{
    public class Picture : BaseEntity
    {
        public string MimeType { get; set; }
        public string SeoFilename { get; set; }
        public string AltAttribute { get; set; }
        public string TitleAttribute { get; set; }
        public bool IsNew { get; set; }
    }

    public class PictureBinary : BaseEntity
    {
        public int PictureId { get; set; }
        public byte[] BinaryData { get; set; }
    }

    public enum PictureType
    {
        Entity = 1
    }

    public class MediaSettings : Nop.Core.Configuration.ISettings
    {
        public bool MultipleThumbDirectories { get; set; }
        public bool UseAbsoluteImagePath { get; set; } = true;
        public int DefaultImageQuality { get; set; } = 80;
    }
}

namespace Nop.Core.Domain.Stores
{
    public class Store : BaseEntity
    {
        public string Url { get; set; }
    }
}

namespace Nop.Core.Events
{
    public class EntityInsertedEvent<T>(T entity) where T : BaseEntity
    {
        public T Entity { get; } = entity;
    }

    public class EntityUpdatedEvent<T>(T entity) where T : BaseEntity
    {
        public T Entity { get; } = entity;
    }

    public class EntityDeletedEvent<T>(T entity) where T : BaseEntity
    {
        public T Entity { get; } = entity;
    }
}

namespace Nop.Core.Infrastructure
{
    public class NopEngine
    {
        private readonly IServiceProvider _serviceProvider;

        public NopEngine(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        /// <summary>Resolves from the current request's services when there is a request, else from the root</summary>
        public T Resolve<T>() where T : class
        {
            var requestServices = _serviceProvider.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices;
            return (requestServices ?? _serviceProvider).GetRequiredService<T>();
        }
    }

    public static class EngineContext
    {
        public static NopEngine Current { get; set; }
    }

    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }

    public interface INopFileProvider
    {
        string WebRootPath { get; }
        string MapPath(string path);
        string Combine(params string[] paths);
        string[] GetDirectories(string path, string searchPattern = "", bool topDirectoryOnly = true);
        bool DirectoryExists(string path);
        void CreateDirectory(string path);
        string GetFileNameWithoutExtension(string filePath);
        IEnumerable<string> EnumerateFiles(string directoryPath, string searchPattern, bool topDirectoryOnly = true);
        void DeleteFile(string filePath);
        void DeleteDirectory(string path);
        void DirectoryMove(string sourceDirName, string destDirName);
        bool FileExists(string filePath);
    }

    public class NopFileProvider : INopFileProvider
    {
        private readonly string _contentRootPath;

        public NopFileProvider(string contentRootPath, string webRootPath)
        {
            _contentRootPath = contentRootPath;
            WebRootPath = webRootPath;
        }

        public string WebRootPath { get; }

        /// <summary>Maps a virtual path (~/App_Data/) to the path under the content root</summary>
        public string MapPath(string path) => Path.Combine(_contentRootPath, path.TrimStart('~', '/'));

        public string Combine(params string[] paths) => Path.Combine(paths);

        public string[] GetDirectories(string path, string searchPattern = "", bool topDirectoryOnly = true) =>
            Directory.Exists(path)
                ? Directory.GetDirectories(path, string.IsNullOrEmpty(searchPattern) ? "*" : searchPattern,
                    topDirectoryOnly ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories)
                : [];

        public bool DirectoryExists(string path) => Directory.Exists(path);

        public void CreateDirectory(string path) => Directory.CreateDirectory(path);

        public string GetFileNameWithoutExtension(string filePath) => Path.GetFileNameWithoutExtension(filePath);

        public IEnumerable<string> EnumerateFiles(string directoryPath, string searchPattern, bool topDirectoryOnly = true) =>
            Directory.EnumerateFiles(directoryPath, searchPattern, topDirectoryOnly ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories);

        public void DeleteFile(string filePath) => File.Delete(filePath);

        public void DeleteDirectory(string path) => Directory.Delete(path, true);

        public void DirectoryMove(string sourceDirName, string destDirName) => Directory.Move(sourceDirName, destDirName);

        public bool FileExists(string filePath) => File.Exists(filePath);
    }
}
