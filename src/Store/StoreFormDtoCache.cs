/*
 * Pairs a list of store form DTOs with a separate total count, as one cacheable value.
 */
namespace Jalrinix.SparePart.Store
{
    using System.Collections.Generic;
    using Jalrinix.SparePart.Store.StoreInOut;

    public class StoreFormDtoCache
    {
        public List<StoreFormDto> Items { get; set; }

        public long TotalCount { get; set; }
    }
}
