// Stand-in for B.Data's client connection and its portal server (the maker's product, not served by any registry):
// an in-process portal, started under a name, host and port, that answers the OPC write portal connector's calls from its own tables.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using BData.Data;
using BData.DataAccessWorks;
using BData.DbBasis.Filter;
using BData.Model.Measurements;
using BData.Security;
using BData.Server;
using BData.VirtualData;
using RemotingLib.ClientEventArgs;

namespace RemotingLib.ClientEventArgs
{
	public class PrepareConnect
	{
		public string Name { get; set; }
		public string Host { get; set; }
		public int Port { get; set; }
	}

	public class RemotingCall
	{
		public Exception returnedException;
		public bool retry;
	}

	public class CallException
	{
		public RemotingCall Call { get; internal set; }
		public object Session { get; internal set; }
	}
}

namespace BData.Server
{
	public class Portal
	{
		static readonly Dictionary<string, Portal> started = new Dictionary<string, Portal>();

		public readonly string Version;
		public bool AnonymousAllowed = true;
		public readonly Dictionary<string, string> Users = new Dictionary<string, string>();
		public readonly DataTable Datapoints = new DataTable { Columns = { { "DP_ID", typeof(long) }, { "NAME", typeof(string) }, { "DATA_TYPE", typeof(long) } } };
		public readonly DataTable NodeRelations = new DataTable { Columns = { { "NODE_ID", typeof(long) }, { "PARENT_ID", typeof(long) } } };
		public readonly TB_MESSUNGDataTable Measurements = new TB_MESSUNGDataTable();
		public readonly TB_MSJO_TEMPLATEDataTable Journal = new TB_MSJO_TEMPLATEDataTable();

		public Portal(string version) { Version = version; }

		public Portal Start(string name, string host, int port)
		{
			lock (started) started[Key(name, host, port)] = this;
			return this;
		}

		internal static Portal Find(string name, string host, int port)
		{
			lock (started) return started.TryGetValue(Key(name, host, port), out var portal) ? portal : null;
		}

		static string Key(string name, string host, int port) { return name + "@" + host + ":" + port; }

		internal static T Copy<T>(T table, IEnumerable<DataRow> rows) where T : DataTable
		{
			var result = (T)table.Clone();
			foreach (var row in rows) result.ImportRow(row);
			return result;
		}

		internal DataRow[] SelectJournal(long id, DateTime from, DateTime to)
		{
			return Journal.Select(string.Format(CultureInfo.InvariantCulture,
				"DP_ID = {0} AND TIME >= #{1:yyyy-MM-dd HH:mm:ss.fffffff}# AND TIME <= #{2:yyyy-MM-dd HH:mm:ss.fffffff}#", id, from, to), "TIME DESC");
		}
	}

	public class ClientConnection
	{
		public EventHandler<PrepareConnect> PrepareConnectCallback { get; set; }

		public ClientConnection(string definitionsVersion) { }

		public ClientSession CreateClientSession()
		{
			var e = new PrepareConnect();
			PrepareConnectCallback?.Invoke(this, e);
			return new ClientSession(Portal.Find(e.Name, e.Host, e.Port));
		}
	}

	public class ClientSession
	{
		readonly Portal portal;
		internal bool loggedIn;

		public event EventHandler<CallException> RemotingException;
		public SessionService Session { get; }
		public CommonService Common { get; }
		public DomainService Domain { get; }
		public MsjoV7Service MsjoV7 { get; }

		internal ClientSession(Portal portal)
		{
			this.portal = portal;
			Session = new SessionService { session = this };
			Common = new CommonService { session = this };
			Domain = new DomainService { session = this };
			MsjoV7 = new MsjoV7Service { session = this };
		}

		// Every call to the portal passes here; a refused call is offered to RemotingException, and runs again when its handler sets retry.
		internal T Call<T>(Func<Portal, T> body, bool anonymousAllowed = false)
		{
			while (true)
			{
				try
				{
					if (portal == null) throw new InvalidOperationException("No portal answers at the configured name, host and port.");
					if (!loggedIn && !anonymousAllowed && !portal.AnonymousAllowed) throw new AnonymousNotAllowedException();
					return body(portal);
				}
				catch (Exception e)
				{
					var call = new RemotingCall { returnedException = e };
					RemotingException?.Invoke(this, new CallException { Call = call, Session = this });
					if (!call.retry) throw;
				}
			}
		}
	}
}

namespace BData.DataAccessWorks
{
	public class SessionService
	{
		internal ClientSession session;

		public string GetBDataSystemVersion() { return session.Call(p => p.Version); }

		public LoginAttemptResult TryToChangeIdentity2014(Credentials credentials)
		{
			return session.Call(p =>
			{
				var accepted = p.Users.TryGetValue(credentials.Username, out var password) && password == credentials.Password;
				session.loggedIn |= accepted;
				return new LoginAttemptResult { IsLoginAccepted = accepted };
			}, true);
		}
	}

	public class CommonService
	{
		internal ClientSession session;

		public DataTable SelectDatapoint(long id) { return session.Call(p => Portal.Copy(p.Datapoints, p.Datapoints.Select("DP_ID = " + id))); }

		public TB_MESSUNGDataTable SelectMessung(long id) { return session.Call(p => Portal.Copy(p.Measurements, p.Measurements.Select("MESS_ID = " + id))); }

		public TB_MESZJOURNALDataTable SelectMeszJournal(long id, DateTime from, DateTime to)
		{
			return session.Call(p =>
			{
				var result = new TB_MESZJOURNALDataTable();
				// This older call takes and gives local times; the journal holds UTC.
				foreach (var row in p.SelectJournal(id, from.ToUniversalTime(), to.ToUniversalTime()))
					result.Rows.Add(((DateTime)row["TIME"]).ToLocalTime(), row["VALUE"], row["TEXT"]);
				return result;
			});
		}
	}

	public class DomainService
	{
		internal ClientSession session;

		public DataTable SelectNodeRelationOverParentID(long id) { return session.Call(p => Portal.Copy(p.NodeRelations, p.NodeRelations.Select("PARENT_ID = " + id))); }
	}

	public class MsjoV7Service
	{
		internal ClientSession session;

		// The connector passes no filter and no virtual data options, with the default timestamp; the stand-in reads the stored journal as it is.
		public TB_MSJO_TEMPLATEDataTable Read(long id, DateTime from, DateTime to, int maxRows, MsjoFilter filter, bool withVirtualData, MsjoTimestamp timestamp, VirtualDataOptions virtualData)
		{
			return session.Call(p => Portal.Copy(p.Journal, p.SelectJournal(id, from, to).Take(maxRows)));
		}
	}
}
