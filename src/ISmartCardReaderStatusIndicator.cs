/*
 * Contract for showing whether the smart card reader is online.
 */
namespace StatusDisplay
{
    internal interface ISmartCardReaderStatusIndicator
    {
        void IndicateSmartCardReaderStatus(bool isOnline);
    }
}
