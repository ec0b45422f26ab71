using System;
using System.Collections.Generic;

namespace Jalrinix.SparePart.InStoreAndOutStores;

/// <summary>Published on the distributed event bus for each outbound line: the pieces (asset codes) that left a room's position.</summary>
[Serializable]
public class OutStoreEto
{
    public Guid? TenantId { get; set; }
    public List<string> AssetCodes { get; set; }
    public Guid PositionId { get; set; }
}
