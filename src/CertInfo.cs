/*
 * Holds a certificate's serial and display name; ToString joins them with ==>.
 */
#nullable enable
namespace SignerPlugin
{
    public class CertInfo
    {
        public virtual string Serial { get; set; }
        public virtual string Name { get; set; }
        public override string ToString()
        {
            return string.Format("{0}==>{1}", Serial, Name);
        }
    }
}
