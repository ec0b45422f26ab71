using System;
using System.Collections.Generic;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePart.ApplyProductPlans;

public class ApplyProductPlanDto : EntityDto<Guid>
{
}

public class ApplyProductPlanItemDto : EntityDto<long>
{
}
