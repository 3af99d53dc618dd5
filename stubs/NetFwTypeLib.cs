// Stand-in for the Windows Firewall COM type library (NetFwTypeLib), which is not on this machine.
// It holds only the interfaces, members and enum value that MCCRSListener.OpenFirewall uses, so
// the server compiles. MCCRSListener calls OpenFirewall on Windows only, so off Windows none of
// these is called (Mono cannot create the firewall COM object, and on x86-64 trying aborts it).
using System.Collections;

namespace NetFwTypeLib
{
    public enum NET_FW_IP_PROTOCOL_
    {
        NET_FW_IP_PROTOCOL_TCP = 6
    }

    public interface INetFwMgr
    {
        INetFwPolicy LocalPolicy { get; }
    }

    public interface INetFwPolicy
    {
        INetFwProfile CurrentProfile { get; }
    }

    public interface INetFwProfile
    {
        INetFwOpenPorts GloballyOpenPorts { get; }
    }

    public interface INetFwOpenPorts : IEnumerable
    {
        void Add(INetFwOpenPort port);
    }

    public interface INetFwOpenPort
    {
        string Name { get; set; }
        int Port { get; set; }
        NET_FW_IP_PROTOCOL_ Protocol { get; set; }
    }
}
