/*
 * The smallest injection registry: classes marked [Injectable] are found in this program's
 * assembly, and one instance of each is created per base type on first request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DiFramework {
	[AttributeUsage(AttributeTargets.Class, Inherited = false)]
	public sealed class InjectableAttribute : Attribute {
	}

	public static class Registry {
		static readonly Dictionary<Type, object[]> instances = new Dictionary<Type, object[]>();

		public static T[] GetInstances<T>() where T : class {
			lock (instances) {
				object[] found;
				if (!instances.TryGetValue(typeof(T), out found)) {
					found = typeof(T).Assembly.GetTypes()
						.Where(t => !t.IsAbstract && typeof(T).IsAssignableFrom(t) && t.IsDefined(typeof(InjectableAttribute), false))
						.OrderBy(t => t.FullName, StringComparer.Ordinal)
						.Select(t => Activator.CreateInstance(t, true))
						.ToArray();
					instances[typeof(T)] = found;
				}
				return found.Cast<T>().ToArray();
			}
		}
	}
}
