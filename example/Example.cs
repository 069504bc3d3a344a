/*
 * Starts an in-process portal named BData on localhost:4711 that refuses anonymous calls and holds
 * one datapoint with its relation, measurement and two journal entries. It then aims the
 * configuration at that portal and prints the result of the connector's connect, lookups and
 * reads.
 */
#:project ../src/OpcDaWriter/OpcDaWriter.csproj
// The OPC DA writer's part: a stand-in B.Data portal with a few datapoints, then the connector's lookups and reads.
using System;
using BData.Configurations;
using BData.Server;

var portal = new Portal("7.4.1").Start("BData", "localhost", 4711);
// With anonymous calls refused, every portal call except the login throws until the session logs
// in as a user listed in Users.
portal.AnonymousAllowed = false;
portal.Users["opc"] = "secret";
portal.Datapoints.Rows.Add(5L, "flow", 7L);
portal.NodeRelations.Rows.Add(12L, 5L);
portal.Measurements.Rows.Add(5L, 4670L);
portal.Journal.Rows.Add(5L, DateTime.UtcNow.AddSeconds(-30), 3.5, 3.25, null);
portal.Journal.Rows.Add(5L, DateTime.UtcNow.AddSeconds(-10), 4.5, 4.25, "running");

// Name and port must match the Start call above, or the connector reaches no portal.
KernelConfiguration.Instance.portalName.Value = "BData";
KernelConfiguration.Instance.portalPort.Value = 4711;
DataBaseConfiguration.Instance.Connection2011.UID = "opc";
DataBaseConfiguration.Instance.Connection2011.PWD = "secret";

var connector = new OpcWritePortalConnector.OpcWritePortalConnector();
connector.evLogMessageToConsole = (level, msg) => Console.WriteLine($"{level}: {msg}");
Console.WriteLine($"Connect: {connector.Connect()}");
Console.WriteLine($"Node of 5: {connector.GetNodeIDforRelationDp(5)}");
Console.WriteLine($"Measurement type of 5: {connector.GetMeasurementTypeforRelationDp(5)}");
Console.WriteLine($"Data type of 5: {connector.GetNodeDataTypeInformationfromDB(5)}");
// Both entries lie within 60 s, so the one 10 s old wins. True prints its text "running" and false
// prints its PVALUE 4.25.
Console.WriteLine($"Latest text: {connector.ReadDatabaseInformationforDP(5, 60, true)}");
Console.WriteLine($"Latest PVALUE: {connector.ReadDatabaseInformationforDP(5, 60, false)}");
Console.WriteLine($"Latest VALUE of type 4670: {connector.ReadDatabaseInformationforDP(5, 60, false, 4670)}");
// Here the newest entry at or before the time, 30 s old, counts; false gives its VALUE 3.5.
Console.WriteLine($"Value 20 s ago: {connector.ReadDatabaseInformationforDP(5, DateTime.UtcNow.AddSeconds(-20), 60, false)}");
