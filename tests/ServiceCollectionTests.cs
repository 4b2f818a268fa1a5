/*
 * Checks that AddAbstractedRepositories registers a repository as scoped under both its own type
 * and its IAbstractedRepository interface. The two must share one instance within a scope, while
 * another scope gets its own.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Aldavo.Environment.Abstractions.Tests;

public class ServiceCollectionTests
{
	[Fact]
	public void RepositoriesResolveAsThemselvesAndTheirInterfaceOncePerScope()
	{
		ServiceProvider services = new ServiceCollection()
		                          .AddDbContext<LibraryContext>(options => options.UseSqlite("DataSource=:memory:"))
		                          .AddAbstractedRepositories(typeof(BookRepository).Assembly)
		                          .BuildServiceProvider();
		using IServiceScope scope = services.CreateScope(), otherScope = services.CreateScope();

		var repository = scope.ServiceProvider.GetRequiredService<BookRepository>();
		Assert.Same(repository, scope.ServiceProvider.GetRequiredService<IAbstractedRepository<Book>>());
		// The registrations are scoped, so a second scope builds a separate repository.
		Assert.NotSame(repository, otherScope.ServiceProvider.GetRequiredService<IAbstractedRepository<Book>>());
	}
}
