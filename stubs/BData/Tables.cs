// Stand-in for B.Data's typed tables (the maker's product, not served by any registry):
// DataTable subclasses with the columns and row members the OPC write portal connector reads.
using System;
using System.Data;

namespace BData.Data
{
	public class TB_MESSUNGDataTable : DataTable
	{
		public TB_MESSUNGDataTable()
		{
			Columns.Add("MESS_ID", typeof(long));
			Columns.Add("MEAS_TYPE_ID", typeof(long));
		}

		protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new TB_MESSUNGRow(builder); }

		public TB_MESSUNGRow GetFirstRow() { return (TB_MESSUNGRow)Rows[0]; }
	}

	public class TB_MESSUNGRow : DataRow
	{
		public TB_MESSUNGRow(DataRowBuilder builder) : base(builder) { }

		public long MEAS_TYPE_ID { get { return (long)this["MEAS_TYPE_ID"]; } }
	}

	public class TB_MESZJOURNALDataTable : DataTable
	{
		public TB_MESZJOURNALDataTable()
		{
			Columns.Add("MSJO_DATUM", typeof(DateTime));
			Columns.Add("MSJO_WERT", typeof(double));
			Columns.Add("MSJO_LTEXT", typeof(string));
		}

		protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new TB_MESZJOURNALRow(builder); }
	}

	public class TB_MESZJOURNALRow : DataRow
	{
		public TB_MESZJOURNALRow(DataRowBuilder builder) : base(builder) { }

		public DateTime MSJO_DATUM { get { return (DateTime)this["MSJO_DATUM"]; } }
		public double MSJO_WERT { get { return (double)this["MSJO_WERT"]; } }
		public string MSJO_LTEXT { get { return (string)this["MSJO_LTEXT"]; } }

		public bool IsMSJO_LTEXTNull() { return IsNull("MSJO_LTEXT"); }
	}
}

namespace BData.Model.Measurements
{
	public enum MsjoTimestamp { Default }

	// The portal's journal: one row per value of a datapoint, TIME in UTC.
	public class TB_MSJO_TEMPLATEDataTable : DataTable
	{
		public TB_MSJO_TEMPLATEDataTable()
		{
			Columns.Add("DP_ID", typeof(long));
			Columns.Add("TIME", typeof(DateTime));
			Columns.Add("VALUE", typeof(double));
			Columns.Add("PVALUE", typeof(double));
			Columns.Add("TEXT", typeof(string));
		}

		protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new TB_MSJO_TEMPLATERow(builder); }
	}

	public class TB_MSJO_TEMPLATERow : DataRow
	{
		public TB_MSJO_TEMPLATERow(DataRowBuilder builder) : base(builder) { }

		public double VALUE { get { return (double)this["VALUE"]; } }
		public double PVALUE { get { return (double)this["PVALUE"]; } }
		public string TEXT { get { return this["TEXT"] as string; } }
	}
}

// Types of MsjoV7.Read's arguments that the connector passes as null.
namespace BData.DbBasis.Filter
{
	public class MsjoFilter { }
}

namespace BData.VirtualData
{
	public class VirtualDataOptions { }
}
