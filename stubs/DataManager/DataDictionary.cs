// Stand-in for the maker's library Extension.DataManager (not served here): its DataDictionary entity, a row of a
// coded tree of dictionary values. This module keeps its product categories in it (CategoryCode "s"). Only the
// members that the module's files use.
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Extension.DataManager
{
    public class DataDictionary : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public Guid? TenantId { get; set; }
        /// <summary>Which dictionary the row belongs to ("s" for product categories).</summary>
        public string CategoryCode { get; set; }
        /// <summary>The row's code: its parent's code plus three digits per level.</summary>
        public string Code { get; set; }
        /// <summary>The parent's code, "" at the root.</summary>
        public string ParentCode { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public bool Editable { get; set; }
        public bool IsDefault { get; set; }

        protected DataDictionary() { }

        public DataDictionary(Guid id) : base(id) { }
    }
}
