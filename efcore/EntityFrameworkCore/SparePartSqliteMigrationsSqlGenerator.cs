using System.Linq;
using Jalrinix.SparePart.StoreRoomWarnings;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;

namespace Jalrinix.SparePart.EntityFrameworkCore;

/// <summary>
/// The database's tables as EF Core makes them for SQLite, but for the link from a product to its room stock rows
/// (<see cref="StoreRoomWarning.ProductId"/>), which the inventory queries read as a navigation and which is kept
/// without a foreign-key constraint: a room's stock row is written by the forms and imports on their own.
/// </summary>
public class SparePartSqliteMigrationsSqlGenerator : SqliteMigrationsSqlGenerator
{
    public SparePartSqliteMigrationsSqlGenerator(MigrationsSqlGeneratorDependencies dependencies, IRelationalAnnotationProvider migrationsAnnotations)
        : base(dependencies, migrationsAnnotations)
    {
    }

    protected override void Generate(CreateTableOperation operation, IModel model, MigrationCommandListBuilder builder, bool terminate = true)
    {
        operation.ForeignKeys.RemoveAll(fk => fk.Columns.SequenceEqual(new[] { nameof(StoreRoomWarning.ProductId) })
            && model?.FindEntityType(typeof(StoreRoomWarning))?.GetTableName() == operation.Name);
        base.Generate(operation, model, builder, terminate);
    }
}
