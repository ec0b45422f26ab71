using System;
using System.Collections.Generic;

namespace Jalrinix.SparePart.InStoreAndOutStores;

/// <summary>Pieces (by asset code) taken out of the store position <see cref="PositionId"/>, so its capacity is freed.</summary>
[Serializable]
public class OutStoreEto
{
    public Guid? TenantId { get; set; }
    public List<string> AssetCodes { get; set; } = new();
    public Guid PositionId { get; set; }
}
