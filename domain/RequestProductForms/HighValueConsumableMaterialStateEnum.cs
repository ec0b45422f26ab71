namespace Jalrinix.SparePart.RequestProductForms;

/// <summary>The course of a requisition line: the states in which its quantity still holds stock in the room.</summary>
public enum HighValueConsumableMaterialStateEnum
{
    /// <summary>Requested, not yet approved.</summary>
    InitialState = 0,
    /// <summary>Approved.</summary>
    ProductPast = 1,
    /// <summary>Sent to the store for issue.</summary>
    SendStorage = 2,
    /// <summary>Issued.</summary>
    Finished = 3
}
