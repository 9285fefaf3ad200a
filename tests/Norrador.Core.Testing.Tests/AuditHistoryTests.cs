/*
 * Exercises the audit service on a test DbContext. Each operation saves or changes the entity and
 * may write an audit event, which is stored as JSON in HistoryData rows that Events reads back.
 * The tests check the entity data as well as the event type, target snapshot and custom fields.
 */
using Audit.Core;
using Microsoft.EntityFrameworkCore;
using Moq.AutoMock;
using Norrador.Core.AutoHistory.Abstractions;
using Norrador.Core.Database.Providers;
using Norrador.Core.IdentityModel;
using Xunit;

namespace Norrador.Core.Testing.Tests;

public class AuditHistoryTests
{
    /// <summary>
    /// Wires a DbContext factory and the auto-history services into one mocker, so services from
    /// Service and the context from Context share one database.
    /// </summary>
    private readonly AutoMocker _mocker = new AutoMocker().SetupDbContextFactory<TestDbContext>().SetupAutoHistory<TestDbContext>();

    /// <summary>
    /// Entities the service saved show as Unchanged in Context.Entry, so this returns the context
    /// the service used rather than a fresh one.
    /// </summary>
    private TestDbContext Context => _mocker.Get<IDbContextFactory<TestDbContext>>().CreateDbContext();

    private IAuditDataProviderService<TEntity> Service<TEntity>()
        where TEntity : class, DataModels.BaseModels.IEntityId<Guid>, new()
    {
        return _mocker.Get<IAuditDataProviderFactory>().Create<TEntity, Guid>();
    }

    private List<AuditEvent> Events()
    {
        // AsEnumerable pulls the rows into memory first, so the JSON parse runs in C# and is not
        // sent to the database query.
        return Context.HistoryData.AsEnumerable().Select(row => AuditEvent.FromJson<AuditEvent>(row.Data)).ToList();
    }

    [Fact]
    public async Task InsertAsync_StoresEntityAndCreateEvent()
    {
        var product = new Product { Id = Guid.NewGuid(), Name = "Tea" };

        var inserted = await Service<Product>().InsertAsync(product, Guid.NewGuid(), CancellationToken.None);

        Assert.Equal("Tea", Context.Products.Single().Name);
        // Written out in full to mean EF Core tracking state, since plain EntityState in this file
        // is the deletion flag asserted later.
        Assert.Equal(Microsoft.EntityFrameworkCore.EntityState.Unchanged, Context.Entry(inserted).State);
        var auditEvent = Assert.Single(Events());
        Assert.Equal("Create", auditEvent.EventType);
        Assert.Equal(nameof(Product), auditEvent.Target!.Type);
        Assert.Equal("Tea", (string?)auditEvent.Target.New!["Name"]);
    }

    [Fact]
    public async Task SqliteAuditDataProvider_ReturnsIdThatAddressesTheEvent()
    {
        // The cast reaches the concrete testing service so its data provider can be tested
        // directly, outside any entity operation.
        var provider = ((TestingAuditDataProviderService<TestDbContext, Product, Guid>)Service<Product>()).GetDataProvider();

        var id = await provider.InsertEventAsync(new AuditEvent { EventType = "Create" });
        // Replace must overwrite the row found by the id that insert returned, so the read below
        // sees Update, not Create.
        provider.ReplaceEvent(id, new AuditEvent { EventType = "Update" });

        Assert.Equal("Update", (await provider.GetEventAsync<AuditEvent>(id)).EventType);
        Assert.Equal("Create", provider.GetEvent<AuditEvent>(provider.InsertEvent(new AuditEvent { EventType = "Create" })).EventType);
    }

    [Fact]
    public async Task InsertOrUpdateAsync_UpdatesExistingEntity()
    {
        var id = Guid.NewGuid();
        await Service<Product>().InsertOrUpdateAsync<ProductAudit>(new Product { Id = id, Name = "Tea" }, Guid.NewGuid(), CancellationToken.None);

        await Service<Product>().InsertOrUpdateAsync<ProductAudit>(new Product { Id = id, Name = "Coffee" }, Guid.NewGuid(), CancellationToken.None);

        Assert.Equal("Coffee", Context.Products.Single().Name);
        // Neither InsertOrUpdateAsync call writes an event; only the entity row changes.
        Assert.Empty(Events());
    }

    [Fact]
    public async Task UpdateAsync_WithExtra_StoresChangeAndUpdateEvent()
    {
        var userId = Guid.NewGuid();
        var product = new Product { Id = Guid.NewGuid(), Name = "Tea", Code = "T-1" };
        await Service<Product>().InsertAsync(product, userId, CancellationToken.None);
        var current = Context.Products.Single();

        // The last argument names the property whose value lands in the ExternalId field: Code,
        // "C-1" here.
        await Service<Product>().UpdateAsync<ProductAudit>(new Product { Id = product.Id, Name = "Coffee", Code = "C-1" }, current, userId, nameof(Product.Code));

        Assert.Equal("Coffee", Context.Products.Single().Name);
        // Single filters on the type because the earlier insert also wrote a Create event.
        var auditEvent = Events().Single(e => e.EventType == "Update");
        Assert.Equal(userId, (Guid)auditEvent.CustomFields["UserId"]);
        Assert.Equal("C-1", (string?)auditEvent.CustomFields["ExternalId"]);
        Assert.Equal(product.Id.ToString(), (string?)auditEvent.CustomFields["EntityId"]);
        // Old holds the entity as it was before the update, so its name is still Tea.
        Assert.Equal("Tea", (string?)auditEvent.Target!.Old!["Name"]);
    }

    [Fact]
    public async Task DeleteAsync_FlagsEntityStateAndRemovesPlainEntity()
    {
        var document = new Document { Id = Guid.NewGuid() };
        var product = new Product { Id = Guid.NewGuid(), Name = "Tea" };
        await Service<Document>().InsertAsync(document, Guid.NewGuid(), CancellationToken.None);
        await Service<Product>().InsertAsync(product, Guid.NewGuid(), CancellationToken.None);

        // Document implements IEntityState, so it is kept and flagged IsDeleted; Product has no
        // such flag and its row is removed.
        await Service<Document>().DeleteAsync<ProductAudit>(document, Context.Documents.Single(), Guid.NewGuid());
        await Service<Product>().DeleteAsync<ProductAudit>(product, Context.Products.Single(), Guid.NewGuid());

        Assert.Equal(EntityState.IsDeleted, Context.Documents.Single().EntityState);
        Assert.Empty(Context.Products);
        Assert.Equal(2, Events().Count(e => e.EventType == "Delete"));
    }

    [Fact]
    public async Task SetupDataProvider_SeedsAndUpdatesThroughAuditService()
    {
        var id = Guid.NewGuid();
        // Seeds a product through the data provider; since Events later holds a single event, the
        // seed insert wrote none and only the update below did.
        _mocker.SetupDataProvider<TestDbContext, Guid>(provider => provider.InsertAsync(new Product { Id = id, Name = "Tea" }).GetAwaiter().GetResult());
        var provider = _mocker.Get<IDataProviderFactory>().Create<Guid>();

        var product = provider.Query<Product>().Single(p => p.Id == id);
        product.Name = "Coffee";
        await provider.UpdateAsync(product);

        Assert.Equal("Coffee", provider.Query<Product>().Single().Name);
        var userInfo = Assert.IsType<TestingUserInfoService>(_mocker.Get<IUserInfoService>());
        // The update event's UpdateUserId comes from the testing user-info service that the mocker
        // provides.
        Assert.Equal(userInfo.UserId, (Guid)Assert.Single(Events()).CustomFields["UpdateUserId"]);
    }
}
