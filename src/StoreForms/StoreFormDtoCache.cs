/*
 * Pairs a list of store form DTOs with a separately set total count.
 */
using System.Collections.Generic;

namespace Jalrinix.SparePart.StoreForms
{
    public class StoreFormDtoCache
    {
        public List<Jalrinix.SparePart.Store.StoreFormDto>  Items { get; set; }
        public  long TotalCount { get; set; }
    }
}
