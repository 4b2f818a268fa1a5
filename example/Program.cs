/*
 * Configures an example API: MVC with the status-code exception filter, the library context on
 * SQLite and every repository in this assembly. It then creates the schema and serves the mapped
 * controllers.
 */
using Aldavo.Environment.Abstractions;
using Aldavo.Environment.Common.Exceptions;
using Example;
using Microsoft.EntityFrameworkCore;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddControllers(options => options.Filters.Add<HttpStatusExceptionFilter>());
builder.Services.AddDbContext<LibraryContext>(options => options.UseSqlite(builder.Configuration.GetConnectionString("Library")));
builder.Services.AddAbstractedRepositories(typeof(BookRepository).Assembly);

var app = builder.Build();

// The context is scoped, so it is resolved in a short-lived scope. EnsureCreated builds the tables
// only if the database does not exist yet.
using (var scope = app.Services.CreateScope()) {
	scope.ServiceProvider.GetRequiredService<LibraryContext>().Database.EnsureCreated();
}

app.MapControllers();
app.Run();
