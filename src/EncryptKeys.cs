/*
 * Groups two key strings passed to encryption and a prefix prepended to its output.
 */
namespace WCFClientSecure
{
    public class EncryptKeys
    {
        public string PublicKey;
        public string PairKey;
        public string Complement;
    }
}
