using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

namespace TreehouseModel
{
	/// <summary>
	/// Binds each type a file names to a loaded type, whatever assembly version, culture or public
	/// key token the file gives, for the type itself and for the arguments of generic types. An
	/// assembly is matched by its simple name; a type whose assembly is not loaded is looked for
	/// by its full name in all loaded assemblies. Only the types a saved tree holds are bound; any
	/// other type stops the read with a SerializationException.
	/// </summary>
	public sealed class AllowAllAssemblyVersionsDeserializationBinder : SerializationBinder
	{
		/// <summary>
		/// The framework types, or generic type definitions, that the model's serializable types
		/// hold: values, collections, their entries and the default comparers they keep.
		/// </summary>
		private static readonly Type[] FrameworkTypes =
		{
			typeof(string), typeof(bool), typeof(int), typeof(long), typeof(double), typeof(DateTime),
			typeof(List<>), typeof(Dictionary<,>), typeof(KeyValuePair<,>), typeof(System.Collections.Generic.HashSet<>),
			EqualityComparer<string>.Default.GetType().GetGenericTypeDefinition(),
			EqualityComparer<object>.Default.GetType().GetGenericTypeDefinition()
		};

		public override Type BindToType(string assemblyName, string typeName)
		{
			var assembly = FindLoadedAssembly(new AssemblyName(assemblyName));
			var type = Type.GetType(typeName, FindLoadedAssembly, (asm, name, ignoreCase) => FindType(asm ?? assembly, name, ignoreCase), false);
			// Null would let the formatter load the type itself, so an unknown type is refused too.
			if (type == null || !IsAllowed(type))
			{
				throw new SerializationException("Unexpected type in file: " + typeName);
			}
			return type;
		}

		/// <summary>
		/// Is the type one of this program's model types or FrameworkTypes, with generic arguments
		/// and array elements that are too?
		/// </summary>
		private static bool IsAllowed(Type type)
		{
			if (type.IsArray)
			{
				return IsAllowed(type.GetElementType());
			}
			if (type.IsGenericType)
			{
				foreach (var argument in type.GetGenericArguments())
				{
					if (!IsAllowed(argument))
					{
						return false;
					}
				}
				type = type.GetGenericTypeDefinition();
			}
			return (type.Assembly == typeof(DocumentNode).Assembly && type.Namespace == typeof(DocumentNode).Namespace) ||
				Array.IndexOf(FrameworkTypes, type) >= 0;
		}

		/// <summary>
		/// The loaded assembly with the same simple name, or this assembly if none has it; in that
		/// case FindType searches all loaded assemblies.
		/// </summary>
		private static Assembly FindLoadedAssembly(AssemblyName name)
		{
			foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				if (string.Equals(assembly.GetName().Name, name.Name, StringComparison.OrdinalIgnoreCase))
				{
					return assembly;
				}
			}
			return typeof(AllowAllAssemblyVersionsDeserializationBinder).Assembly;
		}

		/// <summary>
		/// The type with the given full name in the given assembly, or else in any loaded assembly.
		/// </summary>
		private static Type FindType(Assembly assembly, string name, bool ignoreCase)
		{
			var type = assembly.GetType(name, false, ignoreCase);
			if (type != null)
			{
				return type;
			}
			foreach (var loaded in AppDomain.CurrentDomain.GetAssemblies())
			{
				type = loaded.GetType(name, false, ignoreCase);
				if (type != null)
				{
					return type;
				}
			}
			return null;
		}
	}
}
