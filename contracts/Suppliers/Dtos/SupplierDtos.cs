using System;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePart.Suppliers.Dtos;

/// <summary>Creates a supplier, or updates the one named by <see cref="Id"/>.</summary>
public class CreateSupplierDto
{
    public Guid? Id { get; set; }
    public string SupplierName { get; set; }
    public string SupplierAddress { get; set; }
}

public class SupplierDto : EntityDto<Guid>
{
    public string SupplierName { get; set; }
    public string SupplierAddress { get; set; }
    public DateTime CreationTime { get; set; }
}

public class QuerySupplierDto
{
    /// <summary>Part of the name; blank for all.</summary>
    public string Keyword { get; set; }
}
