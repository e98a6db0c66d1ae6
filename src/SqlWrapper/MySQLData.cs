/*
 * Wraps MySQL access behind IDbMethods with two styles of call. Stored procedure calls go through
 * CreateCommand, which reuses the connection in the con field and leaves the built command in cmd.
 * GetOutValue then reads parameter values back from that same command, so it must run after
 * RunProc and before the next RunProc replaces cmd. The plain SQL methods instead open, use and
 * dispose their own local connection and command on every call, so they leave the shared fields
 * untouched. GetSqlParameter builds the parameters that callers pass to RunProc.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace ELLERIX.SqlWrapper
{
	public class MySQLData : IDbMethods, IDisposable
	{
		/// <summary>
		/// Shared by CreateCommand and every RunProc overload; the plain SQL methods declare a
		/// local con that hides this field.
		/// </summary>
		private MySql.Data.MySqlClient.MySqlConnection con = null;
		/// <summary>
		/// Holds the most recent stored procedure command; out values stay readable through
		/// GetOutValue until the next CreateCommand overwrites it.
		/// </summary>
		MySql.Data.MySqlClient.MySqlCommand cmd = null;
		MySql.Data.MySqlClient.MySqlDataAdapter da = null;

		public string ConnString { get; set; }
		public IDbConnection Connection { get; set; }
		public int CommandTimeOut { get; set; }

		public MySQLData() { }

		/// <summary>
		/// The timeout defaults to 20 seconds and 0 keeps that default, so (s, 0) gives 20 while
		/// (s, 45) gives 45.
		/// </summary>
		public MySQLData(string connString, int cmdTimeOut)
		{
			this.ConnString = connString;
			this.CommandTimeOut = 20;

			if (cmdTimeOut != 0)
				this.CommandTimeOut = cmdTimeOut;
			this.Connection = null;
		}

		/// <summary>
		/// A new connection is built only when none exists or the current one is Closed; a
		/// connection in any other state is reused as it is.
		/// </summary>
		public void OpenConnection()
		{
			if (con == null || con.State == ConnectionState.Closed)
			{
				con = new MySql.Data.MySqlClient.MySqlConnection(ConnString);
				con.Open();
			}
		}

		public void ClosConnection()
		{
			if (con != null && (con.State == ConnectionState.Open))
				con.Close();
		}

		/// <summary>
		/// Only the connection is disposed here, and only when it is Open or Closed; cmd and da are
		/// left as they are.
		/// </summary>
		public void Dispose()
		{
			if ((con != null) && (con.State == ConnectionState.Open || con.State == ConnectionState.Closed))
				con.Dispose();
		}

		/// <summary>
		/// Each call opens the shared connection if needed and replaces cmd, so parameters and out
		/// values of the previous call are no longer reachable.
		/// </summary>
		public void CreateCommand(string procName, List<IDataParameter> prams)
		{
			this.OpenConnection();

			cmd = new MySql.Data.MySqlClient.MySqlCommand(procName, con);

			cmd.CommandType = CommandType.StoredProcedure;
			cmd.CommandTimeout = this.CommandTimeOut;

			if (prams != null)
			{
				foreach (IDataParameter parameter in prams)
				{
					cmd.Parameters.Add(parameter);
				}
			}
			//return parameter to get response or result
			cmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("ReturnValue", MySql.Data.MySqlClient.MySqlDbType.Int32, 4,ParameterDirection.Input, false, 0, 0, string.Empty, DataRowVersion.Default, null));
		}

		/// <summary>
		/// Maps the shared SqlType to a MySqlDbType, and any type not listed keeps the VarChar
		/// default. Every name gets a "v_" prefix, which GetOutValue(string) adds again, so callers
		/// pass the bare name to both; ("id", Int, 0, Input, 5) yields parameter "v_id" of type
		/// Int32 with no size.
		/// </summary>
		public IDataParameter GetSqlParameter(string ParamName, SqlType DbType, int Size, ParameterDirection Direction, object Value)
		{
			IDataParameter idpOut;
			MySql.Data.MySqlClient.MySqlDbType mdtType = MySql.Data.MySqlClient.MySqlDbType.VarChar;

			switch (DbType)
			{
				case SqlType.BigInt:
					mdtType = MySql.Data.MySqlClient.MySqlDbType.Int64;
					break;
				case SqlType.Binary:
					mdtType = MySql.Data.MySqlClient.MySqlDbType.Binary;
					break;
				case SqlType.Bit:
					mdtType = MySql.Data.MySqlClient.MySqlDbType.Bit;
					break;
				case SqlType.Char:
					mdtType = MySql.Data.MySqlClient.MySqlDbType.VarChar;
					break;
				case SqlType.Decimal:
					mdtType = MySql.Data.MySqlClient.MySqlDbType.Decimal;
					break;
				case SqlType.Float:
					mdtType = MySql.Data.MySqlClient.MySqlDbType.Float;
					break;
				case SqlType.Image:
					mdtType = MySql.Data.MySqlClient.MySqlDbType.Text;
					break;
				case SqlType.Int:
					mdtType = MySql.Data.MySqlClient.MySqlDbType.Int32;
					break;
				case SqlType.NChar:
					mdtType = MySql.Data.MySqlClient.MySqlDbType.Text;
					break;
				case SqlType.NText:
					mdtType = MySql.Data.MySqlClient.MySqlDbType.Text;
					break;
				case SqlType.NVarChar:
				case SqlType.NVarCharMax:
					mdtType = MySql.Data.MySqlClient.MySqlDbType.Text;
					break;
				case SqlType.SmallInt:
					mdtType = MySql.Data.MySqlClient.MySqlDbType.Int16;
					break;
				case SqlType.Text:
					mdtType = MySql.Data.MySqlClient.MySqlDbType.Text;
					break;
				case SqlType.DateTime:
					mdtType = MySql.Data.MySqlClient.MySqlDbType.DateTime;
					// Empty or unparseable values become DBNull; a null Value makes ToString
					// throw, and the catch turns that into DBNull as well.
					try
					{
						if (!string.IsNullOrEmpty(Value.ToString()))
						{
							Value = Convert.ToDateTime(Value);
						}
						else { Value = DBNull.Value; }
					}
					catch
					{
						Value = DBNull.Value;
					}
					break;
				// TinyInt maps to Int16, the same as SmallInt.
				case SqlType.TinyInt:
					mdtType = MySql.Data.MySqlClient.MySqlDbType.Int16;
					break;
				case SqlType.VarBinary:
					mdtType = MySql.Data.MySqlClient.MySqlDbType.VarBinary;
					break;
				case SqlType.VarChar:
				case SqlType.VarCharMax:
					mdtType = MySql.Data.MySqlClient.MySqlDbType.VarChar;
					break;
			}

			// Size is applied only when positive, so 0 or a negative size leaves the provider's
			// default.
			if (Size > 0)
				idpOut = new MySql.Data.MySqlClient.MySqlParameter("v_" + ParamName, mdtType, Size);
			else
				idpOut = new MySql.Data.MySqlClient.MySqlParameter("v_" + ParamName, mdtType);

			idpOut.Direction = Direction;
			// Input, InputOutput and ReturnValue parameters always get Value; an Output parameter
			// gets it only when it is non-null.
			if (Direction != ParameterDirection.Output || Value != null)
				idpOut.Value = Value;

			return idpOut;
		}

		/// <summary>
		/// Returns the row count that ExecuteNonQuery reports for the procedure.
		/// </summary>
		public int RunProc(string procName, List<IDataParameter> prams)
		{
			this.CreateCommand(procName, prams);
			return cmd.ExecuteNonQuery();
		}
		/// <summary>
		/// ExecuteScalar yields the first column of the first row of the first result set.
		/// </summary>
		public void RunProc(string procName, List<IDataParameter> prams, out object objResult)
		{
			this.CreateCommand(procName, prams);
			objResult = cmd.ExecuteScalar();
		}
		public void RunProc(string procName, List<IDataParameter> prams, out DataTable dataTable)
		{
			this.CreateCommand(procName, prams);
			da = new MySql.Data.MySqlClient.MySqlDataAdapter(cmd);
			dataTable = new DataTable("DATA_TABLE");
			da.Fill(dataTable);
		}
		/// <summary>
		/// With CloseConnection, closing the reader also closes con, and the next OpenConnection
		/// then sees Closed and builds a fresh connection.
		/// </summary>
		public void RunProc(String procName, List<IDataParameter> prams, out IDataReader dataReader, int tablesCount)
		{
			this.CreateCommand(procName, prams);
			dataReader = cmd.ExecuteReader(CommandBehavior.CloseConnection);
		}
		/// <summary>
		/// Fill adds one DataTable to the set for each result set the procedure returns.
		/// </summary>
		public void RunProc(string procName, List<IDataParameter> prams, out DataSet dsResult, int tablesCount)
		{
			dsResult = new DataSet();
			this.CreateCommand(procName, prams);

			da = new MySql.Data.MySqlClient.MySqlDataAdapter(cmd);
			da.Fill(dsResult);
		}

		/// <summary>
		/// Works on its own local connection, so out values still held in the shared cmd survive
		/// this call.
		/// </summary>
		public int ExecuteSQL(string strQry)
		{
			MySql.Data.MySqlClient.MySqlConnection con = null;
			MySql.Data.MySqlClient.MySqlCommand cmd = null;
			try
			{
				con = new MySql.Data.MySqlClient.MySqlConnection(this.ConnString);
				if (con.State == ConnectionState.Closed)
					con.Open();
				// The session wait timeout is prepended as a separate statement; with
				// CommandTimeOut 20, "DELETE FROM t" becomes "SET SESSION WAIT_TIMEOUT=20;DELETE
				// FROM t".
				strQry = "SET SESSION WAIT_TIMEOUT=" + this.CommandTimeOut + ";" + strQry;
				cmd = new MySql.Data.MySqlClient.MySqlCommand(strQry, con);

				return cmd.ExecuteNonQuery();
			}
			catch (Exception ex)
			{
				throw ex;
			}
			finally
			{
				if (cmd != null)
					cmd.Dispose();
				cmd = null;
				if (con != null)
				{
					if (con.State == ConnectionState.Open)
						con.Close();
					con.Dispose();
				}
				con = null;
			}
		}

		/// <summary>
		/// Same open, prepend, run and dispose pattern as ExecuteSQL, with the results filled into
		/// a new DataTable.
		/// </summary>
		public DataTable GetSqlDataTable(string sqlQry)
		{
			MySql.Data.MySqlClient.MySqlConnection con = null;
			MySql.Data.MySqlClient.MySqlCommand cmd = null;
			DataTable dtRet = new DataTable();
			MySql.Data.MySqlClient.MySqlDataAdapter da = null;

			try
			{
				con = new MySql.Data.MySqlClient.MySqlConnection(this.ConnString);
				if (con.State == ConnectionState.Closed)
					con.Open();

				sqlQry = "SET SESSION WAIT_TIMEOUT=" + this.CommandTimeOut + ";" + sqlQry;

				cmd = new MySql.Data.MySqlClient.MySqlCommand(sqlQry, con);
				da = new MySql.Data.MySqlClient.MySqlDataAdapter(cmd);

				da.Fill(dtRet);
			}
			catch (Exception ex)
			{
				throw ex;
			}
			finally
			{
				if (cmd != null)
					cmd.Dispose();
				da = null;
				cmd = null;
				if (con != null)
				{
					if (con.State == ConnectionState.Open)
						con.Close();
					con.Dispose();
				}
				con = null;
			}

			return dtRet;
		}

		/// <summary>
		/// Same pattern again, with every result set filled into a new DataSet.
		/// </summary>
		public DataSet GetSqlDataSet(string sqlQry)
		{
			MySql.Data.MySqlClient.MySqlConnection con = null;
			MySql.Data.MySqlClient.MySqlCommand cmd = null;
			DataSet dsRet = new DataSet();
			MySql.Data.MySqlClient.MySqlDataAdapter da = null;

			try
			{
				con = new MySql.Data.MySqlClient.MySqlConnection(this.ConnString);
				if (con.State == ConnectionState.Closed)
					con.Open();
				sqlQry = "SET SESSION WAIT_TIMEOUT=" + this.CommandTimeOut + ";" + sqlQry;
				cmd = new MySql.Data.MySqlClient.MySqlCommand(sqlQry, con);
				da = new MySql.Data.MySqlClient.MySqlDataAdapter(cmd);

				da.Fill(dsRet);
			}
			catch (Exception ex)
			{
				throw ex;
			}
			finally
			{
				if (cmd != null)
					cmd.Dispose();
				da = null;
				cmd = null;
				if (con != null)
				{
					if (con.State == ConnectionState.Open)
						con.Close();
					con.Dispose();
				}
				con = null;

			}

			return dsRet;
		}

		public void BulkCopy(string tableName, DataTable dataTable)
		{
			// "LIMIT 0" fetches only the destination schema, from which the command builder
			// generates the INSERT used by Update.
			using (MySql.Data.MySqlClient.MySqlConnection con = new MySql.Data.MySqlClient.MySqlConnection(this.ConnString))
			using (MySql.Data.MySqlClient.MySqlDataAdapter da = new MySql.Data.MySqlClient.MySqlDataAdapter("SELECT * FROM " + tableName + " LIMIT 0", con))
			using (MySql.Data.MySqlClient.MySqlCommandBuilder builder = new MySql.Data.MySqlClient.MySqlCommandBuilder(da))
			{
				DataTable dtDest = new DataTable();
				da.Fill(dtDest);
				// Rows are copied by ItemArray, so source columns must be in the same order and
				// count as the destination table's columns.
				foreach (DataRow row in dataTable.Rows) dtDest.Rows.Add(row.ItemArray);
				// Every copied row is in the Added state, so Update inserts each one.
				da.Update(dtDest);
			}
		}

		/// <summary>
		/// Expects a query whose first cell is a number, such as a COUNT; a result of 42 comes back
		/// as the int 42.
		/// </summary>
		public int GetRecCount(string strQry)
		{
			MySql.Data.MySqlClient.MySqlConnection con = null;
			MySql.Data.MySqlClient.MySqlCommand cmd = null;

			try
			{
				con = new MySql.Data.MySqlClient.MySqlConnection(this.ConnString);
				if (con.State == ConnectionState.Closed)
					con.Open();
				strQry = "SET SESSION WAIT_TIMEOUT=" + this.CommandTimeOut + ";" + strQry;
				cmd = new MySql.Data.MySqlClient.MySqlCommand(strQry, con);

				// The first column of the first row must parse as an int. If the query fails,
				// returns no row, or the value cannot be parsed, the error is thrown.
				return int.Parse(cmd.ExecuteScalar().ToString());
			}
			catch (Exception)
			{
				throw;
			}
			finally
			{
				if (cmd != null)
					cmd.Dispose();
				cmd = null;
				if (con != null)
				{
					if (con.State == ConnectionState.Open)
						con.Close();
					con.Dispose();
				}
				con = null;
			}
		}

		/// <summary>
		/// After any RunProc the count is above zero, because CreateCommand always appends the
		/// ReturnValue parameter.
		/// </summary>
		public object GetOutValue(string name)
		{
			if (cmd != null && cmd.Parameters.Count > 0)
				return cmd.Parameters["v_" + name].Value;
			else
				return null;
		}

		/// <summary>
		/// Indexes count from zero in the order parameters were added, and the appended ReturnValue
		/// parameter comes last.
		/// </summary>
		public object GetOutValue(int index)
		{
			if (cmd != null && cmd.Parameters.Count > 0)
				return cmd.Parameters[index].Value;
			else
				return null;
		}
	}
}
