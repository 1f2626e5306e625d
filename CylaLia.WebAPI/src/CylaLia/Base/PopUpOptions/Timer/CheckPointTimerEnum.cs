namespace CylaLia.Base.PopUpOptions.Timer
{
    /// The moment of a ProcessForce pick at which the pop-up timer SQL runs or a time stamp is taken.
    public enum CheckPointTimerEnum
    {
        NONE,
        ITEM_LOAD,
        SERIAL_BATCH_LOAD,
        Start,
        CheckPoint,
        CheckPointPickedTime,
        AfterPrepareDataToUse,
        POST,
        SaveDocument,
        TotalProcessTime
    }
}
