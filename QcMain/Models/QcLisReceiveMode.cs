/*
 * Two receive modes: DirectDevice 0 and LabJournal 1.
 */
namespace QcMain.Models
{
    public enum QcLisReceiveMode
    {
        DirectDevice = 0,
        LabJournal = 1
    }
}
