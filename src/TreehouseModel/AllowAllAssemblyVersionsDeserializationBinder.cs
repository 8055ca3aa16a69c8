using System;
using System.Reflection;
using System.Runtime.Serialization;

namespace TreehouseModel
{
	/// <summary>
	/// Binds each type a file names to a loaded type, whatever assembly version, culture or public
	/// key token the file gives, for the type itself and for the arguments of generic types. An
	/// assembly is matched by its simple name; a type whose assembly is not loaded is looked for
	/// by its full name in all loaded assemblies.
	/// </summary>
	public sealed class AllowAllAssemblyVersionsDeserializationBinder : SerializationBinder
	{
		public override Type BindToType(string assemblyName, string typeName)
		{
			var assembly = FindLoadedAssembly(new AssemblyName(assemblyName));
			return Type.GetType(typeName, FindLoadedAssembly, (asm, name, ignoreCase) => FindType(asm ?? assembly, name, ignoreCase), false);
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
