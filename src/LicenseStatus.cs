/*
 * Licence states the add-on can report, from unregistered or registered to failed checks and
 * expiry; each value is numbered explicitly and 2 is unused.
 */
namespace MelveVo.Plugin.Misc.WaterMark
{
    public enum LicenseStatus
    {
        Unregistered = 0,
        Registered = 1,
        Expired = 3,
        BadProof = 4,
        BadSerialNumber = 5,
        Development = 6,
        ContactToSupport = 7,
        TrialExpired = 8
    }
}
