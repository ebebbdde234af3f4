/*
 * Runs the server against a fresh temp database and a new random master key, checking client
 * connect and disconnect events, start-up against wrong-key and legacy databases, and that
 * stopping releases the port.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using NeuroTrac.Helpers.DatabaseEncryptionAnalyzer;
using Xunit;

namespace NeuroTrac.Tests
{
    [Collection("CredentialStore")]
    public class ServerTests
    {
        /// <summary>
        /// Binding to port zero lets the system pick a free port, which is released again so that
        /// the server can take it.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void UseNewDatabaseAndKey()
        {
            // The random name gives each test its own database path.
            DatabaseHelper.DatabaseFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            WindowsCredentialManager.StoreMasterKey(RandomNumberGenerator.GetBytes(32));
            SecureConfigurationManager.Reset();
        }

        [Fact]
        public void Start_ListsClientsUntilTheyLeave_AndStopFreesThePort()
        {
            UseNewDatabaseAndKey();
            // Events arrive on server threads, so a blocking collection hands them to the test
            // thread in order.
            var events = new BlockingCollection<string>();
            var server = new Server();
            server.ClientConnected += (s, e) => events.Add("connected " + e.Result.Address);
            server.ClientDisconnected += (s, e) => events.Add("disconnected " + e.Result.Address);
            int port = FreePort();

            server.Start(port);
            var client = new TcpClient(AddressFamily.InterNetwork);
            client.Connect(IPAddress.Loopback, port);
            string address = client.Client.LocalEndPoint.ToString();
            Assert.True(events.TryTake(out string connected, TimeSpan.FromSeconds(5)));
            Assert.Equal("connected " + address, connected);
            client.Close();
            Assert.True(events.TryTake(out string disconnected, TimeSpan.FromSeconds(5)));
            Assert.Equal("disconnected " + address, disconnected);

            // Starting the server created the database file, in the current format.
            Assert.True(File.Exists(DatabaseHelper.DatabaseFile));
            Assert.Equal(DatabaseStatus.NoMigrationNeeded, DatabaseEncryptionAnalyzer.AnalyzeDatabase(DatabaseHelper.DatabaseFile, SecureConfigurationManager.LEGACY_DATABASE_PASSWORD).Status);
            server.Stop();
            // Starting again on the same port shows that Stop released it; the second Stop must
            // not throw.
            server.Start(port);
            server.Stop();
            server.Stop();
            // With nothing listening, the connection is refused.
            Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, port));
        }

        [Fact]
        public void Start_WithADatabaseOfAnotherKey_ThrowsMismatchBeforeListening()
        {
            UseNewDatabaseAndKey();
            using (var connection = DatabaseHelper.OpenConnection(DatabaseHelper.DatabaseFile, "another key"))
                new SqliteCommand("CREATE TABLE Patients (Name TEXT)", connection).ExecuteNonQuery();
            int port = FreePort();

            // A database written with another key makes Start throw before it listens, so the port
            // still refuses connections.
            var error = Assert.Throws<DatabaseKeyMismatchException>(() => new Server().Start(port));

            Assert.True(error.IsPasswordRelated);
            Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, port));
        }

        [Fact]
        public void Start_OnALegacyDatabase_OpensItWithTheLegacyPassword()
        {
            UseNewDatabaseAndKey();
            using (var connection = DatabaseHelper.OpenConnection(DatabaseHelper.DatabaseFile, SecureConfigurationManager.LEGACY_DATABASE_PASSWORD, legacy: true))
                new SqliteCommand("CREATE TABLE Patients (Name TEXT)", connection).ExecuteNonQuery();
            var server = new Server();

            // Start succeeding shows that a legacy-format database is opened with the legacy
            // password instead of failing the key check.
            server.Start(FreePort());
            server.Stop();
        }
    }
}
