namespace SparePart.Core;

/// <summary>The inbound kinds of store form, as the numbers of <see cref="StoreFormOperateTypeEnum"/>.</summary>
public enum FormTypeEnum
{
    InStore = StoreFormOperateTypeEnum.In,
    OpeningBalance = StoreFormOperateTypeEnum.OpeningBalance,
    ProductBinding = StoreFormOperateTypeEnum.ProductBinding,
}
