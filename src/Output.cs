/*
 * Pairs an integer error code with a string payload; both properties are settable and virtual.
 */
#nullable enable
namespace SignerPlugin
{
    public class Output
    {
        public Output(int errNo, string data)
        {
            ErrNo = errNo;
            Data = data;
        }
        public virtual int ErrNo { get; set; }
        public virtual string Data { get; set; }
    }
}
