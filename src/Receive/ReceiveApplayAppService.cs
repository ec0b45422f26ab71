/*
 * Application service for receive applay records, built on ABP's CrudAppService, requiring an
 * authorized user and not auto-exposed as a remote HTTP API. Create and batch save both go through
 * the single-argument MapToEntityAsync, which rejects input without items and stamps a
 * timestamp-based ApplayNo. Update accepts only records whose Status is 0. Listing eager-loads
 * Items and narrows results by whichever filters are set.
 */
using AutoMapper.Internal.Mappers;
using Jalrinix.SparePart.Receive.Dtos;
using Jalrinix.Utility;
using Microsoft.AspNetCore.Authorization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Data;
using Volo.Abp.Json;

namespace Jalrinix.SparePart.Receive;

[RemoteService(IsEnabled = false)]
[Authorize]
public class ReceiveApplayAppService : CrudAppService<ReceiveApplay,
    ReceiveApplayDto, Guid,
    GetReceiveApplayDto,
    CreateUpdateReceiveApplayDto,
    CreateUpdateReceiveApplayDto>, IReceiveApplayAppService
{
    private readonly IReceiveApplayRepository _receiveApplayRepository;
    private readonly IReceiveApplayItemRepository _receiveApplayItemRepository;

    private readonly IJsonSerializer _jsonSerializer;
    public ReceiveApplayAppService(IReceiveApplayRepository receiveApplayRepository,
        IReceiveApplayItemRepository receiveApplayItemRepository, IJsonSerializer jsonSerializer
) : base(receiveApplayRepository)
    {
        _receiveApplayRepository = receiveApplayRepository;
        _receiveApplayItemRepository = receiveApplayItemRepository;
        _jsonSerializer = jsonSerializer;
    }

    public override async Task<ReceiveApplayDto> CreateAsync(CreateUpdateReceiveApplayDto input)
    {
        await CheckCreatePolicyAsync();

        var entity = await MapToEntityAsync(input);
        TryToSetTenantId(entity);
        // Passing true saves immediately, so the entity is persisted before it is mapped to the
        // returned DTO.
        await Repository.InsertAsync(entity, true);
        return await MapToGetOutputDtoAsync(entity);

    }

    protected override async Task<ReceiveApplay> MapToEntityAsync(CreateUpdateReceiveApplayDto input)
    {
        if (input.Items == null || input.Items.Count == 0)
        {
            throw new UserFriendlyException("物料不能为空!");
        }
        var receiveApplay = await base.MapToEntityAsync(input);
        // The number has one-second resolution, so a create at 14:05:09 ends in "_140509", and two
        // creates in the same second share it.
        receiveApplay.ApplayNo = "WLSL_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
        return receiveApplay;
    }

    public override async Task<ReceiveApplayDto> UpdateAsync(Guid id, CreateUpdateReceiveApplayDto input)
    {
        await CheckUpdatePolicyAsync();

        if (input.Items == null || input.Items.Count == 0)
        {
            throw new UserFriendlyException("物料不能为空!");
        }
        var entity = await GetEntityByIdAsync(id);
        // Only status 0 is editable; any other value stops the update before the input is mapped.
        if (entity.Status != 0)
        {
            throw new UserFriendlyException("当前状态不能编辑!");
        }
        await MapToEntityAsync(input, entity);
        // Every update replaces CreatorName with surname followed directly by given name, with no
        // separator; a null part adds nothing.
        entity.CreatorName = CurrentUser.SurName + CurrentUser.Name;
        await Repository.UpdateAsync(entity, true);
        return await MapToGetOutputDtoAsync(entity);
    }

    protected override async Task MapToEntityAsync(CreateUpdateReceiveApplayDto input, ReceiveApplay entity)
    {

        await base.MapToEntityAsync(input, entity);
    }

    public override async Task DeleteAsync(Guid id)
    {
        await base.DeleteAsync(id);
    }


    public override async Task<ReceiveApplayDto> GetAsync(Guid id)
    {
        return await base.GetAsync(id);
    }

    protected override async Task<IQueryable<ReceiveApplay>> CreateFilteredQueryAsync(GetReceiveApplayDto input)
    {
        // Items are loaded with each record, and each WhereIf applies only when its filter is
        // given. StartTime and EndTime are inclusive bounds on PlanUseTime. KeyWords matches a
        // substring of ApplayNo or ApplayName.
        return (await ReadOnlyRepository.WithDetailsAsync(s =>s.Items).ConfigureAwait(false))
            .WhereIf(input.Status.HasValue, x => x.Status == input.Status)
            .WhereIf(!input.ApplayNo.IsNullOrEmpty(), x => x.ApplayNo == input.ApplayNo)
            .WhereIf(!input.ApplayName.IsNullOrEmpty(), x => x.ApplayName == input.ApplayName)
            .WhereIf(!input.BusinessNo.IsNullOrEmpty(), x => x.BusinessNo == input.BusinessNo)
            .WhereIf(input.BusinessType.HasValue, x => x.BusinessType == input.BusinessType)
            .WhereIf(input.StartTime.HasValue, s => s.PlanUseTime >= input.StartTime)
            .WhereIf(input.EndTime.HasValue, s => s.PlanUseTime <= input.EndTime)
            .WhereIf(input.DepartmentId.HasValue, x => x.DepartmentId == input.DepartmentId)
            .WhereIf(!input.KeyWords.IsNullOrWhiteSpace(), x => x.ApplayNo.Contains(input.KeyWords) || x.ApplayName.Contains(input.KeyWords));
    }

    public async Task SaveBatchAsync(List<CreateUpdateReceiveApplayDto> dtos)
    {
        var entitys = new List<ReceiveApplay>();
        for (var i = 0; i < dtos.Count; i++)
        {
            var d = dtos[i];
            // The 1-based index suffix keeps the numbers in one batch distinct within the same
            // second; for example, the third DTO ends in "_3".
            d.ApplayNo = "WLSL_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + (i + 1);
            if (d.PlanUseTime == null)
            {
                d.PlanUseTime = DateTime.Now;
            }
            // A missing status becomes 0, the only status UpdateAsync will edit.
            if (d.Status == null)
            {
                d.Status = 0;
            }
            // This throws on empty Items; because the insert comes after the loop, one bad DTO
            // means nothing in the batch is inserted.
            var entity = await MapToEntityAsync(d);
            // MapToEntityAsync overwrote ApplayNo without the suffix, so the suffixed value is put
            // back here.
            entity.ApplayNo = d.ApplayNo;

            entitys.Add(entity);
        }
        await _receiveApplayRepository.InsertManyAsync(entitys);

    }

}
