/*
 * Reads measurement values and datapoint metadata from a portal server and exposes them to COM
 * callers as numbers, text or null. Every instance opens its own client session from one static
 * connection. Before each connect, that connection takes the portal name, host and port from
 * kernel configuration. Each session gets a handler that logs in again with the database
 * credentials when a call is rejected for missing authentication, and then asks for the call to be
 * retried. Lookups return -1, a fallback value or null instead of throwing, and Connect probes the
 * session by asking for the system version.
 */
using System;
using System.Runtime.InteropServices;
using System.Data;
using System.Diagnostics;

using BData.Data;
using BData.DataAccessWorks;
using BData.Model.Measurements;
using BData.DbBasis.Filter;
using BData.Configurations;
using BData.Security;
using BData.Server;
using BData.VirtualData;

namespace OpcWritePortalConnector
{
	/// <summary>
	/// Severity passed to the logging delegate; NoErrorMessage sits below Debug at -1.
	/// </summary>
	public enum MessageErrorLevel
	{
		NoErrorMessage = -1,
		Debug = 0,
		Information = 1,
		Warning = 2,
		Severe = 3,
		Fatal = 4
	}

	[ClassInterface(ClassInterfaceType.None)]
	[Guid("13543A45-3EE8-4493-8F95-F2630B8547BB")]
	[ProgId("OpcWritePortalConnector.Lib")]
	[ComVisible(true)]
	public class OpcWritePortalConnector
	{
		// define a delegate, for logging messages to console
		public delegate void LogMessageToConsole(MessageErrorLevel msgType, string msg);
		/// <summary>
		/// While null, LogReportString discards every message.
		/// </summary>
		public LogMessageToConsole evLogMessageToConsole = null;        // handler pointer

		private ClientSession globalSession;
        public static readonly ClientConnection GlobalSinglePortalConnection;

        private string PortalVersion;

		/// <summary>
		/// Cuts messages to 1024 characters and prefixes Debug ones with "DBG: ". Any exception,
		/// whether from a null message or from the handler, is caught and written to the console,
		/// so logging never throws into the read or connect paths.
		/// </summary>
		public void LogReportString(MessageErrorLevel msgType, String msg)
		{
			try
			{
				if (null != evLogMessageToConsole)
				{
					if (msg.Length > 1024)
					{
						msg = msg.Substring(0, 1024);
					}
					if (msgType == MessageErrorLevel.Debug)
					{
						msg = "DBG: " + msg;
					}
					evLogMessageToConsole(msgType, msg);
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("evLogMessageToConsole exception: " + e.ToString());
			}
		}
		/// <summary>
		/// The static constructor has already built GlobalSinglePortalConnection. Each instance
		/// attaches its own GlobalRemotingHandler, so the login-retry guard is per session.
		/// </summary>
		public OpcWritePortalConnector()
		{
			globalSession = GlobalSinglePortalConnection.CreateClientSession();
			globalSession.RemotingException += new GlobalRemotingHandler().OnRemotingCallException;
		}
		/// <summary>
		/// Returns the first column of the first relation row found for the parent id, or -1 when
		/// there is no table or no row; the value passes through Convert.ToInt32 before widening to
		/// Int64.
		/// </summary>
		public Int64 GetNodeIDforRelationDp(Int64 id)
		{
			DataTable _data = globalSession.Domain.SelectNodeRelationOverParentID(id);
			if (null != _data)
			{
				if (_data.Rows.Count > 0)
				{
					return Convert.ToInt32(_data.Rows[0][0]);
				}
			}
			return -1;
		}
		/// <summary>
		/// Returns MEAS_TYPE_ID of the first measurement row, or -1 when nothing is found.
		/// </summary>
		public Int64 GetMeasurementTypeforRelationDp(Int64 id)
		{
			DataTable _data = globalSession.Common.SelectMessung(id);
			if (null != _data)
			{
				if (_data.Rows.Count > 0)
				{
					return Convert.ToInt32(((TB_MESSUNGDataTable)_data).GetFirstRow().MEAS_TYPE_ID);
				}
			}
			return -1;
		}
		/// <summary>
		/// Returns the third column of the first datapoint row, or 291 when the select gives no
		/// table or an empty one.
		/// </summary>
		public Int64 GetNodeDataTypeInformationfromDB(Int64 id)
		{
			DataTable _data = globalSession.Common.SelectDatapoint(id);
			Int64 vDataType = 291;
			if (null != _data)
			{
				if (_data.Rows.Count > 0)
				{
					return Convert.ToInt32(_data.Rows[0][2]);
				}
				return vDataType;
			}
			else
				return vDataType;
		}

		/// <summary>
		/// Reads the journal over the last DPCycle seconds in UTC, passing 2100 to the read, and
		/// uses only the first row. For example, DPCycle 60 asks for the past minute. Text rows
		/// return TEXT. Otherwise VALUE is returned as a double only for the measurement types
		/// listed below, and null for any other type. Read failures also give null.
		/// </summary>
		public Object ReadDatabaseInformationforDP(Int64 id, Int64 DPCycle, Boolean isText, Int64 meas_type)
		{
			System.DateTime sTime = System.DateTime.UtcNow;
			// Negating the cycle moves the start back in time, so the window is [now - DPCycle,
			// now].
			sTime = sTime.AddSeconds(DPCycle * -1);
			System.DateTime eTime = System.DateTime.UtcNow;

			if (id > 0)
			{
				try
				{


					TB_MSJO_TEMPLATEDataTable _data = globalSession.MsjoV7.Read(id, sTime, eTime, 2100, null, false, MsjoTimestamp.Default, null);
					if (null != _data)
					{
						if (_data.Rows.Count > 0)
						{
							var myRow = (TB_MSJO_TEMPLATERow)_data.Rows[0];
							if (isText)
							{
								return myRow.TEXT;
							}
							else
							{
								switch (meas_type)
								{
									case 4668:
									case 4669:
									case 4670:
									case 4671:
									case 4672:
										return Convert.ToDouble(myRow.VALUE);
									default:
										return null;
								}
							}
						}
					}
				}
				catch (Exception)
				{
					return null;
				}
			}
			return null;
		}
		/// <summary>
		/// Same window and read as the overload above, but a non-text result returns PVALUE as a
		/// double with no measurement-type filter.
		/// </summary>
		public Object ReadDatabaseInformationforDP(Int64 id, Int64 DPCycle, Boolean isText)
		{
			System.DateTime sTime = System.DateTime.UtcNow;
			sTime = sTime.AddSeconds(DPCycle * -1);
			System.DateTime eTime = System.DateTime.UtcNow;

			if (id > 0)
			{
				try
				{

					TB_MSJO_TEMPLATEDataTable _data = globalSession.MsjoV7.Read(id, sTime, eTime, 2100, null, false, MsjoTimestamp.Default, null);
					if (null != _data)
					{
						if (_data.Rows.Count > 0)
						{
							var myRow = (TB_MSJO_TEMPLATERow)_data.Rows[0];
							if (isText)
							{
								return myRow.TEXT;
							}
							else
							{
								return Convert.ToDouble(myRow.PVALUE);
							}
						}
					}
				}
				catch (Exception)
				{
					return null;
				}
			}
			return null;
		}
		/// <summary>
		/// Reads the MESZ journal over the DPCycle seconds that end at the given time, converted to
		/// local time rather than UTC. It returns the first row's long text or its MSJO_WERT as a
		/// double. The Debug messages between the Begin and End markers trace each call.
		/// </summary>
		public Object ReadDatabaseInformationforDP(Int64 id, System.DateTime datetime, Int64 DPCycle, Boolean isText)
		{
			System.DateTime sTime = datetime.ToLocalTime();
			sTime = sTime.AddSeconds(DPCycle * -1);
			System.DateTime eTime = datetime.ToLocalTime();

			LogReportString(MessageErrorLevel.Debug, "Begin--------------------------------------------------------------------");
			LogReportString(MessageErrorLevel.Debug, string.Format("ReadDatabaseInfo: for ID: {0}\n", id));
			LogReportString(MessageErrorLevel.Debug, string.Format("ReadDatabaseInfo: From: {0} to {1}\n", sTime, eTime));

			try
			{
				TB_MESZJOURNALDataTable _data = globalSession.Common.SelectMeszJournal(id, sTime, eTime);
				if (null != _data)
				{
					if (_data.Rows.Count > 0)
					{
						var myRow = (TB_MESZJOURNALRow)_data.Rows[0];
						if (isText)
						{
							// Typed row properties throw on DBNull, so a null long text is checked
							// first and returned as null.
							if(myRow.IsMSJO_LTEXTNull())
							{
							    LogReportString(MessageErrorLevel.Debug, "End----------------------------------------------------------------------");
								return null;
							}
							LogReportString(MessageErrorLevel.Debug, string.Format("ReadDatabaseInfo: Result: Time = {0}\n", myRow.MSJO_DATUM.ToString()));
							LogReportString(MessageErrorLevel.Debug, string.Format("ReadDatabaseInfo: Result: Value = {0}\n", myRow.MSJO_WERT.ToString()));
							LogReportString(MessageErrorLevel.Debug, "End----------------------------------------------------------------------");
							return myRow.MSJO_LTEXT;
						}
						else
						{
							LogReportString(MessageErrorLevel.Debug, string.Format("ReadDatabaseInfo: Result: Time = {0}\n", myRow.MSJO_DATUM.ToString()));
							LogReportString(MessageErrorLevel.Debug, string.Format("ReadDatabaseInfo: Result: Value = {0}\n", myRow.MSJO_WERT.ToString()));
							LogReportString(MessageErrorLevel.Debug, "End----------------------------------------------------------------------");
							return Convert.ToDouble(myRow.MSJO_WERT);
						}
					}
				}
				LogReportString(MessageErrorLevel.Debug, "ReadDatabaseInfo: no measurement found");
				LogReportString(MessageErrorLevel.Debug, "End----------------------------------------------------------------------");
				return null;
			}
			catch (Exception)
			{
				LogReportString(MessageErrorLevel.Debug, "ReadDatabaseInfo: no measurement found");
				LogReportString(MessageErrorLevel.Debug, "End----------------------------------------------------------------------");
				return null;
			}
		}
		/// <summary>
		/// Succeeds only when the server reports a non-empty system version, which is kept in
		/// PortalVersion and logged at Information. An empty version or any exception returns false
		/// and is logged only at Debug.
		/// </summary>
		public Boolean Connect()
		{
			try
			{
				LogReportString(MessageErrorLevel.Debug, "OpcWritePortalConnector: Connect");

				PortalVersion = globalSession.Session.GetBDataSystemVersion();
				if (PortalVersion != string.Empty)
				{
					LogReportString(MessageErrorLevel.Information, string.Format("OpcWritePortalConnector: Connect -> Version= {0}", PortalVersion.ToString()));
					return true;
				}
				else
				{
					LogReportString(MessageErrorLevel.Debug, "OpcWritePortalConnector: Connect failed");
					return false;
				}
			}
			catch (Exception)
			{
				LogReportString(MessageErrorLevel.Debug, "OpcWritePortalConnector: Connect failed");
				return false;
			}
		}
        /// <summary>
        /// Runs once before any instance is made; the shared connection is tagged with the
        /// definitions version string.
        /// </summary>
        static OpcWritePortalConnector()
        {
            GlobalSinglePortalConnection = new ClientConnection(BDataConfiguration.BDataDefinitionsVersion.ToString())
            {
                    PrepareConnectCallback = GlobalSinglePortalConnection_PrepareConnect
            };
        }

        /// <summary>
        /// Invoked before the connection connects. It reads name, host and port from
        /// KernelConfiguration on each call rather than caching them.
        /// </summary>
        static void GlobalSinglePortalConnection_PrepareConnect(object sender, RemotingLib.ClientEventArgs.PrepareConnect e)
        {
            if (Debugger.IsAttached) Console.WriteLine("DBG:  GlobalSinglePortalConnection_PrepareConnect");

            e.Name = KernelConfiguration.Instance.portalName.Value;
            e.Host = KernelConfiguration.Instance.portalHost.Value;
            e.Port = KernelConfiguration.Instance.portalPort.Value;
        }
    }

	/// <summary>
	/// Recovers remoting calls that failed because the session was anonymous or unauthenticated.
	/// </summary>
	public class GlobalRemotingHandler
	{
		private Boolean isLoginRetryActive = false;

		/// <summary>
		/// Other exceptions are left untouched. For the two authentication failures it tries a
		/// login with the stored database UID and PWD, and sets call.retry only if the login is
		/// accepted; otherwise retry stays unset.
		/// </summary>
		public void OnRemotingCallException(Object sender, RemotingLib.ClientEventArgs.CallException callException)
		{
			var call = callException.Call;

			if (call.returnedException is AnonymousNotAllowedException || call.returnedException is UserAuthentificationRequiredException)
			{
				if (Debugger.IsAttached) Console.WriteLine("DBG: OnRemotingCallException");

				// The flag stops a nested authentication failure raised by the login call itself
				// from starting another login; finally clears it even when the login throws.
				if (isLoginRetryActive == false)
				{
					isLoginRetryActive = true;
					try
					{
						string logonID = DataBaseConfiguration.Instance.Connection2011.UID;
						string password = DataBaseConfiguration.Instance.Connection2011.PWD;

						var session = callException.Session as ClientSession;

						Credentials credentials = Credentials.CreateForUsernameAndPassword(logonID, password);
						LoginAttemptResult attemptResult = session.Session.TryToChangeIdentity2014(credentials);

						if (attemptResult.IsLoginAccepted)
						{
							call.retry = true;
						}
					}
					finally
					{
						isLoginRetryActive = false;
					}
				}
			}
		}
	}
}
