/*
 * Generic CRUD for tags over the tag repository, with create, update and delete each guarded by
 * its own permission policy; RemoteService(false) keeps this service from being exposed as a
 * remote API.
 */
using System;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Jalrinix.SparePart.Tags.Dtos;
using Volo.Abp;

namespace Jalrinix.SparePart.Tags
{
    [RemoteService(false)]
    public class TagAppService : CrudAppService<Tag, TagDto, Guid, PagedAndSortedResultRequestDto, CreateUpdateTagDto>, ITagAppService
    {
        /// <summary>
        /// Only these three write actions get policy names here; get and list keep the base class
        /// defaults.
        /// </summary>
        protected override string CreatePolicyName => "SparePart.Tagging.Create";
        protected override string UpdatePolicyName => "SparePart.Tagging.Update";
        protected override string DeletePolicyName => "SparePart.Tagging.Delete";
        private readonly ITagRepository _repository;

        public TagAppService(ITagRepository repository)
            : base(repository)
        {
            _repository = repository;
        }

    }
}
