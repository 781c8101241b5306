// Stand-in for the Apache IoTDB client library (not served): the session pool the IoTDB store (021) calls, called
// members only, written from the callers; it reaches the server stand-in (stubs/IoTDBStandIn) over TCP at its host
// and port, in a wire form of their own (StandInWire), not IoTDB's RPC protocol.
using System.Net.Sockets;
using Apache.IoTDB.DataStructure;

namespace Apache.IoTDB
{
    public class SessionPool : IDisposable
    {
        readonly string host, username, password;
        readonly int port;
        /// <summary>One connection for all sessions; a request and its answer hold it.</summary>
        readonly SemaphoreSlim gate = new(1, 1);
        TcpClient? client;
        BinaryReader? reader;
        BinaryWriter? writer;

        SessionPool(string host, int port, string username, string password)
        {
            this.host = host; this.port = port; this.username = username; this.password = password;
        }

        public class Builder
        {
            string host = "localhost", username = "root", password = "root";
            int port = 6667;

            public Builder SetHost(string host) { this.host = host; return this; }
            public Builder SetPort(int port) { this.port = port; return this; }
            public Builder SetUsername(string username) { this.username = username; return this; }
            public Builder SetPassword(string password) { this.password = password; return this; }
            /// <summary>Sessions and fetch size only tune a real server's connections; the stand-in keeps one.</summary>
            public Builder SetPoolSize(int poolSize) => this;
            public Builder SetFetchSize(int fetchSize) => this;
            public SessionPool Build() => new(host, port, username, password);
        }

        /// <summary>Throws when no server listens at host:port or it refuses the user or password.</summary>
        public async Task Open(bool enableRpcCompression, CancellationToken cancellationToken = default)
        {
            var connection = new TcpClient();
            try
            {
                await connection.ConnectAsync(host, port, cancellationToken);
                var stream = connection.GetStream();
                reader = new BinaryReader(stream);
                writer = new BinaryWriter(stream);
                client = connection;
                await Call("open", w => { w.Write(username); w.Write(password); }, r => 0);
            }
            catch
            {
                client = null;
                connection.Dispose();
                throw;
            }
        }

        public bool IsOpen() => client != null;

        /// <summary>Sends the command with its arguments and reads the answer: the result, or the server's error thrown.</summary>
        async Task<T> Call<T>(string command, Action<BinaryWriter> arguments, Func<BinaryReader, T> result)
        {
            await gate.WaitAsync();
            try
            {
                if (client == null) throw new InvalidOperationException("SessionPool is not open.");
                try
                {
                    writer!.Write(command);
                    arguments(writer);
                    writer.Flush();
                    if (reader!.ReadBoolean()) return result(reader);
                }
                catch (IOException)
                {
                    throw new InvalidOperationException($"Connection lost to IoTDB at {host}:{port}.");
                }
                throw new InvalidOperationException(reader.ReadString());
            }
            finally
            {
                gate.Release();
            }
        }

        Task<SessionDataSet> Query(string command, string sql) => Call(command, w => w.Write(sql), StandInWire.ReadDataSet);

        Task<T> OnRange<T>(string command, List<string> paths, long startTime, long endTime, Func<BinaryReader, T> result)
            => Call(command, w => { StandInWire.WriteStrings(w, paths); w.Write(startTime); w.Write(endTime); }, result);

        Task<int> OnPaths(string command, List<string> paths) => Call(command, w => StandInWire.WriteStrings(w, paths), r => r.ReadInt32());

        public Task<int> InsertTabletAsync(Tablet tablet) => Call("insert", w => StandInWire.WriteTablet(w, tablet), r => r.ReadInt32());

        public Task<SessionDataSet> ExecuteQueryStatementAsync(string sql) => Query("query", sql);

        public Task<SessionDataSet> ExecuteQueryStatementAsync(string sql, long timeoutInMs) => Query("query", sql);

        public Task<SessionDataSet> ExecuteStatementAsync(string sql, long timeoutInMs) => Query("statement", sql);

        public Task<SessionDataSet> ExecuteRawDataQuery(List<string> paths, long startTime, long endTime)
            => OnRange("raw", paths, startTime, endTime, StandInWire.ReadDataSet);

        public Task<int> DeleteTimeSeriesAsync(List<string> pathList) => OnPaths("deleteseries", pathList);

        public Task<int> DeleteTimeSeriesAsync(string path) => OnPaths("deleteseries", new List<string> { path });

        public Task<int> DeleteDataAsync(List<string> paths, long startTime, long endTime) => OnRange("deletedata", paths, startTime, endTime, r => r.ReadInt32());

        public Task<int> DeleteDatabaseAsync(string database) => OnPaths("deletedatabase", new List<string> { database });

        public Task Close()
        {
            Dispose();
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            client?.Dispose();
            client = null;
        }
    }
}
