/*
 * Listens for the admin system-warning event and, when the plugin's licence message lookup returns
 * text, appends one warning carrying that text, prefixed with the plugin's system name, to the
 * event's list.
 */
#nullable enable

using System.Threading.Tasks;
using MelveVo.Plugin.Misc.WaterMark;
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Misc.WaterMark;

/// <summary>
/// Represents system warning new model created event consumer
/// </summary>
public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
{
    #region Fields

    private readonly TestDataPlugin _testDataPlugin;

    #endregion

    #region Ctor

    public SystemWarningCreatedEventConsumer(TestDataPlugin testDataPlugin)
    {
        _testDataPlugin = testDataPlugin;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Handle system warning model created event
    /// </summary>
    public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
    {
        // The message is fetched again every time the event is raised.
        var message = await _testDataPlugin.GetMessageAboutLicenceAsync();

        // A null or empty message means there is nothing to report, so no warning is added.
        if (string.IsNullOrEmpty(message))
            return;

        // Because DontEncode is true, the text is shown without HTML encoding, so any markup in
        // the message renders as markup.
        eventMessage.SystemWarnings.Add(new SystemWarningModel
        {
            Level = SystemWarningLevel.CopyrightRemovalKey,
            Text = $"{PluginLog.SystemName} - {message}",
            DontEncode = true
        });
    }

    #endregion
}
