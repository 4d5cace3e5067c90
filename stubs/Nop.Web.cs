// Stand-in for the nopCommerce host (Nop.Web.Framework and the admin area): the MVC pieces the plug-in calls.
using System.ComponentModel;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Routing;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace Nop.Web.Framework.Controllers
{
    /// <summary>Selects the action only when the posted form holds one of the names</summary>
    public class FormValueRequiredAttribute : ActionMethodSelectorAttribute
    {
        private readonly string[] _submitButtonNames;

        public FormValueRequiredAttribute(params string[] submitButtonNames)
        {
            _submitButtonNames = submitButtonNames;
        }

        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            return request.HasFormContentType && _submitButtonNames.Any(request.Form.ContainsKey);
        }
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>The stand-in has no customers or roles: every request is let through</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class CheckPermissionAttribute : Attribute
    {
        public CheckPermissionAttribute(string permissionSystemName)
        {
        }
    }
}

namespace Nop.Web.Framework.Models
{
    public record BaseNopModel;

    public interface ISettingsModel
    {
        int ActiveStoreScopeConfiguration { get; set; }
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>Label text from the locale resources</summary>
    public sealed class NopResourceDisplayNameAttribute : DisplayNameAttribute
    {
        private readonly string _resourceKey;

        public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey)
        {
            _resourceKey = resourceKey;
        }

        public override string DisplayName =>
            EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync(_resourceKey).GetAwaiter().GetResult();
    }
}

namespace Nop.Web.Areas.Admin.Controllers
{
    /// <summary>
    /// Only the Admin area is set here. nopCommerce's base admin controller also carries filters
    /// such as admin authorization and antiforgery validation, so these actions need no login or
    /// token in this stub.
    /// </summary>
    [Area("Admin")]
    public abstract class BaseAdminController : Controller
    {
    }
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    public enum SystemWarningLevel
    {
        CopyrightRemovalKey
    }

    public class SystemWarningModel
    {
        public SystemWarningLevel Level { get; set; }
        public string Text { get; set; }
        public bool DontEncode { get; set; }
    }

    public class SystemWarningCreatedEvent
    {
        public IList<SystemWarningModel> SystemWarnings { get; } = new List<SystemWarningModel>();
    }
}
