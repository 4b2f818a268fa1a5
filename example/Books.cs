using Aldavo.Environment.Abstractions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Example;

public class Book
{
	public int     Id    { get; set; }
	public string? Title { get; set; }
	public int     Year  { get; set; }
}

/// <summary>
/// What a client sends to create or edit a book; the key comes from the database and the route.
/// </summary>
public class BookDto
{
	public string? Title { get; set; }
	public int     Year  { get; set; }
}

public class LibraryContext(DbContextOptions<LibraryContext> options) : DbContext(options)
{
	public DbSet<Book> Books => Set<Book>();
}

public class BookRepository(LibraryContext dbContext) : AbstractedRepository<Book, LibraryContext>(dbContext);

[Route("api/books")]
public class BooksController : AbstractedController<BookRepository, Book, BookDto, BookDto>
{
	public BooksController(BookRepository repository) : base(repository)
		=> Configure(options => options.GetAll.ConfigureDbSet(books => books.OrderBy(book => book.Title)));
}
