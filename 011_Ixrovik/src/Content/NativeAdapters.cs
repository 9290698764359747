using System;
using System.Collections.Concurrent;

using Ixrovik.DependencyInjection;
using Ixrovik.Hosting;

namespace Ixrovik.Content;

/// <summary>
/// The installed factories of the native content contracts, keyed by contract type. Once frozen, no
/// further factory can be installed.
/// </summary>
public static class NativeAdapterRegistry
{
	/// <summary>
	/// A concurrent dictionary, so TryCreate can read without taking Gate while Register writes
	/// under it.
	/// </summary>
	private static readonly ConcurrentDictionary<Type, Delegate> Factories = new();
	private static readonly object Gate = new();
	private static bool Frozen;

	/// <summary>
	/// Install the factory of <typeparamref name="T"/>. The same delegate again is an idempotent
	/// no-op; a different one against an installed factory throws, and so does any installation after
	/// the composition has ended (the registry is frozen then).
	/// </summary>
	/// <exception cref="ArgumentNullException"><paramref name="factory"/> is <c>null</c>.</exception>
	/// <exception cref="InvalidOperationException">A different factory is installed already, or the registry is frozen.</exception>
	public static void Register<T>(Func<T> factory) where T : class
	{
		if (factory == null) throw new ArgumentNullException(nameof(factory));
		lock (Gate)
		{
			if (Factories.TryGetValue(typeof(T), out var existing))
			{
				// Delegate equality compares target and method, so re-registering the same method
				// group on the same target counts as the same factory.
				if (existing.Equals(factory)) return;
				throw new InvalidOperationException("A different native adapter factory of " + typeof(T).FullName
					+ " is installed already; an installed factory is never replaced.");
			}
			// The frozen check follows the duplicate check, so re-registering an installed factory
			// stays a no-op after the freeze instead of throwing.
			if (Frozen) throw new InvalidOperationException("The native adapter registry is frozen (composition has ended); no factory of " + typeof(T).FullName + " is installed now.");
			Factories[typeof(T)] = factory;
		}
	}

	/// <summary>Creates an instance from the installed factory of <typeparamref name="T"/>; false when none is installed.</summary>
	public static bool TryCreate<T>(out T? instance) where T : class
	{
		if (Factories.TryGetValue(typeof(T), out var existing))
		{
			// The cast cannot fail: Register is the only writer and always stores a Func<T> under
			// typeof(T).
			instance = ((Func<T>)existing)();
			return true;
		}
		instance = null;
		return false;
	}

	/// <summary>End of the composition: further <see cref="Register{T}"/> calls throw.</summary>
	internal static void Freeze()
	{
		// Taken under Gate so a Register already inside the lock finishes before the freeze
		// applies.
		lock (Gate) Frozen = true;
	}

	/// <summary>Empties and unfreezes the registry. Idempotent.</summary>
	internal static void Reset()
	{
		lock (Gate)
		{
			// Clearing and unfreezing happen under one lock, so no Register sees an empty but
			// still frozen registry.
			Factories.Clear();
			Frozen = false;
		}
	}
}

/// <summary>
/// Reads a native adapter: a supplied dependency first, else a composed service instance, else the
/// installed factory, whose construction checks the capability.
/// </summary>
public static class NativeAdapterAccess
{
	/// <summary>
	/// The supplied dependency first; else the composed service instance of <typeparamref name="T"/>;
	/// else the installed factory (which checks its capability).
	/// </summary>
	public static T Resolve<T>(T? supplied, string capability) where T : class
	{
		if (supplied != null) return supplied;
		// A composed service wins over the installed factory; with no provider composed yet this
		// step is skipped.
		if (ServiceLocator.ServiceProvider?.GetService(typeof(T)) is T installed) return installed;
		return Create<T>(capability);
	}

	/// <summary>
	/// The supplied dependency first; else the composed service instance of <typeparamref name="T"/>.
	/// </summary>
	/// <exception cref="InvalidOperationException">Neither a service instance nor a dependency.</exception>
	public static T ResolveService<T>(T? supplied, string capability) where T : class
	{
		if (supplied != null) return supplied;
		if (ServiceLocator.ServiceProvider?.GetService(typeof(T)) is T installed) return installed;
		throw new InvalidOperationException($"No composed service is registered for {typeof(T).FullName} ({capability}).");
	}

	/// <summary>
	/// The supplied dependency first; else the composed service instance of <typeparamref name="T"/>;
	/// else <paramref name="create"/> is applied to an instance from the installed factory of
	/// <typeparamref name="TFactory"/>.
	/// </summary>
	public static T Resolve<T, TFactory>(T? supplied, string capability, Func<TFactory, T> create) where T : class where TFactory : class
	{
		if (supplied != null) return supplied;
		if (ServiceLocator.ServiceProvider?.GetService(typeof(T)) is T installed) return installed;
		// The factory is looked up by TFactory but the error names T, the contract the caller
		// asked for.
		return create(Create<TFactory>(capability, typeof(T)));
	}

	/// <summary>
	/// A new instance from the installed factory of <typeparamref name="T"/> (or of
	/// <paramref name="contract"/>) — with the capability checked. For constructions.
	/// </summary>
	public static T Create<T>(string capability, Type? contract = null) where T : class
	{
		// The capability is checked before the lookup, so a missing capability is reported even
		// when no factory is installed.
		KernelAvailability.Require(capability);
		// TryCreate returned true, so produced came from the factory; the null-forgiving operator
		// assumes the factory never returns null.
		if (NativeAdapterRegistry.TryCreate<T>(out var produced)) return produced!;
		throw new InvalidOperationException($"No native adapter factory is registered for {(contract ?? typeof(T)).FullName} ({capability}).");
	}
}
