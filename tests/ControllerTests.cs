/*
 * Exercises AbstractedController's actions by calling them directly, without HTTP. Each test seeds
 * three books, which get ids 1 to 3 in the order given. It then configures the per-endpoint
 * options, calls the actions and checks either the OK value or the exception thrown. The options
 * covered are predicates, DbSet shaping, response processing, disabling, auth checks and DTO
 * transforms, and the tests pin down the order in which the controller applies them.
 */
using Aldavo.Environment.Abstractions.Models;
using Aldavo.Environment.Abstractions.Models.EndpointOptions;
using Aldavo.Environment.Common.Exceptions;
using Microsoft.AspNetCore.Mvc;
using Xunit;

namespace Aldavo.Environment.Abstractions.Tests;

/// <summary>
/// The HTTP tests add this assembly as an application part, so this attribute keeps MVC from
/// treating this test-only subclass as a routable controller.
/// </summary>
[NonController]
public class ConfigurableBooksController(BookRepository repository)
	: AbstractedController<BookRepository, Book, BookDto, BookDto>(repository)
{
	/// <summary>
	/// Passes the callback to Configure and returns the controller, so a test can configure right
	/// after construction and reconfigure later.
	/// </summary>
	public ConfigurableBooksController With(Action<AbstractedControllerOptions<Book, BookDto, BookDto>> configure)
	{
		Configure(configure);
		return this;
	}
}

public class ControllerTests
{
	/// <summary>
	/// xUnit makes a new instance per test, so each test gets its own in-memory database and seed.
	/// </summary>
	private readonly BookRepository _repository = new(LibraryContext.InMemory());

	public ControllerTests() => _repository.DefaultOps().CreateEntities(new[] {
		new BookDto { Title = "Dune", Year = 1965 },
		new BookDto { Title = "Bleak House", Year = 1853 },
		new BookDto { Title = "Emma", Year = 1815 },
	});

	private ConfigurableBooksController Controller(Action<AbstractedControllerOptions<Book, BookDto, BookDto>> configure)
		=> new ConfigurableBooksController(_repository).With(configure);

	/// <summary>
	/// Expects the action to have answered with an OkObjectResult; any other result makes the cast
	/// fail.
	/// </summary>
	private static T Value<T>(ActionResult<T> result) => (T) ((OkObjectResult) result.Result!).Value!;

	[Fact]
	public async Task ListKeepsTheConfiguredPredicateShapedAndProcessed()
	{
		// Trace: Year < 1900 keeps Bleak House (1853) and Emma (1815), ordering by year puts Emma
		// first, and Take(1) leaves Emma. So the expected result needs all three settings applied.
		var controller = Controller(options => options.GetAll
		                                              .SetPredicate(book => book.Year < 1900)
		                                              .ConfigureDbSet(books => books.OrderBy(book => book.Year))
		                                              .ProcessResponse(books => books.Take(1)));

		Assert.Equal(new[] { "Emma" }, Value(await controller.GetAll()).Select(book => book.Title));
	}

	[Fact]
	public async Task GetAllExtensionArgumentsReplaceTheConfiguredPredicateAndOptions()
	{
		var controller = Controller(options => options.GetAll.SetPredicate(book => book.Year < 1900).CheckAuth(() => true));

		// The configured Year < 1900 would give Bleak House and Emma; getting Dune shows the
		// argument replaces the configured predicate.
		Assert.Equal(new[] { "Dune" }, (await controller.GetAllExtension(book => book.Year > 1900)).Select(book => book.Title));
		// With no predicate and fresh options, none of the configured restrictions apply, so all
		// three rows come back.
		Assert.Equal(3, (await controller.GetAllExtension(null, new GetAllOptions<Book>())).Count());
	}

	[Fact]
	public async Task DisabledEndpointsAreNotAllowedUntilConfigureReplacesTheOptions()
	{
		var controller = Controller(options => {
			options.GetAll.IsDisabled(true);
			options.AddSingle.IsDisabled(true);
			options.GetSingle.IsDisabled(true);
			options.EditSingle.IsDisabled(true);
			options.DeleteSingle.IsDisabled(true);
		});

		await Assert.ThrowsAsync<MethodNotAllowedException>(() => controller.GetAll());
		await Assert.ThrowsAsync<MethodNotAllowedException>(() => controller.AddSingle(new BookDto()));
		await Assert.ThrowsAsync<MethodNotAllowedException>(() => controller.GetSingle(1));
		await Assert.ThrowsAsync<MethodNotAllowedException>(() => controller.EditSingle(1, new BookDto()));
		await Assert.ThrowsAsync<MethodNotAllowedException>(() => controller.DeleteOne(1));

		// Only GetSingle is disabled now, yet GetAll works again. The test therefore expects
		// Configure to replace the earlier options rather than merge into them.
		controller.With(options => options.GetSingle.IsDisabled(true));
		Assert.Equal(3, Value(await controller.GetAll()).Count());
	}

	[Fact]
	public async Task RefusedEndpointsAreUnauthorizedButAMissingRowIsNotFoundFirst()
	{
		// Each endpoint's check takes different inputs: nothing for the list, one value for add,
		// get and delete, and two for edit.
		var controller = Controller(options => {
			options.GetAll.CheckAuth(() => false);
			options.AddSingle.CheckAuth(_ => false);
			options.GetSingle.CheckAuth(_ => false);
			options.EditSingle.CheckAuth((_, _) => false);
			options.DeleteSingle.CheckAuth(_ => false);
		});

		await Assert.ThrowsAsync<UnauthorizedException>(() => controller.GetAll());
		await Assert.ThrowsAsync<UnauthorizedException>(() => controller.AddSingle(new BookDto { Title = "Persuasion" }));
		await Assert.ThrowsAsync<UnauthorizedException>(() => controller.GetSingle(1));
		await Assert.ThrowsAsync<UnauthorizedException>(() => controller.EditSingle(1, new BookDto { Title = "Dune Messiah" }));
		await Assert.ThrowsAsync<UnauthorizedException>(() => controller.DeleteOne(1));
		// Row 99 is missing, and the answer is 404 rather than 401, so the lookup must happen
		// before the refusing auth check.
		await Assert.ThrowsAsync<NotFoundException>(() => controller.GetSingle(99));

		// The refused add, edit and delete left the seeded rows unchanged.
		Assert.Equal(new[] { "Dune", "Bleak House", "Emma" }, _repository.DefaultOps().GetAllEntities().Select(book => book.Title));
	}

	[Fact]
	public async Task DtoTransformsRunBeforeTheAuthChecksAndResponsesAreProcessed()
	{
		string checkedTitle = null;
		// Add: " Persuasion " is trimmed before the auth check records it, and the response is
		// upper-cased while the row gets id 4. Edit: the transform sets the DTO year to the stored
		// 1817 + 1 = 1818, which passes the check. Get: the lower-cased "sanditon" shows the
		// stored title is "Sanditon", so the "!" added by the edit's response processing was never
		// saved.
		var controller = Controller(options => {
			options.AddSingle.TransformDto(dto => dto.Title = dto.Title.Trim())
			       .CheckAuth(dto => (checkedTitle = dto.Title) != null)
			       .ProcessResponse(book => new Book { Id = book.Id, Title = book.Title.ToUpperInvariant() });
			options.EditSingle.TransformDto((book, dto) => dto.Year = book.Year + 1)
			       .CheckAuth((book, dto) => dto.Year > book.Year)
			       .ProcessResponse(book => new Book { Title = book.Title + "!", Year = book.Year });
			options.GetSingle.ProcessResponse(book => new Book { Title = book.Title.ToLowerInvariant() });
		});

		Book created = Value(await controller.AddSingle(new BookDto { Title = " Persuasion ", Year = 1817 }));
		Assert.Equal(("Persuasion", "PERSUASION", 4), (checkedTitle, created.Title, created.Id));

		Book edited = Value(await controller.EditSingle(4, new BookDto { Title = "Sanditon" }));
		Assert.Equal(("Sanditon!", 1818), (edited.Title, edited.Year));
		Assert.Equal("sanditon", Value(await controller.GetSingle(4)).Title);
	}
}
