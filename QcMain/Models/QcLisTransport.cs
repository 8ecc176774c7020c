/*
 * Three link options: ASTM over serial, ASTM over TCP, and HL7 over TCP.
 */
namespace QcMain.Models
{
    public enum QcLisTransport
    {
        SerialAstm = 0,
        TcpAstm = 1,
        TcpHl7 = 2
    }
}
