// Stand-in for the Windows firewall's type library (NetFwTypeLib, FirewallAPI.dll).
// Only the members that InstallerCleanup calls; the real rules are made by the COM classes
// HNetCfg.FWRule and HNetCfg.FwPolicy2, which exist on Windows alone.
namespace NetFwTypeLib
{
	public enum NET_FW_ACTION_
	{
		NET_FW_ACTION_ALLOW = 1
	}

	public enum NET_FW_RULE_DIRECTION_
	{
		NET_FW_RULE_DIR_IN = 1,
		NET_FW_RULE_DIR_OUT = 2
	}

	public interface INetFwRule
	{
		string Name { get; set; }

		string Description { get; set; }

		string ApplicationName { get; set; }

		NET_FW_RULE_DIRECTION_ Direction { get; set; }

		string InterfaceTypes { get; set; }

		bool Enabled { get; set; }

		NET_FW_ACTION_ Action { get; set; }
	}

	public interface INetFwRules
	{
		void Add(INetFwRule rule);

		void Remove(string name);
	}

	public interface INetFwPolicy2
	{
		INetFwRules Rules { get; }
	}
}
