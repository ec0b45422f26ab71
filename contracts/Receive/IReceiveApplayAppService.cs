/*
 * Declares the receive-application service: ABP CRUD over ReceiveApplayDto keyed by Guid, plus
 * SaveBatchAsync, which takes many applications in one call.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalrinix.SparePart.Receive.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.SparePart.Receive;

public interface IReceiveApplayAppService : ICrudAppService<ReceiveApplayDto, Guid, GetReceiveApplayDto, CreateUpdateReceiveApplayDto, CreateUpdateReceiveApplayDto>
{
    Task SaveBatchAsync(List<CreateUpdateReceiveApplayDto> dtos);
}
