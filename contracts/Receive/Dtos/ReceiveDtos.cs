using System;
using System.Collections.Generic;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePart.Receive.Dtos;

public class ReceiveApplayDto : EntityDto<Guid>
{
}

public class CreateUpdateReceiveApplayDto
{
}

public class ReceiveApplayItemDto : EntityDto<Guid>
{
}

public class CreateUpdateReceiveApplayItemDto
{
}
