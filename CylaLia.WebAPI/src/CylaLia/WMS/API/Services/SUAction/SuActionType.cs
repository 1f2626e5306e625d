namespace CylaLia.WMS.API.Services.SUAction
{
    /// What a storage-unit action did (stored as its name in U_ActionType).
    public enum SuActionType
    {
        Nothing, Create, Place, Group, Add, AddSu, AddSU, TransferSu, UpdateSU, Rename, NewSU, Issue, CreateNewSU, InsertToNewSU,
        PickFromExistingSU, TakeOutFromExistingSU, TakeOutFromExSU, MoveItemFromStorageUnit, MoveItemToStorageUnit, IOMoveSU, IODismantSU, PutAway
    }
}
