/*
 * Defines the AutoMapper maps between the spare-part domain entities and their DTOs, all set up in
 * one constructor. Most pairs map by matching member names: input DTOs map into entities, and
 * entities map out to read DTOs. A few maps add their own rules. Tag and category collections are
 * flattened to strings, administrator lists are projected, dictionary fields are renamed, and some
 * members are ignored so the mapper leaves them unset.
 */
using System.Linq;
using System.Linq.Expressions;
using Jalrinix.SparePart.Store;
using Jalrinix.SparePart.StoreAmends.Dtos;
using Jalrinix.SparePart.StoreRoomAreas;
using Jalrinix.SparePart.StoreRooms;
using AutoMapper;
using Jalrinix.SparePart.Factories;
using Jalrinix.SparePart.Suppliers;
using Jalrinix.SparePart.Suppliers.Dtos;
using Jalrinix.SparePart.Units;
using Jalrinix.SparePart.Units.Dtos;
using Jalrinix.SparePart.Products;
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.StoreFroms;
using Jalrinix.SparePart.Products.ProductSkus;
using Jalrinix.SparePart.RequestProductForms;
using Jalrinix.SparePart.RequestProductForms.Dtos;
using Jalrinix.SparePart.ApplyProductPlans;
using Jalrinix.SparePart.Inventories;
using Jalrinix.SparePart.Store.InventoryInOut;
using Jalrinix.SparePart.Purchase;
using Jalrinix.SparePart.Purchase.Dtos;
using Jalrinix.SparePart.Receive;
using Jalrinix.SparePart.Receive.Dtos;
using Jalrinix.SparePart.StoreAmends;
using Jalrinix.SparePart.Tags;
using Jalrinix.SparePart.Tags.Dtos;
using Jalrinix.SparePart.Products.ProductWarnings;
using Jalrinix.SparePart.Products.Dtos;
using Jalrinix.SparePart.Products.ProductDevices;
using Jalrinix.SparePart.Products.ProductCategories;
using Volo.Abp.AutoMapper;
using Extension.DataManager;

namespace Jalrinix.SparePart
{
    public class SparePartApplicationAutoMapperProfile : Profile
    {
        public SparePartApplicationAutoMapperProfile()
        {
            // Input map for creating a store room: members are matched by name, and any StoreRoom
            // member with no matching DTO member is not written by the mapper.
            CreateMap<CreateStoreDto, StoreRoom>();
            // 添加额外的映射配置
            CreateMap<StoreRoom, StoreRoomDto>().Ignore(x => x.Areas)
                .ForMember(m => m.AdminList, opt =>
                {
                    // Areas is ignored on this map, so the mapper leaves it unset. The
                    // two-argument resolver lets the null check below run as ordinary code rather
                    // than inside an expression.
                    opt.MapFrom((src, dest) =>
                    {
                        // A missing administrator collection gives a null AdminList, not an empty
                        // one, so readers of the DTO must handle null.
                        if (src.StoreRoomAdministrators == null)
                            return null;
                        // Each administrator becomes a new StoreAdminDto carrying only Id, UserId,
                        // AdminName and IsDefaultAdmin; two administrators in give two DTOs out,
                        // in the same order.
                        return src.StoreRoomAdministrators.Select(u => new StoreAdminDto()
                        {
                            Id = u.Id,
                            UserId = u.UserId,
                            AdminName = u.AdminName,
                            IsDefaultAdmin = u.IsDefaultAdmin,
                        });
                    });
                });
            // Flattens the area's category links to their CategoryCode values, so an area linked
            // to categories with codes A and B yields the list [A, B].
            CreateMap<StoreRoomArea, StoreAreaDto>().
                ForMember(x=>x.ProductCategories,d=>d.MapFrom(s=>s.ProductCategories.Select(x=>x.CategoryCode).ToList()));

            // Entity properties whose setters are not accessible are skipped, so the input DTO
            // cannot write them; the read map below copies by matching names.
            CreateMap<CreateFactoryDto, FactoryEntity>()
                .IgnoreAllPropertiesWithAnInaccessibleSetter();
            CreateMap<FactoryEntity, FactoryDto>();

            CreateMap<CreateSupplierDto, Supplier>()
                .IgnoreAllPropertiesWithAnInaccessibleSetter();
            CreateMap<Supplier, SupplierDto>();

            CreateMap<CreateProductUnitDto, ProductUnitList>();
            CreateMap<ProductUnitList, ProductUnitDto>();


            // As with factories and suppliers, entity properties with inaccessible setters are not
            // written from the input DTO.
            CreateMap<CreateProductDto, StoreProductEntity>()
                .IgnoreAllPropertiesWithAnInaccessibleSetter();
            // Tag links whose Tag is null are dropped, and a null Name becomes an empty string.
            // Three links, one with no Tag and one whose Tag has a null Name, therefore yield two
            // entries, one of them empty.
            CreateMap<StoreProductEntity, ProductDto>().ForMember(x=>x.Tags,d=>d.MapFrom(s=>s.Tags.Where(x=>x.Tag!=null).Select(x=>x.Tag.Name??"")));

            // Dictionary entries are exposed as categories by renaming Name, Code and Value to
            // CategoryName, CategoryCode and CategoryValue.
            CreateMap<DataDictionary, CategoryDto>()
                .ForMember(dest => dest.CategoryName, opt =>
                {
                    opt.MapFrom(src => src.Name);
                })
                .ForMember(dest => dest.CategoryCode, opt =>
                {
                    opt.MapFrom(src => src.Code);
                })
                .ForMember(dest => dest.CategoryValue, opt =>
                {
                    opt.MapFrom(src => src.Value);
                });

            // RequestForm is ignored, so the mapper leaves it at its default value.
            CreateMap<StoreFormEntity, StoreFormDto>()
                .Ignore(x=>x.RequestForm);
            CreateMap<StoreFormItemEntity, StoreFormItemDto>();
            // The same request-form entity maps to both a full and a base DTO, each filled by
            // matching member names.
            CreateMap<RequestProductFormEntity, RequestFormDto>();
            CreateMap<RequestProductFormEntity, RequestFormBaseDto>();
            CreateMap<RequestProductFormItemEntity, RequestFormItemDto>();

            CreateMap<ProductSku, ProductSkuDto>();
            // CategoryCode is ignored here and in the in/out variant below, so the mapper leaves
            // it unset; Tags become the names of the linked tags.
            CreateMap<StoreProductEntity, ProductInventoryDto>().Ignore(x=>x.CategoryCode)
                .ForMember(x => x.Tags, d => d.MapFrom(s => s.Tags.Select(t => t.Tag.Name)));


            CreateMap<StoreProductEntity, ProductInventoryInOutDto>().Ignore(x => x.CategoryCode)
                .ForMember(x => x.Tags, d => d.MapFrom(s => s.Tags.Select(t => t.Tag.Name)));

            CreateMap<StoreProductEntity, ProductWithSkuDto>();

            CreateMap<InventoryEntity, InventoryDto>();

            CreateMap<StoreFormItemEntity, CheckStoreFormItemDto>();


            CreateMap<Tag, TagDto>();
            // MemberList.Source makes configuration validation check that every input DTO member
            // is mapped, rather than every Tag member, so entity members absent from the DTO are
            // not reported.
            CreateMap<CreateUpdateTagDto, Tag>(MemberList.Source);


            // ProductTags is ignored, so the mapper leaves it at its default.
            CreateMap<ProductWarning, ProductWarningDto>().Ignore(x=>x.ProductTags);
            CreateMap<CreateUpdateProductWarningDto, ProductWarning>(MemberList.Source);


            CreateMap<ProductDevice, ProductDeviceDto>();
            CreateMap<CreateUpdateProductDeviceDto, ProductDevice>(MemberList.Source);


            CreateMap<ProductWarningSetting, ProductWarningSettingDto>();
            // Separate create and update DTOs both map onto the same setting entity, each
            // validated against its own members.
            CreateMap<CreateProductWarningSettingDto, ProductWarningSetting>(MemberList.Source);
            CreateMap<UpdateProductWarningSettingDto, ProductWarningSetting>(MemberList.Source);



            CreateMap<ProductWithStock, ProductWithStockDto>();

            CreateMap<ProductCategoryStock, ProductCategoryStockDto>();

            // Plan and plan item maps run in both directions, so a DTO can also be mapped back
            // onto an entity by matching names.
            CreateMap<ApplyProductPlan, ApplyProductPlanDto>();
            CreateMap<ApplyProductPlanDto, ApplyProductPlan>();
            CreateMap<ApplyProductPlanItem, ApplyProductPlanItemDto>();
            CreateMap<ApplyProductPlanItemDto, ApplyProductPlanItem>();


            // Each purchase, receive and amend type pairs an entity-to-DTO read map with a
            // create/update DTO-to-entity map that uses source-member validation.
            CreateMap<PurchaseApplay, PurchaseApplayDto>();
            CreateMap<CreateUpdatePurchaseApplayDto, PurchaseApplay>(MemberList.Source);

            CreateMap<PurchaseApplayItem, PurchaseApplayItemDto>();
            CreateMap<CreateUpdatePurchaseApplayItemDto, PurchaseApplayItem>(MemberList.Source);

                        //源对象-目标对象
            CreateMap<PurchaseApplayItem, PurchaseApplayViewDto>();


            CreateMap<PurchaseBudget, PurchaseBudgetDto>();
            CreateMap<CreateUpdatePurchaseBudgetDto, PurchaseBudget>(MemberList.Source);
            
            
            CreateMap<PurchaseApplayBusiness, PurchaseApplayBusinessDto>();
            CreateMap<CreateUpdatePurchaseApplayBusinessDto, PurchaseApplayBusiness>(MemberList.Source);

            
            CreateMap<ReceiveApplay, ReceiveApplayDto>();
            CreateMap<CreateUpdateReceiveApplayDto, ReceiveApplay>(MemberList.Source);

            CreateMap<ReceiveApplayItem, ReceiveApplayItemDto>();
            CreateMap<CreateUpdateReceiveApplayItemDto, ReceiveApplayItem>(MemberList.Source);
            
            CreateMap<AmendForm, AmendFormDto>();
            CreateMap<CreateUpdateAmendFormDto, AmendForm>(MemberList.Source);
            
            
            CreateMap<AmendFormItem, AmendFormItemDto>();
            CreateMap<CreateUpdateAmendFormItemDto, AmendFormItem>(MemberList.Source);
        }
    }
}
