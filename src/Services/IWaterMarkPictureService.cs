/*
 * Contract for asynchronously deleting every cached picture thumbnail; the call yields a list of
 * strings.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.WaterMark.Services
{
    public interface IWaterMarkPictureService
    {
        Task<IList<string>> DeleteAllPictureThumbsAsync();
    }
}
