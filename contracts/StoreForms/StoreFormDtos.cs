using System;
using System.Collections.Generic;
using Jalrinix.SparePart.RequestProductForms.Dtos;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePart.Store;

public class StoreFormDto : EntityDto<Guid>
{
    public RequestFormDto RequestForm { get; set; }
}

public class StoreFormItemDto : EntityDto<long>
{
    public Guid ProductId { get; set; }
    public Guid RoomId { get; set; }
    public Guid? ShelfId { get; set; }
}

public class CheckStoreFormItemDto : EntityDto<long>
{
    public Guid ProductId { get; set; }
    public Guid RoomId { get; set; }
    public Guid? ShelfId { get; set; }
}
