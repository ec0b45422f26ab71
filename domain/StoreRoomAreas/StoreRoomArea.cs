using System;
using System.Collections.Generic;
using System.Linq;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.StoreRoomAreas;

/// <summary>
/// A shelf (area) of a store room. Areas form a tree per room through <see cref="LevelCode"/>: a parent's code
/// plus three digits per level ("001", "001002", ...).
/// </summary>
public class StoreRoomArea : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    public Guid RoomId { get; set; }
    public string AreaName { get; set; }
    /// <summary>The code people use for the shelf, unique within its room.</summary>
    public string AreaCode { get; set; }
    public string LevelCode { get; set; }
    /// <summary>The product categories (by code) kept on this shelf.</summary>
    public List<StoreRoomAreaProductCategory> ProductCategories { get; set; } = new();

    protected StoreRoomArea() { }

    public StoreRoomArea(Guid id) : base(id) { }

    public void SetLevelCode(string levelCode)
    {
        LevelCode = levelCode;
    }

    /// <summary>
    /// The names of the areas from the top of the room's tree down to this one, joined by '/': "A/03" for shelf "03"
    /// under area "A". The areas above are looked up in <paramref name="roomAreas"/> (the room's areas) by level code.
    /// </summary>
    public string GetFullName(IEnumerable<StoreRoomArea> roomAreas)
    {
        var areas = roomAreas.Where(x => x.RoomId == RoomId).ToList();
        var names = new List<string>();
        for (var code = LevelCode ?? ""; code.Length >= 3; code = code[..^3])
        {
            var area = code == LevelCode ? this : areas.FirstOrDefault(x => x.LevelCode == code);
            if (area != null) names.Insert(0, area.AreaName);
        }
        return names.Count == 0 ? AreaName : string.Join("/", names);
    }

    /// <summary>Links a category to the shelf unless it is linked already.</summary>
    public void AddProductCategory(string categoryCode)
    {
        if (ProductCategories.Any(x => x.CategoryCode == categoryCode)) return;
        ProductCategories.Add(new StoreRoomAreaProductCategory(Id, categoryCode));
    }
}
