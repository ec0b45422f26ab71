using System;
using System.Collections.Generic;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePart.Store;

/// <summary>A shelf (area) of a store room, in the room's tree of areas.</summary>
public class StoreAreaDto : EntityDto<Guid>
{
    public Guid RoomId { get; set; }
    public string AreaName { get; set; }
    public string AreaCode { get; set; }
    /// <summary>The place in the tree: the parent's level code plus three digits.</summary>
    public string LevelCode { get; set; }
    /// <summary>The parent's level code, "" at the top.</summary>
    public string ParentLevelCode { get; set; }
    /// <summary>The codes of the product categories kept on the shelf.</summary>
    public List<string> ProductCategories { get; set; }
}

public class CreateStoreAreaDto
{
    public Guid RoomId { get; set; }
    /// <summary>The parent's level code; empty for a top-level area.</summary>
    public string ParentLevelCode { get; set; }
    public string AreaName { get; set; }
    public string AreaCode { get; set; }
}

public class UpdateStoreAreaDto
{
    public Guid Id { get; set; }
    public string AreaName { get; set; }
    public string AreaCode { get; set; }
}

public class QueryStoreAreaDto
{
    /// <summary>The room; null for all rooms.</summary>
    public Guid? RoomId { get; set; }
    /// <summary>When set, only the areas below this level code.</summary>
    public string ParentLevelCode { get; set; }
}

/// <summary>Moves an area (with its subtree) under another area of the same room, or to the top.</summary>
public class MoveAreaDto
{
    public Guid AreaId { get; set; }
    /// <summary>The new parent; null for the top level.</summary>
    public Guid? ToAreaId { get; set; }
}

/// <summary>Renumbers all the children of one parent in the order given.</summary>
public class ReOrderAreaDto
{
    public Guid RoomId { get; set; }
    public List<Guid> AreaIds { get; set; } = new();
}
