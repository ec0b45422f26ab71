using System;
using System.Collections.Generic;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePart.Purchase.Dtos;

public class PurchaseApplayDto : EntityDto<Guid>
{
}

public class CreateUpdatePurchaseApplayDto
{
}

public class PurchaseApplayItemDto : EntityDto<Guid>
{
}

public class CreateUpdatePurchaseApplayItemDto
{
}

public class PurchaseApplayViewDto : EntityDto<Guid>
{
}

public class PurchaseBudgetDto : EntityDto<Guid>
{
}

public class CreateUpdatePurchaseBudgetDto
{
}

public class PurchaseApplayBusinessDto : EntityDto<Guid>
{
}

public class CreateUpdatePurchaseApplayBusinessDto
{
}
