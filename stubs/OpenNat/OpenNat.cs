// Stand-in for Open.NAT (namespace Open.Nat), the UPnP / NAT-PMP port mapping library.
// A router that answers UPnP or NAT-PMP is a device this build lacks: discovery finds none and says so at once
// (the task ends with null, the "no device" answer the caller logs), so no NatDevice is ever handed out.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Open.Nat
{
	/// <summary>Discovery methods; combined with |.</summary>
	[Flags]
	public enum PortMapper
	{
		Pmp = 1,
		Upnp = 2,
	}

	public enum Protocol
	{
		Tcp,
		Udp,
	}

	/// <summary>A port mapping rule: protocol, private and public port, lifetime (0 = permanent), description.</summary>
	public class Mapping
	{
		public Protocol Protocol { get; private set; }
		public IPAddress PrivateIP { get; set; }
		public int PrivatePort { get; private set; }
		public int PublicPort { get; private set; }
		public int Lifetime { get; private set; }
		public string Description { get; private set; }

		public Mapping(Protocol protocol, int privatePort, int publicPort, int lifetime, string description)
		{
			Protocol = protocol;
			PrivatePort = privatePort;
			PublicPort = publicPort;
			Lifetime = lifetime;
			Description = description;
			PrivateIP = IPAddress.None;
		}

		public override string ToString()
		{
			return string.Format("{0} {1} {2}:{3} -> {4} ({5}s)", Protocol, Description, PrivateIP, PrivatePort, PublicPort, Lifetime);
		}
	}

	/// <summary>A discovered router. Never created here, since no router is found.</summary>
	public abstract class NatDevice
	{
		public abstract IPAddress GetIPAddress();
		public abstract Task CreatePortMapAsync(Mapping mapping);
		public abstract Task DeletePortMapAsync(Mapping mapping);
		public abstract Task<IEnumerable<Mapping>> GetAllMappingsAsync();
		public abstract Task ReleaseMapping(Mapping mapping);
	}

	public class NatDiscoverer
	{
		/// <summary>
		/// Looks for a router with the given methods. None is present, so the search ends at once with null
		/// (or cancelled if the token was already cancelled).
		/// </summary>
		public Task<NatDevice> DiscoverDeviceAsync(PortMapper portMapper, CancellationTokenSource cancellationTokenSource)
		{
			if (cancellationTokenSource != null && cancellationTokenSource.IsCancellationRequested)
				return Task.FromCanceled<NatDevice>(cancellationTokenSource.Token);
			return Task.FromResult<NatDevice>(null);
		}
	}
}
