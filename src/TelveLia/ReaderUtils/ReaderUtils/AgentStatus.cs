/*
 * Reports a utility's health to a MySQL table named utility_status. The five-argument constructor
 * builds one connection and one reusable command, and test-opens the connection once; only if that
 * succeeds will HeartBeat touch the database. Each HeartBeat opens the connection, checks that the
 * table exists, and keeps one row per utility name, updating it or inserting it, then closes the
 * connection. Failures are reported as a false return, with the reason left in errMsg.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using MySql.Data.MySqlClient;

namespace ReaderUtils
{
	public class AgentStatus
	{
		private MySqlConnection m_dbConn;
		private MySqlCommand m_dbCommand;
		private string m_databaseName;
		private string m_ip;
		private bool m_dbOK;
		/// <summary>
		/// The version and name are read from the calling assembly when the object is built, so the
		/// row is keyed by that assembly's name.
		/// </summary>
		private string m_version = System.Reflection.Assembly.GetCallingAssembly().GetName().Version.ToString();
		private string m_utilityName = System.Reflection.Assembly.GetCallingAssembly().GetName().Name;

		public string errMsg = string.Empty;

        /// <summary>
        /// With this constructor m_dbOK stays false and there is no connection, so HeartBeat always
        /// returns false with "Database not setup".
        /// </summary>
        public AgentStatus()
        {
            m_dbOK = false;
        }

		public AgentStatus(string MySQLServer, int MySQLPort, string DatabaseName, string MySQLUserid, string MySQLPassword)
		{
			m_dbConn = new MySqlConnection();
			m_dbCommand = new MySqlCommand();
            m_databaseName = DatabaseName;
			
			string strConn = string.Format("data source={0};user id={1};password={2};database={3};port={4};Connect Timeout=30;Default Command Timeout=60", MySQLServer, MySQLUserid, MySQLPassword, DatabaseName, MySQLPort);

			// If the connection string is rejected, m_dbConn stays the empty connection created
			// above, so DBConnect fails and m_dbOK ends up false.
			try
			{
				m_dbConn = new MySqlConnection(strConn);
			}
			catch (Exception e)
			{
				errMsg = e.Message;
			}

			m_dbCommand.CommandType = System.Data.CommandType.Text;
			m_dbCommand.Connection = m_dbConn;

			m_ip = GetMyIPaddress();

			// Opening here only tests the settings; the connection is closed again straight away
			// and reopened on each HeartBeat.
			if (DBConnect())
			{
				m_dbOK = true;
				DBDisconnect();
			}
			else
			{
				m_dbOK = false;
			}
		}

		/// <summary>
		/// ok maps to status "G" and otherwise to "R"; NextRunTime is set to the server's current
		/// time plus minutes, so 15 means a quarter hour ahead.
		/// </summary>
		public bool HeartBeat(bool ok, string message, int minutes)
		{
			if (!m_dbOK)
			{
				errMsg = "Database not setup";
				return false;
			}

			MySqlDataReader dReader = null;
			string status = string.Empty;

			if (ok)
			{
				status = "G";
			}
			else
			{
				status = "R";
			}

			try
			{
				if (DBConnect())
				{
					m_dbCommand.Parameters.Clear();
					m_dbCommand.CommandText = "SELECT count(*) FROM information_schema.tables WHERE table_schema = @schema AND table_name = 'utility_status'";
					m_dbCommand.Parameters.AddWithValue("@schema", m_databaseName);

					dReader = m_dbCommand.ExecuteReader();
					// A count query returns one row, and a count of 0 means the table is missing
					// from the configured schema.
					if (dReader.HasRows)
					{
						dReader.Read();

						int count = dReader.GetInt32(0);
						dReader.Close();

						if (count == 0)
						{
							this.errMsg = "Invalid database schema";
							DBDisconnect();

							return false;
						}
					}
					else
					{
						dReader.Close();
					}

					m_dbCommand.Parameters.Clear();
					m_dbCommand.CommandText = "SELECT id FROM utility_status WHERE utilityName = @utilityName";
					m_dbCommand.Parameters.AddWithValue("@utilityName", m_utilityName);

					dReader = m_dbCommand.ExecuteReader();
					// The first id returned is kept and the rest are deleted. For ids 4, 9 and 12,
					// rows 9 and 12 are removed and row 4 is updated. The query has no ORDER BY,
					// so which id comes first depends on the server.
					if (dReader.HasRows)
					{
						dReader.Read();

						int firstId = dReader.GetInt32(0);
						List<int> duplicateIds = new List<int>();

						while (dReader.Read())
						{
							duplicateIds.Add(dReader.GetInt32(0));
						}

						dReader.Close();

						// Parameters are cleared before the deletes because each delete puts its
						// id straight into the SQL text, and the update below then adds its own
						// fresh set.
						m_dbCommand.Parameters.Clear();
						foreach (int duplicateId in duplicateIds)
						{
							m_dbCommand.CommandText = string.Format("DELETE FROM utility_status WHERE id = {0}", duplicateId);
							m_dbCommand.ExecuteNonQuery();
						}

						m_dbCommand.CommandText = "UPDATE utility_status SET StatusDetail=@detail, Status=@status, StatusTime=CURRENT_TIMESTAMP, NextRunTime=CURRENT_TIMESTAMP+INTERVAL @minutes MINUTE, Version=@version, SystemIP=@ip, SystemName=@systemName WHERE id=@id";
						m_dbCommand.Parameters.AddWithValue("@id", firstId);
						m_dbCommand.Parameters.AddWithValue("@detail", message);
						m_dbCommand.Parameters.AddWithValue("@status", status);
						m_dbCommand.Parameters.AddWithValue("@minutes", minutes);
						m_dbCommand.Parameters.AddWithValue("@version", m_version);
						m_dbCommand.Parameters.AddWithValue("@ip", m_ip);
						m_dbCommand.Parameters.AddWithValue("@systemName", Environment.MachineName);
						m_dbCommand.ExecuteNonQuery();
					}
					else
					{
						dReader.Close();

						m_dbCommand.Parameters.Clear();
						m_dbCommand.CommandText = "INSERT INTO utility_status (Module, UtilityName, Status, StatusDetail, NextRunTime, Version, SystemIP, SystemName) VALUES (\"Super Ticker\", @utilityName, @status, @detail, CURRENT_TIMESTAMP+INTERVAL @minutes MINUTE, @version, @ip, @systemName)";
						m_dbCommand.Parameters.AddWithValue("@utilityName", m_utilityName);
						m_dbCommand.Parameters.AddWithValue("@status", status);
						m_dbCommand.Parameters.AddWithValue("@detail", message);
						m_dbCommand.Parameters.AddWithValue("@minutes", minutes);
						m_dbCommand.Parameters.AddWithValue("@version", m_version);
						m_dbCommand.Parameters.AddWithValue("@ip", m_ip);
						m_dbCommand.Parameters.AddWithValue("@systemName", Environment.MachineName);
						m_dbCommand.ExecuteNonQuery();
					}
				}
				else
				{
					// DBConnect has already put the connection error in errMsg.
					return false;
				}
			}
			catch (Exception e)
			{
				// The reader is closed first so that the connection can be closed.
				if (dReader != null && dReader.IsClosed == false)
				{
					dReader.Close();
				}

				errMsg = e.Message;
				DBDisconnect();

				return false;
			}

			DBDisconnect();

			return true;
		}

		/// <summary>
		/// Returns the first IPv4 address listed for this host, or an empty string if it has none.
		/// </summary>
		private string GetMyIPaddress()
		{
			IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());

			foreach (IPAddress ip in host.AddressList)
			{
				if (ip.AddressFamily == AddressFamily.InterNetwork)
				{
					return ip.ToString();
				}
			}

			return string.Empty;
		}

		private bool DBConnect()
		{
			try
			{
				// The connection is opened only if it is not already open.
				if (m_dbConn.State != System.Data.ConnectionState.Open)
				{
					m_dbConn.Open();
				}
			}
			catch (Exception e)
			{
				errMsg = "Error connecting to the database: " + e.Message;
				return false;
			}

			return true;
		}

		private bool DBDisconnect()
		{
			try
			{
				m_dbConn.Close();
			}
			catch (Exception e)
			{
				errMsg = "Error disconnecting to the database: " + e.Message;
				return false;
			}

			return true;
		}
    }
}
