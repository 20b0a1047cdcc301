/*
 * Declares a class whose only member is an empty constructor.
 */
namespace SeldaLix.CCP
{
    class CcpPacketProcedures
    {
        public CcpPacketProcedures()
        {
        }
    }
}
