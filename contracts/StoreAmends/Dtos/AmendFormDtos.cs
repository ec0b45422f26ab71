using System;
using System.Collections.Generic;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePart.StoreAmends.Dtos;

public class AmendFormDto : EntityDto<Guid>
{
}

public class CreateUpdateAmendFormDto
{
}

public class AmendFormItemDto : EntityDto<Guid>
{
}

public class CreateUpdateAmendFormItemDto
{
}
