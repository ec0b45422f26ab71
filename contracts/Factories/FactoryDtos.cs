using System;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePart.Factories;

/// <summary>Creates a factory (maker), or updates the one named by <see cref="Id"/>.</summary>
public class CreateFactoryDto
{
    public Guid? Id { get; set; }
    public string FactoryName { get; set; }
}

public class FactoryDto : EntityDto<Guid>
{
    public string FactoryName { get; set; }
    public DateTime CreationTime { get; set; }
}

public class QueryFactoryDto
{
    /// <summary>Part of the name; blank for all.</summary>
    public string Keyword { get; set; }
}
