// Stand-in for the nopCommerce host (Nop.Services): settings, locale resources, events, logging and plug-in base, in memory.
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Stores;

namespace Nop.Services.Catalog
{
    public interface IProductAttributeParser
    {
    }

    public class ProductAttributeParser : IProductAttributeParser
    {
    }

    public interface IProductAttributeService
    {
    }

    public class ProductAttributeService : IProductAttributeService
    {
    }
}

namespace Nop.Services.Seo
{
    public interface IUrlRecordService
    {
    }

    public class UrlRecordService : IUrlRecordService
    {
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<IList<Store>> GetAllStoresAsync();
    }

    public class StoreService : IStoreService
    {
        private readonly IList<Store> _stores;

        public StoreService(IList<Store> stores)
        {
            _stores = stores;
        }

        public Task<IList<Store>> GetAllStoresAsync() => Task.FromResult(_stores);
    }
}

namespace Nop.Services.Configuration
{
    public static class NopSettingsDefaults
    {
        public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary.");
    }

    public interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task<ISettings> LoadSettingAsync(Type type, int storeId = 0);
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        Task DeleteSettingAsync<T>() where T : ISettings, new();
        Task ClearCacheAsync();
    }

    /// <summary>Settings per store in memory; a store's load falls back to the all-stores (0) value</summary>
    public class SettingService : ISettingService
    {
        private readonly ConcurrentDictionary<(string Key, int StoreId), string> _settings = new();

        private static string GetKey(Type type, string name) => $"{type.Name}.{name}".ToLowerInvariant();

        private static string GetKey<T, TPropType>(Expression<Func<T, TPropType>> keySelector) =>
            GetKey(typeof(T), ((MemberExpression)keySelector.Body).Member.Name);

        private void SetSetting(string key, object value, int storeId) =>
            _settings[(key, storeId)] = value == null ? string.Empty : TypeDescriptor.GetConverter(value).ConvertToInvariantString(value);

        public async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new() => (T)await LoadSettingAsync(typeof(T), storeId);

        public Task<ISettings> LoadSettingAsync(Type type, int storeId = 0)
        {
            var settings = (ISettings)Activator.CreateInstance(type);
            foreach (var property in type.GetProperties())
            {
                var key = GetKey(type, property.Name);
                if (_settings.TryGetValue((key, storeId), out var value) || _settings.TryGetValue((key, 0), out value))
                    property.SetValue(settings, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(value));
            }

            return Task.FromResult(settings);
        }

        public Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in typeof(T).GetProperties())
                SetSetting(GetKey(typeof(T), property.Name), property.GetValue(settings), storeId);

            return Task.CompletedTask;
        }

        public Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            SetSetting(GetKey(keySelector), keySelector.Compile()(settings), storeId);
            return Task.CompletedTask;
        }

        public async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            if (overrideForStore || storeId == 0)
                await SaveSettingAsync(settings, keySelector, storeId, clearCache);
            else
                _settings.TryRemove((GetKey(keySelector), storeId), out _);
        }

        public Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new() =>
            Task.FromResult(_settings.ContainsKey((GetKey(keySelector), storeId)));

        public Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            var prefix = GetKey(typeof(T), string.Empty);
            foreach (var key in _settings.Keys.Where(k => k.Key.StartsWith(prefix)))
                _settings.TryRemove(key, out _);

            return Task.CompletedTask;
        }

        public Task ClearCacheAsync() => Task.CompletedTask;
    }
}

namespace Nop.Services.Events
{
    public interface IConsumer<T>
    {
        Task HandleEventAsync(T eventMessage);
    }

    public interface IEventPublisher
    {
        Task PublishAsync<TEvent>(TEvent @event);
    }

    /// <summary>Hands an event to its registered consumers, from the current request's services or a new scope</summary>
    public class EventPublisher : IEventPublisher
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IServiceScopeFactory _serviceScopeFactory;

        public EventPublisher(IHttpContextAccessor httpContextAccessor, IServiceScopeFactory serviceScopeFactory)
        {
            _httpContextAccessor = httpContextAccessor;
            _serviceScopeFactory = serviceScopeFactory;
        }

        public async Task PublishAsync<TEvent>(TEvent @event)
        {
            var requestServices = _httpContextAccessor.HttpContext?.RequestServices;
            using var scope = requestServices == null ? _serviceScopeFactory.CreateScope() : null;

            // A consumer that throws ends the loop, and the exception reaches the caller.
            // nopCommerce's publisher catches and logs each consumer's exception and goes on with
            // the rest.
            foreach (var consumer in (requestServices ?? scope.ServiceProvider).GetServices<IConsumer<TEvent>>())
                await consumer.HandleEventAsync(@event);
        }
    }
}

namespace Nop.Services.Localization
{
    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
        Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue) where TEnum : struct;
        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources);
        Task DeleteLocaleResourcesAsync(IList<string> resourceNames);
    }

    /// <summary>Locale resources in memory; a missing one reads as its key</summary>
    public class LocalizationService : ILocalizationService
    {
        private readonly ConcurrentDictionary<string, string> _resources = new(StringComparer.OrdinalIgnoreCase);

        public Task<string> GetResourceAsync(string resourceKey) =>
            Task.FromResult(_resources.TryGetValue(resourceKey, out var value) ? value : resourceKey);

        /// <summary>
        /// Returns the resource or, if there is none, the whole key string. nopCommerce falls back
        /// to the enum value's name split into words instead.
        /// </summary>
        public Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue) where TEnum : struct =>
            GetResourceAsync($"Enums.{typeof(TEnum)}.{enumValue}");

        public Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources)
        {
            foreach (var resource in resources)
                _resources[resource.Key] = resource.Value;

            return Task.CompletedTask;
        }

        public Task DeleteLocaleResourcesAsync(IList<string> resourceNames)
        {
            foreach (var name in resourceNames)
                _resources.TryRemove(name, out _);

            return Task.CompletedTask;
        }
    }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task ErrorAsync(string message, Exception exception = null, object customer = null);
    }

    /// <summary>Writes the store's log to the host's log</summary>
    public class Logger(ILogger<Logger> logger) : ILogger
    {
        /// <summary>
        /// Only the message and exception reach the host log, and the customer argument is ignored.
        /// nopCommerce stores the entry in its log table.
        /// </summary>
        public Task ErrorAsync(string message, Exception exception = null, object customer = null)
        {
            logger.LogError(exception, "{Message}", message);
            return Task.CompletedTask;
        }
    }

    public interface ICustomerActivityService
    {
        Task InsertActivityAsync(string systemKeyword, string comment, BaseEntity entity = null);
    }

    public class CustomerActivityService(ILogger<CustomerActivityService> logger) : ICustomerActivityService
    {
        public Task InsertActivityAsync(string systemKeyword, string comment, BaseEntity entity = null)
        {
            // Every call is logged. nopCommerce stores the activity in its activity log, and only
            // when that activity type is enabled.
            logger.LogInformation("Activity {Keyword}: {Comment}", systemKeyword, comment);
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Services.Messages
{
    public interface INotificationService
    {
        void ErrorNotification(string message, bool encode = true);
        void SuccessNotification(string message, bool encode = true);
    }

    /// <summary>Writes the admin's notifications to the host's log</summary>
    public class NotificationService(ILogger<NotificationService> logger) : INotificationService
    {
        /// <summary>
        /// Notifications only go to the log, and encode is ignored. nopCommerce keeps them to be
        /// shown on the next admin page.
        /// </summary>
        public void ErrorNotification(string message, bool encode = true) => logger.LogError("Error notification: {Message}", message);

        public void SuccessNotification(string message, bool encode = true) => logger.LogInformation("Success notification: {Message}", message);
    }
}

namespace Nop.Services.Plugins
{
    public interface IMiscPlugin
    {
    }

    public abstract class BasePlugin
    {
        public virtual string GetConfigurationPageUrl() => null;

        public virtual Task InstallAsync() => Task.CompletedTask;

        public virtual Task UninstallAsync() => Task.CompletedTask;
    }
}

namespace Nop.Services.Security
{
    public static class StandardPermission
    {
        public static class Configuration
        {
            public const string MANAGE_SETTINGS = "Configuration.ManageSettings";
            public const string MANAGE_PAYMENT_METHODS = "Configuration.ManagePaymentMethods";
        }
    }
}
