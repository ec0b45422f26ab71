/*
 * Tag shapes: the output carries id and name, the input only the name.
 */
using System;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePart.Tags.Dtos;

public class TagDto : EntityDto<Guid>
{
    public string Name { get; set; }
}

public class CreateUpdateTagDto
{
    public string Name { get; set; }
}
