using Jalrinix.SparePart.Products.ProductDevices;
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.Products.ProductSkus;
using Jalrinix.SparePart.StoreRooms;
using Jalrinix.SparePart.StoreRoomStockStatisticEntitys;
using Jalrinix.SparePart.Tags;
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

    public SparePartDbContext(DbContextOptions<SparePartDbContext> options, IServiceProvider serviceProvider) : base(options, serviceProvider)
    {
    }

    protected override void OnModelCreating(ModelBuilder builder)
    {
        builder.Entity<ProductTag>(b =>
        {
            b.HasKey(x => new { x.ProductId, x.TagId });
            b.HasOne(x => x.Product).WithMany(x => x.Tags).HasForeignKey(x => x.ProductId);
            b.HasOne(x => x.Tag).WithMany().HasForeignKey(x => x.TagId);
        });
        base.OnModelCreating(builder);
    }
}
