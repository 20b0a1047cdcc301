/*
 * One SRV lookup result for SIP: its target host and port, priority, weight and time to live in
 * seconds.
 */
namespace SeldaLix.Softswitch
{
    public class SipSrvRecord
    {
        public short Priority;
        public short Weight;
        public int TTL;

        public string Host;
        public int Port;

        public override string ToString() => $"{Host}:{Port} priority={Priority} weight={Weight} TTL={TTL}";
    }
}
