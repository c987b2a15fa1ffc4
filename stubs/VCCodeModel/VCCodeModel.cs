/*
 * Stand-in for the Visual C++ code model interop types (namespace
 * Microsoft.VisualStudio.VCCodeModel), which no package registry serves. Only the members the
 * add-ins call are declared; they extend EnvDTE's code model interfaces where the add-ins cast
 * between the two. The IDE (here its stand-in) hands in the objects behind them.
 */
using EnvDTE;

namespace Microsoft.VisualStudio.VCCodeModel
{
	/// <summary>The C++ code model of a project.</summary>
	public interface VCCodeModel : CodeModel
	{
		CodeElements CodeElementFromFullName(string FullName);
	}

	/// <summary>The C++ code model of one file.</summary>
	public interface VCFileCodeModel : FileCodeModel
	{
		TextPoint StartPoint { get; }
		TextPoint EndPoint { get; }
		CodeElements Classes { get; }
		void Synchronize();
	}

	/// <summary>Any element of the C++ code model.</summary>
	public interface VCCodeElement : CodeElement
	{
		/// <summary>Full path of the file that declares the element.</summary>
		string File { get; }
		Project Project { get; }
	}

	/// <summary>A collection of C++ code elements.</summary>
	public interface VCCodeElements : CodeElements
	{
		/// <summary>The element of that name, or null.</summary>
		CodeElement Find(string Name);
	}

	/// <summary>A C++ class or struct; CodeModel.CodeTypeFromFullName hands it out as a CodeType.</summary>
	public interface VCCodeClass : VCCodeElement, CodeType
	{
		new string Name { get; set; }
		new CodeElements Children { get; }
		CodeElements Functions { get; }
		new CodeElements Bases { get; }
		VCCodeFunction AddFunction(string Name, vsCMFunction Kind, object Type, object Position, vsCMAccess Access, object Location);
	}

	/// <summary>A C++ function.</summary>
	public interface VCCodeFunction : VCCodeElement
	{
		vsCMFunction FunctionKind { get; }
		vsCMAccess Access { get; }
		bool IsVirtual { get; }
		bool IsConstant { get; set; }
		/// <summary>The return type as written.</summary>
		string TypeString { get; }
		/// <summary>The declaration as written in the class, e.g. "virtual int f(int a) const;".</summary>
		string DeclarationText { get; }
		string BodyText { get; set; }
		string Comment { get; set; }
		CodeElements Parameters { get; }
		/// <summary>The prototype with the parts the vsCMPrototype flags ask for.</summary>
		string get_Prototype(int Flags);
		CodeParameter AddParameter(string Name, object Type, object Position);
	}

	/// <summary>A base class of a C++ class.</summary>
	public interface VCCodeBase : VCCodeElement
	{
		object Class { get; }
	}

	/// <summary>A parameter of a C++ function.</summary>
	public interface VCCodeParameter : VCCodeElement
	{
		string TypeString { get; }
	}
}
