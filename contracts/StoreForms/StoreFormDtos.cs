/*
 * Output shapes for store forms and their lines, returned by the inbound, outbound, stock-taking
 * and general store-form services. A StoreFormDto carries its header, a nested request form and
 * its lines. Stock-taking lines also carry the count before and their form's title and batch.
 */
using System;
using System.Collections.Generic;
using Jalrinix.SparePart.RequestProductForms.Dtos;
using SparePart.Core;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePart.Store;

/// <summary>
/// One store form as the read and list methods return it, whatever its FormType.
/// </summary>
public class StoreFormDto : EntityDto<Guid>
{
    public StoreFormOperateTypeEnum FormType { get; set; }
    public string Title { get; set; }
    public string Batch { get; set; }
    public DateTime FormDate { get; set; }
    public string StoreFormRemark { get; set; }
    public string StoreFormImages { get; set; }
    public Guid? OperatorId { get; set; }
    public string OperatorName { get; set; }
    public DateTime OperationTime { get; set; }
    public DateTime CreationTime { get; set; }
    /// <summary>The room of the form's first line.</summary>
    public Guid? RoomId { get; set; }
    public string RoomName { get; set; }
    public Guid? RequestFormId { get; set; }
    public Guid? RequestOrganizationUnitId { get; set; }
    public string RequestOrganizationUnitName { get; set; }
    /// <summary>
    /// A nested copy of the request form, beside its RequestFormId.
    /// </summary>
    public RequestFormDto RequestForm { get; set; }
    public List<StoreFormItemDto> StoreFormItems { get; set; } = new();
}

/// <summary>
/// One line of a store form; its id is a long, unlike the Guid ids of forms.
/// </summary>
public class StoreFormItemDto : EntityDto<long>
{
    public Guid ProductId { get; set; }
    public string ProductName { get; set; }
    public string ProductCode { get; set; }
    public Guid? CategoryId { get; set; }
    public string CategoryName { get; set; }
    public string SpecificationName { get; set; }
    public string ProductImages { get; set; }
    public string Unit { get; set; }
    /// <summary>
    /// ProductSkuId may be null while ProductId may not, so a line always names its product.
    /// </summary>
    public Guid? ProductSkuId { get; set; }
    public Guid RoomId { get; set; }
    public string RoomName { get; set; }
    public Guid? ShelfId { get; set; }
    public string ShelfName { get; set; }
    public DateTime? ProductionDate { get; set; }
    public DateTime? ProductionInDate { get; set; }
    public decimal Num { get; set; }
    /// <summary>The quantity that stands after amendments (the booked one when none was made).</summary>
    public decimal RealNum { get; set; }
    /// <summary>
    /// A single string here, while the outbound input carries a list of codes per line.
    /// </summary>
    public string AssetCodes { get; set; }
}

/// <summary>
/// One counted line. If Num is above NumBefore it is a Plus line, and if below, a Minus line. For
/// example, 7 counted against 5 held is 2 over.
/// </summary>
public class CheckStoreFormItemDto : EntityDto<long>
{
    public Guid ProductId { get; set; }
    public string ProductName { get; set; }
    public string ProductCode { get; set; }
    public Guid? CategoryId { get; set; }
    public string CategoryName { get; set; }
    public string SpecificationName { get; set; }
    public string ProductImages { get; set; }
    public Guid RoomId { get; set; }
    public string RoomName { get; set; }
    public Guid? ShelfId { get; set; }
    public string ShelfName { get; set; }
    public Guid? ProductSkuId { get; set; }
    /// <summary>The quantity counted.</summary>
    public decimal Num { get; set; }
    /// <summary>The quantity the SKU held before the count.</summary>
    public decimal? NumBefore { get; set; }
    public DateTime CreationTime { get; set; }
    /// <summary>
    /// The title and batch of the form the line belongs to, repeated on each line.
    /// </summary>
    public string FormTitle { get; set; }
    public string FormBatch { get; set; }
    public Guid? OperatorId { get; set; }
    public string OperatorName { get; set; }
}
