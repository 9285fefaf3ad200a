/*
 * Defines the test entities and context for the audit tests. HistoryData rows hold the JSON
 * events, and ProductAudit declares extra fields that appear as event custom fields.
 */
using Microsoft.EntityFrameworkCore;
using Norrador.Core.AutoHistory;
using Norrador.Core.DataModels.BaseModels;

namespace Norrador.Core.Testing.Tests;

public class Product : IEntityId<Guid>, IUpdateAuditSecure
{
    public Guid Id { get; set; }

    public Guid UpdateUserId { get; set; }

    public string Name { get; set; } = "";

    public string Code { get; set; } = "";
}

/// <summary>
/// Implements IEntityState, so audited deletes flag it IsDeleted instead of removing the row.
/// </summary>
public class Document : IEntityId<Guid>, IEntityState
{
    public Guid Id { get; set; }

    public EntityState EntityState { get; set; }
}

/// <summary>
/// Data holds one serialized audit event per row.
/// </summary>
public class HistoryData
{
    public string Id { get; set; } = "";

    public string Data { get; set; } = "";
}

public class ProductAudit : IAuditExternalBase
{
    public string? EntityId { get; set; }

    public Guid UserId { get; set; }

    public string? ExternalId { get; set; }

    public string? Name { get; set; }
}

public class TestDbContext(DbContextOptions<TestDbContext> options) : DbContext(options)
{
    public DbSet<Product> Products => Set<Product>();

    public DbSet<Document> Documents => Set<Document>();

    public DbSet<HistoryData> HistoryData => Set<HistoryData>();
}
