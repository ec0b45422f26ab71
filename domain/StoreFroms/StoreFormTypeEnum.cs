using SparePart.Core;

namespace Jalrinix.SparePart.StoreFroms;

/// <summary>
/// Names of store-form kinds by what a form is for, as values of <see cref="StoreFormOperateTypeEnum"/> (the type of
/// <see cref="StoreFormEntity.FormType"/>), so that they compare with it.
/// </summary>
public static class StoreFormTypeEnum
{
    /// <summary>Spare parts issued.</summary>
    public const StoreFormOperateTypeEnum 备件出库 = StoreFormOperateTypeEnum.Out;
    /// <summary>Parts issued to production.</summary>
    public const StoreFormOperateTypeEnum 生产领用 = StoreFormOperateTypeEnum.ProductSend;
    /// <summary>Other goods taken out.</summary>
    public const StoreFormOperateTypeEnum 其他出库 = StoreFormOperateTypeEnum.OtherOut;
}
