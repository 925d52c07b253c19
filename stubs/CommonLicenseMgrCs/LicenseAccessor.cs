// Stand-in for the suite's licence manager, which is not part of this project. It always
// refuses: no support expiry date is ever given.
namespace CommonLicenseMgrCs
{
    public class LicenseAccessor
    {
        public string SupportExpiry()
        {
            return "";
        }
    }
}
