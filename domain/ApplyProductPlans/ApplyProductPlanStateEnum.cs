namespace Jalrinix.SparePart.ApplyProductPlans;

/// <summary>The state of a demand plan.</summary>
public enum ApplyProductPlanStateEnum
{
    /// <summary>Being written; may be edited and deleted.</summary>
    Draft = 0,
    /// <summary>Submitted, waiting for approval.</summary>
    Audit = 1,
    /// <summary>Approved.</summary>
    Pass = 2,
    /// <summary>Refused.</summary>
    Reject = 3,
    /// <summary>Withdrawn while waiting.</summary>
    Cancelled = 4,
}
