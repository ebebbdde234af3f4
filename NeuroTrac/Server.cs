/*
 * Keeps one database connection open for as long as a TCP listener accepts clients, and tracks the
 * connected clients in a locked list. Start opens the database first, using the legacy RC4
 * password when the file reads as that format and the master key otherwise, and then starts the
 * listener. If the listener fails to start, Stop undoes the setup. Each accepted client gets its
 * own read loop, which waits for the peer to close or fail, then removes the client and raises
 * ClientDisconnected. Stop closes the listener, which ends the accept loop, and closes each
 * client, which ends its read loop.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Data.Sqlite;
using NeuroTrac.Helpers.DatabaseEncryptionAnalyzer;
using NeuroTrac.Models;

namespace NeuroTrac
{
    public class ClientEventArgs : EventArgs
    {
        public ClientEventArgs(Client result)
        {
            Result = result;
        }

        public Client Result { get; }
    }

    /// <summary>
    /// Accepts TCP clients while it keeps the database open. The client events are raised on the
    /// SynchronizationContext that was current when the server was created, else directly.
    /// </summary>
    public class Server
    {
        /// <summary>
        /// Captured on the thread that creates the server; events from the thread-pool
        /// continuations of the accept and read loops are posted to it.
        /// </summary>
        private readonly SynchronizationContext context = SynchronizationContext.Current;
        private readonly List<Client> clients = new List<Client>();
        private TcpListener listener;
        private SqliteConnection database;

        public event EventHandler<ClientEventArgs> ClientConnected;
        public event EventHandler<ClientEventArgs> ClientDisconnected;

        /// <summary>Opens the database, then listens on the port; a database that does not open throws DatabaseKeyMismatchException.</summary>
        public void Start(int port)
        {
            database = OpenDatabase(DatabaseHelper.DatabaseFile);
            try
            {
                listener = new TcpListener(IPAddress.Any, port);
                listener.Start();
            }
            catch
            {
                Stop();
                throw;
            }
            Accept(listener);
        }

        public void Stop()
        {
            listener?.Stop();
            listener = null;
            lock (clients)
                clients.ForEach(client => client.Connection.Close());
            database?.Dispose();
            database = null;
        }

        private static SqliteConnection OpenDatabase(string file)
        {
            try
            {
                // An empty or missing file is analyzed as Other, so it is opened, or created, with
                // the master key.
                bool legacy = DatabaseEncryptionAnalyzer.AnalyzeDatabase(file, SecureConfigurationManager.LEGACY_DATABASE_PASSWORD).EncryptionType == EncryptionType.RC4Encryption;
                return DatabaseHelper.OpenConnection(file, legacy ? SecureConfigurationManager.LEGACY_DATABASE_PASSWORD : DatabaseHelper.DatabasePassword, legacy);
            }
            catch (SqliteException e)
            {
                // SQLITE_NOTADB: the key does not decrypt the file.
                throw new DatabaseKeyMismatchException(e.Message, e.SqliteErrorCode == 26, e);
            }
        }

        /// <summary>
        /// The loop runs until AcceptTcpClientAsync throws after the listener stops; any exception
        /// ends it without being reported.
        /// </summary>
        private async void Accept(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    var client = new Client(await listener.AcceptTcpClientAsync().ConfigureAwait(false));
                    lock (clients)
                        clients.Add(client);
                    Raise(ClientConnected, client);
                    Watch(client);
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private async void Watch(Client client)
        {
            var buffer = new byte[4096];
            try
            {
                var stream = client.Connection.GetStream();
                // Incoming data is read and discarded; the loop ends when the peer closes and 0
                // bytes come back, or when the connection fails.
                while (await stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false) > 0)
                {
                }
            }
            catch (Exception)
            {
                // The connection was closed.
            }
            client.Connection.Close();
            lock (clients)
                clients.Remove(client);
            Raise(ClientDisconnected, client);
        }

        private void Raise(EventHandler<ClientEventArgs> handler, Client client)
        {
            // Without a captured context, the handlers run on the loop's thread-pool thread.
            if (context == null)
                handler?.Invoke(this, new ClientEventArgs(client));
            else
                context.Post(_ => handler?.Invoke(this, new ClientEventArgs(client)), null);
        }
    }
}
