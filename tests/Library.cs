using Aldavo.Environment.Abstractions;
using Aldavo.Environment.Abstractions.Models;
using Microsoft.EntityFrameworkCore;

namespace Aldavo.Environment.Abstractions.Tests;

public class Book
{
	public int     Id    { get; set; }
	public string  Title { get; set; }
	public int     Year  { get; set; }
}

public class BookDto
{
	public string  Title { get; set; }
	public int     Year  { get; set; }
}

/// <summary>
/// Has a composite key, so it has no single key property.
/// </summary>
public class Shelf
{
	public int Row    { get; set; }
	public int Column { get; set; }
}

public class LibraryContext(DbContextOptions<LibraryContext> options) : DbContext(options)
{
	protected override void OnModelCreating(ModelBuilder modelBuilder)
	{
		modelBuilder.Entity<Book>();
		modelBuilder.Entity<Shelf>().HasKey(shelf => new { shelf.Row, shelf.Column });
	}

	/// <summary>
	/// A new context on its own SQLite in-memory database, kept open as long as the context.
	/// </summary>
	public static LibraryContext InMemory()
	{
		var context = new LibraryContext(new DbContextOptionsBuilder<LibraryContext>().UseSqlite("DataSource=:memory:").Options);
		context.Database.OpenConnection();
		context.Database.EnsureCreated();
		return context;
	}
}

/// <summary>
/// Records each hook call, with the rows still stored when a removal is announced.
/// </summary>
public class BookRepository(LibraryContext dbContext) : AbstractedRepository<Book, LibraryContext>(dbContext)
{
	public readonly List<string> Calls = new();

	public override void OnEntitiesSaved(IEnumerable<SavedEntity<Book>> savedEntities) => Calls.Add($"saved {savedEntities.Count()}");

	public override void OnEntitiesCreated(IEnumerable<SavedEntity<Book>> savedEntities) => Calls.Add($"created {savedEntities.Count()}");

	public override void OnEntitiesUpdated(IEnumerable<SavedEntity<Book>> savedEntities) => Calls.Add($"updated {savedEntities.Count()}");

	public override void OnEntitiesDeleting(IEnumerable<Book> entities) => Calls.Add($"deleting {entities.Count()} of {DbContext.Set<Book>().Count()}");
}
