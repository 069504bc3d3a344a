/*
 * Exercises the OPC write portal connector against in-process portals started at localhost:4711,
 * selecting one through the static configuration. Most tests fill a portal's tables, then check
 * the connector's results and the lines it logs through evLogMessageToConsole into the log list.
 */
using System;
using System.Collections.Generic;
using BData.Configurations;
using BData.Server;
using OpcWritePortalConnector;
using Xunit;

// KernelConfiguration and DataBaseConfiguration are static: no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ConnectorTests
{
	/// <summary>
	/// Holds "level message" strings. xUnit makes a new class instance for each test, so each test
	/// starts with an empty list.
	/// </summary>
	readonly List<string> log = new List<string>();

	/// <summary>
	/// Host stays at the configured default, localhost. Setting the name before construction picks
	/// which started portal this connector reaches.
	/// </summary>
	OpcWritePortalConnector.OpcWritePortalConnector Connector(string portalName)
	{
		KernelConfiguration.Instance.portalName.Value = portalName;
		KernelConfiguration.Instance.portalPort.Value = 4711;
		var connector = new OpcWritePortalConnector.OpcWritePortalConnector();
		connector.evLogMessageToConsole = (level, msg) => log.Add(level + " " + msg);
		return connector;
	}

	/// <summary>
	/// Start replaces any portal already under the same name, host and port, so each test uses its
	/// own name.
	/// </summary>
	static Portal Start(string name) { return new Portal("7.4.1").Start(name, "localhost", 4711); }

	[Fact]
	public void ConnectReadsVersionFromConfiguredPortal()
	{
		Start("connect");
		Assert.True(Connector("connect").Connect());
		Assert.Contains("Information OpcWritePortalConnector: Connect -> Version= 7.4.1", log);
		// No portal is started under "nowhere", so every call fails and Connect gives false.
		Assert.False(Connector("nowhere").Connect());
	}

	[Fact]
	public void RefusedCallLogsInAndRetries()
	{
		var portal = Start("login");
		portal.AnonymousAllowed = false;
		portal.Users["opc"] = "secret";
		DataBaseConfiguration.Instance.Connection2011.UID = "opc";
		DataBaseConfiguration.Instance.Connection2011.PWD = "wrong";
		// The wrong password keeps the login refused, so Connect fails; the second connector,
		// given the right password, succeeds.
		Assert.False(Connector("login").Connect());
		DataBaseConfiguration.Instance.Connection2011.PWD = "secret";
		Assert.True(Connector("login").Connect());
	}

	[Fact]
	public void LooksUpNodeMeasurementTypeAndDataType()
	{
		var portal = Start("lookup");
		portal.NodeRelations.Rows.Add(12L, 5L);
		portal.Measurements.Rows.Add(5L, 4670L);
		portal.Datapoints.Rows.Add(5L, "flow", 7L);
		var connector = Connector("lookup");
		Assert.Equal(12, connector.GetNodeIDforRelationDp(5));
		// Relations are looked up by parent. Datapoint 5 is parent of node 12, and nothing has 12
		// as parent, so that gives -1.
		Assert.Equal(-1, connector.GetNodeIDforRelationDp(12));
		Assert.Equal(4670, connector.GetMeasurementTypeforRelationDp(5));
		Assert.Equal(-1, connector.GetMeasurementTypeforRelationDp(6));
		Assert.Equal(7, connector.GetNodeDataTypeInformationfromDB(5));
		// Datapoint 6 is absent, and the connector then gives 291 rather than -1.
		Assert.Equal(291, connector.GetNodeDataTypeInformationfromDB(6));
	}

	[Fact]
	public void ReadsNewestEntryOfTheLastCycle()
	{
		var portal = Start("latest");
		var now = DateTime.UtcNow;
		portal.Journal.Rows.Add(5L, now.AddSeconds(-20), 1.0, 2.0, "old");
		portal.Journal.Rows.Add(5L, now.AddSeconds(-5), 3.0, 4.0, "on");
		portal.Journal.Rows.Add(6L, now.AddSeconds(-1), 5.0, 6.0, "other");
		var connector = Connector("latest");
		// Both rows of datapoint 5 lie within 60 s, and the 5 s old one wins: TEXT "on", PVALUE
		// 4.0. The newer row belongs to datapoint 6 and is ignored.
		Assert.Equal("on", connector.ReadDatabaseInformationforDP(5, 60, true));
		Assert.Equal(4.0, connector.ReadDatabaseInformationforDP(5, 60, false));
		Assert.Equal(3.0, connector.ReadDatabaseInformationforDP(5, 60, false, 4672));
		Assert.Null(connector.ReadDatabaseInformationforDP(5, 60, false, 4673));
		Assert.Null(connector.ReadDatabaseInformationforDP(0, 60, false));
		// With a 2 s cycle the 5 s old entry falls outside, so nothing is found.
		Assert.Null(connector.ReadDatabaseInformationforDP(5, 2, false, 4668));
	}

	[Fact]
	public void ReadsNewestEntryBeforeATime()
	{
		var portal = Start("attime");
		var time = DateTime.UtcNow.AddHours(-1);
		portal.Journal.Rows.Add(5L, time.AddSeconds(-30), 1.0, 2.0, null);
		portal.Journal.Rows.Add(5L, time.AddSeconds(-10), 3.0, 4.0, "on");
		portal.Journal.Rows.Add(5L, time.AddSeconds(10), 5.0, 6.0, "later");
		var connector = Connector("attime");
		// The entries are at T-30, T-10 and T+10 s, so the newest at or before T is T-10. It gives
		// text "on", and its VALUE 3 is logged.
		Assert.Equal("on", connector.ReadDatabaseInformationforDP(5, time, 60, true));
		Assert.Contains("Debug DBG: ReadDatabaseInfo: Result: Value = 3\n", log);
		Assert.Equal(1.0, connector.ReadDatabaseInformationforDP(5, time.AddSeconds(-20), 60, false));
		// At T-20 only the T-30 entry qualifies. Its VALUE is 1.0 and its TEXT null.
		Assert.Null(connector.ReadDatabaseInformationforDP(5, time.AddSeconds(-20), 60, true));
		// At T-40 no entry lies in the 60 s up to that time.
		Assert.Null(connector.ReadDatabaseInformationforDP(5, time.AddSeconds(-40), 60, false));
		Assert.Equal("Debug DBG: ReadDatabaseInfo: no measurement found", log[log.Count - 2]);
	}

	[Fact]
	public void LogReportStringMarksDebugAndCutsLongMessages()
	{
		var connector = Connector("log");
		// The 2000-character message is cut to 1024 and gets the "DBG: " mark. The Warning passes
		// unmarked.
		connector.LogReportString(MessageErrorLevel.Debug, new string('x', 2000));
		connector.LogReportString(MessageErrorLevel.Warning, "hot");
		Assert.Equal(new[] { "Debug DBG: " + new string('x', 1024), "Warning hot" }, log);
	}
}
