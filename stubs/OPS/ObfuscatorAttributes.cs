// Stand-in for the OPS Obfuscator attributes (OPS.Obfuscator.Attribute): markers only, no effect.
using System;

namespace OPS.Obfuscator.Attribute
{
	/// <summary>Marks a member or type whose name the obfuscator keeps.</summary>
	[AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = false)]
	public class DoNotRenameAttribute : System.Attribute
	{
	}

	/// <summary>Marks a class the obfuscator leaves untouched.</summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface, AllowMultiple = false, Inherited = false)]
	public class DoNotObfuscateClassAttribute : System.Attribute
	{
	}
}
