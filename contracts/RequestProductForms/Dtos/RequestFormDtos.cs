using System;
using System.Collections.Generic;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePart.RequestProductForms.Dtos;

public class RequestFormBaseDto : EntityDto<Guid>
{
}

public class RequestFormDto : RequestFormBaseDto
{
}

public class RequestFormItemDto : EntityDto<long>
{
}
