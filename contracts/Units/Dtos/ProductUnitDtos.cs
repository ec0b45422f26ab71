using System;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePart.Units.Dtos;

/// <summary>Creates a unit of measure, or renames the one named by <see cref="Id"/>.</summary>
public class CreateProductUnitDto
{
    public Guid? Id { get; set; }
    public string UnitName { get; set; }
}

public class ProductUnitDto : EntityDto<Guid>
{
    public string UnitName { get; set; }
}

public class QueryProductUnitDto
{
    /// <summary>Part of the name; blank for all.</summary>
    public string Keyword { get; set; }
}
