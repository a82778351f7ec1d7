/*
 * Tests AgentStatus against a live MariaDB, driving HeartBeat and then reading utility_status back
 * with raw SQL. Query opens a new connection for each call and is also used for statements that
 * return no rows. The tests share database state: the readerutils_empty database is dropped and
 * recreated, and rows for 'ReaderUtils.Tests' are deleted and inserted.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using Xunit;

namespace ReaderUtils.Tests
{
	// Runs against the MariaDB that .ci/run sets up (see README.md).
	public class AgentStatusTests
	{
		private const string m_conn = "server=localhost;port=3306;database=readerutils;user id=readerutils;password=readerutils";

		/// <summary>
		/// Returns every row as an object array in column order, or an empty list for statements
		/// such as DROP or INSERT.
		/// </summary>
		private static List<object[]> Query(string sql)
		{
			List<object[]> rows = new List<object[]>();
			using (MySqlConnection conn = new MySqlConnection(m_conn))
			{
				conn.Open();
				using (MySqlDataReader reader = new MySqlCommand(sql, conn).ExecuteReader())
				{
					while (reader.Read())
					{
						object[] row = new object[reader.FieldCount];
						reader.GetValues(row);
						rows.Add(row);
					}
				}
			}
			return rows;
		}

		/// <summary>
		/// The fifth column is NextRunTime minus StatusTime in seconds, so a HeartBeat with 5
		/// minutes should give about 300.
		/// </summary>
		private const string m_select = "SELECT id, Module, Status, StatusDetail, TIMESTAMPDIFF(SECOND, StatusTime, NextRunTime) FROM utility_status WHERE UtilityName = 'ReaderUtils.Tests' ORDER BY id";

		[Fact]
		public void ConnectFailureFailsHeartBeat()
		{
			AgentStatus agent = new AgentStatus("localhost", 1, "readerutils", "readerutils", "readerutils");
			Assert.StartsWith("Error connecting to the database", agent.errMsg);

			Assert.False(agent.HeartBeat(true, "up", 5));
			Assert.Equal("Database not setup", agent.errMsg);

			// Set up fine, but the database is gone by the time HeartBeat connects.
			agent = new AgentStatus("localhost", 3306, "readerutils_empty", "readerutils", "readerutils");
			Query("DROP DATABASE readerutils_empty");
			// Clears pooled connections so that HeartBeat must open a new connection to the
			// dropped database rather than reuse an open one.
			MySqlConnection.ClearAllPools();
			bool result = agent.HeartBeat(true, "up", 5);
			// Recreated before the asserts, so a failing assert still leaves readerutils_empty in
			// place for HeartBeatWithoutTableIsInvalidSchema.
			Query("CREATE DATABASE readerutils_empty");
			Assert.False(result);
			Assert.StartsWith("Error connecting to the database", agent.errMsg);
		}

		[Fact]
		public void HeartBeatInsertsUpdatesAndRemovesDuplicates()
		{
			Query("DELETE FROM utility_status WHERE UtilityName = 'ReaderUtils.Tests'");
			AgentStatus agent = new AgentStatus("localhost", 3306, "readerutils", "readerutils", "readerutils");

			Assert.True(agent.HeartBeat(true, "first run", 5), agent.errMsg);
			object[] row = Assert.Single(Query(m_select));
			// The range 1..4 takes Module, Status and StatusDetail; a true status is stored as "G"
			// and false as "R".
			Assert.Equal(new object[] { "Super Ticker", "G", "first run" }, row[1..4]);
			Assert.InRange(Convert.ToInt64(row[4]), 299L, 301L);

			Assert.True(agent.HeartBeat(false, "second run", 10), agent.errMsg);
			object[] updated = Assert.Single(Query(m_select));
			Assert.Equal(new object[] { row[0], "R", "second run" }, new object[] { updated[0], updated[2], updated[3] });
			Assert.InRange(Convert.ToInt64(updated[4]), 599L, 601L);

			// Adds two duplicate rows; the next HeartBeat must leave only the row whose id was
			// first inserted.
			Query("INSERT INTO utility_status (UtilityName) VALUES ('ReaderUtils.Tests'), ('ReaderUtils.Tests')");
			Assert.True(agent.HeartBeat(true, "third run", 5), agent.errMsg);
			Assert.Equal(row[0], Assert.Single(Query(m_select))[0]);
		}

		[Fact]
		public void HeartBeatWithoutTableIsInvalidSchema()
		{
			AgentStatus agent = new AgentStatus("localhost", 3306, "readerutils_empty", "readerutils", "readerutils");

			Assert.False(agent.HeartBeat(true, "up", 5));
			Assert.Equal("Invalid database schema", agent.errMsg);
		}
	}
}
