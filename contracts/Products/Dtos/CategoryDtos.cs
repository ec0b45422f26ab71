using System;
using System.Collections.Generic;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePart.Products.Dtos;

/// <summary>A product category: a row of the category dictionary.</summary>
public class CategoryDto : EntityDto<Guid>
{
    public string CategoryName { get; set; }
    public string CategoryCode { get; set; }
    public string CategoryValue { get; set; }
    public string ParentCode { get; set; }
    /// <summary>The names from the root down, joined by '/'.</summary>
    public string CategoryFullName { get; set; }
}

/// <summary>Adds a category under the parent with code <see cref="ParentCode"/> (blank for the root).</summary>
public class CreateCategoryDto
{
    public string CategoryName { get; set; }
    public string ParentCode { get; set; }
}

public class UpdateCategoryDto
{
    public Guid Id { get; set; }
    public string CategoryName { get; set; }
}

/// <summary>Moves a category (with its subtree) under another, or to the root when <see cref="ToCategoryId"/> is null.</summary>
public class MoveCategoryDto
{
    public Guid CategoryId { get; set; }
    public Guid? ToCategoryId { get; set; }
}

/// <summary>All the children of one parent, in their new order.</summary>
public class ReOrderCategoryDto
{
    public List<Guid> CategoryIds { get; set; } = new();
}

public class MoveUpOrDownDto
{
    public Guid CategoryId { get; set; }
    public MoveTypeEnum MoveType { get; set; }
}

/// <summary>A category of the products that a shelf of a room has held.</summary>
public class CategoriesInStoreDto
{
    public string CategoryCode { get; set; }
    public string CategoryName { get; set; }
    public string RoomCode { get; set; }
    public string RoomAreaCode { get; set; }
}

/// <summary>How <see cref="MoveUpOrDownDto"/> moves a category among its siblings.</summary>
public enum MoveTypeEnum
{
    MoveUp = 1,
    MoveDown = 2,
    MoveToFisrt = 3,
    MoveToLast = 4,
}
