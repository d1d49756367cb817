/*
 * Finds player behaviours by reflection and builds them by name. The constructor scans the entry
 * assembly and the DLLs in its directory for classes marked with BehaviourAttribute, and files
 * them in a sorted map keyed by the attribute's name. BehaviourNames lists those keys in sorted
 * order, and CreateBehaviour instantiates one of them.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;

[AttributeUsage(AttributeTargets.Class )]
public class BehaviourAttribute : Attribute
{
	private readonly string name;

	public BehaviourAttribute(string name)
	{
		this.name = name;
	}

	public string Name { get { return name; } }
	
	public override string ToString()
	{
		return String.Format("Is {0} Behavior", name );
	}
}

namespace PlayerLogic
{
	public class BehaviourManager
	{
		readonly SortedDictionary<string, Type> behaviourMap = new SortedDictionary<string, Type>();
		public BehaviourManager()
		{
			List<Assembly> assemblies = new List<Assembly>();
			assemblies.Add(Assembly.GetEntryAssembly());
			string exePath = Assembly.GetEntryAssembly().Location;
			DirectoryInfo dir = new DirectoryInfo(Path.GetDirectoryName(exePath));
			FileInfo[] dlls = dir.GetFiles("*.dll");
			// LoadFrom loads each DLL into the default context, so its BehaviourAttribute is this
			// one; a file that is no .NET assembly is skipped.
			foreach (var din in dlls)
			{
				try { assemblies.Add(Assembly.LoadFrom(din.FullName)); }
				catch (BadImageFormatException) { }
			}
			List<Type> list = new List<Type>();
			foreach (var din in assemblies)
			{
				// A DLL whose dependencies are not all beside it still lends the types that load.
				try { list.AddRange(din.GetTypes()); }
				catch (ReflectionTypeLoadException e) { list.AddRange(e.Types.Where(t => t != null)); }
			}
			foreach (var t in list)
			{
				BehaviourAttribute[] dynClasses = (BehaviourAttribute[])t.GetCustomAttributes(typeof(BehaviourAttribute), false);
				foreach (BehaviourAttribute i in dynClasses)
					behaviourMap.Add(i.Name, t);
			}
		}

		public string[] BehaviourNames
		{
			get { 
				string[] names = new string[behaviourMap.Count];
				int i = 0;
				foreach(KeyValuePair<string, Type> pair in behaviourMap)
					names[i++] = pair.Key;
				return names;
			}
		}

		public Behaviour CreateBehaviour(string name)
		{
			if (behaviourMap.ContainsKey(name))
			{
				Type t = behaviourMap [name];
				// CreateInstance needs a public parameterless constructor; a marked type that does
				// not derive from Behaviour yields null through the cast.
				return Activator.CreateInstance (t) as Behaviour;
			}
			// An unknown name yields null rather than throwing.
			return null;
		}
	}
}
