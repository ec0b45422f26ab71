/*
 * Reacts to each change event for a store form by queuing two background jobs instead of doing the
 * work inline. One regenerates warnings for the products referenced by the form's items, and the
 * other recalculates category stock for that form, carrying the form's tenant.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.SparePart.Products.Jobs;
using Jalrinix.SparePart.StoreFroms;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities.Events;
using Volo.Abp.EventBus;
using Volo.Abp.Uow;

namespace Jalrinix.SparePart.Products.EventHandlers
{
    /// <summary>
    /// 库存单改变
    /// </summary>
    public class StoreFormEntityChangedEventHandler : ILocalEventHandler<EntityChangedEventData<StoreFormEntity>>, ITransientDependency
    {
        private readonly IBackgroundJobManager _backgroundJobManager;

        public StoreFormEntityChangedEventHandler(IBackgroundJobManager backgroundJobManager)
        {
            _backgroundJobManager = backgroundJobManager;
        }

        [UnitOfWork]
        public virtual async Task HandleEventAsync(EntityChangedEventData<StoreFormEntity> eventData)
        {
            // ProductIds keeps one entry per form item with no Distinct, so a product appearing on
            // two items is listed twice.
            await _backgroundJobManager.EnqueueAsync(new ProductWarningGenerateJobArgs()
            {
                ProductIds = eventData.Entity.StoreFormItems.Select(x => x.ProductId).ToList()
            });
      
            // The form's TenantId travels in the job arguments so the job receives the tenant
            // together with the FormId.
            await _backgroundJobManager.EnqueueAsync(new ProductCategoryStockCalculateJobArgs()
            {
                FormId = eventData.Entity.Id,
                TenantId = eventData.Entity.TenantId
            }); 
        }
    }
}
