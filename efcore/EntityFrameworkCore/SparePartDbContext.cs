/*
 * The module's EF Core model on SQLite. It declares the DbSets, adds a convention that stores
 * decimals as doubles, and sets the relations in OnModelCreating. These include composite keys for
 * join rows, cascade deletes, child collections auto-included with their parents, and keys given a
 * value on insert. Auto-included collections are loaded by every query on the parent unless the
 * query opts out.
 */
using Extension.DataManager;
using Jalrinix.SparePart.ApplyProductPlans;
using Jalrinix.SparePart.Factories;
using Jalrinix.SparePart.Inventories;
using Jalrinix.SparePart.Products.ProductCategories;
using Jalrinix.SparePart.Products.ProductDevices;
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.Products.ProductSkus;
using Jalrinix.SparePart.Products.ProductWarnings;
using Jalrinix.SparePart.Purchase;
using Jalrinix.SparePart.Receive;
using Jalrinix.SparePart.RequestProductForms;
using Jalrinix.SparePart.SparePart.Useless;
using Jalrinix.SparePart.SparePartOperateRecords;
using Jalrinix.SparePart.StoreAmends;
using Jalrinix.SparePart.StoreFroms;
using Jalrinix.SparePart.StoreRoomAreas;
using Jalrinix.SparePart.StoreRooms;
using Jalrinix.SparePart.StoreRoomStockStatisticEntitys;
using Jalrinix.SparePart.StoreRoomWarnings;
using Jalrinix.SparePart.Suppliers;
using Jalrinix.SparePart.Tags;
using Jalrinix.SparePart.Units;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrinix.SparePart.EntityFrameworkCore;

/// <summary>The module's database: one DbSet per entity, each with a repository.</summary>
public class SparePartDbContext : AbpDbContext<SparePartDbContext>
{
    public DbSet<StoreRoom> StoreRooms { get; set; }
    public DbSet<StoreProductEntity> StoreProducts { get; set; }
    public DbSet<ProductSku> ProductSkus { get; set; }
    public DbSet<Tag> Tags { get; set; }
    public DbSet<ProductTag> ProductTags { get; set; }
    public DbSet<ProductDevice> ProductDevices { get; set; }
    public DbSet<StoreRoomStockStatistics> StoreRoomStockStatistics { get; set; }
    public DbSet<StoreRoomAdministrator> StoreRoomAdministrators { get; set; }
    public DbSet<StoreRoomArea> StoreRoomAreas { get; set; }
    public DbSet<StoreRoomAreaProductCategory> StoreRoomAreaProductCategories { get; set; }
    public DbSet<StoreRoomWarning> StoreRoomWarnings { get; set; }
    /// <summary>The maker's dictionary rows; this module keeps its product categories there.</summary>
    public DbSet<DataDictionary> DataDictionaries { get; set; }
    public DbSet<FactoryEntity> Factories { get; set; }
    public DbSet<Supplier> Suppliers { get; set; }
    public DbSet<ProductUnitList> ProductUnits { get; set; }
    public DbSet<StoreFormEntity> StoreForms { get; set; }
    public DbSet<StoreFormItemEntity> StoreFormItems { get; set; }
    public DbSet<RequestProductFormEntity> RequestProductForms { get; set; }
    public DbSet<RequestProductFormItemEntity> RequestProductFormItems { get; set; }
    public DbSet<ApplyProductPlan> ApplyProductPlans { get; set; }
    public DbSet<ApplyProductPlanItem> ApplyProductPlanItems { get; set; }
    public DbSet<InventoryEntity> Inventories { get; set; }
    public DbSet<PurchaseApplay> PurchaseApplays { get; set; }
    public DbSet<PurchaseApplayItem> PurchaseApplayItems { get; set; }
    public DbSet<PurchaseApplayBusiness> PurchaseApplayBusinesses { get; set; }
    public DbSet<PurchaseBudget> PurchaseBudgets { get; set; }
    public DbSet<ReceiveApplay> ReceiveApplays { get; set; }
    public DbSet<ReceiveApplayItem> ReceiveApplayItems { get; set; }
    public DbSet<AmendForm> AmendForms { get; set; }
    public DbSet<AmendFormItem> AmendFormItems { get; set; }
    public DbSet<ProductWarning> ProductWarnings { get; set; }
    public DbSet<ProductWarningSetting> ProductWarningSettings { get; set; }
    public DbSet<ProductCategoryStock> ProductCategoryStocks { get; set; }
    public DbSet<SparePartOperateRecord> SparePartOperateRecords { get; set; }
    public DbSet<ProductNameList> ProductNameLists { get; set; }
    public DbSet<ProductCodeList> ProductCodeLists { get; set; }

    public SparePartDbContext(DbContextOptions<SparePartDbContext> options, IServiceProvider serviceProvider) : base(options, serviceProvider)
    {
    }

    /// <summary>SQLite has no decimal type: decimals are stored as REAL, so that they sum, order and compare as numbers.</summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // The convention covers every decimal property in the model, so values keep only double
        // precision, about 15 to 17 significant digits.
        configurationBuilder.Properties<decimal>().HaveConversion<double>();
        base.ConfigureConventions(configurationBuilder);
    }

    protected override void OnModelCreating(ModelBuilder builder)
    {
        builder.Entity<ProductWarningSetting>(b =>
        {
            // ProductId is the foreign key, and the product's WarningSettings is the other side of
            // this link.
            b.HasOne(x => x.Product).WithMany(x => x.WarningSettings).HasForeignKey(x => x.ProductId);
        });
        builder.Entity<ProductTag>(b =>
        {
            // This matches ProductTag.GetKeys; adding the same product and tag pair twice fails on
            // the key.
            b.HasKey(x => new { x.ProductId, x.TagId });
            b.HasOne(x => x.Product).WithMany(x => x.Tags).HasForeignKey(x => x.ProductId);
            // WithMany() takes no navigation, so a tag has no list of its products; they are
            // reached from the ProductTag side.
            b.HasOne(x => x.Tag).WithMany().HasForeignKey(x => x.TagId);
        });
        // A product's stock and limits per room (StoreRoomWarning.ProductId).
        builder.Entity<StoreProductEntity>(b => b.HasMany(x => x.StoreRoomWarnings).WithOne().HasForeignKey(x => x.ProductId));
        builder.Entity<StoreRoom>(b =>
        {
            // The cascade acts when a room row is really deleted; ABP's soft delete of the
            // full-audited room only marks the row and leaves its administrators.
            b.HasMany(x => x.StoreRoomAdministrators).WithOne().HasForeignKey(x => x.StoreRoomId).OnDelete(DeleteBehavior.Cascade);
        });
        builder.Entity<StoreRoomArea>(b =>
        {
            // The category links are part of the area: always loaded with it.
            b.HasMany(x => x.ProductCategories).WithOne().HasForeignKey(x => x.StoreRoomAreaId).OnDelete(DeleteBehavior.Cascade);
            b.Navigation(x => x.ProductCategories).AutoInclude();
        });
        // The key is the area id plus the category code, so an area lists each category code once.
        builder.Entity<StoreRoomAreaProductCategory>(b => b.HasKey(x => new { x.StoreRoomAreaId, x.CategoryCode }));
        // With ValueGeneratedOnAdd, EF gives the key a value on insert when none is set, so
        // callers need not assign it; the next two lines do the same.
        builder.Entity<StoreFormItemEntity>(b => b.Property(x => x.Id).ValueGeneratedOnAdd());
        builder.Entity<RequestProductFormItemEntity>(b => b.Property(x => x.Id).ValueGeneratedOnAdd());
        builder.Entity<ApplyProductPlanItem>(b => b.Property(x => x.Id).ValueGeneratedOnAdd());
        // The lines of the request forms, plans, purchase applications and receive-apply records are part of them:
        // always read with them.
        builder.Entity<RequestProductFormEntity>(b =>
        {
            // Lines point back to their form through RequestProductFormEntity, and deleting a form
            // row deletes its lines.
            b.HasMany(x => x.RequestProductFormItems).WithOne(x => x.RequestProductFormEntity).HasForeignKey(x => x.RequestProductFormId).OnDelete(DeleteBehavior.Cascade);
            b.Navigation(x => x.RequestProductFormItems).AutoInclude();
        });
        builder.Entity<ApplyProductPlan>(b =>
        {
            // A plan's lines hold the plan's id in RequestProductFormId; they cascade with the
            // plan and load with it.
            b.HasMany(x => x.RequestProductFormItems).WithOne().HasForeignKey(x => x.RequestProductFormId).OnDelete(DeleteBehavior.Cascade);
            b.Navigation(x => x.RequestProductFormItems).AutoInclude();
        });
        builder.Entity<PurchaseApplay>(b =>
        {
            // A purchase application owns both its items and its orders, each by ApplayId; both
            // cascade and both load with every read.
            b.HasMany(x => x.Items).WithOne().HasForeignKey(x => x.ApplayId).OnDelete(DeleteBehavior.Cascade);
            b.HasMany(x => x.Orders).WithOne().HasForeignKey(x => x.ApplayId).OnDelete(DeleteBehavior.Cascade);
            b.Navigation(x => x.Items).AutoInclude();
            b.Navigation(x => x.Orders).AutoInclude();
        });
        builder.Entity<ReceiveApplay>(b =>
        {
            // ReceiveApplay items are keyed to their record by ApplayId, cascade on delete and
            // load with the record.
            b.HasMany(x => x.Items).WithOne().HasForeignKey(x => x.ApplayId).OnDelete(DeleteBehavior.Cascade);
            b.Navigation(x => x.Items).AutoInclude();
        });
        // The lines of store forms and amendments are part of them: always loaded with them (as
        // ABP's repositories load an aggregate's details), and so are a room's administrators.
        builder.Entity<StoreFormEntity>(b =>
        {
            // Items reach their form through StoreForm, with FormId as the foreign key; no delete
            // behaviour is set here, so EF's default applies.
            b.HasMany(x => x.StoreFormItems).WithOne(x => x.StoreForm).HasForeignKey(x => x.FormId);
            b.Navigation(x => x.StoreFormItems).AutoInclude();
        });
        builder.Entity<AmendForm>(b =>
        {
            // AmendForm items use FormId as their foreign key, with EF's default delete behaviour.
            b.HasMany(x => x.Items).WithOne().HasForeignKey(x => x.FormId);
            b.Navigation(x => x.Items).AutoInclude();
        });
        // This second block for StoreRoom adds to the first one; EF merges the configuration of
        // the same entity.
        builder.Entity<StoreRoom>(b => b.Navigation(x => x.StoreRoomAdministrators).AutoInclude());
        // base.OnModelCreating runs last and applies ABP's configuration to each entity, such as
        // its soft-delete and tenant query filters.
        base.OnModelCreating(builder);
    }
}
