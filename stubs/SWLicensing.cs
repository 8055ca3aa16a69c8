// Stand-in for the licence-server client library (SWLicensing). There is no licence server here: every call refuses.
namespace SWLicensing
{
    public class SWLicensing
    {
        public SWLicensing(string baseDirectory) { }

        public bool Initialize(int licenseType, out int warnType) { warnType = 0; return false; }

        public int GetVersion() { return 0; }

        public bool CheckOut(int productId, int version, out int outMask, out string outPath, out int warnType, bool flag)
        {
            outMask = 0; outPath = string.Empty; warnType = 0; return false;
        }

        public bool CheckIn(int productId, out int warnType) { warnType = 0; return false; }
    }
}
