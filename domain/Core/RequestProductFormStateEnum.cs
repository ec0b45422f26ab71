namespace SparePart.Core;

/// <summary>
/// The state of a request form (requisition, borrowing, store move). The services of the forms name the same states
/// in their own words, so several names share one value.
/// </summary>
public enum RequestProductFormStateEnum
{
    /// <summary>Waiting for the workflow's approval.</summary>
    待审批 = 0,
    Auditing = 待审批,
    WaitAudit = 待审批,
    Pending = 待审批,

    /// <summary>Approved (or needing no approval): the parts are taken.</summary>
    已领用 = 1,

    /// <summary>Refused by the approval.</summary>
    已驳回 = 2,
    Disapproved = 已驳回,
    AuditRefuse = 已驳回,
    Cancel = 已驳回,

    /// <summary>Withdrawn by the requester while waiting.</summary>
    已撤销 = 3,

    /// <summary>Approved borrowing, in progress.</summary>
    Audited = 4,

    /// <summary>Waiting for the warehouse to take the parts out.</summary>
    WaitOutConfirm = 5,
    Pending_Warehouse = WaitOutConfirm,
}
