using System;
using System.Linq;
using System.Reflection;
using JetBrains.Annotations;
using Microsoft.Extensions.DependencyInjection;

namespace Aldavo.Environment.Abstractions;

[PublicAPI]
public static class ServiceCollectionExtensions
{
	/// <summary>
	/// Registers as scoped every non-abstract class of the assembly that implements
	/// <see cref="IAbstractedRepository{TEntity}"/>, as itself and as that interface; within one
	/// scope both resolve to the same instance.
	/// </summary>
	public static IServiceCollection AddAbstractedRepositories(this IServiceCollection services, Assembly assembly)
	{
		foreach (Type type in assembly.GetTypes().Where(type => type is { IsClass: true, IsAbstract: false, IsGenericTypeDefinition: false })) {
			Type[] repositoryInterfaces = type.GetInterfaces()
			                                  .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IAbstractedRepository<>))
			                                  .ToArray();
			if (repositoryInterfaces.Length == 0) continue;

			services.AddScoped(type);
			foreach (Type repositoryInterface in repositoryInterfaces) {
				services.AddScoped(repositoryInterface, provider => provider.GetRequiredService(type));
			}
		}

		return services;
	}
}
