// Stand-in for the vendor's decryption of its ".lx" resources: the project writes no working decoder,
// so this decodes nothing and writes no destination file; an ".lx" package then ends in FAILED.
namespace EnciphermentUtils
{
    public class EnciphermentUtils
    {
        public static void DecryptData(string src, string dst)
        {
            Logger.Logger.GetLogger(typeof(EnciphermentUtils)).Info("stand-in: " + src + " is not decrypted, " + dst + " is not written");
        }
    }
}
