/*
 * Runs one audited insert: an AutoMocker is set up through the testing extensions for a
 * ShopContext factory and audit history, the audit factory makes an Order service keyed by Guid,
 * and one order is inserted under a random user id. A new context from the same factory then
 * prints the order and each HistoryData row.
 */
using Microsoft.EntityFrameworkCore;
using Moq.AutoMock;
using Norrador.Core.AutoHistory.Abstractions;
using Norrador.Core.DataModels.BaseModels;
using Norrador.Core.Testing;

var mocker = new AutoMocker().SetupDbContextFactory<ShopContext>().SetupAutoHistory<ShopContext>();
var service = mocker.Get<IAuditDataProviderFactory>().Create<Order, Guid>();

await service.InsertAsync(new Order { Id = Guid.NewGuid(), Customer = "Ann", Total = 42.5m }, Guid.NewGuid(), CancellationToken.None);

var context = mocker.Get<IDbContextFactory<ShopContext>>().CreateDbContext();
// Single throws unless exactly one order is stored.
var order = context.Orders.Single();
Console.WriteLine($"Order {order.Id}: {order.Customer}, {order.Total}");

foreach (var history in context.HistoryData)
{
    Console.WriteLine($"History {history.Id}: {history.Data}");
}

public class Order : IEntityId<Guid>
{
    public Guid Id { get; set; }

    public string Customer { get; set; } = "";

    public decimal Total { get; set; }
}

public class HistoryData
{
    public string Id { get; set; } = "";

    public string Data { get; set; } = "";
}

public class ShopContext(DbContextOptions<ShopContext> options) : DbContext(options)
{
    public DbSet<Order> Orders => Set<Order>();

    public DbSet<HistoryData> HistoryData => Set<HistoryData>();
}
