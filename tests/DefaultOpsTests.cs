/*
 * Tests the operations a repository exposes through DefaultOps() against a fresh in-memory SQLite
 * database per test. The areas covered are creating from DTOs or entities, filtered and
 * query-string driven reads, key lookups, query shaping, updates, deletes, the repository's hooks,
 * auto-updaters and key discovery. Most tests call Seed first, which stores Dune (id 1), Bleak
 * House (id 2) and Emma (id 3).
 */
using System.Data;
using Aldavo.Environment.Abstractions.DefaultOps;
using Aldavo.Environment.Abstractions.Helpers;
using Aldavo.Environment.Abstractions.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Primitives;
using Xunit;

namespace Aldavo.Environment.Abstractions.Tests;

public class DefaultOpsTests
{
	/// <summary>
	/// The context is kept as a field so a test can clear its change tracker or build a second
	/// repository over it.
	/// </summary>
	private readonly LibraryContext _context = LibraryContext.InMemory();
	private readonly BookRepository _repository;

	public DefaultOpsTests() => _repository = new BookRepository(_context);

	/// <summary>
	/// Calls DefaultOps() on each use. The auto-updater test still expects updaters added through
	/// one call to apply through later ones.
	/// </summary>
	private IDefaultOps<Book> Ops => _repository.DefaultOps();

	private Book[] Seed() => Ops.CreateEntities(new[] {
		new BookDto { Title = "Dune", Year = 1965 },
		new BookDto { Title = "Bleak House", Year = 1853 },
		new BookDto { Title = "Emma", Year = 1815 },
	}).ToArray();

	[Fact]
	public async Task CreatesRowsFromDtosOrEntitiesAndReadsThemBack()
	{
		Book[] created = (await Ops.CreateEntitiesAsync(new[] { new BookDto { Title = "Dune", Year = 1965 }, new BookDto { Title = "Emma", Year = 1815 } })).ToArray();
		var entity = new Book { Title = "Bleak House", Year = 1853 };

		Assert.Equal(new[] { 1, 2 }, created.Select(book => book.Id));
		// Creating from an entity is expected to return that same instance, not a copy.
		Assert.Same(entity, Ops.CreateEntity(entity));
		// With the tracker cleared, the reads below materialize rows from the database instead of
		// handing back the instances already tracked.
		_context.ChangeTracker.Clear();
		Assert.Equal(new[] { "Dune", "Emma", "Bleak House" }, (await Ops.GetAllEntitiesAsync()).Select(book => book.Title));
		Assert.Equal(3, (await Ops.FindManyAsync(predicate: null, null)).Count());
		Assert.Equal(3, Ops.FindMany(predicate: null).Count());
		// With no predicate the first stored row, Dune, is expected.
		Assert.Equal("Dune", Ops.FindOne()?.Title);
	}

	[Fact]
	public async Task SmartSpecificationOrsContainsTermsAndOrdersFromTheQueryString()
	{
		Seed();
		// Trace: "ou" matches Bleak House and "196" matches Dune's 1965, and the terms are OR-ed.
		// "-year" sorts descending, so Dune comes first. The upper-case "TITLE" key still matching
		// shows property names are matched without regard to case. The project value is split into
		// trimmed field names.
		var query = new QueryCollection(new Dictionary<string, StringValues> {
			["TITLE"] = "ou", ["year"] = "196", ["orderBy"] = "-year", ["project"] = "title, id",
		});
		var specification = new SmartSpecification<Book>(query);

		Assert.Equal(new[] { "Dune", "Bleak House" }, (await Ops.FindManyAsync(specification)).Select(book => book.Title));
		Assert.Equal(new[] { "title", "id" }, specification.SmartSelectFields);
		// Dune and Bleak House both contain "e". Expecting Bleak House, not the first-stored Dune,
		// shows the ordering by title is applied.
		Assert.Equal("Bleak House", (await Ops.FindOneAsync(new SmartSpecification<Book>(new Dictionary<string, string> { ["title"] = "e" }, new[] { "title" }, Array.Empty<string>())))?.Title);
		// A term that names no property leaves the always-false seed: nothing matches.
		Assert.Empty(Ops.FindMany(new SmartSpecification<Book>(new Dictionary<string, string> { ["author"] = "e" }, Array.Empty<string>(), Array.Empty<string>())));
	}

	[Fact]
	public async Task FindsByRawKeyOrByAnObjectCarryingTheKey()
	{
		Seed();

		// A key can be passed raw or as an object with an Id property. A missing key yields null
		// rather than an exception.
		Assert.Equal("Dune", (await Ops.FindByKeyAsync(1))?.Title);
		Assert.Equal("Bleak House", (await Ops.FindByKeyAsync(new { Id = 2 }))?.Title);
		Assert.Null(Ops.FindByKey(99));
	}

	[Fact]
	public async Task QueryConfigShapesEveryRead()
	{
		Seed();
		// Keeps only Dune (1965). The asserts show every read goes through it: Emma matches the
		// predicate and key 3 exists, yet both lookups return null.
		Func<DbSet<Book>, IQueryable<Book>> modern = books => books.Where(book => book.Year > 1900);
		var ops = (DefaultOps<Book, LibraryContext>) Ops;

		Assert.Equal(new[] { "Dune" }, (await Ops.GetAllEntitiesAsync(modern)).Select(book => book.Title));
		Assert.Equal(new[] { "Dune" }, ops.SelectAll(book => book.Title, modern));
		Assert.Equal(new[] { 1965 }, await ops.SelectManyAsync(null, book => book.Year, modern));
		Assert.Null(await Ops.FindOneAsync(book => book.Title == "Emma", modern));
		Assert.Null(await Ops.FindByKeyAsync(3, modern));
	}

	[Fact]
	public async Task UpdatesByPredicateOrKeyAndReturnsTheRowsQueriedAgain()
	{
		Seed();

		// The action moves the rows out of the predicate, so querying it again finds none.
		Assert.Empty(await Ops.UpdateEntitiesAsync(book => book.Year < 1900, book => book.Year = 2000));
		// After the update above, Bleak House and Emma have 2000 and Dune already has 1965, so all
		// three rows are past 1900.
		Assert.Equal(3, Ops.FindMany(book => book.Year > 1900).Count());
		// Emma still has id 3 after the DTO update, so querying the predicate again returns her.
		Assert.Equal(new[] { "Emma" }, (await Ops.UpdateEntitiesAsync(book => book.Id == 3, new BookDto { Title = "Emma", Year = 1815 })).Select(book => book.Title));
		Book edited = await Ops.UpdateEntityAsync(book => book.Id == 1, new BookDto { Title = "Dune Messiah", Year = 1969 });
		Assert.Equal(("Dune Messiah", 1969), (edited.Title, edited.Year));
		Assert.Equal("Persuasion", Ops.UpdateEntityByKey(3, book => book.Title = "Persuasion")?.Title);
		// A missing key returns null instead of throwing.
		Assert.Null(await Ops.UpdateEntityByKeyAsync(99, new BookDto()));
	}

	[Fact]
	public async Task DeletesByPredicateOrKeyAndCountsTheRows()
	{
		Seed();

		// Bleak House and Emma are removed. The next delete finds nothing and reports false.
		Assert.Equal(2, await Ops.DeleteEntitiesAsync(book => book.Year < 1900));
		Assert.False(Ops.DeleteEntity(book => book.Year < 1900));
		Assert.True(await Ops.DeleteEntityByKeyAsync(1));
		Assert.Empty(Ops.GetAllEntities());
	}

	[Fact]
	public async Task HooksFollowSavesAndPrecedeRemovalsButNeverForAnEmptyBatch()
	{
		// Empty batches and predicates matching no row must trigger no hook at all.
		await Ops.CreateEntitiesAsync(Array.Empty<BookDto>());
		await Ops.UpdateEntitiesAsync(book => book.Year > 3000, book => book.Year = 0);
		await Ops.DeleteEntitiesAsync(book => book.Year > 3000);
		Assert.Empty(_repository.Calls);

		Seed();
		Ops.UpdateEntityByKey(1, new BookDto { Title = "Dune", Year = 1966 });
		await Ops.DeleteEntitiesAsync(book => book.Year < 1900);

		// Trace: Seed saves 3 rows, and the saved hook comes before the created one. The update of
		// row 1 saves 1 row and then reports the update. The delete reports 2 rows while 3 are
		// still stored, so the deleting hook runs before the removal is saved.
		Assert.Equal(new[] { "saved 3", "created 3", "saved 1", "updated 1", "deleting 2 of 3" }, _repository.Calls);
	}

	[Fact]
	public async Task AutoUpdatersRunInOrderOnCreateAndUpdate()
	{
		// The updaters run in the order added. The middle one's third action runs when its
		// condition is false. Create: " Dune " is trimmed, its year of 1965 is not negative so "!"
		// is appended, and the ending "!" then upper-cases it to "DUNE!". Update: " Emma " is
		// trimmed, -1 becomes 0 with no "!", so the title stays "Emma".
		Ops.AddAutoUpdate(book => book.Title = book.Title.Trim())
		   .AddAutoUpdate(book => book.Year < 0, book => book.Year = 0, book => book.Title += "!")
		   .AddAutoUpdate(new EntityAutoUpdater<Book> { When = book => book.Title.EndsWith('!'), Then = book => book.Title = book.Title.ToUpperInvariant() });

		Book created = await Ops.CreateEntityAsync(new BookDto { Title = " Dune ", Year = 1965 });
		Assert.Equal(("DUNE!", 1965), (created.Title, created.Year));

		Book updated = await Ops.UpdateEntityByKeyAsync(created.Id, book => (book.Title, book.Year) = (" Emma ", -1));
		Assert.Equal(("Emma", 0), (updated.Title, updated.Year));
	}

	[Fact]
	public void EntityKeyIsTheSingleKeyPropertyAndACompositeKeyHasNone()
	{
		Book dune = Seed()[0];
		var ops = (DefaultOps<Book, LibraryContext>) Ops;

		// The untyped key is the boxed Id. Asking for a long when the key is an int is expected to
		// throw StrongTypingException.
		Assert.Equal(1, ops.GetEntityKey(dune));
		Assert.Equal(1, ops.GetEntityKey<int>(dune));
		Assert.Throws<StrongTypingException>(() => ops.GetEntityKey<long>(dune));

		// Shelf's key spans two columns, so no single key property name is found. Reading its key
		// is expected to throw InvalidOperationException.
		Assert.Null(EntityKeyPropertyCache.GetPrimaryKeyPropertyName<Shelf, LibraryContext>(_context));
		IDefaultOps<Shelf> shelves = new AbstractedRepository<Shelf, LibraryContext>(_context).DefaultOps();
		Assert.Throws<InvalidOperationException>(() => shelves.GetEntityKey(new Shelf()));
	}
}
