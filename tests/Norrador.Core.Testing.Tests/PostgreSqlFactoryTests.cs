/*
 * Runs the testing PostgreSQL design-time factory against a real server. The factory must create a
 * new database, apply the migration, cache its context, and drop the database on Dispose.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql;
using Xunit;

namespace Norrador.Core.Testing.Tests;

public class PostgreSqlFactoryTests
{
    public class Note
    {
        public int Id { get; set; }

        public string Text { get; set; } = "";
    }

    public class NotesContext(DbContextOptions<NotesContext> options) : DbContext(options)
    {
        public DbSet<Note> Notes => Set<Note>();
    }

    /// <summary>
    /// The attributes tie this migration to NotesContext, so the factory's migration step creates
    /// the Notes table.
    /// </summary>
    [DbContext(typeof(NotesContext))]
    [Migration("20260101000000_CreateNotes")]
    public class CreateNotes : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql("""CREATE TABLE "Notes" ("Id" serial PRIMARY KEY, "Text" text NOT NULL)""");
        }
    }

    [Fact]
    public void CreateDbContext_CreatesMigratesAndDropsDatabase()
    {
        var server = Environment.GetEnvironmentVariable("NORRADOR_TEST_POSTGRESQL");
        Assert.False(string.IsNullOrEmpty(server), "NORRADOR_TEST_POSTGRESQL is not set: run the tests with bash .ci/run");
        // A fresh Guid in N format (32 hex digits, no dashes) keeps each run's database name
        // unique and valid.
        var database = $"norrador_tests_{Guid.NewGuid():N}";
        var factory = new TestingPostgreSqlDesignTimeDbContextFactory<NotesContext>($"{server};Database={database}");

        var context = factory.CreateDbContext();
        context.Notes.Add(new Note { Text = "written" });
        context.SaveChanges();

        Assert.Same(context, factory.CreateDbContext());
        // AsNoTracking forces a read from the database instead of returning the tracked entity.
        Assert.Equal("written", factory.CreateDbContext().Notes.AsNoTracking().Single().Text);
        factory.Dispose();
        using var connection = new NpgsqlConnection($"{server};Database=postgres");
        connection.Open();
        // Queried from the postgres database, since the test database is gone; count(*) comes back
        // as a long, hence 0L.
        using var command = new NpgsqlCommand($"SELECT count(*) FROM pg_database WHERE datname = '{database}'", connection);
        Assert.Equal(0L, command.ExecuteScalar());
    }
}
