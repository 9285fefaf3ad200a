/*
 * Checks the Bogus helpers: range-bound fakes of simple types, a binder that writes hidden
 * members, and a finder that names properties left at their default values.
 */
using Bogus;
using Xunit;

namespace Norrador.Core.Testing.Tests;

public class BogusTests
{
    public class SimpleTypes
    {
        public int Number { get; set; }

        public decimal Amount { get; set; }

        public DateTime Date { get; set; }

        public Guid Key { get; set; }

        public string? Text { get; set; }

        public long? OptionalNumber { get; set; }
    }

    public class HiddenState
    {
        private string _secret = "";

        public string Name { get; } = "";

        public string Secret => _secret;
    }

    public class Nested
    {
        public int Count { get; set; }

        public List<int> Items { get; set; } = new();

        public SimpleTypes Inner { get; set; } = new();

        public Nested? Self { get; set; }
    }

    [Fact]
    public void SetupSimpleTypes_FillsPropertiesWithinRange()
    {
        // With bounds 5 and 7, every numeric property, including the nullable long, lands in 5..7;
        // the other types just get non-default values.
        var items = new Faker<SimpleTypes>().SetupSimpleTypes(5, 7).Generate(20);

        Assert.All(items, item =>
        {
            Assert.InRange(item.Number, 5, 7);
            Assert.InRange(item.Amount, 5m, 7m);
            Assert.InRange(item.OptionalNumber!.Value, 5, 7);
            Assert.NotEqual(default, item.Date);
            Assert.NotEqual(Guid.Empty, item.Key);
            Assert.False(string.IsNullOrEmpty(item.Text));
        });
    }

    [Fact]
    public void BackingFieldBinder_FillsGetOnlyPropertiesAndPrivateFields()
    {
        // The binder lets rules set a get-only auto property, and a private field by name.
        var item = new Faker<HiddenState>(binder: new BackingFieldBinder())
            .RuleFor(x => x.Name, "name")
            .RuleFor("_secret", _ => "secret")
            .Generate();

        Assert.Equal("name", item.Name);
        Assert.Equal("secret", item.Secret);
    }

    [Fact]
    public void DefaultValuesFinder_NamesDefaultProperties()
    {
        var instance = new Nested { Inner = new SimpleTypes { Number = 1, Text = "text" } };
        instance.Self = instance;

        var found = new DefaultValuesFinder().FindProperties(instance, nameof(SimpleTypes.Key));

        // Trace: Count 0, the empty Items, and Inner's Amount, Date and OptionalNumber are
        // default. Inner's Number and Text are set, Key is excluded by name, and Self, which
        // points back at instance, adds no names a second time.
        Assert.Equal(new[] { "Count", "Items", "Amount", "Date", "OptionalNumber" }, found);
        // Null input gives one message string instead of property names.
        Assert.Equal(new[] { "Передаваемый объект равен null" }, new DefaultValuesFinder().FindProperties<Nested>(null));
    }
}
