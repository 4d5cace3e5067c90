/*
 * Clears one cached entry whenever a product picture is inserted, updated or deleted. Each of the
 * three public handlers passes the event's entity to one private method. That method builds a
 * cache key from the picture's id and removes the matching entry, so the stale value is not
 * served.
 */
using MelveVo.Plugin.Misc.WaterMark.Other;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Events;
using Nop.Services.Events;

namespace MelveVo.Plugin.Misc.WaterMark.Infrastructure;

/// <summary>
/// Represents productPicture event consumer
/// </summary>
public class ProductPictureEventConsumer : IConsumer<EntityInsertedEvent<ProductPicture>>,
    IConsumer<EntityUpdatedEvent<ProductPicture>>,
    IConsumer<EntityDeletedEvent<ProductPicture>>
{
    #region Fields

    /// <summary>
    /// Cache shared through dependency injection; this class only removes entries from it.
    /// </summary>
    private readonly IStaticCacheManager _cacheManager;

   #endregion

    #region Ctor

    public ProductPictureEventConsumer(IStaticCacheManager cacheManager)
    {
        _cacheManager = cacheManager;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Handle productPicture created event
    /// </summary>
    /// <param name="eventMessage">Event message</param>
    public async Task HandleEventAsync(EntityInsertedEvent<ProductPicture> eventMessage)
    {
        await HandleEventAsync(eventMessage.Entity);
    }

    /// <summary>
    /// Handle productPicture updated event
    /// </summary>
    /// <param name="eventMessage">Event message</param>
    public async Task HandleEventAsync(EntityUpdatedEvent<ProductPicture> eventMessage)
    {
        await HandleEventAsync(eventMessage.Entity);
    }

    /// <summary>
    /// Handle productPicture deleted event
    /// </summary>
    /// <param name="eventMessage">Event message</param>
    public async Task HandleEventAsync(EntityDeletedEvent<ProductPicture> eventMessage)
    {
        await HandleEventAsync(eventMessage.Entity);
    }

    /// <summary>
    /// Shared by all three handlers; a null entity is skipped and the cache is left untouched.
    /// </summary>
    private async Task HandleEventAsync(ProductPicture productPicture)
    {
        if (productPicture is null)
        return;

        // The key template is filled with PictureId, not the product-picture record's own id; for
        // example, picture id 42 yields the template with 42 in its placeholder.
        var cacheKey = new CacheKey(string.Format(WaterMarkModelCacheEventConsumer.PRODUCTPICTURE_MODEL_KEY, productPicture.PictureId));
        await _cacheManager.RemoveAsync(cacheKey);
    }

    #endregion
}
