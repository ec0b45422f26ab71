using System;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePart.Products.ProductWarnings;

public interface IProductWarningRepository : IRepository<ProductWarning, Guid>
{
}

/// <summary>The warning settings; with details, each is read with its product.</summary>
public interface IProductWarningSettingRepository : IRepository<ProductWarningSetting, Guid>
{
}
