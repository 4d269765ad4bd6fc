// Stand-in for the Windows shell's type library (Shell32, "Microsoft Shell Controls And Automation").
// Only the members that InstallerCleanup calls; the objects come from the COM class
// Shell.Application, which exists on Windows alone.
namespace Shell32
{
	using System.Collections;

	public interface Folder
	{
		FolderItem ParseName(string name);
	}

	public interface FolderItem
	{
		FolderItemVerbs Verbs();
	}

	public interface FolderItemVerbs : IEnumerable
	{
		int Count { get; }
	}

	public interface FolderItemVerb
	{
		string Name { get; }

		void DoIt();
	}
}
