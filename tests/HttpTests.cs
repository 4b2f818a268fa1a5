/*
 * Runs the full request pipeline in memory through the ASP.NET Core test server. The app is set up
 * the way a user would write it: the status-code filter, the context on SQLite and repositories
 * found by assembly scan. It checks CRUD by id over HTTP, then which refusals become status codes
 * and which errors are left to the host.
 */
using System.Net;
using System.Net.Http.Json;
using Aldavo.Environment.Common.Exceptions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Aldavo.Environment.Abstractions.Tests;

/// <summary>
/// Same as the example app's controller: lists are ordered by title.
/// </summary>
[Route("api/books")]
public class BooksController : AbstractedController<BookRepository, Book, BookDto, BookDto>
{
	public BooksController(BookRepository repository) : base(repository)
		=> Configure(options => options.GetAll.ConfigureDbSet(books => books.OrderBy(book => book.Title)));
}

/// <summary>
/// Each endpoint fails in a different way: the list is refused (401), adding is disabled (405), and
/// reading one row throws an exception that is not an HttpStatusException.
/// </summary>
[Route("api/locked")]
public class LockedBooksController : AbstractedController<BookRepository, Book, BookDto, BookDto>
{
	public LockedBooksController(BookRepository repository) : base(repository)
		=> Configure(options => {
			options.GetAll.CheckAuth(() => false);
			options.AddSingle.IsDisabled(true);
			options.GetSingle.ConfigureDbSet(_ => throw new InvalidOperationException());
		});
}

public class HttpTests
{
	/// <summary>
	/// The app as a user writes it: MVC with the status-code filter, the DbContext on SQLite and
	/// the repositories registered implicitly.
	/// </summary>
	private static async Task<HttpClient> StartAsync()
	{
		// A SQLite in-memory database lives only while its connection is open. Opening one here
		// and giving it to every context keeps one database across all request scopes, and each
		// test gets its own.
		var connection = new SqliteConnection("DataSource=:memory:");
		connection.Open();
		WebApplicationBuilder builder = WebApplication.CreateBuilder();
		// Replaces Kestrel with the in-memory test server that GetTestClient talks to.
		builder.WebHost.UseTestServer();
		// The application part lets MVC discover the controllers declared in this test assembly.
		builder.Services.AddControllers(options => options.Filters.Add<HttpStatusExceptionFilter>())
		       .AddApplicationPart(typeof(HttpTests).Assembly);
		builder.Services.AddDbContext<LibraryContext>(options => options.UseSqlite(connection));
		builder.Services.AddAbstractedRepositories(typeof(BookRepository).Assembly);
		WebApplication app = builder.Build();
		using (IServiceScope scope = app.Services.CreateScope()) {
			scope.ServiceProvider.GetRequiredService<LibraryContext>().Database.EnsureCreated();
		}
		app.MapControllers();
		await app.StartAsync();
		return app.GetTestClient();
	}

	[Fact]
	public async Task BooksAreCreatedListedReadEditedAndDeletedById()
	{
		using HttpClient client = await StartAsync();

		HttpResponseMessage created = await client.PostAsJsonAsync("api/books", new BookDto { Title = "Dune", Year = 1965 });
		await client.PostAsJsonAsync("api/books", new BookDto { Title = "Bleak House", Year = 1853 });
		// The first row inserted into the empty database gets id 1.
		Assert.Equal(1, (await created.Content.ReadFromJsonAsync<Book>())!.Id);
		// The list comes back sorted by title, so Bleak House is ahead of Dune despite being added
		// later.
		Assert.Equal(new[] { "Bleak House", "Dune" }, (await client.GetFromJsonAsync<Book[]>("api/books"))!.Select(book => book.Title));
		Assert.Equal("Dune", (await client.GetFromJsonAsync<Book>("api/books/1"))!.Title);

		HttpResponseMessage edited = await client.PutAsJsonAsync("api/books/1", new BookDto { Title = "Dune Messiah", Year = 1969 });
		Assert.Equal("Dune Messiah", (await edited.Content.ReadFromJsonAsync<Book>())!.Title);
		Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync("api/books/1")).StatusCode);

		// Once row 1 is deleted, getting, editing and deleting it all answer 404.
		Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("api/books/1")).StatusCode);
		Assert.Equal(HttpStatusCode.NotFound, (await client.PutAsJsonAsync("api/books/1", new BookDto())).StatusCode);
		Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync("api/books/1")).StatusCode);
	}

	[Fact]
	public async Task RefusalsAnswerTheirStatusCodesWhileOtherErrorsAreLeftToTheHost()
	{
		using HttpClient client = await StartAsync();

		Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("api/locked")).StatusCode);
		Assert.Equal(HttpStatusCode.MethodNotAllowed, (await client.PostAsJsonAsync("api/locked", new BookDto())).StatusCode);
		// This exception is not an HttpStatusException, so the filter leaves it unhandled. With no
		// error-handling middleware, the test server rethrows it to the client call instead of
		// sending a 500.
		await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetAsync("api/locked/1"));
	}
}
