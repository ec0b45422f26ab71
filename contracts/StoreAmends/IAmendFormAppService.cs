using System;
using Jalrinix.SparePart.StoreAmends.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.SparePart.StoreAmends;

/// <summary>Stock amendments of a store form (red reversal of an outbound form, scrap of an inbound one).</summary>
public interface IAmendFormAppService
    : ICrudAppService<AmendFormDto, Guid, GetAmendFormDto, CreateUpdateAmendFormDto, CreateUpdateAmendFormDto>
{
}
