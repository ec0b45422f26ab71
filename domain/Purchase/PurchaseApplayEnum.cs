namespace Jalrinix.SparePart.Purchase;

/// <summary>The state of a purchase application.</summary>
public enum PurchaseApplayEnum
{
    编辑中 = 0,
    待审批 = 1,
    已审批 = 2,
    审批驳回 = 3,
    已作废 = 4,
}
