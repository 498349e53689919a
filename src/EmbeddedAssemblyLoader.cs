using System;
using System.IO;
using System.Reflection;

namespace AssemblyLoading
{
	/// <summary>
	/// Loads the assembly embedded as a manifest resource named after the
	/// executing assembly and serves resource requests from it.
	/// </summary>
	internal class EmbeddedAssemblyLoader
	{
		private static readonly Assembly embeddedAssembly;
		
		static EmbeddedAssemblyLoader()
		{
			if (embeddedAssembly == null)
			{
				Assembly executingAssembly = Assembly.GetExecutingAssembly();
				string assemblyName = executingAssembly.GetName().Name;
				foreach (string resourceName in executingAssembly.GetManifestResourceNames())
				{
					if (assemblyName == resourceName)
					{
						// The manifest resource must carry exactly the executing assembly's simple
						// name; the first match is loaded and the constructor returns, so later
						// resources are never read.
						byte[] rawAssembly;
						using (Stream resourceStream = executingAssembly.GetManifestResourceStream(assemblyName))
						{
							rawAssembly = StreamUtil.ReadAllBytes(resourceStream);
						}
						embeddedAssembly = Assembly.Load(rawAssembly);
						return;
					}
				}
			}
		}
		
		public EmbeddedAssemblyLoader()
		{
		}
		
		internal static void RegisterResourceResolver()
		{
			AppDomain.CurrentDomain.ResourceResolve += new ResolveEventHandler(OnResourceResolve);
		}
		
		private static Assembly OnResourceResolve(object sender, ResolveEventArgs args)
		{
			// If no matching resource was found at type initialization, every request is declined.
			if (embeddedAssembly == null)
			{
				return null;
			}
			// Only resources of the embedded assembly are matched, and names must be equal
			// exactly, including case.
			foreach (string resourceName in embeddedAssembly.GetManifestResourceNames())
			{
				if (resourceName == args.Name)
				{
					return embeddedAssembly;
				}
			}
			return null;
		}
	}
}
